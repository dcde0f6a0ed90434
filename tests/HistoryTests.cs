/*
 * Tests a clipboard history program at two levels: HistoryStore and FormatRule are driven directly
 * against temporary folders, while HistoryJobTests runs whole user jobs through a real MainForm.
 * The job tests send every body through one shared STA thread fed by a queue. Each body starts its
 * forms against a fresh CLIPSTOCK_HOME, and copies come from a separate python3 process that owns
 * the X CLIPBOARD selection. Reflection reaches private fields and methods of the form, its
 * controls and dialogs to press keys, read rows and stop timers. Process-wide state the program
 * changes (theme, renderer, environment variable, child processes) is saved before each job and
 * restored or ended after it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using ClipStock;
using Xunit;

namespace ClipStock.Tests
{
    /// <summary>
    /// Each test builds its stores on a new temporary folder, so tests never share history files.
    /// </summary>
    public class HistoryStoreTests
    {
        /// <summary>
        /// A GUID in the name keeps repeated or parallel runs apart, and the folder exists before
        /// any store is pointed at it.
        /// </summary>
        static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "cs-hist-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Two calls with the same colour give identical pixels and different colours give
        /// different images, which is what the deduplication and trimming checks rely on.
        /// </summary>
        static Bitmap Pic(Color c)
        {
            var b = new Bitmap(4, 3);
            using (var g = Graphics.FromImage(b)) g.Clear(c);
            return b;
        }

        [Fact]
        public void TextKeepsNewestFirstWithinTheMaximumAndSurvivesReload()
        {
            string dir = TempDir();
            var h = new HistoryStore(dir);
            h.Load();
            for (int i = 1; i <= 12; i++) h.AddText("t" + i, "xclip", 10);
            h.AddText("t5", "xclip", 10);   // a repeat moves to the top, not in twice
            h.Save();
            // A second store on the same folder proves the order came from disk, not from the
            // first store's memory.
            var again = new HistoryStore(dir);
            again.Load();
            // Worked trace: twelve adds with a maximum of 10 drop t1 and t2, leaving t12 down to
            // t3; adding t5 again lifts it to the top without growing the list, which gives these
            // ten names.
            Assert.Equal(new[] { "t5", "t12", "t11", "t10", "t9", "t8", "t7", "t6", "t4", "t3" },
                again.Db.Items.Select(x => x.Text).ToArray());
        }

        [Fact]
        public void DamagedFileFallsBackToBakButClearedHistoryStaysCleared()
        {
            string dir = TempDir();
            var h = new HistoryStore(dir);
            h.AddText("a", "", 10); h.Save();
            h.AddText("b", "", 10); h.Save();   // history.json.bak now holds "a"
            // An unreadable main file forces Load to fall back to the backup copy.
            File.WriteAllText(h.MainPath, "{broken");
            var r = new HistoryStore(dir);
            r.Load();
            Assert.Equal("a", r.Db.Items.Single().Text);
            // After a clear and SaveAndPurge, breaking the main file again must not bring "a" back
            // from the older backup: a deliberately emptied history has to win over the fallback.
            r.Clear(false);
            r.SaveAndPurge();
            File.WriteAllText(r.MainPath, "{broken");
            var c = new HistoryStore(dir);
            c.Load();
            Assert.Empty(c.Db.Items);
        }

        [Fact]
        public void ImagesAreStoredOnceTrimmedToTheImageLimitAndDroppedWhenTheirFileIsGone()
        {
            string dir = TempDir();
            var h = new HistoryStore(dir);
            HistoryItem red = h.AddImage(Pic(Color.Red), "a.png", 100, 2);
            // The same picture again returns the existing entry object rather than adding a new
            // one.
            Assert.Same(red, h.AddImage(Pic(Color.Red), "", 100, 2));
            HistoryItem green = h.AddImage(Pic(Color.Green), "", 100, 2);
            HistoryItem text = h.AddText("text", "", 100);
            HistoryItem blue = h.AddImage(Pic(Color.Blue), "", 100, 2);
            // Trace with an image limit of 2: adding blue makes three images, so red, the oldest,
            // is dropped and its file deleted; the text entry does not count toward the limit, and
            // two image files remain.
            Assert.Equal(new[] { blue, text, green }, h.Db.Items);
            Assert.False(File.Exists(h.ImagePath(red)));
            Assert.Equal(2, Directory.GetFiles(h.ImageDir).Length);

            h.Save();
            // Removing green's file on disk makes the reload drop that entry, leaving blue and
            // text by Id.
            File.Delete(h.ImagePath(green));
            var r = new HistoryStore(dir);
            r.Load();
            Assert.Equal(new[] { blue.Id, text.Id }, r.Db.Items.Select(x => x.Id).ToArray());
            // Clear(true) here removes the text entry but keeps the image entry blue.
            r.Clear(true);
            Assert.Equal(blue.Id, r.Db.Items.Single().Id);
        }
    }

    public class FormatRuleTests
    {
        /// <summary>
        /// Each row names a default rule by its index in Defaults(), so reordering the defaults
        /// breaks these cases. The rows show rule 0 trimming ordinary and ideographic spaces and
        /// line breaks at both ends, 1 joining lines and trimming, 2 dropping blank and
        /// whitespace-only lines, 3 turning full-width letters, digits, space and symbols to
        /// half-width, and 4 prefixing each line.
        /// </summary>
        [Theory]
        [InlineData(0, " \u3000a b\r\n", "a b")]
        [InlineData(1, " a\r\nb\nc ", "abc")]
        [InlineData(2, "\r\na\r\n \r\n\r\nb", "a\r\nb")]
        [InlineData(3, "ＡＢ１　！～", "AB1 !~")]
        [InlineData(4, "a\nb", "> a\n> b")]
        public void DefaultRulesFormatText(int rule, string input, string expected)
        {
            Assert.Equal(expected, FormatRule.Defaults()[rule].Apply(input));
        }

        [Theory]
        [InlineData("(", "x", "a(b", "a(b")]          // a bad pattern leaves the text as it was
        [InlineData(",\\s*", "\\n", "a, b", "a\r\nb")] // \n in the replacement is a line break
        public void FindAndReplace(string find, string replace, string input, string expected)
        {
            // A rule with only Find and Replace set is applied on its own, without going through
            // Defaults().
            Assert.Equal(expected, new FormatRule { Find = find, Replace = replace }.Apply(input));
        }
    }

    /// <summary>
    /// The jobs as the program joins them: MainForm starts the way Program.Main starts it (settings
    /// from CLIPSTOCK_HOME; Show runs Startup and leaves it in the tray) on one STA thread with a
    /// WinForms context, and copies come from another program (a small X client).
    /// </summary>
    public class HistoryJobTests
    {
        /// <summary>
        /// Flags used throughout to reach private as well as public instance members of the
        /// program's forms and controls.
        /// </summary>
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Bodies for the single UI thread; GetConsumingEnumerable blocks that thread until a body
        /// arrives, so bodies run one at a time in the order added.
        /// </summary>
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        /// <summary>
        /// Copier processes started by Copy; the cleanup in OnUi kills and clears them after each
        /// body, so each body sees only its own.
        /// </summary>
        static readonly List<Process> copiers = new List<Process>();

        /// <summary>
        /// Runs once for the class. The thread sets a WinForms synchronization context before
        /// taking work, so controls and callbacks made by the bodies have one; IsBackground lets
        /// the test process exit while the thread waits on the queue, and STA is what the clipboard
        /// and WinForms controls need.
        /// </summary>
        static HistoryJobTests()
        {
            var t = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action a in work.GetConsumingEnumerable()) a();
            });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        /// Runs body on the UI thread and blocks the caller until the body and its cleanup finish.
        /// The start function passed to body points CLIPSTOCK_HOME at one temp folder per OnUi, so
        /// a second start in the same body reads the settings and data the first one saved, which
        /// is how a restart is tested.
        /// </summary>
        static void OnUi(Action<Func<Action<AppSettings>, MainForm>> body)
        {
            Exception err = null;
            var started = new List<MainForm>();
            // Captured here and put back after done.Wait, so one job's theme and renderer do not
            // leak into the next.
            Palette p = Theme.P;
            float scale = Theme.Scale;
            ToolStripRenderer renderer = ToolStripManager.Renderer;
            string home = Environment.GetEnvironmentVariable("CLIPSTOCK_HOME");
            string dir = Path.Combine(Path.GetTempPath(), "cs-job-" + Guid.NewGuid().ToString("N"));
            var done = new ManualResetEventSlim();
            work.Add(() =>
            {
                try
                {
                    body(set =>
                    {
                        Environment.SetEnvironmentVariable("CLIPSTOCK_HOME", dir);
                        var s = SettingsStore.Load();
                        // FirstRunDone is false only the first time in this folder; the defaults
                        // switch off the ticker, updates, autostart, exclusions, auto paste and
                        // hotkeys and keep data under the temp folder.
                        if (!s.FirstRunDone)
                        {
                            s.FirstRunDone = true; s.DataDir = Path.Combine(dir, "data");
                            s.ShowSaleTicker = false; s.AutoUpdate = false; s.StartWithWindows = false;
                            s.ExcludeApps = ""; s.AutoPaste = false; s.Hotkeys.Clear();
                        }
                        // set runs after the defaults, so a test's own choices override them.
                        if (set != null) set(s);
                        SettingsStore.Save(s);
                        var f = new MainForm();
                        f.Show();
                        started.Add(f);
                        return f;
                    });
                }
                catch (Exception e) { err = e; }
                // Cleanup runs whether the body passed or threw: each form is exited, loses its
                // timers so no tick fires into a disposed form, and is disposed; errors are
                // swallowed so they cannot replace the body's own failure.
                foreach (var f in started)
                    try { Call(f, "ExitAppNoQuit"); StopTimers(f); f.Dispose(); } catch { }
                // Copiers still owning the clipboard are killed so the next job starts with no
                // stale owner.
                foreach (var c in copiers)
                    try { if (!c.HasExited) c.Kill(); c.Dispose(); } catch { }
                copiers.Clear();
                done.Set();
            });
            done.Wait();
            Theme.P = p; Theme.Scale = scale; Theme.InitFonts();
            ToolStripManager.Renderer = renderer;
            Environment.SetEnvironmentVariable("CLIPSTOCK_HOME", home);
            // Rethrows the body's exception on the test thread with its original stack trace, so
            // xUnit reports the real failing assert.
            if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
        }

        /// <summary>The program never ends its timers (the process does); a test has to.</summary>
        static void StopTimers(Control c)
        {
            foreach (FieldInfo fi in c.GetType().GetFields(Any))
            {
                var t = fi.FieldType == typeof(System.Windows.Forms.Timer) ? (IDisposable)fi.GetValue(c) : null;
                if (t != null) t.Dispose();
            }
            foreach (Control child in c.Controls) StopTimers(child);
        }

        /// <summary>
        /// Invokes an instance method by name whatever its access; args are passed as given, so
        /// they must match the parameters in number and type.
        /// </summary>
        static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, Any).Invoke(o, args);
        }

        /// <summary>
        /// A wrong name makes GetField return null, and the call then throws instead of returning a
        /// default.
        /// </summary>
        static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, Any).GetValue(o);
        }

        /// <summary>
        /// Pushes a key through the form's ProcessCmdKey with an empty Message, the path WinForms
        /// uses for command keys, without needing focus or a real keyboard event.
        /// </summary>
        static void Key(MainForm f, Keys k)
        {
            Call(f, "ProcessCmdKey", new Message(), k);
        }

        /// <summary>
        /// Runs the message loop in 15 ms steps until done() is true or ms passes, then once more
        /// for work queued by the last step; it never throws on timeout, so the following assert
        /// reports the failure.
        /// </summary>
        static void Pump(Func<bool> done, int ms = 4000)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(15); }
            Application.DoEvents();
        }

        /// <summary>
        /// The other program: a small X client (Python, ctypes) that owns CLIPBOARD with one text
        /// and refuses every other format until someone else copies. xclip would do, but it
        /// answers every format with its text, and once Mono has written the clipboard it asks
        /// for a format of its own that it then cannot read.
        /// </summary>
        const string Owner = @"import ctypes as C, ctypes.util, sys
X = C.CDLL(ctypes.util.find_library(""X11""))
L, P = C.c_ulong, C.c_void_p
class Req(C.Structure):
    _fields_ = [(""type"", C.c_int), (""serial"", L), (""send"", C.c_int), (""dpy"", P), (""owner"", L),
                (""requestor"", L), (""selection"", L), (""target"", L), (""property"", L), (""time"", L)]
class Note(C.Structure):
    _fields_ = [(""type"", C.c_int), (""serial"", L), (""send"", C.c_int), (""dpy"", P),
                (""requestor"", L), (""selection"", L), (""target"", L), (""property"", L), (""time"", L)]
class Ev(C.Union):
    _fields_ = [(""type"", C.c_int), (""req"", Req), (""note"", Note), (""pad"", L * 24)]
X.XOpenDisplay.restype = P
X.XDefaultRootWindow.argtypes = [P]; X.XDefaultRootWindow.restype = L
X.XCreateSimpleWindow.argtypes = [P, L, C.c_int, C.c_int, C.c_uint, C.c_uint, C.c_uint, L, L]
X.XCreateSimpleWindow.restype = L
X.XInternAtom.argtypes = [P, C.c_char_p, C.c_int]; X.XInternAtom.restype = L
X.XSetSelectionOwner.argtypes = [P, L, L, L]
X.XNextEvent.argtypes = [P, P]
X.XChangeProperty.argtypes = [P, L, L, L, C.c_int, C.c_int, P, C.c_int]
X.XSendEvent.argtypes = [P, L, C.c_int, C.c_long, P]
X.XFlush.argtypes = [P]
d = X.XOpenDisplay(None)
w = X.XCreateSimpleWindow(d, X.XDefaultRootWindow(d), 0, 0, 1, 1, 0, 0, 0)
clip, targets, utf8 = [X.XInternAtom(d, n, 0) for n in (b""CLIPBOARD"", b""TARGETS"", b""UTF8_STRING"")]
data = sys.stdin.buffer.read()
X.XSetSelectionOwner(d, clip, w, 0)
X.XFlush(d)
ev = Ev()
while True:
    X.XNextEvent(d, C.byref(ev))
    if ev.type == 29: break              # SelectionClear: another program copied
    if ev.type != 30: continue           # SelectionRequest
    r, prop = ev.req, ev.req.property
    if r.target == targets:
        X.XChangeProperty(d, r.requestor, prop, 4, 32, 0, (L * 2)(targets, utf8), 2)
    elif r.target == utf8:
        X.XChangeProperty(d, r.requestor, prop, utf8, 8, 0, data, len(data))
    else:
        prop = 0                         # any other format is refused
    n = Ev()
    n.note.type, n.note.requestor, n.note.selection = 31, r.requestor, r.selection
    n.note.target, n.note.property, n.note.time = r.target, prop, r.time
    X.XSendEvent(d, r.requestor, 0, 0, C.byref(n))
    X.XFlush(d)
";
        /// <summary>
        /// One fixed file shared by every Copy; it is written only if missing.
        /// </summary>
        static readonly string OwnerPath = Path.Combine(Path.GetTempPath(), "cs-clip-owner.py");

        /// <summary>Copies in the other program and waits until the program has read it.</summary>
        static void Copy(MainForm f, string text)
        {
            if (!File.Exists(OwnerPath)) File.WriteAllText(OwnerPath, Owner);
            var h = f.Hist.Db.Items;
            // Signature of the current top entry, Id plus Time, so the wait ends when a new entry
            // arrives or the top entry's time changes; an empty history gives "", so any first
            // entry counts.
            string before = h.Count > 0 ? h[0].Id + h[0].Time : "";
            var psi = new ProcessStartInfo("python3", OwnerPath)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            Process p = Process.Start(psi);
            copiers.Add(p);
            // UTF-8 without a BOM so the script's stdin bytes are exactly the text; closing the
            // stream ends the script's read, after which it takes ownership of CLIPBOARD.
            var w = new StreamWriter(p.StandardInput.BaseStream, new System.Text.UTF8Encoding(false));
            w.Write(text);
            w.Close();
            // The program reads the copy through the message loop of this same thread, so the wait
            // has to pump rather than sleep.
            Pump(() => h.Count > 0 && h[0].Id + h[0].Time != before, 5000);
        }

        /// <summary>
        /// Sends posted callbacks to the given form's thread through BeginInvoke; Send is not
        /// overridden and keeps the base behaviour.
        /// </summary>
        sealed class FormContext : SynchronizationContext
        {
            readonly Control form;
            public FormContext(Control form) { this.form = form; }
            public override void Post(SendOrPostCallback d, object state) { form.BeginInvoke(d, state); }
        }

        /// <summary>
        /// Reads the clipboard text once, with one round of message processing after it; any read
        /// failure leaves "".
        /// </summary>
        static string Clip()
        {
            string s = "";
            Pump(() => { try { s = Clipboard.GetText(); } catch { } return true; });
            return s;
        }

        /// <summary>
        /// The texts shown in the form's private list, which can differ from the history when a
        /// search filters it.
        /// </summary>
        static List<string> Rows(MainForm f)
        {
            return Field<ClipList>(f, "list").Rows.Select(r => r.Text).ToList();
        }

        [Fact]
        public void Job2_CopiedTextIsListedFirstAndSurvivesARestart()
        {
            OnUi(start =>
            {
                MainForm f = start(null);
                Copy(f, "first");
                Copy(f, "second");
                f.ShowMain(true);
                Assert.Equal(new[] { "second", "first" }, Rows(f));
                // Exiting and starting a second form on the same folder acts as a restart, so the
                // rows must come from the saved history.
                Call(f, "ExitAppNoQuit");
                MainForm again = start(null);
                again.ShowMain(true);
                Assert.Equal(new[] { "second", "first" }, Rows(again));
            });
        }

        [Theory]
        [InlineData("", "", true)]
        [InlineData("note, PYTHON", "", false)]       // excluded app: the owner is python3
        [InlineData("", "pass\r\nsecret", false)]    // excluded words, one a line
        public void Job2_ExcludedAppsAndWordsAreNotRecorded(string apps, string words, bool recorded)
        {
            OnUi(start =>
            {
                // ExcludeApps is a comma list matched without regard to case, as PYTHON blocks
                // python3; in the word list, "secret" inside the copied text is enough to block
                // it.
                MainForm f = start(s => { s.ExcludeApps = apps; s.ExcludeWords = words; });
                Copy(f, "my secret text");
                Assert.Equal(recorded, f.Hist.Db.Items.Any(h => h.Text == "my secret text"));
            });
        }

        [Fact]
        public void Job2_MaximumCountIsKept()
        {
            OnUi(start =>
            {
                // Trace: MaxHistory 3 is raised to 10, so eleven direct adds plus one copy make
                // twelve, and only ten remain with the copy on top.
                MainForm f = start(s => s.MaxHistory = 3);   // never below 10
                for (int i = 0; i < 11; i++) f.Hist.AddText("x" + i, "", 100);
                Copy(f, "new");
                Assert.Equal(10, f.Hist.Db.Items.Count);
                Assert.Equal("new", f.Hist.Db.Items[0].Text);
            });
        }

        [Theory]
        [InlineData("fifo", "A", "B")]
        [InlineData("lifo", "B", "A")]
        public void Job6_QueuePasteAdvancesOnEachCtrlV(string mode, string first, string next)
        {
            OnUi(start =>
            {
                MainForm f = start(null);
                // After copying A then B, fifo hands out A first and lifo B, and each Ctrl+V moves
                // the clipboard on to the other.
                Call(f, "SetQueueMode", mode);
                Copy(f, "A");
                Copy(f, "B");
                Assert.Equal(first, Clip());
                // Mono's WindowsFormsSynchronizationContext posts to the first thread that made a
                // control, which in a test process may be another test's; the hook's notices go to
                // this form's thread instead.
                typeof(HotkeyManager).GetField("ui", Any).SetValue(Field<HotkeyManager>(f, "hotkeys"), new FormContext(f));
                // xdotool sends a real Ctrl+V to the X display for the program's keyboard hook to
                // notice; the pump then waits for the clipboard to advance.
                App.Run("xdotool", "key ctrl+v");   // the user pastes in another program
                Pump(() => Clip() == next, 5000);
                Assert.Equal(next, Clip());
            });
        }

        [Fact]
        public void Job6_ConcatJoinsCopiesAndKeepsTheJoinedText()
        {
            OnUi(start =>
            {
                MainForm f = start(null);
                // With concatenation on, each copy is appended with CRLF, so A then B gives
                // "A\r\nB"; switching it off leaves that joined text as the newest history entry.
                Call(f, "SetConcat", true);
                Copy(f, "A");
                Copy(f, "B");
                Assert.Equal("A\r\nB", Clip());
                Call(f, "SetConcat", false);
                Assert.Equal("A\r\nB", f.Hist.Db.Items[0].Text);
            });
        }

        [Fact]
        public void Job7_AutoFormatOnCopyAndPasteFormatted()
        {
            OnUi(start =>
            {
                // Auto format is chosen by rule name; rule 1 joins lines and trims, so " a\nb "
                // becomes "ab" both in history and on the clipboard.
                MainForm f = start(s => s.AutoFormat = s.FormatRules[1].Name);   // remove line breaks
                Copy(f, " a\nb ");
                Assert.Equal("ab", f.Hist.Db.Items[0].Text);
                Assert.Equal("ab", Clip());
                // Formats a new entry with rule 4 in copy mode, which puts the result on the
                // clipboard; the LF breaks stay LF.
                f.PasteFormatted(f.Hist.AddText("x\ny", "", 100), f.S.FormatRules[4], ExecMode.Copy);
                Assert.Equal("> x\n> y", Clip());
            });
        }

        [Fact]
        public void Job4_NumberKeyAndCtrlEnterDeliverTheEntry()
        {
            OnUi(start =>
            {
                MainForm f = start(null);   // copy only, hide after paste
                Copy(f, "one");
                Copy(f, "two");
                f.ShowMain(true);
                // Rows are newest first (two, one), so the 2 key delivers "one", and under the
                // default settings the window hides afterward.
                Key(f, Keys.D2);
                Assert.Equal("one", Clip());
                Assert.False(f.Visible);
                f.ShowMain(true);
                // Trace: the clipboard holds "one" and the selected row is "two", so appending
                // gives "one\r\ntwo".
                Key(f, Keys.Control | Keys.Enter);   // append the selected entry
                Assert.Equal("one\r\ntwo", Clip());
            });
        }

        [Fact]
        public void Job5_SearchMarkAndPasteTheMarked()
        {
            OnUi(start =>
            {
                MainForm f = start(null);
                foreach (string t in new[] { "apple", "banana", "blueberry" }) Copy(f, t);
                f.ShowMain(true);
                Key(f, Keys.Control | Keys.F);
                Field<TextBox>(f, "search").Text = "b";
                Assert.Equal(new[] { "blueberry", "banana" }, Rows(f));
                // A search that finds nothing drops the selection and says so.
                var list = Field<ClipList>(f, "list");
                int changes = 0;
                list.SelectionChanged += delegate { changes++; };
                Field<TextBox>(f, "search").Text = "zzz";
                // The empty result raises exactly one selection change, not none and not one per
                // row.
                Assert.Equal(1, changes);
                Field<TextBox>(f, "search").Text = "b";
                // Down in the search box goes to the first row of the list.
                Call(f, "SearchKeyDown", Field<TextBox>(f, "search"), new KeyEventArgs(Keys.Down));
                // Trace: Down from the search box selects blueberry, Down moves to banana, Space
                // marks it, Up returns to blueberry and Space marks it; Enter then joins the
                // marked entries with CRLF in list order, not in marking order.
                Key(f, Keys.Down);
                Key(f, Keys.Space);
                Key(f, Keys.Up);
                Key(f, Keys.Space);
                Key(f, Keys.Enter);
                Assert.Equal("blueberry\r\nbanana", Clip());
                // Escape then Delete removes blueberry, the selected row, leaving banana and apple
                // in history.
                Key(f, Keys.Escape);
                Key(f, Keys.Delete);
                Assert.Equal(new[] { "banana", "apple" }, f.Hist.Db.Items.Select(h => h.Text).ToArray());
            });
        }

        [Fact]
        public void Job8_AnImageRemovedInTheEditorIsNotSaved()
        {
            OnUi(start =>
            {
                MainForm f = start(null);
                f.ShowMain(true);
                // NewSnippet opens the editor on a new snippet with this body and image.
                using (var b = new Bitmap(4, 3)) f.NewSnippet("body", b);
                var editor = Field<SnippetEditorPanel>(f, "editor");
                Assert.True(editor.HasImage);
                // OnClick is protected, so it is invoked through Control to press the remove-image
                // button as a click would.
                typeof(Control).GetMethod("OnClick", Any).Invoke(Field<FlatBtn>(editor, "bRemoveImg"), new object[] { EventArgs.Empty });
                // Taken before SaveEdit so the asserts check the snippet that was being edited.
                Snippet s = editor.Target;
                Call(f, "SaveEdit");
                Assert.Equal("body", s.Body);
                Assert.Null(s.ImageFile);
            });
        }

        [Fact]
        public void Job3_ImagesTabShowsImagesAndCopiesTheChecked()
        {
            OnUi(start =>
            {
                MainForm f = start(null);
                foreach (Color c in new[] { Color.Red, Color.Blue })
                    using (var b = new Bitmap(4, 3))
                    {
                        using (var g = Graphics.FromImage(b)) g.Clear(c);
                        f.Hist.AddImage(b, c.Name + ".png", 100, 10);
                    }
                f.Hist.AddText("text", "", 100);
                f.ShowMain(true);
                // Tab 2 shows the image grid, where only the two image entries get cells and the
                // text entry does not.
                Call(f, "SwitchTab", 2);
                var grid = Field<ImageGrid>(f, "imageView");
                Assert.Equal(2, grid.Cells.Count);
                foreach (var c in grid.Cells) c.Checked = true;
                Call(f, "CopyCheckedImages");
                var files = new List<string>();
                // The file list may take several rounds to appear; read errors are ignored until
                // then.
                Pump(() => { try { files = Clipboard.GetFileDropList().Cast<string>().ToList(); } catch { } return files.Count > 0; });
                // Paths must match the image entries in history order.
                Assert.Equal(f.Hist.Db.Items.Where(h => h.IsImage).Select(h => f.Hist.ImagePath(h)), files);
                // Enter in the search box pastes nothing from the hidden history list.
                Call(f, "SearchKeyDown", Field<TextBox>(f, "search"), new KeyEventArgs(Keys.Return));
                // The history list is hidden on this tab, so Enter must not paste "text".
                Assert.NotEqual("text", Clip());
            });
        }

        [Fact]
        public void Job17_MonitorWindowShowsEachCopy()
        {
            OnUi(start =>
            {
                MainForm f = start(null);
                Call(f, "ShowMonitor");
                Copy(f, "watched");
                var monitor = Field<MonitorForm>(f, "monitor");
                // The monitor window, opened through a private method, must show the text of the
                // latest copy.
                Assert.Equal("watched", Field<TextBox>(monitor, "text").Text);
            });
        }

        [Fact]
        public void Job10_AFullBackupZipMadeInEnglishRestoresInJapanese()
        {
            OnUi(start =>
            {
                MainForm f = start(null);
                string zip = Path.Combine(Path.GetTempPath(), "cs-zip-" + Guid.NewGuid().ToString("N") + ".zip");
                string pic = Path.Combine(f.Snips.ImageDir, "pic.png");
                string group = f.Snips.Db.LiveGroups()[0].Id;
                // A new snippet in the first live group plus an image file, so the restore can be
                // checked for both.
                var s = new Snippet { Id = Util.NewId(), GroupId = group, Body = "in the zip", Order = 99, Updated = Util.Now() };
                f.Snips.Db.Snippets.Add(s);
                Directory.CreateDirectory(f.Snips.ImageDir);
                File.WriteAllText(pic, "image");
                // The user's answers: the save dialog gets the zip's name, every box its first button.
                var answer = new System.Windows.Forms.Timer { Interval = 100 };
                // Every 100 ms the timer answers whatever dialogs are open, since the backup and
                // restore show ones that would otherwise wait for a user. A form whose private
                // owner field holds a FileDialog gets the zip path typed and its save button
                // pressed, and any DqDialog is closed with button 0.
                answer.Tick += delegate
                {
                    foreach (Form d in Application.OpenForms.Cast<Form>().ToList())
                    {
                        var save = d.GetType().GetField("owner", Any) == null ? null : d.GetType().GetField("owner", Any).GetValue(d) as FileDialog;
                        if (d is DqDialog) Call(d, "Done", 0);
                        if (save == null) continue;
                        ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Any).GetValue(save)).Text = zip;
                        typeof(FileDialog).GetMethod("OnClickOpenSaveButton", Any).Invoke(save, new object[] { save, EventArgs.Empty });
                    }
                };
                answer.Start();
                try
                {
                    // English while backing up and Japanese while restoring, so the zip must not
                    // depend on the UI language.
                    Lang.En = true;
                    Assert.Equal(zip, f.FullBackup());
                    Lang.En = false;
                    // Deleting the snippet and its image before restoring proves both come back
                    // from the zip.
                    s.Deleted = true;
                    File.Delete(pic);
                    using (var backup = new BackupForm(f)) Call(backup, "RestoreZip", zip);
                }
                finally { Lang.En = false; answer.Dispose(); }
                Assert.Contains(f.Snips.Db.LiveSnippets(group), x => x.Body == "in the zip");
                Assert.True(File.Exists(pic));
            });
        }
    }
}
