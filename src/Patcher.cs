/*
 * Keeps a game folder in line with a signed server manifest and can replace the running launcher.
 * LoadManifest tries each base address until one returns a manifest whose RSA signature checks
 * out. It also leaves BaseUrl on the address that worked, and Fresh and WriteObject build their
 * URLs from it, so Run always calls LoadManifest first. Run hashes local files, using a
 * size-and-timestamp cache to skip unchanged ones, and collects those whose SHA-256 differs. It
 * then downloads each one by hash, verifies it, swaps it into place and deletes the paths the
 * manifest lists for removal. Progress is reported as 0 to 0.30 while hashing and 0.30 to 1 while
 * downloading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// One manifest row: the relative path, the uncompressed size, the lowercase hex SHA-256 of the
/// final content, and the compressed size, which weights download progress.
/// </summary>
internal class Entry
{
    public string Path;
    public long Size;
    public string Sha;
    public long GzSize;
}

internal class Patcher
{
    public const string GameExe = "EvteDor.bin";
    public const string LegacyExe = "EvteDor.exe";
    /// <summary>
    /// Pipe-separated base addresses, tried in order; a url= line in launcher.cfg replaces the
    /// whole list.
    /// </summary>
    private const string DefaultUrls = "https://evtedor.example/patch/|https://evtedor.mirinex.example/patch/";
    // RSA public key used to verify the manifest signature
    private const string PublicKey =
        "<RSAKeyValue><Modulus>yWQSWx5wSL9mPXqJkWJOrqViVFzMFXYjU/0QcttIQlcq4MYPBKuoh9f8Iy0fyun5w5oIe9qzR06/9NVXfFQvyh0XFsF8Y9NVLgf9rXcENSydnCWnvBebnvQje+Uq5RpQnmdFBUQ3pRBe1c/g5w5uGM9cJcLPrY6ogsoNTYJmFuGG3vvqIJISsEPuOoaSyj5HlYNJiu9FP0ePLFYayTvKXM3BvxTdxnjxLwchQjajhu3IQeFv9izBJUMLN69GsKpypNMrqU9CIxcqywnjnfmnlBRNJM9Gafh57GF/H0CtaYBmUG3zcbaKQXjD42LbziaumVa9Y5CxJ4/D8czh3emS7Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    public string Dir;
    public string BaseUrl;
    /// <summary>
    /// Set from the manifest's VERSION row; Run stops early when it is below MinRelease.
    /// </summary>
    public int RemoteVersion;
    /// <summary>
    /// Count of files whose local hash was absent or different in the last Run.
    /// </summary>
    public int Needed;
    public bool SelfUpdateStarted;
    /// <summary>
    /// When true, LoadCache ignores the cache file so every file is re-hashed; volatile so a write
    /// from another thread is seen here.
    /// </summary>
    public volatile bool FullCheck;
    public Action<string> OnStatus;
    public Action<double> OnProgress;

    // Server releases whose version is below this are skipped
    private const int MinRelease = 6;

    public static string ExeDir()
    {
        return Path.GetDirectoryName(Application.ExecutablePath);
    }

    private Entry launcher;
    private List<string> urls = new List<string>();
    public Dictionary<string, string> Links = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public string News = "";

    public static bool IsWebLink(string url)
    {
        return url != null && (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                               url.StartsWith("http://", StringComparison.OrdinalIgnoreCase));
    }

    // hash cache: path \t size \t ticks -> sha (avoids re-hashing local files every run)
    private Dictionary<string, string[]> cache = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

    private List<Entry> files = new List<Entry>();
    private List<string> deletes = new List<string>();

    /// <summary>
    /// Reads launcher.cfg line by line, so when url= appears more than once the last one wins.
    /// </summary>
    public Patcher(string dir)
    {
        Dir = dir;
        string urlsCfg = DefaultUrls;
        string cfg = Path.Combine(dir, "launcher.cfg");
        if (File.Exists(cfg))
        {
            foreach (string line in File.ReadAllLines(cfg))
            {
                string s = line.Trim();
                if (s.StartsWith("url=", StringComparison.OrdinalIgnoreCase)) urlsCfg = s.Substring(4).Trim();
            }
        }
        foreach (string u in urlsCfg.Split(new char[]{'|'}))
        {
            string t = u.Trim();
            // Blank entries are dropped and a trailing slash is added, so "a|b/" becomes "a/" and
            // "b/".
            if (t.Length > 0) urls.Add(t.EndsWith("/") ? t : t + "/");
        }
        // If the configured list has no non-empty entry, urls is empty and this indexing throws.
        BaseUrl = urls[0];
        // Built-in fallbacks (overridden by the "LINK" entries from the server)
        Links["site"] = "https://evtedor.example/";
        Links["youtube"] = "https://www.youtube.com/@mirinexbiz";
        Links["discord"] = "";
    }

    /// <summary>
    /// Write errors are swallowed so a locked or read-only log never interrupts an update.
    /// </summary>
    public void Log(string text)
    {
        try
        {
            File.AppendAllText(Path.Combine(Dir, "launcher.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + "\r\n");
        }
        catch (Exception) { }
    }

    private void Status(string text)
    {
        Log(text);
        if (OnStatus != null) OnStatus(text);
    }

    private void Progress(double value)
    {
        if (OnProgress != null) OnProgress(value);
    }

    // --- networking ---

    private byte[] Download(string url, Action<long, long> progress)
    {
        return Download(url, progress, 3);
    }

    /// <summary>
    /// Makes up to attempts tries with a 1.5 s pause between them; progress receives bytes read so
    /// far and ContentLength, which is -1 when the server sends none.
    /// </summary>
    private byte[] Download(string url, Action<long, long> progress, int attempts)
    {
        Exception last = null;
        for (int attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 30000;
                req.ReadWriteTimeout = 30000;
                req.UserAgent = "DallaLix/1.0";
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream input = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    long total = resp.ContentLength;
                    byte[] buf = new byte[65536];
                    int n;
                    while ((n = input.Read(buf, 0, buf.Length)) > 0)
                    {
                        ms.Write(buf, 0, n);
                        if (progress != null) progress(ms.Length, total);
                    }
                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                last = ex;
                WebException we = ex as WebException;
                // a 404 will not go away on retry
                if (we != null && we.Response is HttpWebResponse && ((HttpWebResponse)we.Response).StatusCode == HttpStatusCode.NotFound) break;
                if (attempt + 1 < attempts) Thread.Sleep(1500);
            }
        }
        // Only the last failure's message is kept in the thrown error.
        throw new Exception("indirilemedi: " + url + " (" + (last != null ? last.Message : "?") + ")");
    }

    private string Fresh(string name)
    {
        // cache-buster: always fetch the latest file (intermediary proxies may cache)
        return BaseUrl + name + "?t=" + DateTime.UtcNow.Ticks;
    }

    /// <summary>
    /// The signature file is base64 text and is fetched with the default three attempts.
    /// RSACryptoServiceProvider.VerifyData checks a PKCS#1 v1.5 signature over the SHA-256 of the
    /// raw manifest bytes, so a manifest that fails the check is never parsed.
    /// </summary>
    private byte[] FetchSigned(int attempts)
    {
        byte[] manifest = Download(Fresh("manifest.txt"), null, attempts);
        byte[] sig = Convert.FromBase64String(Encoding.ASCII.GetString(Download(Fresh("manifest.sig"), null)).Trim());
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            rsa.FromXmlString(PublicKey);
            if (!rsa.VerifyData(manifest, CryptoConfig.MapNameToOID("SHA256"), sig))
                throw new Exception("guncelleme listesinin imzasi gecersiz");
        }
        return manifest;
    }

    /// <summary>
    /// Clears the previous results first, so a Run after a failed parse does not keep stale rows.
    /// </summary>
    private void LoadManifest()
    {
        files.Clear();
        deletes.Clear();
        launcher = null;
        // primary address first (quick), then failover addresses
        byte[] manifest = null;
        Exception lastError = null;
        for (int i = 0; i < urls.Count; i++)
        {
            string u = urls[i];
            BaseUrl = u;
            try
            {
                // Every address except the last gets one attempt and the last gets three; with two
                // addresses that is 1 then 3.
                manifest = FetchSigned(i < urls.Count - 1 ? 1 : 3);
                break;
            }
            catch (Exception ex)
            {
                Log("patch address failed: " + u + " (" + ex.Message + ")");
                if (lastError == null) lastError = ex;
            }
        }
        // When every address fails, the first error seen is rethrown, not the last.
        if (manifest == null) throw lastError;
        string text = Encoding.UTF8.GetString(manifest);
        // Rows are tab-separated: VERSION, F for a game file, L for the launcher (a later L
        // replaces an earlier one), D for a path to delete, and LINK. Rows with fewer than two
        // fields or unknown tags are skipped, while a bad number makes int.Parse or long.Parse
        // throw and abort the load.
        foreach (string line in text.Split(new char[]{'\n'}))
        {
            string l = line.TrimEnd(new char[]{'\r'});
            string[] p = l.Split(new char[]{'\t'});
            if (p.Length < 2) continue;
            if (p[0] == "VERSION") RemoteVersion = int.Parse(p[1]);
            else if ((p[0] == "F" || p[0] == "L") && p.Length >= 5)
            {
                Entry e = new Entry();
                e.Path = SafePath(p[1]);
                e.Size = long.Parse(p[2]);
                e.Sha = p[3].ToLowerInvariant();
                e.GzSize = long.Parse(p[4]);
                if (p[0] == "F") files.Add(e); else launcher = e;
            }
            else if (p[0] == "D") deletes.Add(SafePath(p[1]));
            else if (p[0] == "LINK" && p.Length >= 3) Links[p[1]] = IsWebLink(p[2]) ? p[2] : "";
        }
        // A manifest with no F rows is rejected, even when its signature is valid.
        if (files.Count == 0) throw new Exception("guncelleme listesi bos");
        try
        {
            // The news text is not covered by the signature, and any failure leaves it empty.
            News = Encoding.UTF8.GetString(Download(Fresh("news.txt"), null));
        }
        catch (Exception) { News = ""; }
    }

    /// <summary>
    /// Rejects "..", drive colons and leading slashes so Path.Combine(Dir, rel) cannot leave the
    /// game folder, then turns "pack/a.dat" into "pack\a.dat".
    /// </summary>
    private static string SafePath(string rel)
    {
        if (rel.Contains("..") || rel.Contains(":") || rel.StartsWith("/") || rel.StartsWith("\\"))
            throw new Exception("gecersiz dosya yolu: " + rel);
        return rel.Replace('/', '\\');
    }

    // --- local hash cache ---

    private string CachePath()
    {
        return Path.Combine(Dir, "launcher.cache");
    }

    /// <summary>
    /// Each line with exactly four tab fields, path, size, write ticks and hash, is keyed by path;
    /// other lines are ignored.
    /// </summary>
    private void LoadCache()
    {
        cache.Clear();
        if (FullCheck || !File.Exists(CachePath())) return;
        foreach (string line in File.ReadAllLines(CachePath()))
        {
            string[] p = line.Split(new char[]{'\t'});
            if (p.Length == 4) cache[p[0]] = p;
        }
    }

    /// <summary>
    /// A failed write is ignored; the next run just re-hashes the files involved.
    /// </summary>
    private void SaveCache()
    {
        List<string> lines = new List<string>();
        foreach (string[] p in cache.Values) lines.Add(String.Join("\t", p));
        try { File.WriteAllLines(CachePath(), lines.ToArray()); }
        catch (Exception) { }
    }

    /// <summary>
    /// Reads in 1 MiB chunks and reports each chunk length to step. FileShare.ReadWrite allows
    /// opening a file that another process has open for writing.
    /// </summary>
    private static string HashFile(string path, Action<long> step)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20))
        {
            byte[] buf = new byte[1 << 20];
            int n;
            while ((n = fs.Read(buf, 0, buf.Length)) > 0)
            {
                sha.TransformBlock(buf, 0, n, null, 0);
                if (step != null) step(n);
            }
            sha.TransformFinalBlock(buf, 0, 0);
            return Hex(sha.Hash);
        }
    }

    private static string Hex(byte[] b)
    {
        StringBuilder sb = new StringBuilder(b.Length * 2);
        // "x2" gives two lowercase hex digits per byte, matching the lowercased manifest hashes.
        foreach (byte x in b) sb.Append(x.ToString("x2"));
        return sb.ToString();
    }

    // returns null if the file does not exist
    private string LocalSha(string full, string rel, Action<long> step)
    {
        FileInfo fi = new FileInfo(full);
        if (!fi.Exists) return null;
        string size = fi.Length.ToString(), ticks = fi.LastWriteTimeUtc.Ticks.ToString();
        string[] c;
        // The cached hash is reused only if both length and last-write ticks match exactly. step
        // still receives the full length, so progress advances as if the file were read.
        if (cache.TryGetValue(rel, out c) && c[1] == size && c[2] == ticks)
        {
            if (step != null) step(fi.Length);
            return c[3];
        }
        string sha = HashFile(full, step);
        cache[rel] = new string[] { rel, size, ticks, sha };
        return sha;
    }

    // --- main flow ---

    public void Run(bool apply)
    {
        // Requires the game executable, its legacy name or the pack folder, so the launcher does
        // not fill an unrelated folder.
        if (!File.Exists(Path.Combine(Dir, GameExe)) && !File.Exists(Path.Combine(Dir, LegacyExe)) && !Directory.Exists(Path.Combine(Dir, "pack")))
            throw new Exception("Başlatıcıyı oyun klasörüne koyun");

        Status("Güncelleme sunucusuna bağlanılıyor...");
        Progress(0);
        LoadManifest();
        // An older server release is reported as ready without checking any files.
        if (RemoteVersion < MinRelease) { Log("server release " + RemoteVersion + " < " + MinRelease + ", skipped"); Progress(1); Status("Oyun hazır."); return; }

        LoadCache();

        // launcher self-update
        if (launcher != null && apply)
        {
            string own = Application.ExecutablePath;
            string ownSha = HashFile(own, null);
            if (ownSha != launcher.Sha)
            {
                Status("Başlatıcı güncelleniyor...");
                string fresh = own + ".new";
                WriteObject(launcher, fresh, null);
                StartSelfUpdate(own, fresh);
                SelfUpdateStarted = true;
                return;
            }
        }

        long totalBytes = 0;
        foreach (Entry f in files) totalBytes += f.Size;
        long hashed = 0;
        List<Entry> missing = new List<Entry>();
        Status("Dosyalar kontrol ediliyor...");
        foreach (Entry f in files)
        {
            string full = Path.Combine(Dir, f.Path);
            string sha = LocalSha(full, f.Path, delegate(long n)
            {
                hashed += n;
                // Hashing fills 0 to 0.30 by uncompressed size; with 200 MB listed and 100 MB
                // hashed, progress is 0.15.
                Progress(totalBytes > 0 ? 0.30 * hashed / totalBytes : 0);
            });
            if (sha == null || sha != f.Sha) missing.Add(f);
        }
        // Saved before the check-only return, so a later /update reuses these hashes.
        SaveCache();
        Needed = missing.Count;
        if (!apply)
        {
            Status(missing.Count == 0 ? "Oyun güncel." : (missing.Count + " dosya güncellenecek."));
            return;
        }

        // Downloads fill 0.30 to 1 by compressed size; with 50 MB to fetch and 25 MB done,
        // progress is 0.65.
        long dlTotal = 0;
        foreach (Entry f in missing) dlTotal += f.GzSize;
        long dlDone = 0;
        for (int i = 0; i < missing.Count; i++)
        {
            Entry f = missing[i];
            string full = Path.Combine(Dir, f.Path);
            Status(String.Format("İndiriliyor ({0}/{1}): {2}", i + 1, missing.Count, f.Path.Replace('\\', '/')));
            long before = dlDone;
            // Each file is written to a .part sibling and only moved over the real file after its
            // hash is verified, so a failed download leaves the old file in place.
            WriteObject(f, full + ".part", delegate(long got, long len)
            {
                // progress follows the compressed bytes actually downloaded
                dlDone = before + got;
                Progress(0.30 + 0.70 * (dlTotal > 0 ? (double)dlDone / dlTotal : 1.0));
            });
            Replace(full + ".part", full);
            FileInfo fi = new FileInfo(full);
            // Records the new file's size, ticks and expected hash so the next run skips
            // re-hashing it.
            cache[f.Path] = new string[] { f.Path, fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), f.Sha };
            // Resets to the manifest's compressed size, so a server sending a different byte count
            // cannot make the counts drift for later files.
            dlDone = before + f.GzSize;
            // Saved after every file so an interrupted update keeps the work already done.
            SaveCache();
        }

        // Deletion failures are ignored and leave the cache entry in place.
        foreach (string rel in deletes)
        {
            string full = Path.Combine(Dir, rel);
            if (File.Exists(full))
            {
                try { File.Delete(full); cache.Remove(rel); } catch (Exception) { }
            }
        }
        SaveCache();
        Progress(1);
        Status(missing.Count == 0 ? "Oyun güncel." : (missing.Count + " dosya güncellendi. Oyun güncel."));
    }

    // downloads an object (gzip if needed), decompresses and verifies its hash
    private void WriteObject(Entry e, string target, Action<long, long> progress)
    {
        // Objects are named by content hash under files/, so identical content is stored once on
        // the server.
        string url = BaseUrl + "files/" + e.Sha + ".gz";
        byte[] data;
        try { data = Download(url, progress); }
        catch (Exception) { data = Download(url + "?r=" + DateTime.UtcNow.Ticks, progress); } // retry once fresh (proxy edge bypass)
        string dir = Path.GetDirectoryName(target);
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        // Content starting with the gzip magic bytes 1f 8b is decompressed; anything else is
        // written as is.
        if (data.Length >= 2 && data[0] == 0x1f && data[1] == 0x8b)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (GZipStream gz = new GZipStream(ms, CompressionMode.Decompress))
            using (FileStream fs = new FileStream(target, FileMode.Create, FileAccess.Write))
            {
                gz.CopyTo(fs);
            }
        }
        else
        {
            File.WriteAllBytes(target, data);
        }
        // The check runs on the written content, so both corrupt transfers and bad decompression
        // are caught.
        if (HashFile(target, null) != e.Sha)
        {
            File.Delete(target);
            throw new Exception("indirilen dosya bozuk: " + e.Path);
        }
    }

    /// <summary>
    /// Clears attributes such as read-only before deleting. An IOException is retried every 500 ms,
    /// 11 tries in all, while a permission error fails at once.
    /// </summary>
    private void Replace(string part, string full)
    {
        int tries = 0;
        while (true)
        {
            try
            {
                if (File.Exists(full))
                {
                    File.SetAttributes(full, FileAttributes.Normal);
                    File.Delete(full);
                }
                File.Move(part, full);
                return;
            }
            catch (IOException)
            {
                if (tries >= 10) throw new Exception("dosya kullanımda, oyun açıksa kapatıp tekrar deneyin: " + Path.GetFileName(full));
                Thread.Sleep(500);
            }
            catch (UnauthorizedAccessException)
            {
                throw new Exception("dosyaya yazma izni yok (oyunu Program Files dışına kurun ya da yönetici olarak çalıştırın): " + Path.GetFileName(full));
            }
            tries++;
        }
    }

    // cmd.exe reads a script in the console's OEM code page, so non-ASCII folder and file names
    // are written in it too.
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern int GetOEMCP();

    /// <summary>
    /// After cd into Dir, the script pings localhost three times to wait about two seconds so this
    /// process can exit. It then moves the .new file over the launcher by bare name and restarts
    /// it, and %~f0 deletes the script. This relies on the launcher living in Dir, as it does when
    /// Dir comes from ExeDir.
    /// </summary>
    private void StartSelfUpdate(string own, string fresh)
    {
        string script = Path.Combine(Dir, "launcher_update.cmd");
        string name = Path.GetFileName(own);
        File.WriteAllText(script,
            "@echo off\r\ncd /d \"" + Dir + "\"\r\nping 127.0.0.1 -n 3 > nul\r\nmove /y \"" + Path.GetFileName(fresh) +
            "\" \"" + name + "\" > nul\r\nstart \"\" \"" + name + "\"\r\ndel \"%~f0\"\r\n", Encoding.GetEncoding(GetOEMCP()));
        // Runs the script without a visible console window.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
        {
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            CreateNoWindow = true,
            WorkingDirectory = Dir
        });
    }
}
