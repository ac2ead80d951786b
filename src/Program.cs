/*
 * Starts the launcher: with /check or /update it runs Patcher without any window and returns an
 * exit code, and otherwise it opens LauncherForm.
 */
using System;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Enables TLS 1.2 alongside the older versions for the HttpWebRequest calls.
        System.Net.ServicePointManager.SecurityProtocol =
            System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11 |
            System.Net.SecurityProtocolType.Tls;

        // Only the first argument counts, and lowercasing makes it case-insensitive.
        string arg = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        if (arg == "/check" || arg == "/update")
        {
            // Console (CLI) mode. /check only inspects, /update also applies.
            Patcher p = new Patcher(Patcher.ExeDir());
            try
            {
                p.Run(arg == "/update");
                // /check signals EvteDor via exit code: 0 = current, 2 = needs update
                return (arg == "/check") ? (p.Needed > 0 ? 2 : 0) : 0;
            }
            catch (Exception ex)
            {
                p.Log("ERROR " + ex.Message);
                // Any failure is logged and returns 1.
                return 1;
            }
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LauncherForm());
        return 0;
    }
}
