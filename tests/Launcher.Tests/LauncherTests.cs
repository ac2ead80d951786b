/*
 * Each job runs the built launcher the way a user does: the assembly is copied into a fresh temp
 * game folder, launcher.cfg lists an address where nothing listens followed by a local
 * PatchServer, mono starts it from another folder, and the test reads the exit code and
 * launcher.log. Because the served signature is refused, no run gets further. The patcher's
 * private rules are reached by reflection through Call, with files and servers set up per test.
 * Dispose stops the server and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// The launcher's jobs, each started as a user starts it (the built launcher in a game folder, run
/// with mono), then the patcher's rules behind the manifest signature, which no run here passes.
/// </summary>
public class LauncherTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each Fact, so every test gets its own folder and its own
    /// server.
    /// </summary>
    private string dir = Path.Combine(Path.GetTempPath(), "evtedor-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Listening begins in the constructor, so Url is reachable before any launcher starts.
    /// </summary>
    private PatchServer server = new PatchServer();

    public LauncherTests()
    {
        Directory.CreateDirectory(dir);
        // Only the maker's key signs a manifest, so this one is refused.
        server.Files["/manifest.txt"] = Encoding.UTF8.GetBytes("VERSION\t7\nF\tdata/a.txt\t3\t" + Sha(Encoding.ASCII.GetBytes("abc")) + "\t3\n");
        server.Files["/manifest.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(new byte[256]));
    }

    public void Dispose()
    {
        server.Stop();
        // The recursive delete also removes the copied launcher, launcher.cfg, launcher.log and
        // launcher.cache.
        Directory.Delete(dir, true);
    }

    // --- the jobs ---

    [Fact]
    public void CheckRefusesAFolderWithoutTheGame()
    {
        MakeGameFolder(false);
        // Exit code 1 is how /check reports failure; no server is configured in this run.
        Assert.Equal(1, Run("/check"));
        Assert.Contains("Başlatıcıyı oyun klasörüne koyun", Log());
    }

    [Fact]
    public void CheckFailsOverToTheNextAddressAndRefusesAnUnsignedManifest()
    {
        string dead = MakeGameFolder(true);
        Assert.Equal(1, Run("/check"));
        string log = Log();
        // Each failed address is logged by name, the dead one first and then the server.
        Assert.Contains("patch address failed: " + dead, log);
        // The server is reached, but the signature refusal still counts as that address failing,
        // so the run ends with 1.
        Assert.Contains("patch address failed: " + server.Url + " (guncelleme listesinin imzasi gecersiz)", log);
    }

    [Fact]
    public void UpdateWritesNothingFromAnUnsignedManifest()
    {
        MakeGameFolder(true);
        Assert.Equal(1, Run("/update"));
        Assert.Contains("guncelleme listesinin imzasi gecersiz", Log());
        // The refusal must come before any file is written.
        Assert.False(Directory.Exists(Path.Combine(dir, "data")) || File.Exists(Path.Combine(dir, "data\\a.txt")));
        // No object was even requested under /files/.
        Assert.False(server.Requested("/files/"));
    }

    [Fact]
    public void WindowRunsThePatcher()
    {
        MakeGameFolder(true);
        using (Process p = Start(""))
        {
            try
            {
                // The window's worker has up to 600 × 100 ms = 60 s to fetch the manifest.
                for (int i = 0; i < 600 && !server.Requested("/manifest.txt"); i++) Thread.Sleep(100);
                Assert.True(server.Requested("/manifest.txt"));
                Assert.Contains("Güncelleme sunucusuna bağlanılıyor...", Log());
            }
            finally
            {
                // The window never closes by itself. Killing and waiting in finally ensures the
                // process is gone before Dispose deletes its folder.
                p.Kill();
                p.WaitForExit();
            }
        }
    }

    // --- the rules behind the signature ---

    [Fact]
    public void SafePathRefusesPathsOutOfTheGameFolderAndMapsSlashes()
    {
        // The cases are a parent escape, a nested escape, a drive path, a name with a stream
        // colon, a rooted slash path and a leading backslash.
        foreach (string bad in new string[] { "../launcher.cfg", "data/../../x", "C:\\Windows\\x", "EvteDor.bin:stream", "/etc/passwd", "\\data\\a.txt" })
        {
            // A null instance works here only because SafePath is static.
            Exception ex = Assert.Throws<Exception>(delegate { Call(null, "SafePath", bad); });
            Assert.Equal("gecersiz dosya yolu: " + bad, ex.Message);
        }
        // Forward slashes in manifest paths come back as backslashes.
        Assert.Equal("data\\sub\\a.txt", Call(null, "SafePath", "data/sub/a.txt"));
    }

    [Fact]
    public void WriteObjectUnpacksGzipKeepsPlainDataAndRemovesABrokenObject()
    {
        Patcher p = ServedPatcher();
        byte[] packed = Encoding.ASCII.GetBytes("packed object");
        byte[] plain = Encoding.ASCII.GetBytes("plain object");
        server.Files["/files/" + Sha(packed) + ".gz"] = Gzip(packed);
        // Plain bytes under a .gz name must be written as they are, not rejected.
        server.Files["/files/" + Sha(plain) + ".gz"] = plain;
        string target = Path.Combine(dir, "obj.part");

        Call(p, "WriteObject", new Entry { Path = "packed", Sha = Sha(packed) }, target, null);
        Assert.Equal(packed, File.ReadAllBytes(target));
        Call(p, "WriteObject", new Entry { Path = "plain", Sha = Sha(plain) }, target, null);
        Assert.Equal(plain, File.ReadAllBytes(target));

        // The object served under this hash holds other bytes.
        string wanted = Sha(Encoding.ASCII.GetBytes("wanted"));
        server.Files["/files/" + wanted + ".gz"] = plain;
        // The served bytes hash to plain's hash rather than wanted, so the check after download
        // fails.
        Exception ex = Assert.Throws<Exception>(delegate { Call(p, "WriteObject", new Entry { Path = "broken", Sha = wanted }, target, null); });
        Assert.Equal("indirilen dosya bozuk: broken", ex.Message);
        // On a hash mismatch the partly written target is deleted.
        Assert.False(File.Exists(target));
    }

    [Fact]
    public void HashCacheIsReusedWhileSizeAndTimeMatchAndIgnoredUnderFullCheck()
    {
        string file = Path.Combine(dir, "a.txt");
        File.WriteAllText(file, "abc");
        // A whole second, which mono sets back exactly.
        DateTime time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(file, time);
        Patcher first = new Patcher(dir);
        Assert.Equal(Sha(Encoding.ASCII.GetBytes("abc")), Call(first, "LocalSha", file, "a.txt", null));
        // SaveCache persists the first hash with the file's size and write time.
        Call(first, "SaveCache");

        // Other bytes of the same size under the same time: launcher.cache is trusted.
        File.WriteAllText(file, "xyz");
        File.SetLastWriteTimeUtc(file, time);
        Patcher second = new Patcher(dir);
        Call(second, "LoadCache");
        // Size 3 and the write time both match the cache, so the stale "abc" hash comes back for
        // "xyz".
        Assert.Equal(Sha(Encoding.ASCII.GetBytes("abc")), Call(second, "LocalSha", file, "a.txt", null));

        Patcher repair = new Patcher(dir) { FullCheck = true };
        Call(repair, "LoadCache");
        // With FullCheck the loaded cache is bypassed and the bytes are hashed again.
        Assert.Equal(Sha(Encoding.ASCII.GetBytes("xyz")), Call(repair, "LocalSha", file, "a.txt", null));

        // A new write time forces a new hash.
        File.SetLastWriteTimeUtc(file, time.AddSeconds(5));
        // The same cache-trusting instance rehashes once the write time differs by 5 s.
        Assert.Equal(Sha(Encoding.ASCII.GetBytes("xyz")), Call(second, "LocalSha", file, "a.txt", null));
    }

    // --- helpers ---

    // Copies the built launcher into the game folder and points it first at an address where
    // nothing listens, then at the test's server. Returns the dead address.
    private string MakeGameFolder(bool withGame)
    {
        // Patcher's assembly is the launcher executable itself.
        File.Copy(typeof(Patcher).Assembly.Location, Path.Combine(dir, "EvteDorLauncher.exe"));
        if (withGame) File.WriteAllText(Path.Combine(dir, Patcher.GameExe), "game");
        // The port is free when chosen and nothing binds it, so connecting there fails.
        string dead = String.Format("http://127.0.0.1:{0}/", PatchServer.FreePort());
        // Addresses are separated by | and tried in order, which is what the failover test
        // observes.
        File.WriteAllText(Path.Combine(dir, "launcher.cfg"), "url=" + dead + "|" + server.Url + "\r\n");
        return dead;
    }

    private Patcher ServedPatcher()
    {
        File.WriteAllText(Path.Combine(dir, "launcher.cfg"), "url=" + server.Url + "\r\n");
        return new Patcher(dir);
    }

    // Started from another folder: the launcher must find its game folder by its own path.
    private Process Start(string arg)
    {
        // The path is quoted because the temp folder may contain spaces.
        return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "EvteDorLauncher.exe") + "\" " + arg)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetTempPath()
        });
    }

    private int Run(string arg)
    {
        using (Process p = Start(arg))
        {
            // A hung launcher fails the assertion after 120 s instead of blocking the suite.
            Assert.True(p.WaitForExit(120000));
            return p.ExitCode;
        }
    }

    private string Log()
    {
        return File.ReadAllText(Path.Combine(dir, "launcher.log"));
    }

    private static object Call(Patcher p, string name, params object[] args)
    {
        // Static and instance, non-public members are both searched, so Call reaches any private
        // method by name.
        MethodInfo m = typeof(Patcher).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
        // Unwrapping lets Assert.Throws<Exception> see the patcher's own exception instead of the
        // reflection wrapper.
        try { return m.Invoke(p, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    private static string Sha(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    private static byte[] Gzip(byte[] data)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(data, 0, data.Length);
            return ms.ToArray();
        }
    }
}

/// <summary>
/// A test's patch server: an HttpListener on 127.0.0.1 that serves Files by path and notes each
/// request.
/// </summary>
internal class PatchServer
{
    public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    /// <summary>
    /// The port is chosen before the listener starts, in the same way as a dead address.
    /// </summary>
    public string Url = String.Format("http://127.0.0.1:{0}/", FreePort());
    private HttpListener listener = new HttpListener();
    private List<string> requests = new List<string>();

    public PatchServer()
    {
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port; stopping releases it for the caller.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public bool Requested(string prefix)
    {
        // Serve appends from its own thread, so reads take the same lock.
        lock (requests) return requests.Exists(delegate(string r) { return r.StartsWith(prefix); });
    }

    public void Stop()
    {
        // Closing makes the blocked GetContext throw, which ends the Serve loop.
        listener.Close();
    }

    private void Serve()
    {
        try
        {
            while (true)
            {
                // Requests are handled one at a time on this thread.
                HttpListenerContext c = listener.GetContext();
                string path = c.Request.Url.AbsolutePath;
                lock (requests) requests.Add(path);
                byte[] body;
                // A path not in Files gets 404, which the patcher sees as a failed fetch.
                if (Files.TryGetValue(path, out body)) c.Response.OutputStream.Write(body, 0, body.Length);
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }
        catch (Exception) { } // the listener was closed
    }
}
