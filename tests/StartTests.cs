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
        readonly List<Process> started = new List<Process>();

        /// <summary>With hotkeys, the first-run setup counts as done and those keys call the window.</summary>
        public App(params string[] hotkeys)
        {
            Environment.SetEnvironmentVariable("CLIPSTOCK_HOME", Home);
            if (hotkeys.Length > 0)
                SettingsStore.Save(new AppSettings { FirstRunDone = true, DataDir = Data, Hotkeys = new List<string>(hotkeys) });
        }

        public Process Start(string args = "")
        {
            var psi = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClipStock.exe") + " " + args) { UseShellExecute = false };
            psi.EnvironmentVariables["CLIPSTOCK_HOME"] = Home;
            Process p = Process.Start(psi);
            started.Add(p);
            return p;
        }

        /// <summary>Started and past Startup: the stores are open.</summary>
        public Process StartReady()
        {
            Process p = Start();
            Assert.True(WaitFor(() => File.Exists(Path.Combine(SettingsStore.Load().DataDir, "snippets.json")), 40000), "the program did not start");
            Thread.Sleep(1500);
            return p;
        }

        public List<string> History()
        {
            var db = Json.Deserialize<HistoryDb>(FileUtil.ReadText(Path.Combine(Home, "local", "history", "history.json")));
            return db.Items.ConvertAll(h => h.Text);
        }

        public void Dispose()
        {
            foreach (Process p in started)
                if (!p.HasExited) { Start("20").WaitForExit(10000); break; }
            foreach (Process p in started)
                if (!p.WaitForExit(10000)) p.Kill();
        }

        public static bool WaitFor(Func<bool> done, int ms = 20000)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                try { if (done()) return true; } catch (IOException) { }
                Thread.Sleep(100);
            }
            return done();
        }

        public static string Run(string exe, string args)
        {
            var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true });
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
                Assert.True(App.WaitFor(() => (ok = App.Window(Lang.T("この設定ではじめる"))) != "", 40000), "no setup dialog");
                App.Run("xdotool", "mousemove --window " + ok + " 20 10 click 1");
                Assert.True(App.WaitFor(() => SettingsStore.Load().FirstRunDone));
                Assert.True(Directory.Exists(SettingsStore.Load().DataDir));
                Assert.False(first.HasExited);
                Thread.Sleep(1500);
                App.Copy("first copy");
                Assert.True(App.WaitFor(() => app.History().Count == 1));
                App.Copy("second copy");
                Assert.True(App.WaitFor(() => app.History().Count == 2));
                Assert.Equal(0, RunCommand(app, "20"));
                Assert.True(first.WaitForExit(10000));

                app.StartReady();
                Assert.Equal(0, RunCommand(app, "20"));
                Assert.Equal(new[] { "second copy", "first copy" }, app.History());
            }
        }

        static int RunCommand(App app, string code)
        {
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
                Assert.Equal("", App.Window(MainForm.AppName));
                Assert.Equal(0, RunCommand(app, "21"));
                Assert.True(App.WaitFor(() => App.Window(MainForm.AppName) != ""));
                Assert.False(first.HasExited);
            }
        }

        [Fact]
        public void TwoTapsOfTheDefaultCallKeyOpenTheWindowAndOneDoesNot()
        {
            using (var app = new App(new AppSettings().Hotkeys.ToArray()))   // double:Ctrl
            {
                app.StartReady();
                App.Run("xdotool", "key ctrl");
                Thread.Sleep(1500);
                Assert.Equal("", App.Window(MainForm.AppName));
                App.Run("xdotool", "key ctrl ctrl");
                Assert.True(App.WaitFor(() => App.Window(MainForm.AppName) != ""), "two Ctrl taps did not open the window");
            }
        }

        [Fact]
        public void AHotkeyOpensTheWindowAndAnEntryIsPastedIntoTheWindowInFront()
        {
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
                    Assert.True(App.WaitFor(() => App.Run("xdotool", "getwindowfocus getwindowname") == "tk"), "the target has no focus");
                    Thread.Sleep(500);
                    App.Run("xdotool", "key ctrl+shift+F9");
                    Assert.True(App.WaitFor(() => App.Window(MainForm.AppName) != ""), "the hotkey did not open the window");
                    Thread.Sleep(500);
                    App.Run("xdotool", "key 1");
                    Assert.True(App.WaitFor(() => File.ReadAllText(got) == "pasted entry"), "pasted: " + File.ReadAllText(got));
                    Assert.True(App.WaitFor(() => App.Window(MainForm.AppName) == ""), "the window stayed after the paste");
                }
                finally { target.Kill(); }
            }
        }
    }
}
