/*
 * Runs a bundled Python host behind a Windows tray icon, and lets later launches from the same
 * folder talk to that instance instead of starting a second one. Main takes a per-folder named
 * mutex, and the first holder builds a Tray. Tray starts runtime\pythonw.exe on app\hosted.py and
 * checks it every second. Other instances and the tray menu reach the host only over HTTP on
 * 127.0.0.1. They use the port from data\running.json and the key from data\access.key, and both
 * files are read fresh on each call.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MeridianScheduler
{
    static class Program
    {
        internal const string Title = "Meridian Automation Scheduler";
        static string root, data;

        [STAThread]
        static int Main(string[] args)
        {
            root = Path.GetDirectoryName(Application.ExecutablePath);
            data = Path.Combine(root, "data");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            // --pick is handled before the mutex, so it works while the tray instance is running,
            // and it never contacts the host.
            if (mode == "--pick") return PickScript();
            bool created;
            // The name is per folder: it uses 16 hex digits of the SHA-256 of the lowercased
            // install path. Copies in different folders run independently, while case variants of
            // one path share a mutex.
            using (Mutex single = new Mutex(true, "Local\\MeridianScheduler_" + Hash(root.ToLowerInvariant()), out created))
            {
                // Another instance owns this folder. --quit asks it to stop over HTTP and exits
                // with 1 if there is no reply, --background does nothing, and any other mode just
                // opens the page.
                if (!created)
                {
                    if (mode == "--quit") return Post("/api/host/quit") != null ? 0 : 1;
                    if (mode != "--background") OpenPage(null);
                    return 0;
                }
                // With no running instance there is nothing to quit, so this counts as success.
                if (mode == "--quit") return 0;
                if (!File.Exists(Path.Combine(root, "runtime\\pythonw.exe")))
                {
                    Show("The program folder is incomplete. Unzip the whole download into one folder, then start MeridianScheduler.exe from there.");
                    return 1;
                }
                Application.Run(new Tray(mode == "--background"));
                GC.KeepAlive(single);
            }
            return 0;
        }

        // Opening a Form means the dialog has a real foreground owner; TopMost keeps it above other windows.
        // Called as: MeridianScheduler.exe --pick  -> writes the chosen path to stdout.
        static int PickScript()
        {
            using (Form owner = new Form { ShowInTaskbar = false, Opacity = 0, TopMost = true,
                StartPosition = FormStartPosition.CenterScreen })
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Choose a script to schedule";
                dialog.Filter = "Scripts (*.py;*.bat;*.cmd;*.ps1)|*.py;*.bat;*.cmd;*.ps1|All files (*.*)|*.*";
                owner.Show();
                owner.Activate();
                // Cancelling returns 0 with empty output, so a caller can tell a cancel from a
                // choice only by whether anything was written.
                if (dialog.ShowDialog(owner) != DialogResult.OK) return 0;
                // The raw UTF-8 bytes go straight to the stream with no newline, so the console
                // code page cannot alter non-ASCII paths.
                byte[] bytes = Encoding.UTF8.GetBytes(dialog.FileName);
                using (Stream stdout = Console.OpenStandardOutput()) stdout.Write(bytes, 0, bytes.Length);
            }
            return 0;
        }

        static string Hash(string text)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text)), 0, 8).Replace("-", "");
        }

        internal static string Root { get { return root; } }
        internal static string Data { get { return data; } }

        internal static int Port()
        {
            try
            {
                // A regex pulls the first "port" number from the file. A missing or unreadable
                // file, or no match, gives 0, which callers treat as "host not ready".
                Match m = Regex.Match(File.ReadAllText(Path.Combine(data, "running.json")), "\"port\":\\s*(\\d+)");
                return m.Success ? int.Parse(m.Groups[1].Value) : 0;
            }
            catch (IOException) { return 0; }
            catch (UnauthorizedAccessException) { return 0; }
        }

        // POST with the access key that lives in the data folder. Read at the moment of use.
        internal static string Post(string path)
        {
            try
            {
                int port = Port();
                if (port == 0) return null;
                // Proxy is null so that loopback calls skip any system proxy. Any failure returns
                // null, including a missing key file, a non-success status or the 10 s timeout.
                WebRequest request = WebRequest.Create("http://127.0.0.1:" + port + path);
                request.Method = "POST";
                request.Proxy = null;
                request.Timeout = 10000;
                request.ContentLength = 0;
                request.Headers.Add("X-Meridian-Key", File.ReadAllText(Path.Combine(data, "access.key")).Trim());
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
            }
            catch (Exception) { return null; }
        }

        // Retry while the app is still warming up.
        internal static bool OpenPage(string view)
        {
            // Up to 60 tries, 500 ms apart, or about 30 s plus request time. Each try asks for a
            // fresh ticket, and only a ticket made of letters, digits, '_' or '-' is put into the
            // URL.
            for (int i = 0; i < 60; i++)
            {
                string body = Post("/api/session/ticket");
                Match m = body == null ? null : Regex.Match(body, "\"ticket\":\\s*\"([A-Za-z0-9_\\-]+)\"");
                if (m != null && m.Success)
                {
                    string url = "http://127.0.0.1:" + Port() + "/open?t=" + m.Groups[1].Value + (view == null ? "" : "&view=" + view);
                    // If the browser fails to launch, the method still returns true, because the
                    // host did answer.
                    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                    catch (Exception) { Show("No browser could be opened. Open this address yourself: http://127.0.0.1:" + Port()); }
                    return true;
                }
                Thread.Sleep(500);
            }
            Show("Meridian is not answering yet. Wait a moment and choose Open from the tray icon again.");
            return false;
        }

        internal static void Show(string text)
        {
            MessageBox.Show(text, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Owns the host process for the life of the message loop. opened records that a port has been
    /// seen once, and quitting makes Quit run only once and stops Watch from reporting the exit as
    /// a crash.
    /// </summary>
    internal sealed class Tray : ApplicationContext
    {
        readonly NotifyIcon icon;
        readonly bool background;
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
        Process host;
        bool opened, quitting;

        internal Tray(bool startInBackground)
        {
            background = startInBackground;
            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem open = new ToolStripMenuItem("Open Meridian Scheduler", null, delegate { Program.OpenPage(null); });
            open.Font = new Font(open.Font, FontStyle.Bold);
            menu.Items.Add(open);
            menu.Items.Add("Help", null, delegate { Program.OpenPage("help"); });
            menu.Items.Add("Open data folder", null, delegate { if (Directory.Exists(Program.Data)) Process.Start("explorer.exe", "\"" + Program.Data + "\""); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Quit", null, delegate { Quit(); });
            icon = new NotifyIcon { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath), Text = Program.Title, ContextMenuStrip = menu, Visible = true };
            icon.DoubleClick += delegate { Program.OpenPage(null); };
            // Logoff and shutdown use the same Quit path, so the host gets its quit request before
            // the tray goes away.
            SystemEvents.SessionEnding += delegate { Quit(); };
            // Deleting the old running.json keeps Watch from acting on a port left by an earlier
            // run. A missing or locked file is ignored.
            try { File.Delete(Path.Combine(Program.Data, "running.json")); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(Program.Root, "runtime\\pythonw.exe"), "\"" + Path.Combine(Program.Root, "app\\hosted.py") + "\"")
            {
                WorkingDirectory = Path.Combine(Program.Root, "app"),
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // If the start fails, the icon is hidden and the whole process ends at once, because
            // this runs before Application.Run has a loop to exit.
            try { host = Process.Start(start); }
            catch (Exception e)
            {
                Program.Show("Meridian could not start: " + e.Message + "\n\nIf antivirus blocked a file, see README.txt.");
                icon.Visible = false;
                Environment.Exit(1);
            }
            timer.Tick += Watch;
            timer.Start();
        }

        void Watch(object sender, EventArgs e)
        {
            // After an unrequested stop, exit code 10 and other nonzero codes get different
            // messages. A zero code or a requested quit closes without a message.
            if (host.HasExited)
            {
                timer.Stop();
                icon.Visible = false;
                if (!quitting && host.ExitCode != 0)
                    Program.Show(host.ExitCode == 10
                        ? "Meridian is already running from this folder."
                        : "Meridian stopped unexpectedly. Details are in data\\logs\\app.log inside the program folder.");
                ExitThread();
                return;
            }
            // Acts only on the first tick that sees a port. In background mode it just marks
            // opened, so the page never opens by itself later.
            if (!opened && Program.Port() != 0)
            {
                opened = true;
                if (background) return;
                Program.OpenPage(null);
            }
        }

        void Quit()
        {
            // Guard, because both the menu and SessionEnding can call this.
            if (quitting) return;
            quitting = true;
            timer.Stop();
            icon.Text = "Meridian Scheduler is quitting...";
            Program.Post("/api/host/quit");
            // Waits up to 30 s for the host to exit after the quit request, then kills it. Errors
            // from an already-exited process or a refused kill are ignored.
            if (!host.WaitForExit(30000))
            {
                try { host.Kill(); }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }
            icon.Visible = false;
            icon.Dispose();
            // Ends Application.Run in Main, which then leaves the using block and releases the
            // folder mutex.
            ExitThread();
        }
    }
}
