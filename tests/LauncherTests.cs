/*
 * Drives the launcher end to end. Each test copies the built exe and the stubs folder's runtime
 * and app into a fresh temp folder, starts the exe under mono there, and checks the results
 * through exit codes, the data folder, the app log and X windows found with xdotool. Run starts
 * every child with HOME set to its working folder and the stubs folder first on PATH. Start also
 * records the child for Dispose to kill, and Exe also collects its stdout lines into one shared
 * buffer. Port and Post reach the host through data/running.json and data/access.key, and Until
 * polls with a bounded wait instead of a fixed sleep.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The tests share one X display, one tray and the keyboard.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeridianScheduler.Tests
{
    // Each test runs the real exe with mono in a fresh program folder: the build output plus the
    // stand-ins from stubs/.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// BaseDirectory is the test build output, and Stubs climbs four folders up from it to the
        /// stubs folder, so it holds only while the output stays that deep.
        /// </summary>
        static readonly string Build = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Stubs = Path.GetFullPath(Path.Combine(Build, "../../../../stubs"));
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so every test instance gets its own
        /// folder and the pkill pattern in Dispose matches only that test's processes.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "meridian-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled by event threads of every process started through Exe, so each writer and reader
        /// locks it.
        /// </summary>
        readonly StringBuilder output = new StringBuilder();
        readonly List<Process> started = new List<Process>();

        public LauncherTests()
        {
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(Build, "MeridianScheduler.exe"), Path.Combine(dir, "MeridianScheduler.exe"));
            // Waits for the copy so the folder is complete before the test body starts.
            Run("cp", "-r " + Stubs + "/runtime " + Stubs + "/app " + dir).WaitForExit();
        }

        public void Dispose()
        {
            // Kills only children recorded by Start that still run; processes they spawned are
            // left to the pkill below.
            foreach (Process p in started) if (!p.HasExited) p.Kill();
            // The hosts are the processes whose command line names this folder.
            Run("pkill", "-f " + dir).WaitForExit();
            // Deletes recursively only after both kills, since running processes could still write
            // into data.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void QuitWithNothingRunningEndsAtOnceAndStartsNothing()
        {
            // Exit code 0 together with no data folder shows that --quit created nothing when no
            // host ran.
            Exited(Exe("--quit"), 0);
            Assert.False(Directory.Exists(Data("")));
        }

        [Fact]
        public void PickWritesTheChosenPathAsUtf8OrNothing()
        {
            string folder = Path.Combine(dir, "pick"), accented = Path.Combine(folder, "café.py");
            Directory.CreateDirectory(folder);
            File.WriteAllText(accented, "");
            // xdotool types no letter outside ASCII: open the folder, then double-click its first row.
            Assert.Equal(accented, Pick(w => X("type '" + folder + "'") + X("key Return") + X("mousemove --window " + w + " 140 46 click --repeat 2 1")));
            // Escape cancels the dialog, and the program must then write nothing, so stdout is the
            // empty string.
            Assert.Equal("", Pick(w => X("key Escape")));
        }

        string Pick(Func<string, string> choose)
        {
            // Started through Start and not Exe, so no event handler drains stdout and Pick can
            // read the raw bytes afterwards.
            Process p = Start("mono", "MeridianScheduler.exe --pick", dir);
            string w = "";
            // Assigns w inside the predicate, so the window id from the last poll is kept.
            Until(() => (w = X("search --onlyvisible --name \"Choose a script to schedule\"")) != "", "no file dialog");
            // Fixed pauses give the dialog time to finish drawing and to take focus before any
            // keys are sent.
            Thread.Sleep(2000);
            X("windowfocus " + w);
            Thread.Sleep(500);
            choose(w);
            Exited(p, 0);
            // Decodes the raw bytes as UTF-8 here, so the accented name matches only if the
            // program wrote UTF-8.
            MemoryStream bytes = new MemoryStream();
            p.StandardOutput.BaseStream.CopyTo(bytes);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        [Fact]
        public void BackgroundStartsTheHostAndOpensNoPage()
        {
            Process p = HostUp("--background");
            // The ticket request must succeed with the key. After three seconds the log must count
            // exactly one ticket, the test's own, which shows --background opened no page.
            Assert.Contains("\"ticket\"", Post("/api/session/ticket"));
            Thread.Sleep(3000);
            Assert.Equal(1, Tickets());
            Post("/api/host/quit");
            Exited(p, 0);
        }

        [Fact]
        public void PlainStartOpensThePageOnceTheHostIsUp()
        {
            Process p = HostUp("");
            CloseMessage();
            // The single ticket counted here is the one the plain start took for its page.
            Assert.Equal(1, Tickets());
            Post("/api/host/quit");
            Exited(p, 0);
        }

        [Fact]
        public void SecondStartInTheSameProcessStopsTheFirstWithQuit()
        {
            // Mono's named mutex is seen only inside one process, so this harness starts the program twice in one.
            File.WriteAllText(Path.Combine(dir, "Harness.cs"), @"using System; using System.IO; using System.Threading;
static class Harness {
    static Thread Call(string arg) {
        Thread t = new Thread(() => Console.Write(arg + ""="" + System.Reflection.Assembly.LoadFrom(""MeridianScheduler.exe"").EntryPoint.Invoke(null, new object[] { new[] { arg } }) + "" ""));
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return t;
    }
    static void Main() {
        Thread first = Call(""--background"");
        while (!File.Exists(""data/running.json"")) Thread.Sleep(200);
        Call(""--quit"").Join();
        first.Join();
    }
}");
            // Compiled in the program folder, so LoadFrom finds MeridianScheduler.exe by its
            // relative path.
            Run("mcs", "Harness.cs", dir).WaitForExit();
            Process p = Start("mono", "Harness.exe", dir);
            Exited(p, 0);
            // Each call prints "arg=result ". --quit must return 0 first, then the first call,
            // stopped by it, must also return 0.
            Assert.Equal("--quit=0 --background=0 ", p.StandardOutput.ReadToEnd());
            Assert.False(File.Exists(Data("running.json")));
            Assert.Contains("stopped", Log());
        }

        [Fact]
        public void TrayEndsWithAMessageWhenTheHostEndsByItself()
        {
            // Starts a host outside the launcher and waits for its running.json; the launcher
            // started after it must show a message and exit 0.
            Start(Path.Combine(dir, "runtime/pythonw.exe"), "app/hosted.py", dir);
            Until(() => Port() != 0, "the first host did not come up");
            Process p = Exe("--background");
            CloseMessage();
            Exited(p, 0);
        }

        [Fact]
        public void BrokenProgramFolderEndsWithAMessage()
        {
            // First the runtime is present but not executable, then it is missing; both cases must
            // show a message and exit 1.
            Run("chmod", "-x " + dir + "/runtime/pythonw.exe").WaitForExit();
            Process p = Exe("");
            CloseMessage();
            Exited(p, 1);
            File.Delete(Path.Combine(dir, "runtime/pythonw.exe"));
            p = Exe("");
            CloseMessage();
            Exited(p, 1);
        }

        [Fact]
        public void TrayOpenHelpAndDoubleClickEachOpenAPage()
        {
            TrayUp();
            Menu(1);
            CloseMessage();
            Assert.Equal(1, Tickets());
            Menu(2);
            CloseMessage();
            Assert.Equal(2, Tickets());
            // Double-clicks the same point where TrayUp places the icon.
            X("mousemove 12 12 click --repeat 2 1");
            CloseMessage();
            Assert.Equal(3, Tickets());
        }

        [Fact]
        public void TrayOpenDataFolderShowsTheDataFolder()
        {
            TrayUp();
            Menu(3);
            // Polls the shared output until access.key is listed before running.json, then
            // requires the output to begin with the data folder's path on a line of its own.
            Until(() => { lock (output) return Regex.IsMatch(output.ToString(), "access.key\n(.*\n)*running.json"); }, "explorer.exe did not list the data folder");
            Assert.StartsWith(Data("") + "\n", output.ToString());
        }

        [Fact]
        public void TrayQuitStopsTheHostAndEnds()
        {
            Process p = TrayUp();
            Menu(4);
            Exited(p, 0);
            // The tray quit must have gone through the host's quit endpoint and left no
            // running.json.
            Assert.Contains("POST /api/host/quit", Log());
            Assert.False(File.Exists(Data("running.json")));
        }

        string Data(string name) => Path.Combine(dir, "data", name);

        string Log() => File.ReadAllText(Data("logs/app.log"));

        /// <summary>
        /// Counts only ticket requests answered 200, for either HTTP/1.x version.
        /// </summary>
        int Tickets() => Regex.Matches(Log(), "POST /api/session/ticket HTTP/1.\\d\" 200").Count;

        int Port()
        {
            // Takes the first run of digits in running.json as the port; a missing file raises an
            // IOException and gives 0, meaning the host is not up.
            try { return int.Parse(Regex.Match(File.ReadAllText(Data("running.json")), "\\d+").Value); }
            catch (IOException) { return 0; }
        }

        string Post(string path)
        {
            using (WebClient client = new WebClient())
            {
                // Sends the key file's whole text as it is, without trimming.
                client.Headers["X-Meridian-Key"] = File.ReadAllText(Data("access.key"));
                return client.UploadString("http://127.0.0.1:" + Port() + path, "");
            }
        }

        static Process Run(string file, string args, string cwd = "/")
        {
            ProcessStartInfo start = new ProcessStartInfo(file, args) { WorkingDirectory = cwd, UseShellExecute = false, RedirectStandardOutput = true };
            // MONO_IOMAP=all makes mono ignore case and backslashes in paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Mono's file dialog keeps its last folder under HOME: each program folder gets its own.
            start.EnvironmentVariables["HOME"] = cwd;
            // Stubs comes first, so its commands are found before the system's.
            start.EnvironmentVariables["PATH"] = Stubs + ":" + start.EnvironmentVariables["PATH"];
            return Process.Start(start);
        }

        Process Start(string file, string args, string cwd)
        {
            Process p = Run(file, args, cwd);
            started.Add(p);
            return p;
        }

        Process Exe(string args)
        {
            Process p = Start("mono", "MeridianScheduler.exe " + args, dir);
            // Each line received is appended with a newline under the same lock that readers take.
            p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            return p;
        }

        Process HostUp(string args)
        {
            Process p = Exe(args);
            Until(() => Port() != 0, "the host did not come up");
            return p;
        }

        // Gives the display a system tray, with the launcher's icon at its left end.
        Process TrayUp()
        {
            // A 100 by 30 pixel panel at the top left puts the first icon under (12,12), where
            // Menu and the double-click aim.
            Start("trayer", "--edge top --align left --widthtype pixel --width 100 --heighttype pixel --height 30", "/");
            Process p = HostUp("--background");
            // Gives the icon time to dock before any click.
            Thread.Sleep(2000);
            return p;
        }

        static void Menu(int downs)
        {
            // Button 3 is a right-click, which opens the icon's menu.
            X("mousemove 12 12 click 3");
            Thread.Sleep(1000);
            // Insert with a count repeats " Down"; for example 3 gives "key Down Down Down
            // Return", which picks the third item.
            X("key" + new StringBuilder().Insert(0, " Down", downs) + " Return");
        }

        static string X(string args)
        {
            Process p = Run("xdotool", args);
            // Reads all output before WaitForExit, so a full pipe cannot stall xdotool.
            string text = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return text;
        }

        static void Until(Func<bool> done, string what)
        {
            // At most 100 polls 300 ms apart, about 30 seconds, followed by one final check so the
            // assert reports the last state.
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(300);
            Assert.True(done(), what);
        }

        static void Exited(Process p, int code)
        {
            // A 40-second limit makes a launcher that hangs fail with a message and not block the
            // run.
            Assert.True(p.WaitForExit(40000), "the launcher did not end");
            Assert.Equal(code, p.ExitCode);
        }

        // Waits for a window of the launcher's to show, then closes the newest with Return.
        static void CloseMessage()
        {
            string found = "", search = "search --onlyvisible --name \"Meridian Automation Scheduler\"";
            Until(() => (found = X(search)) != "", "no message window");
            // xdotool prints one id per line; the text after the last newline is focused and sent
            // Return in the same call.
            X("windowfocus " + found.Substring(found.LastIndexOf('\n') + 1) + " key Return");
            // Waits until no window with that name remains.
            Until(() => X(search) == "", "the message window stayed");
        }
    }
}
