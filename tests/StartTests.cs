/*
 * Runs the built program as separate Mono processes on a private CLIPSTOCK_HOME and drives it
 * through the X display. App starts copies, waits for files the program writes, reads its history
 * file, and finds windows by title. The tests use xclip to copy, xdotool to press keys and click,
 * and /proc or pgrep to count processes. A second start given a number passes that command to the
 * running copy and exits. The tests use 20 to end the copy, 21 to show its window and 14 to open
 * settings. Dispose ends every copy so none outlives a test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ClipStock;
using Xunit;

namespace ClipStock.Tests
{
    /// <summary>
    /// The program as a user starts it (ClipStock.exe under Mono, beside the Windows stand-in), with its
    /// own CLIPSTOCK_HOME, driven with xdotool and xclip on the test's X display.
    /// </summary>
    sealed class App : IDisposable
    {
        public readonly string Home = Path.Combine(Path.GetTempPath(), "clipstock-test-" + Guid.NewGuid().ToString("N"));
        public string Data { get { return Path.Combine(Home, "data"); } }
        /// <summary>
        /// Not readonly: the update test points it at a copied folder.
        /// </summary>
        public string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClipStock.exe");
        /// <summary>
        /// Every process started through Start, so that Dispose can end them all.
        /// </summary>
        readonly List<Process> started = new List<Process>();

        /// <summary>With hotkeys, the first-run setup counts as done and those keys call the window.</summary>
        public App(params string[] hotkeys)
        {
            // Set in the test process too, so that SettingsStore calls here read and write the
            // same home as the child.
            Environment.SetEnvironmentVariable("CLIPSTOCK_HOME", Home);
            // With no hotkeys nothing is saved, and the program starts as a first run with its
            // setup dialog.
            if (hotkeys.Length > 0)
                SettingsStore.Save(new AppSettings { FirstRunDone = true, DataDir = Data, Hotkeys = new List<string>(hotkeys) });
        }

        public Process Start(string args = "")
        {
            var psi = new ProcessStartInfo("mono", Exe + " " + args) { UseShellExecute = false };
            // Passed to the child explicitly so the child uses this App's home.
            psi.EnvironmentVariables["CLIPSTOCK_HOME"] = Home;
            Process p = Process.Start(psi);
            started.Add(p);
            return p;
        }

        /// <summary>Started and past Startup: the stores are open.</summary>
        public Process StartReady()
        {
            Process p = Start();
            // The snippets file appearing in the configured data folder marks startup as done.
            // Mono startup gets up to 40 seconds.
            Assert.True(WaitFor(() => File.Exists(Path.Combine(SettingsStore.Load().DataDir, "snippets.json")), 40000), "the program did not start");
            // A margin after the file appears, before the test starts sending input.
            Thread.Sleep(1500);
            return p;
        }

        public List<string> History()
        {
            // History lives under home/local/history and is read straight from disk, so it
            // reflects only what the program has already saved.
            var db = Json.Deserialize<HistoryDb>(FileUtil.ReadText(Path.Combine(Home, "local", "history", "history.json")));
            return db.Items.ConvertAll(h => h.Text);
        }

        public void Dispose()
        {
            // One command 20 ends the running copy, so it is sent only once. Its own start is
            // added to the list and waited for below.
            foreach (Process p in started)
                if (!p.HasExited) { Start("20").WaitForExit(10000); break; }
            // Any copy still running after 10 seconds is killed.
            foreach (Process p in started)
                if (!p.WaitForExit(10000)) p.Kill();
        }

        public static bool WaitFor(Func<bool> done, int ms = 20000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                // An IOException, for example a file still being written, counts as not done yet,
                // and polling goes on every 100 ms.
                try { if (done()) return true; } catch (IOException) { }
                Thread.Sleep(100);
            }
            // One last check after the timeout. An IOException here is not caught.
            return done();
        }

        public static string Run(string exe, string args)
        {
            var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read to the end before waiting, so a full pipe cannot block the child.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output.Trim();
        }

        /// <summary>Another program copies text.</summary>
        public static void Copy(string text)
        {
            // xclip stays behind to serve the copy, holding any output pipe open, so none is read.
            var p = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard") { UseShellExecute = false, RedirectStandardInput = true });
            p.StandardInput.Write(text);
            p.StandardInput.Close();
            p.WaitForExit();
        }

        /// <summary>The X window that shows this name, or "" when none is visible.</summary>
        public static string Window(string name)
        {
            // xdotool's own name search does not match Japanese titles, so each title is read.
            string all = Run("sh", "-c \"for w in $(xdotool search --onlyvisible --name ''); do echo $w $(xdotool getwindowname $w); done\"");
            // Each output line is a window id, a space and its title. The id of the first title
            // that ends with the name is returned.
            foreach (string line in all.Split('\n'))
                if (line.EndsWith(" " + name)) return line.Substring(0, line.IndexOf(' '));
            return "";
        }
    }

    public class StartTests
    {
        [Fact]
        public void FirstStartAsksForTheFolderThenCopiesAreKeptNewestFirstAcrossARestart()
        {
            using (var app = new App())
            {
                Process first = app.Start();
                string ok = "";
                // Without saved settings the first start shows the setup dialog; clicking into its
                // start button's window accepts it.
                Assert.True(App.WaitFor(() => (ok = App.Window(Lang.T("この設定ではじめる"))) != "", 40000), "no setup dialog");
                App.Run("xdotool", "mousemove --window " + ok + " 20 10 click 1");
                // Accepting saves FirstRunDone, creates the data folder and keeps the process
                // running.
                Assert.True(App.WaitFor(() => SettingsStore.Load().FirstRunDone));
                Assert.True(Directory.Exists(SettingsStore.Load().DataDir));
                Assert.False(first.HasExited);
                Thread.Sleep(1500);
                App.Copy("first copy");
                // Each copy by another program adds one history entry.
                Assert.True(App.WaitFor(() => app.History().Count == 1));
                App.Copy("second copy");
                Assert.True(App.WaitFor(() => app.History().Count == 2));
                Assert.Equal(0, RunCommand(app, "20"));
                // Command 20 returns exit code 0 to the second start and ends the first copy.
                Assert.True(first.WaitForExit(10000));

                app.StartReady();
                Assert.Equal(0, RunCommand(app, "20"));
                // History survives the restart, newest first.
                Assert.Equal(new[] { "second copy", "first copy" }, app.History());
            }
        }

        static int RunCommand(App app, string code)
        {
            // The second start returns its exit code, which the tests expect to be 0 for a handled
            // command.
            Process second = app.Start(code);
            Assert.True(second.WaitForExit(10000), "the second start did not end");
            return second.ExitCode;
        }

        [Fact]
        public void ASecondStartShowsTheRunningWindowAndEnds()
        {
            Assert.Equal(10, Program.CommandOf(new[] { "/updated" }));
            using (var app = new App("Insert"))
            {
                Process first = app.StartReady();
                // A started copy shows no window until it is called.
                Assert.Equal("", App.Window(MainForm.AppName));
                Assert.Equal(0, RunCommand(app, "21"));
                Assert.True(App.WaitFor(() => App.Window(MainForm.AppName) != ""));
                Assert.False(first.HasExited);
            }
        }

        [Fact]
        public void TwoTapsOfTheDefaultCallKeyOpenTheWindowAndOneDoesNot()
        {
            // The default settings' hotkeys, so the test exercises the key a first-run user gets.
            using (var app = new App(new AppSettings().Hotkeys.ToArray()))   // double:Ctrl
            {
                app.StartReady();
                App.Run("xdotool", "key ctrl");
                // Gives a single tap time to wrongly open the window before the check.
                Thread.Sleep(1500);
                Assert.Equal("", App.Window(MainForm.AppName));
                // Both taps are sent in one xdotool call, so they come close together.
                App.Run("xdotool", "key ctrl ctrl");
                Assert.True(App.WaitFor(() => App.Window(MainForm.AppName) != ""), "two Ctrl taps did not open the window");
            }
        }

        [Fact]
        public void AHotkeyOpensTheWindowAndAnEntryIsPastedIntoTheWindowInFront()
        {
            // The target program writes its field's text into this file on every change.
            string got = Path.GetTempFileName();
            using (var app = new App("Ctrl+Shift+F9"))
            {
                app.StartReady();
                App.Copy("pasted entry");
                Assert.True(App.WaitFor(() => app.History().Count == 1));
                // Another program with a text field holds the focus; it writes down what the field holds.
                Process target = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-c \"import tkinter as t;r=t.Tk();v=t.StringVar();e=t.Entry(r,textvariable=v);e.pack();"
                    + "v.trace_add('write',lambda *a:open(r'" + got + "','w').write(v.get()));r.after(300,e.focus_force);r.mainloop()\"") { UseShellExecute = false });
                try
                {
                    // "tk" is the title of the Tk root window, so the target holds the focus.
                    Assert.True(App.WaitFor(() => App.Run("xdotool", "getwindowfocus getwindowname") == "tk"), "the target has no focus");
                    Thread.Sleep(500);
                    App.Run("xdotool", "key ctrl+shift+F9");
                    Assert.True(App.WaitFor(() => App.Window(MainForm.AppName) != ""), "the hotkey did not open the window");
                    Thread.Sleep(500);
                    // Key 1 picks the first entry, the copied text, which is pasted into the
                    // window that had the focus before.
                    App.Run("xdotool", "key 1");
                    Assert.True(App.WaitFor(() => File.ReadAllText(got) == "pasted entry"), "pasted: " + File.ReadAllText(got));
                    // The window closes after the paste.
                    Assert.True(App.WaitFor(() => App.Window(MainForm.AppName) == ""), "the window stayed after the paste");
                }
                finally { target.Kill(); }
            }
        }

        [Fact]
        public void AStagedNewerBuildIsAppliedAtTheNextStart()
        {
            using (var app = new App("Insert"))
            {
                // The program runs from its own copy of the folder, which the update rewrites.
                string bin = Directory.CreateDirectory(Path.Combine(app.Home, "bin")).FullName;
                // Copies the exe, along with any file whose name contains it, and the native .so
                // libraries, so the copy can run from its own folder.
                foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                    if (f.Contains("ClipStock.exe") || f.EndsWith(".so")) File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
                app.Exe = Path.Combine(bin, "ClipStock.exe");
                // Staged as Updater.Download leaves it: the new exe, then ready.json naming its version.
                string staged = Directory.CreateDirectory(Path.Combine(app.Home, "local", "update")).FullName;
                // The new build is the current exe with extra bytes appended. It still runs, and
                // the byte comparison below can tell it apart.
                var build = new List<byte>(File.ReadAllBytes(app.Exe));
                build.AddRange(System.Text.Encoding.ASCII.GetBytes("build 1.7.0"));
                File.WriteAllBytes(Path.Combine(staged, "ClipStock.new.exe"), build.ToArray());
                // The first line of ready.json is the version, and the rest is release notes.
                File.WriteAllText(Path.Combine(staged, "ready.json"), "1.7.0\nnotes");

                // This start applies the update and exits by itself.
                Assert.True(app.Start().WaitForExit(20000), "the old build kept running");
                // The exe is replaced byte for byte, and the staging folder is emptied.
                Assert.Equal(build.ToArray(), File.ReadAllBytes(app.Exe));
                Assert.Empty(Directory.GetFiles(staged));
                // The new build runs: started with /updated, its start removes the renamed old exe.
                Assert.NotEqual("", App.Run("pgrep", "-f \"" + app.Exe + " /updated\""));
                Assert.True(App.WaitFor(() => !File.Exists(app.Exe + ".old") && File.Exists(Path.Combine(app.Data, "snippets.json")), 40000), "the new build did not start");
                Thread.Sleep(1500);
                Assert.Equal(0, RunCommand(app, "20"));
                // Empty pgrep output means no process with this exe path is left.
                Assert.True(App.WaitFor(() => App.Run("pgrep", "-f \"" + app.Exe + "\"") == ""), "the new build did not end");
            }
        }
    }

    public class PixelThemeTests
    {
        /// <summary>The running copies of the program that use this app's home.</summary>
        static int Running(App app)
        {
            int n = 0;
            // An exact "CLIPSTOCK_HOME=home" entry followed by NUL is required, so a home path
            // that merely starts the same way does not count. Processes that end or cannot be read
            // during the scan are skipped.
            foreach (string d in Directory.GetDirectories("/proc"))
                try { if (File.ReadAllText(d + "/cmdline").Contains("ClipStock.exe") && File.ReadAllText(d + "/environ").Contains("CLIPSTOCK_HOME=" + app.Home + "\0")) n++; }
                catch (Exception) { }
            return n;
        }

        [Fact]
        public void ThePixelThemeStartsAndOpensTheWindow()
        {
            using (var app = new App("Insert"))
            {
                AppSettings s = SettingsStore.Load();
                // The theme is saved before the start, so the program starts with the pixel theme.
                s.ThemeName = "famicom";
                SettingsStore.Save(s);
                Process first = app.StartReady();
                Assert.True(app.Start("21").WaitForExit(10000));
                Assert.True(App.WaitFor(() => App.Window(MainForm.AppName) != ""));
                Assert.False(first.HasExited);
            }
        }

        [Fact]
        public void ARestartFromTheSettingsDialogLeavesOneProcess()
        {
            using (var app = new App("Insert"))
            {
                Process first = app.StartReady();
                // Command 14 opens the settings dialog in the running copy.
                Assert.True(app.Start("14").WaitForExit(10000));
                string dialog = "";
                Assert.True(App.WaitFor(() => (dialog = App.Window(Lang.T("▶こぴぺ 設定"))) != ""), "no settings dialog");
                Thread.Sleep(1000);
                App.Run("xdotool", "mousemove --window " + dialog + " 236 284 click 1");   // ファミコン風 on the view page
                // Clicks into the window titled with "保存" to save. Saving the theme change
                // restarts the program.
                App.Run("xdotool", "mousemove --window " + App.Window(Lang.T("保存")) + " 20 10 click 1");
                // The old process ends, and the new theme is saved.
                Assert.True(first.WaitForExit(20000), "the old process stayed");
                Assert.Equal("famicom", SettingsStore.Load().ThemeName);
                // Exactly one copy runs after the restart.
                Assert.True(App.WaitFor(() => Running(app) == 1), Running(app) + " processes");
                Thread.Sleep(2000);
                // The restarted copy handles command 21, so it holds the single instance.
                Assert.True(app.Start("21").WaitForExit(10000), "the restarted process does not hold the instance");
                Assert.True(App.WaitFor(() => App.Window(MainForm.AppName) != "", 40000));
                Assert.True(app.Start("20").WaitForExit(10000));
                // Command 20 ends the restarted copy as well.
                Assert.True(App.WaitFor(() => Running(app) == 0), "the restarted process did not end");
            }
        }
    }
}
