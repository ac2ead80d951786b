using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// The launcher window: runs the patcher on a worker thread, shows its status, progress, news and
/// links, and starts the game.
/// </summary>
internal class LauncherForm : Form
{
    private Patcher patcher = new Patcher(Patcher.ExeDir());
    private TextBox news = new TextBox { Location = new Point(12, 12), Size = new Size(560, 248), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private Label status = new Label { Location = new Point(12, 268), Size = new Size(560, 20) };
    private ProgressBar progress = new ProgressBar { Location = new Point(12, 292), Size = new Size(560, 20), Maximum = 1000 };
    private Button repair = new Button { Text = "Onar", Location = new Point(366, 324), Size = new Size(100, 32) };
    private Button play = new Button { Text = "Oyna", Location = new Point(472, 324), Size = new Size(100, 32) };
    private Button[] links;

    public LauncherForm()
    {
        Text = "EvteDor Başlatıcı";
        ClientSize = new Size(584, 368);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        links = new Button[] { LinkButton("site", "Web sitesi", 12), LinkButton("youtube", "YouTube", 118), LinkButton("discord", "Discord", 224) };
        Controls.AddRange(links);
        Controls.AddRange(new Control[] { news, status, progress, repair, play });
        ShowLinks();

        patcher.OnStatus = delegate(string text) { OnUi(delegate { status.Text = text; }); };
        patcher.OnProgress = delegate(double value)
        {
            // The download share can pass 1 when an object is larger than declared.
            OnUi(delegate { progress.Value = (int)(Math.Max(0, Math.Min(1, value)) * progress.Maximum); });
        };
        Shown += delegate { StartRun(); };
        // Repair hashes every file again instead of trusting launcher.cache.
        repair.Click += delegate { patcher.FullCheck = true; StartRun(); };
        play.Click += delegate { Play(); };
    }

    private Button LinkButton(string name, string text, int x)
    {
        Button b = new Button { Text = text, Tag = name, Location = new Point(x, 324), Size = new Size(100, 32) };
        b.Click += delegate
        {
            string link = patcher.Links[name];
            if (Patcher.IsWebLink(link)) Process.Start(link);
        };
        return b;
    }

    private void ShowLinks()
    {
        foreach (Button b in links) b.Visible = patcher.Links[(string)b.Tag].Length > 0;
    }

    // The patcher calls back from its worker thread, so every change is handed to the UI thread.
    // Once the window is closed they are dropped.
    private void OnUi(MethodInvoker action)
    {
        try { if (!IsDisposed) BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    private void StartRun()
    {
        play.Enabled = false;
        repair.Enabled = false;
        Thread worker = new Thread(delegate()
        {
            try { patcher.Run(true); }
            catch (Exception ex)
            {
                patcher.Log("ERROR " + ex.Message);
                OnUi(delegate { status.Text = ex.Message; });
            }
            OnUi(Finished);
        }) { IsBackground = true };
        worker.Start();
    }

    private void Finished()
    {
        // launcher_update.cmd can only swap the launcher once this process has exited.
        if (patcher.SelfUpdateStarted) { Close(); return; }
        news.Text = patcher.News.Replace("\r\n", "\n").Replace("\n", "\r\n");
        ShowLinks();
        // Play is offered after an error too, because the game checks itself with /check.
        play.Enabled = true;
        repair.Enabled = true;
    }

    private void Play()
    {
        string exe = Path.Combine(patcher.Dir, Patcher.GameExe);
        string legacy = Path.Combine(patcher.Dir, Patcher.LegacyExe);
        if (!File.Exists(exe) && File.Exists(legacy)) exe = legacy;
        try
        {
            // Not through the shell, which would open EvteDor.bin by its extension instead of
            // running it.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = patcher.Dir });
            Close();
        }
        catch (Exception ex)
        {
            patcher.Log("ERROR " + ex.Message);
            status.Text = ex.Message;
        }
    }
}
