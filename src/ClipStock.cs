/*
 * Runs a borderless tray window that records clipboard text and images into a history store and
 * puts history items, snippets, checked images or calculator results back on the clipboard,
 * optionally refocusing the previously active window and sending Ctrl+V. Clipboard messages reach
 * WndProc, are debounced by readTimer and filtered in ReadClipboard before Hist stores them;
 * writes go through SetClipboard, whose ownSeq and ignoreUntil keep the app from recording its own
 * writes. Handle creation in SetVisibleCore runs Startup once, which opens the stores before
 * hotkeys, the listener and the tray exist. Background work returns to the form's thread through
 * BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace ClipStock
{
    // ---------------------------------------------------------------
    // 貼り付けの実行。キーの押し方から「コピーのみ／貼り付け」を決める
    // ---------------------------------------------------------------
    public enum ExecMode { Paste, Copy, Append }

    /// <summary>
    /// The app's single window. A hotkey, tray click or command shows it, and a user close only
    /// hides it unless reallyExit is set; the tab field decides which of the list, image grid or
    /// calculator panel RefreshView makes visible.
    /// </summary>
    public class MainForm : Form
    {
        public const string AppName = "▶こぴぺ";
        /// <summary>
        /// Used both as the value name under the current user's Run registry key and as the folder
        /// name offered inside a detected Google Drive folder in the data-folder menu.
        /// </summary>
        public const string RunKeyName = "ClipStock";
        /// <summary>
        /// appLabel shows only the first three characters, so "1.6.1" appears as "ver1.6"; the full
        /// string goes into update messages and menu texts.
        /// </summary>
        public const string Version = "1.6.1";
        /// <summary>
        /// 36 equals the number of labels BuildKeys makes (nine digits, "0" and 26 letters), so
        /// every row on a page gets its own key label in RefreshView.
        /// </summary>
        const int PageSize = 36; // 定型文・履歴ともこの件数で独立にページ送り

        /// <summary>
        /// Tab numbers are used arithmetically: SwitchTab wraps them modulo 4, and tests such as
        /// tab &lt; TabImage rely on the two list tabs having the lowest numbers.
        /// </summary>
        const int TabHist = 0, TabSnip = 1, TabImage = 2, TabCalc = 3;
        /// <summary>
        /// Commands arrive as the wParam of Program.ShowMessage or through BeginStartCommand and
        /// are dispatched by RunCommand; 20 ends the app, and 11 to 16 open settings pages.
        /// </summary>
        const int CmdExit = 20;

        /// <summary>
        /// Win32 message numbers handled in WndProc: non-client hit testing, the caption click
        /// posted by DragWindow, registered hotkeys, and the clipboard-update notification that
        /// AddClipboardFormatListener enables.
        /// </summary>
        const int WM_NCHITTEST = 0x84, WM_NCLBUTTONDOWN = 0xA1, WM_HOTKEY = 0x312, WM_CLIPBOARDUPDATE = 0x31D;
        /// <summary>
        /// Hit-test results returned for WM_NCHITTEST; only the left, right and bottom edges and
        /// the two bottom corners are offered, so the top edge never resizes.
        /// </summary>
        const int HTCAPTION = 2, HTLEFT = 10, HTRIGHT = 11, HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
        /// <summary>
        /// Passed to GetAncestor in Deliver so a popup and the main window of the same application
        /// count as the same paste target.
        /// </summary>
        const uint GA_ROOTOWNER = 3;

        /// <summary>
        /// A data object carrying any of these formats is skipped entirely by ReadClipboard,
        /// whatever else it holds.
        /// </summary>
        static readonly string[] IgnoreFormats = {
            "ExcludeClipboardContentFromMonitorProcessing",
            "Clipboard Viewer Ignore",
        };

        /// <summary>
        /// When the variable is "1", ProcessCmdKey consumes every key, calculator typing is off,
        /// and ApplySelectionWatch keeps the selection watcher disabled.
        /// </summary>
        static readonly bool TestNoKeys = Environment.GetEnvironmentVariable("CLIPSTOCK_NOKEYS") == "1";
        // 見出しに出す数字（1〜9,0 のあとに a〜z）
        static readonly string[] KeyLabels = BuildKeys();
        /// <summary>
        /// Returned from ShowWithoutActivation; ShowMain also stops before taking the foreground
        /// when it is set.
        /// </summary>
        static readonly bool TestNoFocus = Environment.GetEnvironmentVariable("CLIPSTOCK_NOFOCUS") == "1";

        // ---- 状態 ----
        public AppSettings S;
        /// <summary>
        /// Snips and Hist stay null until Startup calls OpenStores, and ReopenStores replaces both;
        /// RunCommand and RefreshView return early while they are null.
        /// </summary>
        public SnippetStore Snips;
        public HistoryStore Hist;

        HotkeyManager hotkeys;
        /// <summary>
        /// Each clipboard notification restarts this 90 ms timer, so a burst of updates ends in a
        /// single ReadClipboard.
        /// </summary>
        readonly Timer readTimer = new Timer();     // クリップボードの読み取りを少し遅らせる
        /// <summary>
        /// Restarted after each history change, so Hist.Save runs once, 1.5 s after the last of a
        /// series of copies.
        /// </summary>
        readonly Timer saveTimer = new Timer();     // 履歴のディスク書き込みをまとめる
        /// <summary>
        /// Its 15 s tick also drives rate fetching, the sale feed and the update check; each of
        /// those returns early while busy or not due.
        /// </summary>
        readonly Timer syncTimer = new Timer();     // 別PCでの保存先の変更を見る
        readonly Timer statusTimer = new Timer();
        /// <summary>
        /// Polled every 300 ms so lastExternalFg already names the user's window when the hotkey
        /// shows the form; the same tick decides whether the preview stays.
        /// </summary>
        readonly Timer fgTimer = new Timer();       // 貼り付け先のウィンドウを記録する
        /// <summary>
        /// Maps an image path to its thumbnail, or to null when loading failed, so failures are not
        /// retried; RefreshView empties it through ClearThumbs once it holds more than 400 entries.
        /// </summary>
        readonly Dictionary<string, Image> thumbCache = new Dictionary<string, Image>();

        NotifyIcon tray;
        ContextMenuStrip mainMenu;
        ContextMenuStrip rowMenu;
        /// <summary>
        /// Created in Startup; handlers that can run earlier check it for null.
        /// </summary>
        PreviewForm preview;
        MonitorForm monitor;

        // タブ・一覧
        Panel tabBar, header, footer;
        AdBar adBar;
        SaleTicker saleTicker;
        /// <summary>
        /// saleFetching, rateFetching and updateBusy each keep a second background fetch from
        /// starting while one runs; they are cleared on the form's thread when the work reports
        /// back.
        /// </summary>
        bool saleFetching;
        FlatBtn tabHist, tabSnip, tabImg, tabCalc, closeBtn;
        CalcPanel calcPanel;

        Label appLabel, infoLabel, statusLabel;
        FlatBtn prevBtn, nextBtn;
        TextBox search;
        GroupTabs groupTabs;
        SnippetEditorPanel editor;
        FlowLayoutPanel snipBar;
        Panel pageBar;
        ClipList list;
        Panel imagePanel;
        ImageGrid imageView;
        FlatBtn btnAuto, btnConcat, btnNewline, btnMulti, btnMenu;

        int tab = 0;                // 0=履歴, 1=定型文, 2=画像, 3=電卓
        /// <summary>
        /// histPage may run past either end; RefreshView wraps it modulo the page count. snipPage
        /// is clamped there instead, and Page sets it to int.MaxValue to mean the last page.
        /// </summary>
        int histPage = 0;
        int snipPage = 0;
        /// <summary>
        /// An index into Snips.Db.LiveGroups(), not a group id; S.LastGroupId keeps the id so the
        /// choice survives restarts and reordering.
        /// </summary>
        int groupIndex = 0;
        /// <summary>
        /// Window that Deliver activates and pastes into; ShowMain copies it from lastExternalFg
        /// each time the form is shown.
        /// </summary>
        IntPtr prevHwnd = IntPtr.Zero;
        uint ownSeq = 0;            // このアプリ自身がクリップボードに書いた直後の番号
        /// <summary>
        /// Environment.TickCount deadline set by SetClipboard; OnClipboardUpdate drops
        /// notifications until it passes.
        /// </summary>
        int ignoreUntil = 0;
        bool monitorPaused = false;
        bool alwaysShow = false;
        /// <summary>
        /// True while a confirmation, dialog or RunModal action runs; ConfirmDq and RunModal save
        /// and restore the previous value, so nested calls leave it as they found it.
        /// </summary>
        bool modalOpen = false;
        bool multiMode = false;
        /// <summary>
        /// Holds the HistoryItem and Snippet objects themselves, compared by reference, so marks
        /// follow items across pages; SwitchTab, SetMulti(false) and PasteMarked clear it.
        /// </summary>
        readonly HashSet<object> marked = new HashSet<object>();
        /// <summary>
        /// When false, a user close only hides the window; ExitApp, ExitAppNoQuit and a cancelled
        /// first-run setup set it so the close goes through.
        /// </summary>
        bool reallyExit = false;

        /// <summary>
        /// concatAcc holds the joined text of the current concat session and concatCount the number
        /// of pieces in it; SetConcat resets both whenever the mode is set.
        /// </summary>
        string concatAcc = null;
        int concatCount = 0;
        /// <summary>
        /// Last foreground window of another process that is not a taskbar or desktop window, kept
        /// up to date by TrackForeground.
        /// </summary>
        IntPtr lastExternalFg = IntPtr.Zero;
        /// <summary>
        /// Pixel flag and text scale in force when the form was built; ApplyTheme restarts the app
        /// when either changes, since BuildUi reads them only once.
        /// </summary>
        bool startedPixel;
        float startedScale;
        /// <summary>
        /// Command received before Startup ran; Startup replays it through BeginInvoke and clears
        /// it.
        /// </summary>
        int pendingCommand = 0;
        readonly List<HistoryItem> queue = new List<HistoryItem>(); // 順番貼り付けの残り
        /// <summary>
        /// True while the in-window snippet editor replaces the list; ProcessCmdKey and RefreshView
        /// change behaviour on it.
        /// </summary>
        bool editing = false;
        Form openDialog;            // いま開いている設定・管理ウィンドウ
        bool updateBusy;
        bool updateNoticeShown;
        /// <summary>
        /// UpdateTick moves this 6 hours ahead after each automatic check, and RunUpdate sets it 15
        /// minutes ahead while waiting for a non-metered network.
        /// </summary>
        DateTime nextUpdateCheckUtc = DateTime.UtcNow.AddSeconds(30); // 起動直後きっかりにはアクセスしない
        bool rateFetching;
        SelectionWatcher selWatch;
        /// <summary>
        /// The one full-size image the preview shows; SafeLoad disposes it before loading the next.
        /// </summary>
        Image previewImage;

        public MainForm()
        {
            // Settings and theme must be in place before BuildUi, which reads fonts, scale and
            // palette; stores, hotkeys and the tray are left to Startup, which runs once the
            // handle exists.
            S = SettingsStore.Load();
            Theme.P = Palette.Find(S.ThemeName);
            Theme.Scale = ScaleOf(S);
            Theme.InitFonts();
            startedPixel = Theme.P.Pixel;
            startedScale = Theme.Scale;
            ToolStripManager.Renderer = new AppleMenuRenderer();

            Text = AppName;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            Font = Theme.UiFont;
            Padding = new Padding(1);
            MinimumSize = new Size(Theme.Px(220), Theme.Px(260));
            // The saved size is raised to at least 220×260 here, the same floor
            // AfterSettingsChanged applies.
            Size = new Size(Math.Max(220, S.WindowWidth), Math.Max(260, S.WindowHeight));
            Icon = Icons.AppIcon();

            BuildUi();
            ApplyTheme();

            readTimer.Interval = 90;
            // The timer stops itself before reading, so each restart from OnClipboardUpdate yields
            // at most one read.
            readTimer.Tick += (s, e) => { readTimer.Stop(); ReadClipboard(); };
            saveTimer.Interval = 1500;
            saveTimer.Tick += (s, e) => { saveTimer.Stop(); Hist.Save(); };
            syncTimer.Interval = 15000;
            syncTimer.Tick += (s, e) => { CheckSync(); if (S.RateEnabled) StartRateFetch(false); StartSaleFetch(); UpdateTick(); };
            fgTimer.Interval = 300;
            fgTimer.Tick += (s, e) =>
            {
                TrackForeground();
                // マウスがプレビューへ渡ったときは残す。本体とプレビューの両方を離れたら消える。
                if (preview != null && preview.Visible && Visible)
                {
                    // The preview stays while the cursor is over the form or the preview, and also
                    // while the list has focus with a keyboard selection and no hovered row; in
                    // every other case it is hidden.
                    Rectangle r = Bounds;
                    if (!r.Contains(Cursor.Position) && !preview.Bounds.Contains(Cursor.Position)
                        && (!list.Focused || list.SelectedIndex < 0 || list.HoverIndex >= 0))
                        preview.Hide();
                }
            };
            // A message from ShowStatus stays 4 s; the tick then calls ShowStatus(null), which
            // replaces it with the state summary.
            statusTimer.Interval = 4000;
            statusTimer.Tick += (s, e) => { statusTimer.Stop(); ShowStatus(null); };
        }

        protected override void SetVisibleCore(bool value)
        {
            // Only the first call gets here without a handle: the handle is created, the requested
            // show becomes a hide so the app starts in the tray, and Startup runs once. Later
            // calls pass the value through.
            if (!IsHandleCreated) { CreateHandle(); value = false; Startup(); }
            base.SetVisibleCore(value);
        }

        void Startup()
        {
            // First run or an empty data folder opens SetupForm; anything but OK exits. The exit
            // is posted with BeginInvoke and reallyExit is set so OnFormClosing lets the close
            // through.
            if (!S.FirstRunDone || string.IsNullOrEmpty(S.DataDir))
            {
                using (SetupForm d = new SetupForm(S))
                {
                    if (d.ShowDialog() != DialogResult.OK) { reallyExit = true; BeginInvoke(new Action(Application.Exit)); return; }
                }
                S.FirstRunDone = true;
                SettingsStore.Save(S);
            }

            // Stores are opened before anything that can fill the list, so later handlers find
            // Snips and Hist set.
            OpenStores();
            preview = new PreviewForm();
            // HotkeyManager registers against this window's handle; WndProc passes WM_HOTKEY ids
            // to it, and Triggered routes action names to OnHotkeyAction.
            hotkeys = new HotkeyManager(Handle);
            hotkeys.Triggered = OnHotkeyAction;
            selWatch = new SelectionWatcher();
            selWatch.Selected += OnTextSelected;
            ApplySelectionWatch();
            // When a paste is seen and queued pasting is active, AdvanceQueue runs 450 ms later
            // through a one-shot timer that disposes itself, so the pasted item stays on the
            // clipboard while the paste completes. BeginInvoke puts the timer on the form's
            // thread.
            hotkeys.PasteDetected += (s, e) =>
            {
                if (queue.Count > 0 || S.QueueMode != "normal")
                    BeginInvoke(new Action(() => { var t = new Timer { Interval = 450 }; t.Tick += (a, b) => { t.Stop(); t.Dispose(); AdvanceQueue(); }; t.Start(); }));
            };
            ApplyHotkeys(false);
            // From here on WM_CLIPBOARDUPDATE reaches WndProc and OnClipboardUpdate.
            Native.AddClipboardFormatListener(Handle);

            BuildMenu();
            tray = new NotifyIcon();
            tray.Icon = Icons.AppIcon();
            tray.Text = AppName;
            tray.ContextMenuStrip = mainMenu;
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowMain(true); };
            tray.Visible = true;
            // Rewritten on every start so the Run entry matches S.StartWithWindows.
            Startup_Register(S.StartWithWindows);

            // With S.PauseOnStart set, monitoring begins paused and every change is ignored until
            // the menu toggles it.
            monitorPaused = S.PauseOnStart;
            syncTimer.Start();
            fgTimer.Start();
            Updater.CleanupOld();
            RateService.LoadCache();
            calcPanel.RefreshRates();
            if (S.RateEnabled) StartRateFetch(false);
            adBar.Start();
            SaleFeed.LoadCache();
            UpdateSaleTicker();
            StartSaleFetch();
            SyncToggles();
            // An empty queue mode is stored as "normal", the value every queue check treats as
            // off.
            if (string.IsNullOrEmpty(S.QueueMode)) S.QueueMode = "normal";
            // A store problem found while loading is shown first; with none, null gives the usual
            // state summary.
            ShowStatus(Snips.Offline ? Lang.T("保存先に接続できません。このPCに一時保存し、つながったら自動で統合します")
                : (Snips.LastError != null ? Lang.T("定型文: ") + Snips.LastError
                : null));

            // A command that arrived before the stores existed runs now, after the current message
            // returns.
            if (pendingCommand != 0)
            {
                int c = pendingCommand; pendingCommand = 0;
                BeginInvoke(new Action(() => RunCommand(c)));
            }
        }

        void OpenStores()
        {
            // A failed snippet load falls back to LoadOffline so the app still starts; CheckSync
            // later tries to go online again.
            Snips = new SnippetStore(S.DataDir, S.MirrorBackupDir);
            try { Snips.Load(); }
            catch (Exception e)
            {
                // 接続できなくてもアプリは起動する
                Util.Log("保存先に接続できません: " + e.Message);
                Snips.LoadOffline();
            }
            // With no HistoryDir set, history lives in a "history" folder under Util.LocalAppDir;
            // a failing custom folder falls back to that same folder, and a failure there too is
            // ignored.
            string hdir = string.IsNullOrEmpty(S.HistoryDir)
                ? Path.Combine(Util.LocalAppDir, "history") : S.HistoryDir;
            Hist = new HistoryStore(hdir);
            try { Hist.Load(); }
            catch (Exception e)
            {
                // 履歴の保存先に届かなくても起動を止めない（このPCの履歴に切り替える）
                Util.Log("履歴の保存先に接続できません: " + e.Message);
                Hist = new HistoryStore(Path.Combine(Util.LocalAppDir, "history"));
                try { Hist.Load(); } catch { }
            }
            var groups = Snips.Db.LiveGroups();
            // FindIndex returns -1 when the saved id is missing or deleted, and Math.Max turns
            // that into the first group.
            groupIndex = Math.Max(0, groups.FindIndex(g => g.Id == S.LastGroupId));
        }

        public void ApplyHotkeys(bool report)
        {
            // The double-tap gap is at least 150 ms, so a setting of 100 becomes 150. Paste
            // watching is on whenever the queue mode is anything other than "normal".
            hotkeys.DoubleGapMs = Math.Max(150, S.DoubleTapMs);
            hotkeys.WatchPaste = S.QueueMode != "normal";
            var actions = new Dictionary<string, string>();
            actions["concat"] = S.ConcatHotkey;
            var failed = hotkeys.Apply(S.Hotkeys, actions);
            // Apply returns the keys it could not register; the balloon needs the tray, which does
            // not exist yet during Startup's first call.
            if (failed.Count > 0)
            {
                string msg = Lang.T("次のキーは他のアプリが使っているため登録できませんでした: ") + string.Join(", ", failed.ToArray());
                ShowStatus(msg);
                if (tray != null) tray.ShowBalloonTip(4000, AppName, msg, ToolTipIcon.Warning);
            }
        }

        public void BeginStartCommand(int cmd) { pendingCommand = cmd; }

        void RunCommand(int cmd)
        {
            // Commands before Startup finished are dropped, since Snips is still null; while a
            // dialog is open, that dialog is brought forward instead.
            if (Snips == null) return;
            if (modalOpen)
            {
                // すでに設定画面などを開いているときは、別の操作で触らない
                if (openDialog != null && !openDialog.IsDisposed) openDialog.Activate();
                return;
            }
            // Dialogs open through BeginInvoke so this message handler returns before their modal
            // loop starts. Unknown numbers reach default, where 11 to 16 pick a settings page (13
            // opens "history") and anything else just shows the window.
            switch (cmd)
            {
                case 1: BeginInvoke(new Action(() => OpenSettings(null))); break;
                case 2: BeginInvoke(new Action(OpenManager)); break;
                case 3: BeginInvoke(new Action(OpenBackup)); break;
                case 4: tab = TabSnip; ShowMain(true); RefreshView(0); break; // 定型文タブを呼び出し
                case 5: mainMenu.Show(Cursor.Position); break;
                case 6: tab = TabImage; ShowMain(true); RefreshView(0); break; // 画像タブを呼び出し
                case 21: tab = TabHist; ShowMain(true); RefreshView(0); break;
                case 7: NewSnippet(null, null); break;                        // 定型文を新規作成して開く
                case 8: tab = TabCalc; ApplyWindowMode(); ShowMain(true); RefreshView(0); break;
                case 9: break;
                case 10:                                                       // 更新版へ切り替わった
                    if (tray != null)
                        tray.ShowBalloonTip(5000, AppName, Lang.T("バージョン ") + Version + Lang.T(" に更新しました"), ToolTipIcon.Info);
                    break;
                case CmdExit: ExitApp(); break;
                default:
                    if (cmd >= 11 && cmd <= 16)
                    {
                        string[] pages = { "basic", "key", "history", "view", "format", "data" };
                        string pg = pages[cmd - 11];
                        BeginInvoke(new Action(() => OpenSettings(pg)));
                    }
                    else ShowMain(true);
                    break;
            }
        }

        /// <summary>
        /// "show" toggles the window and "concat" flips concat mode; other action names do nothing.
        /// </summary>
        void OnHotkeyAction(string action)
        {
            if (action == "show") ToggleMain();
            else if (action == "concat") SetConcat(!S.ConcatMode);
        }

        public static void Startup_Register(bool on)
        {
            // Writes the quoted path of the running executable as the RunKeyName value, or deletes
            // the value only when it exists; any error is logged.
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    "Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (on) k.SetValue(RunKeyName, "\"" + Application.ExecutablePath + "\"");
                    else if (k.GetValue(RunKeyName) != null) k.DeleteValue(RunKeyName);
                }
            }
            catch (Exception e) { Util.Log("スタートアップ登録失敗: " + e.Message); }
        }

        // ------------------------------------------------------------
        // クリップボードの監視
        // ------------------------------------------------------------
        void OnClipboardUpdate()
        {
            // Paused monitoring drops notifications before any other check, so nothing copied
            // while paused reaches history even after resuming.
            if (monitorPaused) return;
            uint seq = Native.GetClipboardSequenceNumber();
            // Skips the update caused by this app's own write (same sequence number) and any
            // update before the ignoreUntil deadline. The time left, taken as unsigned, is 1 to
            // 400 ms only inside that window (400 is the longest set), so this keeps working when
            // Environment.TickCount is negative or wraps, and before any deadline was set.
            if (seq == ownSeq || (uint)(ignoreUntil - Environment.TickCount) - 1 < 400) return;
            // Restarting the 90 ms timer merges bursts: three updates 30 ms apart give one
            // ReadClipboard about 90 ms after the last.
            readTimer.Stop();
            readTimer.Start();
        }

        void ReadClipboard()
        {
            IDataObject data = null;
            // Another process may hold the clipboard open; up to five reads are tried with 60 ms
            // pauses after failures, and if all fail the change is skipped.
            for (int i = 0; i < 5 && data == null; i++)
            {
                try { data = Clipboard.GetDataObject(); }
                catch { Thread.Sleep(60); }
            }
            if (data == null) return;
            try
            {
                foreach (string f in IgnoreFormats)
                    if (data.GetDataPresent(f)) return;
                // 履歴に残さないよう指定されたもの
                if (data.GetDataPresent("CanIncludeInClipboardHistory"))
                {
                    var flag = data.GetData("CanIncludeInClipboardHistory") as MemoryStream;
                    if (flag != null && flag.Length >= 4 && BitConverter.ToInt32(flag.ToArray(), 0) == 0) return;
                }
                IntPtr owner = Native.GetClipboardOwner();
                // The source is the process name of the clipboard owner, or of the foreground
                // window when the owner handle is zero.
                string source = Native.ProcessNameOf(owner != IntPtr.Zero ? owner : Native.GetForegroundWindow());
                // Own-process data is skipped only when an owner window exists, so ownerless data
                // is recorded even while this app is in front.
                if (source.Equals(Process.GetCurrentProcess().ProcessName, StringComparison.OrdinalIgnoreCase) && owner != IntPtr.Zero) return;
                // ExcludeApps entries are split on comma, Japanese comma or newline, trimmed, and
                // matched as case-insensitive substrings of the source name: an entry "pad"
                // excludes a source named "MyPad".
                foreach (string app in (S.ExcludeApps ?? "").Split(new[] { ',', '、', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    if (app.Trim() != "" && source.IndexOf(app.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) return;

                HistoryItem added = null;
                // Text is checked first, so data offering both text and a picture is recorded as
                // text only.
                if (data.GetDataPresent(DataFormats.UnicodeText))
                {
                    string text = data.GetData(DataFormats.UnicodeText) as string;
                    if (string.IsNullOrEmpty(text)) return;
                    // ExcludeWords holds one entry per line; each is trimmed and matched
                    // case-sensitively anywhere in the text.
                    foreach (string word in (S.ExcludeWords ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        if (word.Trim() != "" && text.Contains(word.Trim())) return;
                    // With an automatic rule chosen, the rewritten text replaces the copy both in
                    // history and on the clipboard; SetClipboardText marks that write as the app's
                    // own so it is not read again. A result equal to the input, or empty, keeps
                    // the original.
                    FormatRule rule = FindRule(S.AutoFormat);
                    if (rule != null)
                    {
                        string formatted = rule.Apply(text);
                        if (formatted != text && formatted != "") { text = formatted; SetClipboardText(text); }
                    }
                    // History size never goes below 10: a MaxHistory of 0 or 5 keeps 10 entries.
                    added = Hist.AddText(text, source, Math.Max(10, S.MaxHistory));
                    Fraction amount;
                    string curCode;
                    // Copied prices feed the calculator only with rate conversion enabled and when
                    // PriceParser finds an amount and currency.
                    if (S.RateEnabled && PriceParser.TryParse(text, out amount, out curCode))
                    {
                        calcPanel.FeedAmount(amount, curCode);
                        ShowStatus(Lang.T("コピーした金額「") + text.Trim() + Lang.T("」を電卓で換算しました（電卓タブ）"), true);
                    }
                    // Concat receives the text after automatic formatting, so the joined output
                    // uses formatted pieces.
                    if (S.ConcatMode) Concat(text);
                    if (monitor != null && monitor.Visible) monitor.ShowText(text);
                }
                else if (S.RecordImages && (data.GetDataPresent(DataFormats.Bitmap) || data.GetDataPresent("PNG") || data.GetDataPresent(DataFormats.Dib)))
                {
                    // The image is disposed when this block ends, so Hist.AddImage and
                    // monitor.ShowImage must be done with it by the time they return.
                    using (Image img = GetClipboardImage(data))
                    {
                        if (img == null) return;
                        added = Hist.AddImage(img, source, Math.Max(10, S.MaxHistory), Math.Max(1, S.MaxImages));
                        if (monitor != null && monitor.Visible) monitor.ShowImage(img);
                    }
                }
                else if (S.RecordImages && data.GetDataPresent(DataFormats.FileDrop))
                {
                    // エクスプローラーでコピーした画像ファイル（20枚・1枚50MBまで）
                    string[] files = data.GetData(DataFormats.FileDrop) as string[];
                    if (files != null)
                    {
                        // n counts only images actually added, so skipped or failed files do not
                        // use up the 20-image limit.
                        int n = 0;
                        foreach (string path in files)
                        {
                            if (n >= 20) break;
                            if (!IsImageFile(path)) continue;
                            try
                            {
                                if (new FileInfo(path).Length > 50L * 1024 * 1024) continue;
                                using (Image img = LoadImageUpright(path))
                                {
                                    // The file name is recorded as the source here, and added ends
                                    // up as the last image stored, so only that one enters the
                                    // queue.
                                    added = Hist.AddImage(img, Path.GetFileName(path), Math.Max(10, S.MaxHistory), Math.Max(1, S.MaxImages));
                                    if (monitor != null && monitor.Visible) monitor.ShowImage(img);
                                }
                                n++;
                            }
                            catch (Exception ex) { Util.Log("画像ファイル読込: " + path + ": " + ex.Message); }
                        }
                        if (n > 0) ShowStatus(Lang.T("画像ファイル ") + n + Lang.T(" 枚を履歴に入れました"));
                    }
                }

                // Nothing was recorded, for example an image while S.RecordImages is off, so
                // saving and refreshing are skipped.
                if (added == null) return;
                // Every newly recorded item joins the paste queue while a queue mode is on.
                if (S.QueueMode != "normal") Enqueue(added);
                saveTimer.Stop();
                saveTimer.Start();
                // Only a visible history or image tab is rebuilt, keeping the selected row index.
                if (Visible && (tab == TabHist || tab == TabImage)) RefreshView(list.SelectedIndex);
                ShowStatus(null);
            }
            catch (Exception e) { Util.Log("クリップボード読込: " + e); }
        }

        static bool IsImageFile(string path)
        {
            // Extension test only, lower-cased; a path without extension gives "" and counts as no
            // image.
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".bmp"
                || ext == ".tif" || ext == ".tiff" || ext == ".jfif";
        }

        // 写真の向き（EXIF）に合わせて起こしてから読み込む
        static Image LoadImageUpright(string path)
        {
            // The file is read fully into memory so it is not held open, and the result is copied
            // into a new Bitmap before the stream is disposed.
            byte[] bytes = File.ReadAllBytes(path);
            using (var ms = new MemoryStream(bytes))
            using (Image raw = Image.FromStream(ms))
            {
                RotateFlipType rot = RotateFlipType.RotateNoneFlipNone;
                try
                {
                    // EXIF tag 0x0112 is the orientation: 6 turns the picture 90° clockwise, 8
                    // turns it 270°, 3 turns it 180°, and mirrored or absent values leave it as
                    // stored. A failure reading the tag also leaves it unrotated.
                    if (Array.IndexOf(raw.PropertyIdList, 0x0112) >= 0)
                    {
                        int orientation = raw.GetPropertyItem(0x0112).Value[0];
                        rot = orientation == 8 ? RotateFlipType.Rotate270FlipNone
                            : orientation == 6 ? RotateFlipType.Rotate90FlipNone
                            : orientation == 3 ? RotateFlipType.Rotate180FlipNone
                            : RotateFlipType.RotateNoneFlipNone;
                    }
                }
                catch { }
                // Copying into a fresh Bitmap detaches the image from raw and the memory stream,
                // which both close when the method returns.
                var bmp = new Bitmap(raw);
                if (rot != RotateFlipType.RotateNoneFlipNone) bmp.RotateFlip(rot);
                return bmp;
            }
        }

        static Image GetClipboardImage(IDataObject d)
        {
            try
            {
                // Three sources are tried in turn, each failure ignored: the "PNG" stream, then
                // Clipboard.GetImage on the live clipboard rather than d, then the Bitmap format
                // of d. Null means none produced an image.
                if (d.GetDataPresent("PNG"))
                {
                    var ms = d.GetData("PNG") as MemoryStream;
                    if (ms != null)
                        using (Image img = Image.FromStream(ms)) return new Bitmap(img);
                }
            }
            catch { }
            try
            {
                Image img = Clipboard.GetImage();
                if (img != null) return img;
            }
            catch { }
            try
            {
                var bmp = d.GetData(DataFormats.Bitmap) as Image;
                if (bmp != null) return new Bitmap(bmp);
            }
            catch { }
            return null;
        }

        FormatRule FindRule(string name)
        {
            // No rule name or no rule list means no formatting; otherwise the first rule with
            // exactly that name wins, and null comes back when none matches.
            if (string.IsNullOrEmpty(name) || S.FormatRules == null) return null;
            return S.FormatRules.Find(r => r.Name == name);
        }

        void SetClipboard(DataObject data)
        {
            // The deadline is set before writing so notifications fired during retries are already
            // suppressed.
            ignoreUntil = Environment.TickCount + 400;
            // Up to five outer attempts, each letting SetDataObject retry five times 60 ms apart,
            // with 80 ms between attempts; the message and log entry come only after the fifth
            // failure.
            for (int i = 0; i < 5; i++)
            {
                // copy set to true keeps the data on the clipboard after this app exits.
                try { Clipboard.SetDataObject(data, true, 5, 60); break; }
                catch (Exception e)
                {
                    if (i == 4)
                    {
                        ShowStatus(Lang.T("クリップボードに書き込めませんでした"));
                        Util.Log("SetClipboard: " + e.Message);
                    }
                    Thread.Sleep(80);
                }
            }
            // The sequence number right after the write identifies this app's own update; the
            // deadline is then shortened to 250 ms from now.
            ownSeq = Native.GetClipboardSequenceNumber();
            ignoreUntil = Environment.TickCount + 250;
            // 書き込んだあとは手元の画像データを解放する
            foreach (string f in new[] { DataFormats.Bitmap, "PNG" })
            {
                try
                {
                    // Entries are read back without conversion; the Bitmap and PNG stream from
                    // ImageData are disposable and no longer needed once the clipboard holds its
                    // copy.
                    var d = data.GetData(f, false) as IDisposable;
                    if (d != null) d.Dispose();
                }
                catch { }
            }
        }

        void SetClipboardText(string text)
        {
            // Null text is written as an empty string.
            var data = new DataObject();
            data.SetData(DataFormats.UnicodeText, text ?? "");
            SetClipboard(data);
        }

        DataObject ImageData(string path)
        {
            // Offers the image twice, as a standard bitmap and as a "PNG" stream stored without
            // auto-conversion. SetClipboard disposes both after writing, so each object serves one
            // write.
            var data = new DataObject();
            Image img = LoadImage(path);
            data.SetImage(img);
            var png = new MemoryStream();
            img.Save(png, ImageFormat.Png);
            data.SetData("PNG", false, png);
            return data;
        }

        static string CurrentClipboardText()
        {
            // Returns "" rather than null both when the clipboard holds no text and when reading
            // throws.
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
            catch { return ""; }
        }

        // ------------------------------------------------------------
        // 連結・順番貼り付け
        // ------------------------------------------------------------
        void SetConcat(bool on)
        {
            // Turning concat off after at least two pieces stores the joined text as one history
            // entry under the concat source label: copying a, b and c with newline on stores a,
            // CRLF, b, CRLF, c.
            if (!on && S.ConcatMode && concatCount >= 2 && !string.IsNullOrEmpty(concatAcc))
            {
                Hist.AddText(concatAcc, Lang.T("連結"), Math.Max(10, S.MaxHistory));
                saveTimer.Stop();
                saveTimer.Start();
            }
            S.ConcatMode = on;
            // Concat and queued pasting exclude each other: turning concat on sets queue mode to
            // "normal", and SetQueueMode turns concat off. SetQueueMode("normal") never calls back
            // here, so there is no loop.
            if (on && S.QueueMode != "normal") SetQueueMode("normal");
            concatAcc = null;
            concatCount = 0;
            SettingsStore.Save(S);
            SyncToggles();
            SyncMenuChecks();
            ShowStatus(on ? Lang.T("連結ON：これからコピーした文字を後ろにつなげます") : Lang.T("連結OFF"));
            if (Visible) RefreshView(list.SelectedIndex);
        }

        void Concat(string piece)
        {
            // The first piece is only remembered, since it is already on the clipboard. Later
            // pieces are appended and written back: "foo" then "bar" with newline off leaves
            // "foobar" and concatCount 2. ReadClipboard has already added each piece to history on
            // its own.
            concatCount++;
            if (concatAcc == null) { concatAcc = piece; return; }
            string sep = S.ConcatNewline ? "\r\n" : "";
            concatAcc = concatAcc + sep + piece;
            SetClipboardText(concatAcc);
        }

        void SetQueueMode(string mode)
        {
            S.QueueMode = mode;
            // Any mode change, including to the same mode, throws away the pending queue.
            queue.Clear();
            if (mode != "normal" && S.ConcatMode) SetConcat(false);
            // hotkeys is null only before Startup creates it.
            if (hotkeys != null) hotkeys.WatchPaste = mode != "normal";
            SettingsStore.Save(S);
            SyncToggles();
            SyncMenuChecks();
            ShowStatus(mode == "fifo" ? Lang.T("順番貼り付け：コピーした順に、Ctrl+V のたびに1件ずつ貼ります")
                : mode == "lifo" ? Lang.T("順番貼り付け：新しい順に、Ctrl+V のたびに1件ずつ貼ります")
                : Lang.T("順番貼り付け OFF"));
        }

        void Enqueue(HistoryItem h)
        {
            // In fifo mode the clipboard is set back to the oldest entry once two are waiting, so
            // the next Ctrl+V pastes it: copying A then B leaves queue A, B with A on the
            // clipboard. In lifo mode the newest copy is already there.
            queue.Add(h);
            if (S.QueueMode == "fifo" && queue.Count > 1) PutOnClipboard(queue[0]);
            ShowStatus(null);
        }

        void AdvanceQueue()
        {
            // Each detected paste drops the item just pasted and loads the next: fifo removes the
            // front and loads the new front, lifo removes the back and loads the new back. Lifo
            // queue A, B, C after C is pasted becomes A, B with B on the clipboard.
            if (S.QueueMode == "normal" || queue.Count == 0) return;
            if (S.QueueMode == "fifo") queue.RemoveAt(0);
            else queue.RemoveAt(queue.Count - 1);
            if (queue.Count > 0) PutOnClipboard(S.QueueMode == "fifo" ? queue[0] : queue[queue.Count - 1]);
            ShowStatus(queue.Count == 0 ? Lang.T("順番貼り付け：全部貼り終わりました") : null);
        }

        void PutOnClipboard(HistoryItem h)
        {
            // Image items are rebuilt from their stored file; failures are only logged.
            try
            {
                if (h.IsImage) SetClipboard(ImageData(Hist.ImagePath(h)));
                else SetClipboardText(h.Text);
            }
            catch (Exception e) { Util.Log("PutOnClipboard: " + e.Message); }
        }

        // ------------------------------------------------------------
        // 貼り付け
        // ------------------------------------------------------------
        ExecMode ModeFromKeys()
        {
            // Shift is tested first, so Shift+Ctrl copies rather than appends.
            if ((ModifierKeys & Keys.Shift) != 0) return ExecMode.Copy;
            if ((ModifierKeys & Keys.Control) != 0) return ExecMode.Append;
            return ExecMode.Paste;
        }

        void ActivateRow(int index, ExecMode mode)
        {
            // Out-of-range indexes, including -1 for no selection, do nothing.
            if (index < 0 || index >= list.Rows.Count) return;
            object tag = list.Rows[index].Tag;
            // In multi mode a plain activation toggles the row's mark instead; Copy and Append
            // still act on the row at once.
            if (multiMode && mode == ExecMode.Paste) { ToggleMark(index); return; }
            HistoryItem h = tag as HistoryItem;
            if (h != null) { PasteHistory(h, mode); return; }
            Snippet s = tag as Snippet;
            if (s != null) PasteSnippet(s, mode);
        }

        void ToggleMark(int index)
        {
            object tag = list.Rows[index].Tag;
            // HashSet.Remove returns false for an unmarked object, which is then added, so one
            // call toggles.
            if (!marked.Remove(tag)) marked.Add(tag);
            RefreshView(index);
            ShowStatus(null);
        }

        void PasteMarked(ExecMode mode)
        {
            // Marked items are gathered in store order, not marking order: history in
            // Hist.Db.Items order, snippets group by group in LiveGroups and LiveSnippets order.
            // Marked history images are skipped and snippets contribute their expanded body; with
            // ConcatNewline on, A and B join as A, CRLF, B.
            var texts = new List<string>();
            var all = new List<object>();
            if (tab == TabHist)
            {
                foreach (HistoryItem item in Hist.Db.Items) all.Add(item);
            }
            else
            {
                foreach (SnippetGroup g in Snips.Db.LiveGroups())
                    foreach (Snippet sn in Snips.Db.LiveSnippets(g.Id)) all.Add(sn);
            }
            foreach (object o in all)
            {
                if (!marked.Contains(o)) continue;
                var h = o as HistoryItem;
                if (h != null && !h.IsImage) texts.Add(h.Text);
                var s = o as Snippet;
                if (s != null) texts.Add(Expand(s.Body));
            }
            // Nothing textual was marked, so nothing is written and the marks stay.
            if (texts.Count == 0) { ShowStatus(Lang.T("印の付いた項目がありません")); return; }
            string joined = string.Join(S.ConcatNewline ? "\r\n" : "", texts.ToArray());
            // Marks are cleared and multi mode is left before delivering.
            marked.Clear();
            SetMulti(false);
            Deliver(TextData(joined, mode), mode);
        }

        DataObject TextData(string text, ExecMode mode)
        {
            // Append puts the current clipboard text in front, with CRLF between only when
            // ConcatNewline is on: clipboard "abc" and text "def" give "abcdef", or abc, CRLF,
            // def. An empty clipboard leaves the text unchanged.
            if (mode == ExecMode.Append)
            {
                string cur = CurrentClipboardText();
                if (cur != "") text = cur + (S.ConcatNewline ? "\r\n" : "") + text;
            }
            var data = new DataObject();
            data.SetData(DataFormats.UnicodeText, text);
            return data;
        }

        void PasteHistory(HistoryItem h, ExecMode mode)
        {
            try
            {
                // Image items ignore Append and always deliver the picture; errors such as a
                // missing image file end as a status message.
                DataObject data = h.IsImage ? ImageData(Hist.ImagePath(h)) : TextData(h.Text, mode);
                Deliver(data, mode);
            }
            catch (Exception e) { ShowStatus(Lang.T("貼り付けできませんでした: ") + e.Message); }
        }

        public void PasteFormatted(HistoryItem h, FormatRule rule, ExecMode mode)
        {
            // The rule is applied to the stored text at paste time; the history entry itself is
            // not changed.
            Deliver(TextData(rule.Apply(h.Text), mode), mode);
        }

        void PasteSnippet(Snippet s, ExecMode mode)
        {
            try
            {
                DataObject data;
                // A snippet with an existing image file pastes the image and ignores its body and
                // mode; when the file is missing, the expanded body is pasted as text.
                if (!string.IsNullOrEmpty(s.ImageFile) && File.Exists(Snips.ImagePath(s.ImageFile)))
                    data = ImageData(Snips.ImagePath(s.ImageFile));
                else
                    data = TextData(Expand(s.Body), mode);
                Deliver(data, mode);
            }
            catch (Exception e) { ShowStatus(Lang.T("貼り付けできませんでした: ") + e.Message); }
        }

        // 本文の差し込み（{clip} {date} {time} {date:書式}）
        public static string Expand(string body)
        {
            // Null becomes "". The clipboard is read only when a clipboard placeholder is present,
            // and both the bracketed marker and {clip} receive the same text.
            if (string.IsNullOrEmpty(body)) return body ?? "";
            string s = body;
            if (s.Contains("[クリップボード自動挿入]") || s.Contains("{clip}"))
            {
                string clip = CurrentClipboardText();
                s = s.Replace("[クリップボード自動挿入]", clip).Replace("{clip}", clip);
            }
            // One DateTime.Now serves every token, so {date}, {time} and custom formats in one
            // body agree. {date:format} goes through DateTime.ToString; a format that throws
            // leaves the token as written.
            DateTime now = DateTime.Now;
            s = s.Replace("{date}", now.ToString("yyyy/MM/dd")).Replace("{time}", now.ToString("HH:mm"));
            s = Regex.Replace(s, "\\{date:([^}]+)\\}", m =>
            {
                try { return now.ToString(m.Groups[1].Value); }
                catch { return m.Value; }
            });
            return s;
        }

        void Deliver(DataObject data, ExecMode mode)
        {
            // The clipboard is always written, whatever the mode.
            SetClipboard(data);
            // Auto paste: hide the window (or just the preview when it must stay), bring the
            // remembered window forward, and after S.PasteWaitMs (at least 10 ms) send Ctrl+V only
            // if that window or one with the same root owner is in front. Otherwise the data stays
            // on the clipboard and the status says so.
            if (mode == ExecMode.Paste && S.AutoPaste)
            {
                if (S.HideAfterPaste && !alwaysShow) HideMain();
                else if (preview != null) preview.Hide();
                // The target is captured now, so a later ShowMain changing prevHwnd cannot
                // redirect this paste; a zero target never receives Ctrl+V.
                IntPtr target = prevHwnd;
                Native.ForceForeground(target);
                var t = new Timer { Interval = Math.Max(10, S.PasteWaitMs) };
                t.Tick += (s, e) =>
                {
                    t.Stop(); t.Dispose();
                    IntPtr fg = Native.GetForegroundWindow();
                    if (target != IntPtr.Zero
                        && (fg == target || Native.GetAncestor(fg, GA_ROOTOWNER) == Native.GetAncestor(target, GA_ROOTOWNER)))
                    {
                        Native.SendCtrlV();
                        return;
                    }
                    ShowStatus(Lang.T("貼り付け先に戻れなかったため、コピーだけしました（Ctrl+Vで貼り付け）"));
                };
                t.Start();
                return;
            }
            // Copy, Append, and Paste with auto paste off end here; only Paste may hide the
            // window.
            ShowStatus(mode == ExecMode.Append ? Lang.T("クリップボードの後ろに追加しました") : Lang.T("コピーしました"));
            if (mode == ExecMode.Paste && S.HideAfterPaste && !alwaysShow) HideMain();
        }

        // ------------------------------------------------------------
        // 画像タブ
        // ------------------------------------------------------------
        List<HistoryItem> CheckedImages()
        {
            // Each checked cell's Tag is the HistoryItem it was built from in RefreshImages.
            var result = new List<HistoryItem>();
            foreach (ImageGrid.Cell c in imageView.CheckedCells()) result.Add((HistoryItem)c.Tag);
            return result;
        }

        void CopyCheckedImages()
        {
            // Several images go on the clipboard as a file list of the stored image files; a
            // single image also carries bitmap and PNG data, so targets that take pictures paste
            // the image itself.
            var items = CheckedImages();
            if (items.Count == 0) { ShowStatus(Lang.T("チェックした画像がありません")); return; }
            var files = new StringCollection();
            foreach (HistoryItem h in items) files.Add(Hist.ImagePath(h));
            var data = new DataObject();
            data.SetFileDropList(files);
            if (items.Count == 1)
            {
                DataObject one = ImageData(Hist.ImagePath(items[0]));
                one.SetFileDropList(files);
                data = one;
            }
            SetClipboard(data);
            ShowStatus(items.Count + Lang.T("枚コピーしました（Ctrl+V でまとめて貼り付け）"));
        }

        void DeleteCheckedImages()
        {
            var items = CheckedImages();
            // With nothing checked, the selected cell is deleted instead; one confirmation covers
            // the whole set.
            if (items.Count == 0 && imageView.SelectedCell != null) items.Add((HistoryItem)imageView.SelectedCell.Tag);
            if (items.Count == 0) return;
            if (!ConfirmDq(Lang.T("画像 ") + items.Count + Lang.T("枚を削除しますか？\n削除した画像は元に戻せません。"))) return;
            // Items are removed one by one, then SaveAndPurge runs once for the batch.
            foreach (HistoryItem h in items) Hist.Remove(h);
            Hist.SaveAndPurge();
            RefreshView(0);
        }

        // ------------------------------------------------------------
        // キー操作
        // ------------------------------------------------------------
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // On the calculator tab typed characters go to the panel first, unless the editor or
            // search box should get them; TypeChar reports whether it used the character.
            if (tab == TabCalc && !editing && !search.Focused && !TestNoKeys && calcPanel.TypeChar(e.KeyChar))
            {
                e.Handled = true;
                return;
            }
            base.OnKeyPress(e);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Every key-down the form sees passes through here; with TestNoKeys set all of them
            // are consumed.
            if (TestNoKeys) return true;
            Keys key = keyData & Keys.KeyCode;
            Keys mods = keyData & Keys.Modifiers;
            // While a group tab is being renamed, keys go to the rename box unchanged.
            if (groupTabs.IsRenaming) return base.ProcessCmdKey(ref msg, keyData);

            // In the editor only Esc (cancel), Ctrl+Enter and Ctrl+S (save) are taken; everything
            // else reaches the editor's controls.
            if (editing)
            {
                if (keyData == Keys.Escape) { EndEdit(); ShowStatus(Lang.T("取り消しました")); return true; }
                if (keyData == (Keys.Control | Keys.Enter) || keyData == (Keys.Control | Keys.S)) { SaveEdit(); return true; }
                return base.ProcessCmdKey(ref msg, keyData);
            }

            // Calculator shortcuts apply only while the search box is hidden; Esc clears a
            // non-empty calculator first and hides the window only when it is already empty.
            if (tab == TabCalc && !search.Visible)
            {
                if (keyData == Keys.Enter) { calcPanel.Press("="); return true; }
                if (keyData == Keys.Back) { calcPanel.Press("⌫"); return true; }
                if (keyData == Keys.Delete) { calcPanel.Press("C"); return true; }
                if (keyData == Keys.Escape)
                {
                    if (calcPanel.IsEmpty) HideMain(); else calcPanel.Clear();
                    return true;
                }
                if (keyData == (Keys.Control | Keys.C)) { calcPanel.CopyResult(); return true; }
            }

            // Esc closes an open search before it hides the window.
            if (key == Keys.Escape)
            {
                if (search.Visible) CloseSearch(); else HideMain();
                return true;
            }
            // Only Tab or Shift+Tab switch tabs; Tab with Ctrl or Alt falls through.
            if (key == Keys.Tab && (mods & ~Keys.Shift) == 0)
            {
                SwitchTab(tab + ((mods & Keys.Shift) != 0 ? -1 : 1));
                return true;
            }
            if (keyData == (Keys.Control | Keys.F)) { OpenSearch(); return true; }
            // With the search box focused, remaining keys go to it so typing works; the image and
            // calculator tabs handle their own keys from here on.
            if (search.Focused) return base.ProcessCmdKey(ref msg, keyData);
            if (tab == TabImage || tab == TabCalc) return base.ProcessCmdKey(ref msg, keyData);

            switch (key)
            {
                case Keys.Up:
                    // Up from the first row, or with nothing selected (-1), wraps to the last row;
                    // Down from the last wraps to the first.
                    list.SelectedIndex = list.SelectedIndex <= 0 ? list.Rows.Count - 1 : list.SelectedIndex - 1;
                    return true;
                case Keys.Down:
                    list.SelectedIndex = list.SelectedIndex >= list.Rows.Count - 1 ? 0 : list.SelectedIndex + 1;
                    return true;
                case Keys.Left:
                case Keys.PageUp:
                    Page(-1);
                    return true;
                case Keys.Right:
                case Keys.PageDown:
                    Page(1);
                    return true;
                case Keys.Home:
                    list.SelectedIndex = 0;
                    return true;
                case Keys.End:
                    list.SelectedIndex = list.Rows.Count - 1;
                    return true;
                // In multi mode with marks, Enter pastes the marked set and Shift+Enter copies it;
                // otherwise Ctrl+Enter appends, Shift+Enter copies and Enter pastes the selected
                // row.
                case Keys.Enter:
                    if (multiMode && marked.Count > 0)
                    {
                        PasteMarked(mods == Keys.Shift ? ExecMode.Copy : ExecMode.Paste);
                        return true;
                    }
                    ActivateRow(list.SelectedIndex,
                        mods == Keys.Control ? ExecMode.Append : mods == Keys.Shift ? ExecMode.Copy : ExecMode.Paste);
                    return true;
                case Keys.Space:
                    // Space marks the selected row and turns multi mode on if needed, so marking
                    // can start from the keyboard.
                    if (list.SelectedIndex >= 0)
                    {
                        ToggleMark(list.SelectedIndex);
                        if (!multiMode) SetMulti(true);
                    }
                    return true;
                case Keys.Delete:
                    DeleteSelected();
                    return true;
                case Keys.F2:
                    if (tab == TabSnip) EditSelectedSnippet();
                    return true;
                case Keys.Apps:
                    // The Apps (context menu) key opens the row menu just below the selected row.
                    if (list.SelectedIndex >= 0)
                        ShowRowMenu(list.SelectedIndex, list.PointToScreen(new Point(30, list.RowBounds(list.SelectedIndex).Bottom)));
                    return true;
            }

            if (keyData == (Keys.Control | Keys.N) && tab == TabSnip) { NewSnippet(null, null); return true; }

            // 見出しの数字・英字で直接選ぶ
            string label = null;
            // Digit, keypad and letter keys map to the label shown in front of each row: "1" is
            // row 0, "0" row 9, "a" row 10, so pressing C activates the 13th row of the page.
            // Keypad 0 maps to "0" like the top-row 0.
            if (key >= Keys.D0 && key <= Keys.D9) label = ((int)key - (int)Keys.D0).ToString();
            else if (key >= Keys.NumPad0 && key <= Keys.NumPad9) label = ((int)key - (int)Keys.NumPad0).ToString();
            else if (key >= Keys.A && key <= Keys.Z) label = ((char)('a' + ((int)key - (int)Keys.A))).ToString();
            // Ctrl and Alt combinations are left alone, and Shift makes the activation a copy. A
            // label with no row behind it is still consumed.
            if (label != null && (mods & (Keys.Control | Keys.Alt)) == 0)
            {
                int idx = Array.IndexOf(KeyLabels, label);
                if (idx >= 0 && idx < list.Rows.Count)
                {
                    list.SelectedIndex = idx;
                    ActivateRow(idx, mods == Keys.Shift ? ExecMode.Copy : ExecMode.Paste);
                }
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void OpenSearch()
        {
            search.Visible = true;
            search.Focus();
            search.SelectAll();
        }

        void CloseSearch()
        {
            // Clearing the text fires TextChanged, which resets both page counters and redraws
            // while the box is still visible; the refresh after hiding shows the unfiltered list
            // from its first row.
            search.Text = "";
            search.Visible = false;
            RefreshView(0);
            list.Focus();
        }

        // ------------------------------------------------------------
        // 画面
        // ------------------------------------------------------------
        void BuildUi()
        {
            // Creates every control once and wires its events; colours come later from ApplyTheme,
            // so only sizes and fonts are set here.
            tabBar = new Panel { Dock = DockStyle.Top, Height = Theme.Px(32) };
            tabBar.Paint += delegate (object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // The tab bar paints one rounded background behind the four segment buttons, with
                // an outline in pixel palettes.
                using (var p = FlatBtn.Round(new Rectangle(6, 5, tabBar.Width - 13, Theme.Px(23)), 8))
                {
                    using (var b = new SolidBrush(Theme.TabOff)) e.Graphics.FillPath(b, p);
                    if (Theme.P.Pixel) using (var pen = new Pen(Theme.Line, 1.5f)) e.Graphics.DrawPath(pen, p);
                }
            };
            tabHist = new FlatBtn(Lang.T("クリップボード"));
            tabSnip = new FlatBtn(Lang.T("定型文"));
            tabImg = new FlatBtn(Lang.T("画像"));
            tabCalc = new FlatBtn(Lang.T("電卓"));
            tabHist.Click += delegate { SwitchTab(TabHist); };
            tabSnip.Click += delegate { SwitchTab(TabSnip); };
            tabImg.Click += delegate { SwitchTab(TabImage); };
            tabCalc.Click += delegate { SwitchTab(TabCalc); };
            // Pixel palettes use an 8-point font multiplied by Theme.Scale for the tab captions;
            // other palettes share Theme.UiFont.
            Font baseFont = Theme.P.Pixel ? new Font(Theme.Family, 8f * Theme.Scale) : Theme.UiFont;
            foreach (FlatBtn b in new[] { tabHist, tabSnip, tabImg, tabCalc })
            {
                b.Font = baseFont;
                b.Segment = true;
                tabBar.Controls.Add(b);
            }
            closeBtn = new FlatBtn("×");
            closeBtn.Font = Theme.UiFont;
            closeBtn.Click += delegate { HideMain(); };
            new ToolTip().SetToolTip(closeBtn, Lang.T("閉じる（Esc）。アプリは右下で動いたままです"));
            tabBar.Resize += delegate { LayoutTabs(); };
            tabBar.MouseDown += DragWindow;

            header = new Panel { Dock = DockStyle.Top, Height = Theme.Px(24), Padding = new Padding(0, 2, 4, 1) };
            appLabel = new Label { AutoSize = false, Dock = DockStyle.Fill, Padding = new Padding(6, 0, 0, 0), Font = Theme.SmallFont, Text = "▶こぴぺ ver" + Version.Substring(0, 3), TextAlign = ContentAlignment.MiddleLeft };
            appLabel.MouseDown += DragWindow;
            infoLabel = new Label { AutoSize = false, Dock = DockStyle.Fill, Font = Theme.SmallFont, TextAlign = ContentAlignment.MiddleRight, Cursor = Cursors.Hand };
            // On the snippet tab the info label opens the group menu; elsewhere it drags the
            // window like the other header parts.
            infoLabel.MouseDown += delegate (object s, MouseEventArgs e)
            {
                if (tab == TabSnip) ShowGroupMenu(); else DragWindow(s, e);
            };
            prevBtn = new FlatBtn("◀");
            prevBtn.Width = Theme.Px(20);
            prevBtn.Margin = new Padding(0, 0, 2, 0);
            prevBtn.Click += delegate { Page(-1); };
            nextBtn = new FlatBtn("▶");
            nextBtn.Width = Theme.Px(20);
            nextBtn.Margin = new Padding(0);
            nextBtn.Click += delegate { Page(1); };
            closeBtn.Dock = DockStyle.Right;
            closeBtn.Width = Theme.Px(26);
            header.Controls.Add(appLabel);
            header.Controls.Add(closeBtn);

            search = new TextBox { Dock = DockStyle.Top, Visible = false, BorderStyle = BorderStyle.FixedSingle };
            // Any change to the search text restarts both lists at their first page and first row.
            search.TextChanged += delegate { histPage = snipPage = 0; RefreshView(0); };
            search.KeyDown += SearchKeyDown;

            list = new ClipList { Dock = DockStyle.Fill };
            // The mode comes from the modifier keys held at click time: Shift copies, Ctrl
            // appends.
            list.RowClicked += delegate (object s, RowEventArgs e) { ActivateRow(e.Index, ModeFromKeys()); };
            list.RowRightClicked += delegate (object s, RowEventArgs e)
            {
                // A right-click below the last row (index -1) opens the main menu instead of a row
                // menu.
                if (e.Index < 0) mainMenu.Show(list.PointToScreen(e.Location));
                else ShowRowMenu(e.Index, list.PointToScreen(e.Location));
            };
            // Keyboard selection may preview the selected row; hovering previews only the hovered
            // row.
            list.SelectionChanged += delegate { UpdatePreview(true); };
            list.RowMoved += (from, to) => MoveSnippetByDrag(from, to);
            list.HoverChanged += delegate { UpdatePreview(false); };

            imagePanel = new Panel { Dock = DockStyle.Fill, Visible = false };
            var imgBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = Theme.Px(56),
                WrapContents = true,       // 幅が足りないときは下の段へ（途中で切らない）
                Padding = new Padding(2, 3, 0, 0)
            };
            var bCopy = new FlatBtn(Lang.T("チェックした画像をまとめてコピー"));
            bCopy.Height = Theme.Px(22);
            // The copy button is kept almost as wide as the bar, at least 120, so the other
            // buttons wrap to a second line.
            imgBar.Resize += (s, e) => bCopy.Width = Math.Max(120, imgBar.ClientSize.Width - 10);
            bCopy.Click += delegate { CopyCheckedImages(); };
            var bAll = new FlatBtn(Lang.T("全部チェック"));
            bAll.Click += delegate
            {
                // If any cell is unchecked all get checked; only when every cell is already
                // checked are all cleared.
                bool all = imageView.Cells.Exists(c => !c.Checked);
                foreach (var c in imageView.Cells) c.Checked = all;
                imageView.Invalidate(); ImageCheckStatus();
            };
            var bOrder = new FlatBtn(S.ImagesNewestFirst ? Lang.T("新しい順") : Lang.T("古い順"));
            bOrder.Click += delegate
            {
                S.ImagesNewestFirst = !S.ImagesNewestFirst;
                bOrder.Text = S.ImagesNewestFirst ? Lang.T("新しい順") : Lang.T("古い順");
                bOrder.Invalidate(); SettingsStore.Save(S); RefreshImages();
            };
            var bDel = new FlatBtn(Lang.T("削除"));
            bDel.Click += delegate { DeleteCheckedImages(); };
            imgBar.Controls.AddRange(new Control[] { bCopy, bAll, bOrder, bDel });
            imageView = new ImageGrid { Dock = DockStyle.Fill };
            imageView.CheckChanged += delegate { ImageCheckStatus(); };
            // Right-click opens the same history menu as the list; left-click pastes with the mode
            // from the held modifiers.
            imageView.CellClicked += delegate (ImageGrid.Cell c, MouseButtons b, Point pt)
            {
                var h = (HistoryItem)c.Tag;
                if (b == MouseButtons.Right) ShowHistoryMenu(h, pt);
                else if (b == MouseButtons.Left) PasteHistory(h, ModeFromKeys());
            };
            imageView.CellActivated += c => PasteHistory((HistoryItem)c.Tag, ModeFromKeys());
            imageView.DeletePressed += delegate { DeleteCheckedImages(); };
            imageView.CellHover += (c, r) =>
            {
                // The preview is anchored across the whole window width at the cell's vertical
                // position, as list previews are.
                if (c == null || !S.ShowTooltip) { preview.Hide(); return; }
                ShowPreviewFor((HistoryItem)c.Tag, new Rectangle(Left, r.Top, Width, r.Height));
            };
            imagePanel.Controls.Add(imageView);
            imagePanel.Controls.Add(imgBar);

            footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.Px(48) };
            var toggleRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = Theme.Px(28),
                Padding = new Padding(4, 5, 0, 0),
                WrapContents = false
            };
            btnAuto = new FlatBtn(Lang.T("自動で貼る"));
            btnAuto.Toggle = true;
            btnAuto.Click += delegate
            {
                // The toggle's Checked state becomes S.AutoPaste, and SyncToggles then switches
                // the caption between its two texts.
                S.AutoPaste = btnAuto.Checked;
                SettingsStore.Save(S);
                SyncToggles();
                ShowStatus(S.AutoPaste ? Lang.T("自動で貼る：選ぶと元の場所に貼り付けます") : Lang.T("コピーだけ：選ぶとコピーするだけ。貼り付けは自分で Ctrl+V"), true);
            };
            btnConcat = new FlatBtn(Lang.T("連結"));
            btnConcat.Toggle = true;
            btnConcat.Click += delegate { SetConcat(btnConcat.Checked); };
            btnNewline = new FlatBtn(Lang.T("改行"));
            btnNewline.Toggle = true;
            btnNewline.Click += delegate
            {
                S.ConcatNewline = btnNewline.Checked;
                SettingsStore.Save(S);
                ShowStatus(S.ConcatNewline ? Lang.T("連結の区切り：改行あり") : Lang.T("連結の区切り：改行なし（そのままつなげる）"));
            };
            btnMulti = new FlatBtn(Lang.T("複数"));
            btnMulti.Toggle = true;
            btnMulti.Click += delegate { SetMulti(btnMulti.Checked); };
            btnMenu = new FlatBtn("≡");
            btnMenu.Click += delegate { mainMenu.Show(btnMenu, new Point(0, btnMenu.Height)); };
            toggleRow.Controls.AddRange(new Control[] { btnAuto, btnConcat, btnNewline, btnMulti, btnMenu });
            statusLabel = new Label
            {
                Dock = DockStyle.Fill,
                Font = Theme.SmallFont,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            statusLabel.MouseDown += DragWindow;
            footer.Controls.Add(statusLabel);
            footer.Controls.Add(toggleRow);

            // Dragging tabs reorders without saving, since Moved passes save false; DragFinished
            // saves once when the drag ends.
            groupTabs = new GroupTabs { Dock = DockStyle.Top, Visible = false };
            groupTabs.TabSelected += i => SelectGroup(i);
            groupTabs.AddClicked += () => AddGroupTab();
            groupTabs.Renamed += (i, name) => RenameGroupTab(i, name);
            groupTabs.MenuRequested += (i, pt) => ShowGroupTabMenu(i, pt);
            groupTabs.Moved += (from, to) => MoveGroupTab(from, to, false);
            groupTabs.DragFinished += () => SaveSnippets();

            // Holds the new-snippet button and is visible only on the snippet tab.
            snipBar = new FlowLayoutPanel { Dock = DockStyle.Left, WrapContents = false, Padding = new Padding(4, 3, 0, 0), Visible = false, AutoSize = true };
            var bNew = new FlatBtn(Lang.T("＋ 新しい定型文"));
            bNew.Click += delegate { NewSnippet(null, null); };
            snipBar.Controls.Add(bNew);

            pageBar = new Panel { Dock = DockStyle.Top, Height = Theme.Px(28), Padding = new Padding(0, 2, 4, 2) };
            var navFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                WrapContents = false,
                Padding = new Padding(0, 2, 0, 0),
                BackColor = Color.Transparent
            };
            navFlow.Controls.Add(prevBtn);
            navFlow.Controls.Add(nextBtn);
            pageBar.Controls.Add(infoLabel);
            pageBar.Controls.Add(navFlow);
            pageBar.Controls.Add(snipBar);
            infoLabel.Padding = new Padding(0, 0, 4, 0);

            editor = new SnippetEditorPanel { Dock = DockStyle.Fill, Visible = false };
            editor.SaveRequested += delegate { SaveEdit(); };
            editor.CancelRequested += delegate { EndEdit(); ShowStatus(Lang.T("取り消しました")); };

            saleTicker = new SaleTicker { Visible = false };
            adBar = new AdBar();
            adBar.Ticker = saleTicker;
            calcPanel = new CalcPanel { Dock = DockStyle.Fill, Visible = false };
            // Calculator results are added to history here because OnClipboardUpdate skips
            // SetClipboard's own writes. DeliverText pastes like a row; CopyText only copies.
            calcPanel.DeliverText += delegate (string text) { AddCalcToHistory(text); Deliver(TextData(text, ExecMode.Paste), ExecMode.Paste); };
            calcPanel.Status += delegate (string msg, bool strong) { ShowStatus(msg, strong); };
            calcPanel.CopyText += delegate (string text) { AddCalcToHistory(text); SetClipboardText(text); };
            calcPanel.Settings = S;
            calcPanel.RateSettingsChanged += delegate { SettingsStore.Save(S); ApplySelectionWatch(); };
            calcPanel.RateRefreshRequested += delegate { StartRateFetch(true); };
            calcPanel.RateFeeRequested += delegate { OpenRateFees(); };

            // Add order matters for docking: the later a control is added, the earlier it is
            // docked, so footer takes the bottom edge and the Fill controls added first take what
            // remains. Of the Top-docked controls, header is outermost, then tabBar, groupTabs,
            // search and pageBar.
            Controls.Add(editor);
            Controls.Add(list);
            Controls.Add(imagePanel);
            Controls.Add(calcPanel);
            Controls.Add(pageBar);
            Controls.Add(search);
            Controls.Add(groupTabs);
            Controls.Add(tabBar);
            Controls.Add(adBar);
            Controls.Add(header);
            Controls.Add(footer);

            var tip = new ToolTip();
            tip.SetToolTip(btnAuto, Lang.T("クリックで切り替え：自動で貼る（元の場所に貼り付けまで）⇔ コピーだけ（貼り付けは自分で Ctrl+V）"));
            tip.SetToolTip(btnConcat, Lang.T("ONの間にコピーした文字を、1つのクリップボードに後ろへつなげていく"));
            tip.SetToolTip(btnNewline, Lang.T("連結するとき、間に改行を入れる"));
            tip.SetToolTip(btnMulti, Lang.T("クリックで複数の項目に印を付け、まとめて貼り付ける"));
            tip.SetToolTip(btnMenu, Lang.T("メニュー"));
        }

        void AddCalcToHistory(string text)
        {
            // Skipped for empty text and while monitoring is paused, like copies in ReadClipboard;
            // the save is debounced the same way.
            if (string.IsNullOrEmpty(text) || monitorPaused) return;
            Hist.AddText(text, Lang.T("電卓"), Math.Max(10, S.MaxHistory));
            saveTimer.Stop();
            saveTimer.Start();
        }

        // ------------------------------------------------------------
        // 更新
        // ------------------------------------------------------------
        void UpdateTick()
        {
            // Automatic checks run only when enabled, not busy and due: first about 30 s after
            // start, then every 6 hours, tested on each 15 s sync tick.
            if (!S.AutoUpdate || updateBusy || DateTime.UtcNow < nextUpdateCheckUtc) return;
            nextUpdateCheckUtc = DateTime.UtcNow.AddHours(6);
            RunUpdate(false);
        }

        void RunUpdate(bool manual)
        {
            // updateBusy keeps manual and automatic checks from overlapping; it is cleared on the
            // form's thread when the worker reports back.
            if (updateBusy) return;
            updateBusy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string msg = null;
                bool ready = false;
                bool waitWifi = false;
                bool askMetered = false;
                // The network work runs on a pool thread; results are held in locals and applied
                // through BeginInvoke.
                UpdateInfo u = Updater.Check();
                if (u == null)
                {
                    // A failed check with no error or an error mentioning 404 is reported as up to
                    // date; other errors are reported, and only to manual checks.
                    msg = manual
                        ? (Updater.LastError != null && !Updater.LastError.Contains("404")
                            ? Lang.T("更新を確認できませんでした（") + Updater.LastError + Lang.T("）")
                            : Lang.T("最新の版です（") + Version + Lang.T("）"))
                        : null;
                }
                else if (!Updater.NewerThanCurrent(u.Version))
                {
                    msg = manual ? Lang.T("最新の版です（") + Version + Lang.T("）") : null;
                }
                else if (Updater.ReadyVersion == u.Version)
                {
                    // The same version already downloaded needs no new download.
                    ready = true;
                }
                else
                {
                    // 従量制の回線では、許可があり 5MB までのときだけ取りに行く
                    bool metered = Updater.IsMetered();
                    // On a metered connection a download needs S.AllowMeteredUpdate and a size of
                    // at most 5,242,880 bytes (5 × 1024 × 1024); a 6 MB update then waits for a
                    // manual yes or a non-metered connection.
                    bool allowed = !metered || (S.AllowMeteredUpdate && !(u.Size > 5L * 1024 * 1024));
                    if (allowed) ready = Updater.Download(u);
                    else if (manual) askMetered = true;
                    else waitWifi = true;
                    if (allowed && !ready)
                        msg = Lang.T("更新のダウンロードに失敗しました（") + Updater.LastError + Lang.T("）");
                }
                try
                {
                    // BeginInvoke throws once the form's handle is gone, so the catch clears
                    // updateBusy itself.
                    BeginInvoke(new Action(delegate
                    {
                        updateBusy = false;
                        if (waitWifi)
                        {
                            // Waiting for Wi-Fi retries in 15 minutes instead of 6 hours, and the
                            // notice appears only once per run, since updateNoticeShown is never
                            // cleared.
                            nextUpdateCheckUtc = DateTime.UtcNow.AddMinutes(15);
                            if (!updateNoticeShown)
                            {
                                updateNoticeShown = true;
                                ShowStatus(Lang.T("新しい版 ") + u.Version + Lang.T(" があります。Wi‑Fi につながったら自動で準備します"), true);
                            }
                        }
                        if (askMetered)
                        {
                            // The size is shown in KB by integer division with a floor of 1:
                            // 300,000 bytes shows as 292.
                            if (ConfirmDq(Lang.T("今はモバイル回線（従量制）です。新しい版 ") + u.Version + Lang.T("（約")
                                + Math.Max(1L, u.Size / 1024)
                                + Lang.T("KB）をダウンロードしますか？\n「いいえ」なら Wi‑Fi につながったときに自動で準備します。")))
                            {
                                updateBusy = true;
                                ThreadPool.QueueUserWorkItem(delegate
                                {
                                    bool ok = Updater.Download(u);
                                    BeginInvoke(new Action(delegate
                                    {
                                        updateBusy = false;
                                        if (ok) UpdateReady(u);
                                        else ShowStatus(Lang.T("更新のダウンロードに失敗しました（") + Updater.LastError + Lang.T("）"), true);
                                    }));
                                });
                            }
                        }
                        if (ready) UpdateReady(u);
                        if (msg != null) ShowStatus(msg, manual);
                    }));
                }
                catch { updateBusy = false; }
            });
        }

        void UpdateReady(UpdateInfo u)
        {
            ShowStatus(Lang.T("新しい版 ") + u.Version + Lang.T(" の準備ができました（メニュー →「今すぐ更新」、または次の起動時に更新）"), true);
            if (tray != null) tray.ShowBalloonTip(6000, AppName,
                Lang.T("新しい版 ") + u.Version + Lang.T(" の準備ができました。\n")
                + (string.IsNullOrEmpty(u.Notes) ? "" : u.Notes + "\n")
                + Lang.T("次に起動したときに自動で更新されます（メニューの「今すぐ更新」でもOK）。"),
                ToolTipIcon.Info);
        }

        public void ApplyUpdateNow()
        {
            if (Updater.ReadyVersion == null) return;
            // Saving and shutdown work is handed to ApplyAndRestart as a callback; the app exits
            // only when that reports the update started, otherwise the error is shown.
            bool started = Updater.ApplyAndRestart(delegate { ExitAppNoQuit(); Program.ReleaseMutex(); });
            if (started) Application.Exit();
            else ShowStatus(Lang.T("更新できませんでした（") + Updater.LastError + Lang.T("）。ZIP を展開して入れ替えてください"), true);
        }

        // ------------------------------------------------------------
        // セール帯・レート
        // ------------------------------------------------------------
        void UpdateSaleTicker()
        {
            // Reload comes first so the ticker holds the cached or fetched entries before adBar is
            // told whether to show it.
            saleTicker.Reload();
            adBar.ShowTicker = S.ShowSaleTicker;
        }

        void StartSaleFetch()
        {
            // Fetches only when the ticker is shown, no fetch is running and SaleFeed reports its
            // data as stale.
            if (!S.ShowSaleTicker || saleFetching) return;
            if (!SaleFeed.NeedsRefresh) return;
            saleFetching = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                SaleFeed.Fetch();
                // If BeginInvoke fails because the form is gone, the flag is cleared here instead.
                try { BeginInvoke(new Action(delegate { saleFetching = false; UpdateSaleTicker(); })); }
                catch { saleFetching = false; }
            });
        }

        public void SetShowSaleTicker(bool on)
        {
            S.ShowSaleTicker = on;
            SettingsStore.Save(S);
            UpdateSaleTicker();
            if (on) StartSaleFetch();
        }

        void ApplySelectionWatch()
        {
            // Enabled only with rate conversion and selection conversion both on, and never when
            // CLIPSTOCK_NOKEYS is "1".
            if (selWatch != null)
                selWatch.Enabled = S.RateEnabled && S.RateSelection
                    && Environment.GetEnvironmentVariable("CLIPSTOCK_NOKEYS") != "1";
        }

        void OnTextSelected(string text)
        {
            Fraction amount;
            string curCode;
            // Selected text feeds the calculator only when it parses as an amount with a currency.
            if (!S.RateEnabled || !S.RateSelection
                || !PriceParser.TryParse(text, out amount, out curCode)) return;
            calcPanel.FeedAmount(amount, curCode);
            ShowStatus(Lang.T("なぞった金額「") + text.Trim() + Lang.T("」を電卓で換算しました（電卓タブ）"), true);
        }

        void StartRateFetch(bool force)
        {
            // force skips the staleness test but not the running-fetch guard; only forced fetches
            // report success or failure.
            if (rateFetching) return;
            if (!force && !RateService.NeedsRefresh) return;
            rateFetching = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool ok = RateService.Fetch();
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        rateFetching = false;
                        calcPanel.RefreshRates();
                        if (force) ShowStatus(ok ? Lang.T("レートを更新しました") : Lang.T("レートを取得できませんでした（前回のレートで計算します）"), !ok);
                    }));
                }
                catch { rateFetching = false; }
            });
        }

        public void OpenRateFees()
        {
            // OpenDialog returns after the dialog closes, so settings are saved and rates redrawn
            // with the new fees.
            OpenDialog(new RateFeeForm(S));
            SettingsStore.Save(S);
            calcPanel.RefreshRates();
        }

        // ------------------------------------------------------------
        // 見た目・ウィンドウ
        // ------------------------------------------------------------
        void LayoutTabs()
        {
            // Tabs fill the width minus 17 from x = 8; the first takes 34%, the next two a third
            // of the rest, and the last what remains, so rounding leaves no gap. Width 218 gives w
            // 201 and widths 68, 44, 44 and 45.
            int x = 8;
            int w = tabBar.Width - 17;
            int first = w * 34 / 100;          // クリップボードのタブだけ広め
            int rest = (w - first) / 3;
            int h = Theme.Px(19);
            tabHist.Bounds = new Rectangle(x, 7, first, h);
            tabSnip.Bounds = new Rectangle(x + first, 7, rest, h);
            tabImg.Bounds = new Rectangle(x + first + rest, 7, rest, h);
            tabCalc.Bounds = new Rectangle(x + first + rest * 2, 7, w - first - rest * 2, h);
            tabBar.Invalidate();
        }

        public void ApplyTheme()
        {
            Theme.P = Palette.Find(S.ThemeName);
            // Pixel mode and text scale fixed fonts and sizes when the form was built, so a change
            // to either restarts the app instead; during construction there is no handle yet and
            // this never fires.
            if ((Theme.P.Pixel != startedPixel || ScaleOf(S) != startedScale) && IsHandleCreated)
            {
                BeginInvoke(new Action(Restart));
                return;
            }
            // Padding lets BackColor show as the window border: 3 px in pixel palettes, 1 px
            // otherwise.
            BackColor = Theme.Border;
            Padding = new Padding(Theme.P.Pixel ? 3 : 1);
            foreach (Control c in new Control[] { tabBar, header, footer, imagePanel })
                c.BackColor = c == imagePanel ? Theme.Back : Theme.Header;
            foreach (Control c in footer.Controls) c.BackColor = Theme.Header;
            snipBar.BackColor = Theme.Header;
            pageBar.BackColor = Theme.Header;
            calcPanel.ApplyTheme();
            editor.ApplyTheme();
            adBar.ApplyTheme();
            if (saleTicker != null) saleTicker.Invalidate();
            foreach (Control c in imagePanel.Controls) c.BackColor = Theme.Back;
            appLabel.ForeColor = Theme.SubText;
            infoLabel.ForeColor = Theme.Text;
            statusLabel.ForeColor = Theme.SubText;
            imageView.BackColor = Theme.Back;
            search.BackColor = Theme.Dark ? Color.FromArgb(30, 30, 30) : Color.White;
            search.ForeColor = Theme.Text;
            ApplyWindowMode();
            Invalidate(true);
        }

        void ApplyWindowMode()
        {
            // Any window mode other than "normal" keeps the window on top.
            TopMost = S.WindowMode != "normal";
            // Opacity 0 or less means the default 90%, the calculator is always opaque, and the
            // value is clamped to 30–100: 20 gives 0.3, 95 gives 0.95. Opacity is assigned only
            // when it actually changes.
            int pct = S.WindowOpacity <= 0 ? 90 : S.WindowOpacity;
            if (tab == TabCalc) pct = 100;           // 電卓は透かさない
            double op = Math.Max(30, Math.Min(100, pct)) / 100.0;
            if (Math.Abs(Opacity - op) > 0.001) Opacity = op;
        }

        void SyncToggles()
        {
            // Buttons take their state from the settings and multiMode, which menus and hotkeys
            // may have changed; Invalidate repaints them.
            btnAuto.Checked = S.AutoPaste;
            btnAuto.Text = S.AutoPaste ? Lang.T("自動で貼る") : Lang.T("コピーだけ");
            btnConcat.Checked = S.ConcatMode;
            btnNewline.Checked = S.ConcatNewline;
            btnMulti.Checked = multiMode;
            foreach (FlatBtn b in new[] { btnAuto, btnConcat, btnNewline, btnMulti }) b.Invalidate();
        }

        void DragWindow(object sender, MouseEventArgs e)
        {
            // Releasing capture and posting a caption click makes Windows move the borderless
            // window as if its title bar were dragged; only the left button starts it.
            if (e.Button != MouseButtons.Left) return;
            Native.ReleaseCapture();
            Native.SendMessage(Handle, WM_NCLBUTTONDOWN, new IntPtr(HTCAPTION), IntPtr.Zero);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.RoundCorners(Handle);
        }

        protected override bool ShowWithoutActivation
        {
            get { return TestNoFocus; }
        }

        protected override void WndProc(ref Message m)
        {
            // Clipboard, hotkey and Program.ShowMessage messages are consumed without default
            // processing; wParam carries the hotkey id or the command number.
            if (m.Msg == WM_CLIPBOARDUPDATE) { OnClipboardUpdate(); return; }
            if (m.Msg == WM_HOTKEY)
            {
                if (hotkeys != null) hotkeys.OnHotkey(m.WParam.ToInt32());
                return;
            }
            if (m.Msg == Program.ShowMessage) { RunCommand(m.WParam.ToInt32()); return; }
            // Hit testing runs the default handler first, then overrides its result near the
            // edges.
            base.WndProc(ref m);
            // lParam holds screen x and y as signed 16-bit halves; casting to short keeps negative
            // positions on monitors left of or above the primary one.
            if (m.Msg == WM_NCHITTEST)
            {
                // 枠のないウィンドウを右・下・左の縁でサイズ変更できるようにする
                Point p = PointToClient(new Point((short)((int)m.LParam.ToInt64() & 0xFFFF), (short)((int)m.LParam.ToInt64() >> 16)));
                // Within 5 px of the right or bottom edge, or 4 px of the left, the result becomes
                // a resize edge: with Width 300, x = 296 counts as right. Bottom corners combine
                // both; the top edge keeps the default.
                bool right = p.X >= Width - 5;
                bool bottom = p.Y >= Height - 5;
                bool left = p.X <= 4;
                if (right && bottom) m.Result = new IntPtr(HTBOTTOMRIGHT);
                else if (left && bottom) m.Result = new IntPtr(HTBOTTOMLEFT);
                else if (bottom) m.Result = new IntPtr(HTBOTTOM);
                else if (right) m.Result = new IntPtr(HTRIGHT);
                else if (left) m.Result = new IntPtr(HTLEFT);
            }
        }

        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);
            // ResizeEnd also fires after a move, so the saved position follows both moves and
            // resizes.
            S.WindowWidth = Width;
            S.WindowHeight = Height;
            S.LastX = Left;
            S.LastY = Top;
            SettingsStore.Save(S);
        }

        void ToggleMain()
        {
            // Ignored while a dialog is open. Hidden shows at the usual position; visible but
            // behind another window is brought forward in place; in front hides.
            if (modalOpen) return;
            if (!Visible) { ShowMain(true); return; }
            if (Native.GetForegroundWindow() != Handle) { ShowMain(false); return; }
            HideMain();
        }

        public void ShowMain(bool reposition)
        {
            // The foreground is sampled before showing, so prevHwnd names the window the user was
            // in when the hotkey or tray click came.
            TrackForeground();
            prevHwnd = lastExternalFg;
            CheckSync();
            if (!Visible && reposition)
            {
                Point p;
                // A remembered position is used only with ShowPosition "last" and LastX of at
                // least 0; otherwise the window opens just up and left of the cursor. Either point
                // is clamped into the working area: cursor x 1900 on a 1920-wide area with Width
                // 300 gives x 1620.
                if (S.ShowPosition == "last" && S.LastX >= 0) p = new Point(S.LastX, S.LastY);
                else p = new Point(Cursor.Position.X - 12, Cursor.Position.Y - 12);
                Rectangle area = Screen.FromPoint(p).WorkingArea;
                p.X = Math.Max(area.Left, Math.Min(p.X, area.Right - Width));
                p.Y = Math.Max(area.Top, Math.Min(p.Y, area.Bottom - Height));
                Location = p;
            }
            // Only a hidden window is refreshed, which also returns it to the first row.
            if (!Visible) RefreshView(0);
            base.Show();
            if (TestNoFocus) return;
            Native.ForceForeground(Handle);
            Activate();
            if (tab == TabImage) imageView.Focus();
            else if (tab == TabCalc) calcPanel.Focus();
            else list.Focus();
        }

        // 貼り付け先として覚えるのは、タスクバーやデスクトップ以外の他アプリのウィンドウだけ
        void TrackForeground()
        {
            IntPtr fg = Native.GetForegroundWindow();
            if (fg == IntPtr.Zero || fg == Handle) return;
            uint pid;
            Native.GetWindowThreadProcessId(fg, out pid);
            // Only windows of other processes count, so this window, the preview and dialogs are
            // all excluded by process id.
            if ((int)pid == Process.GetCurrentProcess().Id) return;
            string cls = Native.ClassOf(fg);
            // Taskbar, notification-area, start-surface and desktop classes are never remembered,
            // so clicking the tray icon keeps the previous application as paste target.
            if (cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd" || cls == "NotifyIconOverflowWindow"
                || cls == "TopLevelWindowForOverflowXamlIsland" || cls == "Windows.UI.Core.CoreWindow"
                || cls == "Progman" || cls == "WorkerW" || cls == "XamlExplorerHostIslandWindow") return;
            lastExternalFg = fg;
        }

        public void HideMain()
        {
            if (preview != null) preview.Hide();
            // A search box with text stays open for the next showing; an empty one is closed.
            if (search.Visible && search.Text == "") CloseSearch();
            Hide();
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            // The check is deferred until activation has settled. Focus that went to the preview
            // is taken back; otherwise the window hides when S.HideOnDeactivate is on and it is
            // not pinned, in a dialog, holding focus or showing a menu.
            BeginInvoke(new Action(() =>
            {
                if (preview != null && preview.IsHandleCreated && Native.GetForegroundWindow() == preview.Handle)
                {
                    Native.ForceForeground(Handle);
                    return;
                }
                if (preview != null) preview.Hide();
                if (S.HideOnDeactivate && !alwaysShow && !modalOpen && Visible && !ContainsFocus && !MenuOpen()) HideMain();
            }));
        }

        bool MenuOpen()
        {
            // rowMenu is the latest popup from NewMenu, so group menus count as well as row menus.
            return (mainMenu != null && mainMenu.Visible) || (rowMenu != null && rowMenu.Visible);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close, such as Alt+F4, only hides the window.
            if (!reallyExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideMain();
                return;
            }
            // Other close reasons without reallyExit, such as Windows shutting down, still save
            // both stores and settings and hide the tray icon; failures are ignored so closing
            // continues.
            if (!reallyExit)
            {
                try
                {
                    if (Hist != null) Hist.Save();
                    if (Snips != null) Snips.Save();
                    SettingsStore.Save(S);
                }
                catch { }
                try { if (tray != null) tray.Visible = false; } catch { }
            }
            base.OnFormClosing(e);
        }

        public void ExitApp()
        {
            // Set first so the close raised by Application.Exit is not cancelled; cleanup errors
            // are logged and the exit proceeds.
            reallyExit = true;
            try
            {
                Native.RemoveClipboardFormatListener(Handle);
                if (hotkeys != null) hotkeys.Dispose();
                if (selWatch != null) selWatch.Dispose();
                if (Hist != null) Hist.Save();
                if (Snips != null) Snips.Save();
                SettingsStore.Save(S);
                if (tray != null) { tray.Visible = false; tray.Dispose(); }
            }
            catch (Exception e) { Util.Log("終了処理: " + e.Message); }
            Application.Exit();
        }

        void SwitchTab(int t)
        {
            // Adding 4 before the modulo keeps Shift+Tab from the first tab valid: -1 gives 3
            // (calculator), 4 gives 0.
            tab = (t + 4) % 4;
            ApplyWindowMode();
            ShowStatus(null);
            // Marks belong to the tab they were made on and are dropped on every switch.
            marked.Clear();
            RefreshView(0);
            if (tab == TabImage) imageView.Focus();
            else if (tab == TabCalc) calcPanel.Focus();
            else list.Focus();
        }

        void Page(int d)
        {
            // History pages may run past either end here; RefreshView wraps them.
            if (tab == TabHist) { histPage += d; RefreshView(0); }
            else if (tab == TabSnip)
            {
                // While searching, pages move within the results and RefreshView clamps them at
                // the ends.
                if (search.Visible && search.Text != "") { snipPage += d; RefreshView(0); return; }
                var groups = Snips.Db.LiveGroups();
                int pages = PageCount(Snips.Db.LiveSnippets(groups[Math.Min(groupIndex, groups.Count - 1)].Id).Count);
                if (snipPage + d >= 0 && snipPage + d < pages) snipPage += d;
                else
                {
                    // このタブはこれ以上めくれない → 隣のタブへ進む
                    groupIndex = ((groupIndex + d) % groups.Count + groups.Count) % groups.Count;
                    // The double modulo above wraps groupIndex in both directions (with 3 groups,
                    // -1 becomes 2); moving backwards sets int.MaxValue, which RefreshView clamps
                    // to the new group's last page.
                    snipPage = d > 0 ? 0 : int.MaxValue;
                    S.LastGroupId = groups[groupIndex].Id;
                }
                RefreshView(0);
            }
        }

        /// <summary>
        /// Ceiling division with at least one page: 0 items give 1 page, 36 give 1, 37 give 2.
        /// </summary>
        static int PageCount(int n) { return Math.Max(1, (n + PageSize - 1) / PageSize); }

        bool Match(string text)
        {
            // No active search matches everything. Otherwise every word, split on ASCII or
            // ideographic spaces, must occur somewhere, ignoring case: "foo bar" matches "Bar and
            // FOO". Null text never matches.
            if (!search.Visible || search.Text == "") return true;
            if (text == null) return false;
            foreach (string w in search.Text.Split(new[] { ' ', '　' }, StringSplitOptions.RemoveEmptyEntries))
                if (text.IndexOf(w, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        List<HistoryItem> FilteredHistory()
        {
            // Images have no text, so they are searched by the localized word for image and appear
            // when that word is typed.
            return Hist.Db.Items.FindAll(h => Match(h.IsImage ? Lang.T("画像") : h.Text));
        }

        public void RefreshView(int select)
        {
            if (Hist == null) return;                 // ストアを開く前は何もしない
            if (thumbCache.Count > 400) ClearThumbs();   // 開いている間に増えすぎないように
            ApplyWindowMode();
            tabHist.Checked = tab == TabHist; tabSnip.Checked = tab == TabSnip; tabImg.Checked = tab == TabImage; tabCalc.Checked = tab == TabCalc;
            tabHist.Invalidate(); tabSnip.Invalidate(); tabImg.Invalidate(); tabCalc.Invalidate();
            // Editing belongs to the snippet tab; leaving the tab ends the edit without saving.
            if (editing && tab != TabSnip) EndEdit();
            // Visibility of every panel is recomputed on each refresh, so callers only change tab
            // or editing and call this.
            list.Visible = tab < TabImage && !editing;
            imagePanel.Visible = tab == TabImage;
            calcPanel.Visible = tab == TabCalc;
            snipBar.Visible = tab == TabSnip;
            pageBar.Visible = tab < TabImage && !editing;
            // Drag reordering is allowed only on the unfiltered snippet tab, where rows map to
            // positions within one group.
            list.AllowDrag = tab == TabSnip && !(search.Visible && search.Text != "");
            list.EmptyText = tab == TabSnip ? Lang.T("まだ定型文がありません\n上の「＋ 新しい定型文」から追加できます") : Lang.T("（なし）");
            prevBtn.Visible = nextBtn.Visible = tab < TabImage;
            groupTabs.Visible = tab == TabSnip;

            // The calculator has no rows; the preview is hidden and nothing else is built.
            if (tab == TabCalc) { if (preview != null) preview.Hide(); return; }

            if (tab == TabImage)
            {
                RefreshImages();
                infoLabel.Text = Lang.T("画像 ") + Hist.Db.Items.FindAll(h => h.IsImage).Count + Lang.T("枚");
                return;
            }

            var rows = new List<RowItem>();
            if (tab == TabHist)
            {
                var items = FilteredHistory();      // 検索結果もページ送りする
                int pages = PageCount(items.Count);
                // The page is wrapped into range: with 3 pages, -1 becomes 2 and 3 becomes 0.
                histPage = ((histPage % pages) + pages) % pages;
                // Rows are labelled from KeyLabels by their position on the page, so the first row
                // is always "1".
                int start = histPage * PageSize;
                int end = Math.Min(items.Count, start + PageSize);
                for (int i = start; i < end; i++)
                {
                    HistoryItem h = items[i];
                    var row = new RowItem { Key = KeyLabels[i - start], Tag = h, Text = h.DisplayText,
                        Pinned = marked.Contains(h) };
                    if (h.IsImage) row.Thumb = Thumb(Hist.ImagePath(h));
                    rows.Add(row);
                }
                string kind = (search.Visible && search.Text != "") ? Lang.T("検索")
                    : Lang.T("履歴") + (Lang.En ? " " : "") + (histPage + 1);
                // The info text shows the 1-based range: page 2 of 100 items reads as 37〜72 of
                // 100.
                infoLabel.Text = items.Count == 0 ? kind + Lang.T("(0件)")
                    : kind + "(" + (start + 1) + Lang.T("〜") + end + Lang.T("件/") + items.Count + Lang.T("件中)");
            }
            else
            {
                var groups = Snips.Db.LiveGroups();
                groupIndex = Math.Max(0, Math.Min(groupIndex, groups.Count - 1));
                List<Snippet> snippets;
                string what;
                if (search.Visible && search.Text != "")
                {
                    // A search covers live snippets of every group, not only the open one, and the
                    // group strip then highlights none (-1).
                    snippets = Snips.Db.Snippets.FindAll(s => !s.Deleted && Match((s.Title ?? "") + " " + s.Body));
                    what = Lang.T("検索");
                }
                else
                {
                    snippets = Snips.Db.LiveSnippets(groups[groupIndex].Id);
                    what = "【" + groups[groupIndex].Name + "】";
                }
                var groupNames = groups.ConvertAll(g => g.Name);
                groupTabs.SetTabs(groupNames, search.Visible && search.Text != "" ? -1 : groupIndex);

                // 検索中もページ送りする
                int pages = PageCount(snippets.Count);
                // Clamped rather than wrapped, so int.MaxValue from Page becomes the last page.
                snipPage = Math.Max(0, Math.Min(snipPage, pages - 1));
                int sStart = snipPage * PageSize;
                int sEnd = Math.Min(snippets.Count, sStart + PageSize);
                for (int i = sStart; i < sEnd; i++)
                {
                    Snippet s = snippets[i];
                    // Pinned and marked snippets share the same row highlight.
                    var row = new RowItem { Key = KeyLabels[i - sStart], Tag = s, Text = s.DisplayText,
                        Pinned = s.Pinned || marked.Contains(s) };
                    if (!string.IsNullOrEmpty(s.ImageFile)) row.Thumb = Thumb(Snips.ImagePath(s.ImageFile));
                    rows.Add(row);
                }
                infoLabel.Text = what + (pages > 1 ? " " + (snipPage + 1) + "/" + pages : "")
                    + "  (" + snippets.Count + ")";
            }

            // The wanted row is clamped to the rows built; with no rows it becomes 0.
            int sel = Math.Max(0, Math.Min(select, rows.Count - 1));
            list.SetRows(rows, sel);
        }

        // 行サムネイルはパスごとに覚えておき、一覧を作り直すたびに縮小しない
        Image Thumb(string path)
        {
            // Cached by path, failures included as null, so each file is scaled at most once until
            // ClearThumbs.
            if (path == null) return null;
            Image img;
            if (thumbCache.TryGetValue(path, out img)) return img;
            try
            {
                using (Image src = LoadImage(path))
                {
                    // 横長の画像は幅192に抑える
                    int h = 96;
                    // Height is 96 and width follows the aspect ratio; above 192 the width becomes
                    // 192 and height is recomputed: 400×200 gives 192×96, 800×100 gives 192×24.
                    // Zero sizes are guarded as 1.
                    int w = Math.Max(1, src.Width * h / Math.Max(1, src.Height));
                    if (w > 192) { w = 192; h = Math.Max(1, src.Height * w / Math.Max(1, src.Width)); }
                    img = new Bitmap(w, h);
                    using (Graphics g = Graphics.FromImage(img))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(src, 0, 0, w, h);
                    }
                }
            }
            catch { img = null; }
            thumbCache[path] = img;
            return img;
        }

        // 縮小絵を表示から外し、解放してから捨てる
        void ClearThumbs()
        {
            // The views get empty contents before the images are disposed, so neither paints a
            // disposed thumbnail.
            if (imageView != null) imageView.SetCells(new List<ImageGrid.Cell>());
            if (list != null) list.SetRows(new List<RowItem>(), 0);
            foreach (var img in thumbCache.Values) if (img != null) img.Dispose();
            thumbCache.Clear();
        }

        public static Image LoadImage(string path)
        {
            // これから上書きしたり消したりするファイルを開きっぱなしにしない
            byte[] bytes = File.ReadAllBytes(path);
            // Copying into a new Bitmap lets the stream close without affecting the result, which
            // the caller owns and disposes.
            using (var ms = new MemoryStream(bytes))
            using (Image raw = Image.FromStream(ms))
                return new Bitmap(raw);
        }

        void RefreshImages()
        {
            // 並べ直してもチェックの状態は引き継ぐ
            var keep = new HashSet<object>();
            // Checks survive a rebuild because they are kept by HistoryItem reference.
            foreach (var c in imageView.Cells) if (c.Checked) keep.Add(c.Tag);

            var images = Hist.Db.Items.FindAll(h => h.IsImage);
            // Hist.Db.Items order is used as-is for newest-first and reversed for oldest-first.
            if (!S.ImagesNewestFirst) images.Reverse();
            var cells = new List<ImageGrid.Cell>();
            foreach (var h in images)
            {
                // h.Time is read as UTC ticks and labelled in local time.
                cells.Add(new ImageGrid.Cell
                {
                    Tag = h,
                    Thumb = Thumb(Hist.ImagePath(h)),
                    Label = new DateTime(h.Time, DateTimeKind.Utc).ToLocalTime().ToString("MM/dd HH:mm"),
                    Checked = keep.Contains(h)
                });
            }
            imageView.SetCells(cells);
        }

        void ImageCheckStatus()
        {
            int n = imageView.CheckedCells().Count;
            ShowStatus(n == 0 ? Lang.T("クリックで貼り付け／左上の丸でチェック") : n + Lang.T("枚選択中 → 上のボタンでまとめてコピー"));
        }

        // ------------------------------------------------------------
        // プレビュー・状態表示
        // ------------------------------------------------------------
        void UpdatePreview(bool fromKeyboard)
        {
            // Hidden when popups are off or the window is hidden. A hovered row wins; the selected
            // row is used only for keyboard-driven updates.
            if (!S.ShowTooltip || !Visible) { preview.Hide(); return; }
            int idx = list.HoverIndex >= 0 ? list.HoverIndex : (fromKeyboard ? list.SelectedIndex : -1);
            if (idx < 0 || idx >= list.Rows.Count) { preview.Hide(); return; }
            Rectangle r = list.RectangleToScreen(list.RowBounds(idx));
            // The anchor uses the window's left edge and width with the row's vertical span on
            // screen.
            var anchor = new Rectangle(Left, r.Top, Width, r.Height);
            object tag = list.Rows[idx].Tag;
            HistoryItem h = tag as HistoryItem;
            if (h != null) { ShowPreviewFor(h, anchor); return; }
            Snippet s = tag as Snippet;
            if (s != null)
            {
                // Snippet images load through SafeLoad, so only one full-size preview image is
                // held at a time.
                Image img = string.IsNullOrEmpty(s.ImageFile) ? null : SafeLoad(Snips.ImagePath(s.ImageFile));
                string title = string.IsNullOrEmpty(s.Title) ? Lang.T("定型文") : s.Title;
                preview.ShowFor(title, s.Body, img, anchor);
            }
        }

        void ShowPreviewFor(HistoryItem h, Rectangle anchor)
        {
            // The header holds the local copy time with seconds, the source when known, then the
            // pixel size for images or the character count for text.
            string head = new DateTime(h.Time, DateTimeKind.Utc).ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss");
            if (!string.IsNullOrEmpty(h.Source)) head = head + "  " + h.Source;
            if (h.IsImage)
            {
                preview.ShowFor(head + "  " + h.Width + "×" + h.Height, "", SafeLoad(Hist.ImagePath(h)), anchor);
                return;
            }
            preview.ShowFor(head + "  " + h.Text.Length + Lang.T("文字"), h.Text, null, anchor);
        }

        // プレビュー用の画像は1枚だけ持ち、次を読む前に解放する
        Image SafeLoad(string path)
        {
            try
            {
                // The previous image is disposed before loading; if the load fails, null is
                // returned and no image is held.
                if (previewImage != null) { previewImage.Dispose(); previewImage = null; }
                previewImage = LoadImage(path);
                return previewImage;
            }
            catch { return null; }
        }

        public void ShowStatus(string msg)
        {
            ShowStatus(msg, false);
        }

        public void ShowStatus(string msg, bool strong)
        {
            // Any call cancels a pending timeout; strong messages use the accent colour and bold
            // font.
            statusTimer.Stop();
            statusLabel.ForeColor = strong ? Theme.Accent : Theme.SubText;
            statusLabel.Font = strong ? Theme.BoldFont : Theme.SmallFont;
            // A message stays until statusTimer fires 4 s later or another call replaces it.
            if (msg != null)
            {
                statusLabel.Text = msg;
                statusTimer.Start();
                return;
            }
            // 一時的な知らせがないときは、いまの状態を並べる
            var parts = new List<string>();
            // Without a message, active modes are listed and joined by " / "; when none is active
            // a key hint for the current tab appears.
            if (monitorPaused) parts.Add(Lang.T("監視停止中"));
            if (hotkeys != null && hotkeys.Suspended) parts.Add(Lang.T("呼び出し停止中"));
            if (S.ConcatMode)
                parts.Add(concatCount > 0 ? Lang.T("連結中 ") + concatCount + Lang.T("件") : Lang.T("連結ON：次のコピーから"));
            if (S.QueueMode == "fifo") parts.Add(Lang.T("順番貼り付け(古い順) 残り") + queue.Count);
            if (S.QueueMode == "lifo") parts.Add(Lang.T("順番貼り付け(新しい順) 残り") + queue.Count);
            if (multiMode) parts.Add(Lang.T("複数選択 ") + marked.Count + Lang.T("件 Enterで貼付"));
            if (alwaysShow) parts.Add(Lang.T("常に表示"));
            if (Snips != null && Snips.Offline) parts.Add(Lang.T("⚠保存先に未接続（このPCに一時保存中）"));
            else if (Snips != null && Snips.LastError != null) parts.Add(Lang.T("⚠定型文の保存を保留中"));
            statusLabel.Text = parts.Count == 0
                ? (tab == TabCalc ? Lang.T("テンキーで入力  Enter:＝  Del:クリア  Ctrl+C:答え") : Lang.T("Esc:閉じる  Tab:切替  Ctrl+F:検索"))
                : string.Join(" / ", parts.ToArray());
        }

        void CheckSync()
        {
            try
            {
                if (Snips == null) return;
                // While offline, the tick only tries to reconnect, which merges changes kept
                // locally; the external-change check waits for a later tick.
                if (Snips.Offline)
                {
                    if (Snips.TryGoOnline())
                    {
                        ShowStatus(Lang.T("保存先に接続しました（オフライン中の変更も統合済み）"));
                        if (Visible) RefreshView(list.SelectedIndex);
                    }
                    return;
                }
                // Changes written elsewhere into the data folder are picked up, and a visible
                // snippet tab is redrawn at the same row.
                if (Snips.CheckExternalChange() && Visible && tab == TabSnip) RefreshView(list.SelectedIndex);
            }
            catch (Exception e) { Util.Log("同期確認: " + e.Message); }
        }

        // 検索窓の押下
        void SearchKeyDown(object sender, KeyEventArgs e)
        {
            // 下キーで一覧へ戻る
            if (e.KeyCode == Keys.Down)
            {
                e.Handled = true;
                // Down leaves the search box for the grid or the list, in the list at the first
                // row.
                if (tab == TabImage) imageView.Focus(); else { list.Focus(); list.SelectedIndex = 0; }
                return;
            }
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true; e.SuppressKeyPress = true;
                // Enter in the search box uses the selected row, or the first row when none is
                // selected, on the tabs that show the list.
                if (tab < TabImage) ActivateRow(Math.Max(0, list.SelectedIndex), e.Shift ? ExecMode.Copy : ExecMode.Paste);
            }
        }

        void SetMulti(bool on)
        {
            multiMode = on;
            // Leaving multi mode drops every mark; entering it keeps existing ones.
            if (!on) marked.Clear();
            SyncToggles();
            if (Visible) RefreshView(list.SelectedIndex);
            ShowStatus(on ? Lang.T("複数選択：クリック/Spaceで印 → Enterでまとめて貼り付け") : null);
        }
        void DeleteSelected()
        {
            // History rows are deleted at once without asking; snippets are only marked Deleted
            // with a new timestamp after confirmation, so they stay in the database. The selection
            // stays at the same index.
            RowItem row = list.SelectedRow;
            if (row == null) return;
            int keep = list.SelectedIndex;
            HistoryItem h = row.Tag as HistoryItem;
            if (h != null) { Hist.Remove(h); Hist.SaveAndPurge(); RefreshView(keep); return; }
            Snippet s = row.Tag as Snippet;
            if (s != null && ConfirmDq(Lang.T("「") + Shorten(s.DisplayText) + Lang.T("」を削除しますか？\n削除した定型文はバックアップからのみ戻せます。")))
            { s.Deleted = true; s.Updated = Util.Now(); SaveSnippets(); RefreshView(keep); }
        }
        static string Shorten(string s)
        {
            // Texts over 24 characters are cut to 24 and an ellipsis appended.
            return s.Length <= 24 ? s : s.Substring(0, 24) + Lang.T("…");
        }

        // 確認を終えるまで、ほかの操作を受け付けない
        public bool ConfirmDq(string text)
        {
            // modalOpen is raised for the duration and restored in finally, so a confirmation
            // inside a dialog returns the flag to the dialog's state.
            bool prev = modalOpen;
            modalOpen = true;
            try { return Dq.Confirm(this, text); }
            finally { modalOpen = prev; }
        }

        /// <summary>
        /// A false result from Save is reported with the store's error; the in-memory changes are
        /// kept.
        /// </summary>
        public void SaveSnippets()
        {
            // 保存できなかった理由を出す
            if (!Snips.Save()) ShowStatus(Lang.T("⚠定型文の保存に失敗しました（このPCには退避済み）: ") + Snips.LastError);
        }

        // ------------------------------------------------------------
        // 定型文の編集（ウィンドウ内の編集パネルで行う）
        // ------------------------------------------------------------
        void EditSelectedSnippet()
        {
            // Only a selected snippet row opens the editor; other rows are ignored.
            Snippet s = list.SelectedRow == null ? null : list.SelectedRow.Tag as Snippet;
            if (s != null) EditSnippet(s);
        }

        public void EditSnippet(Snippet s)
        {
            BeginEdit(s, false, null);
        }

        public void NewSnippet(string body, Image image)
        {
            // New snippets go to the open group, clamped into range; Order is assigned only when
            // SaveEdit stores them.
            var groups = Snips.Db.LiveGroups();
            var s = new Snippet();
            s.Id = Util.NewId();
            s.GroupId = groups[Math.Max(0, Math.Min(groupIndex, groups.Count - 1))].Id;
            s.Body = body ?? "";
            BeginEdit(s, true, image);
        }

        void BeginEdit(Snippet s, bool isNew, Image image)
        {
            if (preview != null) preview.Hide();
            // Editing happens on the snippet tab, and a hidden window is shown so the editor is
            // reachable from menus and commands.
            if (tab != TabSnip) { tab = TabSnip; RefreshView(0); }
            if (!Visible) ShowMain(true);
            editing = true;
            list.Visible = false;
            pageBar.Visible = false;
            // Existing snippets pass their image path so the editor can show the current image;
            // new ones may bring an image object instead.
            editor.Begin(s, isNew, image, Snips.Db.LiveGroups(), isNew ? null : Snips.ImagePath(s.ImageFile));
            Native.ForceForeground(Handle);
            Activate();
        }

        void EndEdit()
        {
            if (!editing) return;
            editing = false;
            editor.End();
            // List and page bar return only on list tabs, since EndEdit can run after RefreshView
            // switched away.
            list.Visible = tab < TabImage;
            pageBar.Visible = tab < TabImage;
            snipBar.Visible = tab == TabSnip;
            list.Focus();
        }

        void SaveEdit()
        {
            Snippet s = editor.Target;
            // Without a target there is nothing to save and the editor just closes.
            if (s == null) { EndEdit(); return; }
            bool hasImage = editor.HasImage && !editor.ImageRemoved;
            // Refuses a snippet with a blank body, empty title and no image; a title alone is
            // enough.
            if (editor.BodyText.Trim() == "" && editor.TitleText == "" && !hasImage)
            {
                ShowStatus(Lang.T("本文か画像を入れてください"));
                return;
            }
            string gid = editor.GroupId ?? s.GroupId;
            // Text-only snippets are checked for an identical one in the target group, excluding
            // the one being edited; a match is shown instead of saving a duplicate. Its page and
            // row follow from its index: index 40 gives page 1, row 4.
            if (!hasImage)
            {
                // 同じタブに同じ定型文があれば、そちらを見せる
                Snippet same = Snips.Db.FindSame(gid, editor.TitleText, editor.BodyText, s.Id);
                if (same != null)
                {
                    EndEdit();
                    groupIndex = Math.Max(0, Snips.Db.LiveGroups().FindIndex(g => g.Id == gid));
                    int at = Snips.Db.LiveSnippets(gid).IndexOf(same);
                    snipPage = at < 0 ? 0 : at / PageSize;
                    RefreshView(at < 0 ? 0 : at % PageSize);
                    ShowStatus(Lang.T("同じ定型文がこのタブにあるので、そちらを表示しました"), true);
                    return;
                }
            }
            // A new Order at the end of the target group is assigned only to new snippets and
            // those moved to another group.
            if (editor.IsNew || gid != s.GroupId) s.Order = NextOrder(gid);
            s.GroupId = gid;
            s.Title = editor.TitleText;
            s.Body = editor.BodyText;
            // A new image replaces the stored file name; a removed image, or none, clears it.
            if (editor.NewImage != null) s.ImageFile = Snips.SaveSnippetImage(editor.NewImage);
            else if (editor.ImageRemoved || !editor.HasImage) s.ImageFile = null;
            s.Updated = Util.Now();
            // Only new snippets are added to the database; edited ones are changed in place.
            if (editor.IsNew) Snips.Db.Snippets.Add(s);
            SaveSnippets();
            groupIndex = Math.Max(0, Snips.Db.LiveGroups().FindIndex(g => g.Id == gid));
            S.LastGroupId = gid;
            // IsNew is read before EndEdit, which calls editor.End.
            bool isNew = editor.IsNew;
            EndEdit();
            // Selection follows the saved snippet within its group, even when it moved to another
            // tab.
            int idx = Snips.Db.LiveSnippets(gid).IndexOf(s);
            snipPage = idx < 0 ? 0 : idx / PageSize;
            RefreshView(idx < 0 ? 0 : idx % PageSize);
            ShowStatus(isNew ? Lang.T("定型文を登録しました") : Lang.T("定型文を保存しました"));
        }

        void QuickRegister(HistoryItem h, SnippetGroup g)
        {
            try
            {
                // Only text is checked for duplicates; an image is copied into the snippet image
                // store each time.
                if (!h.IsImage && Snips.Db.FindSame(g.Id, "", h.Text, null) != null)
                {
                    ShowStatus(Lang.T("「") + g.Name + Lang.T("」タブにはもう登録されています"), true);
                    return;
                }
                var s = new Snippet();
                s.Id = Util.NewId();
                s.GroupId = g.Id;
                s.Order = NextOrder(g.Id);
                s.Updated = Util.Now();
                if (h.IsImage)
                {
                    using (Image img = LoadImage(Hist.ImagePath(h))) s.ImageFile = Snips.SaveSnippetImage(img);
                    s.Body = "";
                }
                else s.Body = h.Text;
                Snips.Db.Snippets.Add(s);
                SaveSnippets();
                groupIndex = Math.Max(0, Snips.Db.LiveGroups().FindIndex(x => x.Id == g.Id));
                // The view jumps to the last page of the group, computed from the live snippet
                // count.
                snipPage = PageCount(Snips.Db.LiveSnippets(g.Id).Count) - 1;
                S.LastGroupId = g.Id;
                ShowStatus(Lang.T("✓「") + g.Name + Lang.T("」タブに登録しました（定型文タブで確認できます）"), true);
            }
            catch (Exception e) { ShowStatus(Lang.T("登録できませんでした: ") + e.Message); }
        }

        public double NextOrder(string groupId)
        {
            // Highest Order among live snippets of the group plus 1; deleted ones are ignored and
            // an empty group gives 1. Orders 1, 2 and 5 give 6.
            double max = 0;
            foreach (Snippet s in Snips.Db.Snippets)
                if (s.GroupId == groupId && !s.Deleted) max = Math.Max(max, s.Order);
            return max + 1;
        }

        public void RunModal(Action a)
        {
            // Runs a blocking action with modalOpen raised and the preview hidden; afterwards a
            // visible window takes focus back even if the action threw.
            bool prev = modalOpen;
            modalOpen = true;
            if (preview != null) preview.Hide();
            try { a(); }
            finally
            {
                modalOpen = prev;
                if (Visible) { Native.ForceForeground(Handle); Activate(); }
            }
        }

        void MoveSnippet(Snippet s, int dir)
        {
            var items = Snips.Db.LiveSnippets(s.GroupId);
            int from = items.IndexOf(s);
            int to = from + dir;
            // Moves stop at either end of the group.
            if (from < 0 || to < 0 || to >= items.Count) return;
            if (items[from].Pinned != items[to].Pinned) return;   // 固定と固定なしはまたがない
            // Util.Reorder returns the snippets whose Order it changed, and only those get a new
            // Updated time.
            foreach (Snippet changed in Util.Reorder(items, from, to, x => x.Order, (x, v) => x.Order = v))
                changed.Updated = Util.Now();
            SaveSnippets();
            // The selection moves with the snippet: dir -1 selects the row above.
            RefreshView(list.SelectedIndex + dir);
        }

        void MoveSnippetByDrag(int fromRow, int toRow)
        {
            if (tab != TabSnip || multiMode) return;
            var groups = Snips.Db.LiveGroups();
            string gid = groups[Math.Max(0, Math.Min(groupIndex, groups.Count - 1))].Id;
            var items = Snips.Db.LiveSnippets(gid);
            // Rows are page-relative; adding snipPage × 36 gives the position in the group, so row
            // 3 on page 1 is index 39. A target past the end is clamped to the last snippet.
            int from = snipPage * PageSize + fromRow;
            int to = snipPage * PageSize + toRow;
            if (from < 0 || from >= items.Count) return;
            to = Math.Max(0, Math.Min(items.Count - 1, to));
            if (from == to) return;
            Snippet s = items[from];
            // Pinned snippets are expected at the top: with 3 pinned, a pinned one may move only
            // within 0–2 and an unpinned one not above index 3.
            int pinned = items.FindAll(x => x.Pinned).Count;
            if (s.Pinned ? to >= pinned : to < pinned)
            {
                ShowStatus(s.Pinned ? Lang.T("★固定の項目は、固定の中でだけ並べ替えできます")
                    : Lang.T("★固定の項目より上には移動できません（固定すると上に置けます）"));
                return;
            }
            foreach (Snippet changed in Util.Reorder(items, from, to, q => q.Order, (q, v) => q.Order = v))
                changed.Updated = Util.Now();
            SaveSnippets();
            RefreshView(to - snipPage * PageSize);
            ShowStatus(Lang.T("並べ替えました"));
        }

        // ------------------------------------------------------------
        // 定型文のタブ
        // ------------------------------------------------------------
        void ShowGroupMenu()
        {
            ContextMenuStrip menu = NewMenu();
            var groups = Snips.Db.LiveGroups();
            for (int i = 0; i < groups.Count; i++)
            {
                // idx is copied per iteration so each menu item keeps its own index.
                int idx = i;
                var item = new ToolStripMenuItem(groups[i].Name + "  (" + Snips.Db.LiveSnippets(groups[i].Id).Count + ")");
                item.Checked = i == groupIndex;
                item.Click += delegate
                {
                    groupIndex = idx;
                    snipPage = 0;
                    S.LastGroupId = groups[idx].Id;
                    RefreshView(0);
                };
                menu.Items.Add(item);
            }
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Lang.T("タブの編集..."), null, delegate { OpenManager(); });
            menu.Show(infoLabel, new Point(0, infoLabel.Height));
        }

        void SelectGroup(int i)
        {
            // Group changes are ignored while the editor is open.
            if (editing) return;
            var groups = Snips.Db.LiveGroups();
            if (i < 0 || i >= groups.Count) return;
            // Choosing a group ends an active search.
            if (search.Visible && search.Text != "") { search.Text = ""; search.Visible = false; }
            groupIndex = i;
            snipPage = 0;
            S.LastGroupId = groups[i].Id;
            RefreshView(0);
            list.Focus();
        }

        void AddGroupTab()
        {
            var groups = Snips.Db.LiveGroups();
            var g = new SnippetGroup();
            g.Id = Util.NewId();
            g.Name = Lang.T("新しいタブ");
            g.Updated = Util.Now();
            // Order is one past the last live group, or 1 when there is none.
            g.Order = groups.Count > 0 ? groups[groups.Count - 1].Order + 1 : 1;
            Snips.Db.Groups.Add(g);
            SaveSnippets();
            // groups was read before the add, so its Count is the new tab's index.
            SelectGroup(groups.Count);
            groupTabs.BeginRename(groups.Count);
        }

        void RenameGroupTab(int i, string name)
        {
            var groups = Snips.Db.LiveGroups();
            if (i < 0 || i >= groups.Count) return;
            groups[i].Name = name;
            groups[i].Updated = Util.Now();
            SaveSnippets();
            RefreshView(list.SelectedIndex);
            ShowStatus(Lang.T("タブの名前を「") + name + Lang.T("」にしました"));
        }

        void MoveGroupTab(int from, int to, bool save)
        {
            var groups = Snips.Db.LiveGroups();
            if (from < 0 || to < 0 || from >= groups.Count || to >= groups.Count || from == to) return;
            // The open group is remembered by reference so groupIndex can follow it after
            // reordering.
            SnippetGroup current = groupIndex >= 0 && groupIndex < groups.Count ? groups[groupIndex] : null;
            long now = Util.Now();
            foreach (SnippetGroup changed in Util.Reorder(groups, from, to, x => x.Order, (x, v) => x.Order = v))
                changed.Updated = now;
            groups = Snips.Db.LiveGroups();
            if (current != null) groupIndex = groups.IndexOf(current);   // 開いていたタブを追いかける
            // Drag moves pass save false and are saved once by DragFinished; menu moves save at
            // once.
            if (save) SaveSnippets();
            RefreshView(list.SelectedIndex);
        }

        void DeleteGroupTab(int i)
        {
            var groups = Snips.Db.LiveGroups();
            if (i < 0 || i >= groups.Count) return;
            // At least one group must remain.
            if (groups.Count <= 1) { ShowStatus(Lang.T("タブは最低1つ必要です")); return; }
            SnippetGroup g = groups[i];
            var items = Snips.Db.LiveSnippets(g.Id);
            if (!ConfirmDq(Lang.T("タブ「") + g.Name + Lang.T("」を削除しますか？\n中の定型文 ") + items.Count
                + Lang.T(" 件も削除されます（バックアップからは戻せます）。"))) return;
            long now = Util.Now();
            g.Deleted = true;
            g.Updated = now;
            // The group and all its snippets share one timestamp and are only marked Deleted.
            foreach (Snippet s in items) { s.Deleted = true; s.Updated = now; }
            SaveSnippets();
            // A tab deleted left of the open one moves it down by one. The list still counts the
            // deleted group, so Count - 2 is the last index left.
            if (i < groupIndex) groupIndex--;
            groupIndex = Math.Max(0, Math.Min(groupIndex, groups.Count - 2));
            RefreshView(0);
        }

        void ShowGroupTabMenu(int i, Point screen)
        {
            ContextMenuStrip menu = NewMenu();
            int count = Snips.Db.LiveGroups().Count;
            // i below 0 means the click was not on a tab, so only the add and editor entries
            // appear.
            if (i >= 0)
            {
                menu.Items.Add(Lang.T("名前を変更（ダブルクリック）"), null, delegate { groupTabs.BeginRename(i); });
                menu.Items.Add(Lang.T("このタブに定型文を追加..."), null, delegate { SelectGroup(i); NewSnippet(null, null); });
                ToolStripItem left = menu.Items.Add(Lang.T("左へ移動"), null, delegate { MoveGroupTab(i, i - 1, true); });
                ToolStripItem right = menu.Items.Add(Lang.T("右へ移動"), null, delegate { MoveGroupTab(i, i + 1, true); });
                left.Enabled = i > 0;
                right.Enabled = i < count - 1;
                menu.Items.Add(new ToolStripSeparator());
            }
            menu.Items.Add(Lang.T("新しいタブを追加"), null, delegate { AddGroupTab(); });
            menu.Items.Add(Lang.T("定型文の編集画面を開く..."), null, delegate { OpenManager(); });
            if (i >= 0)
            {
                menu.Items.Add(new ToolStripSeparator());
                ToolStripItem del = menu.Items.Add(Lang.T("このタブを削除..."), null, delegate { DeleteGroupTab(i); });
                del.Enabled = count > 1;
            }
            menu.Show(screen);
        }

        // 右クリックメニューは毎回作り直し、閉じたら捨てる
        ContextMenuStrip NewMenu()
        {
            // The previous popup is disposed only when closed; the new menu's own disposal is
            // deferred with BeginInvoke and skipped if it is showing again.
            if (rowMenu != null && !rowMenu.IsDisposed && !rowMenu.Visible) rowMenu.Dispose();
            var m = new ContextMenuStrip();
            m.Padding = new Padding(2, 5, 2, 5);
            m.Opening += (s, e) => AppleMenuRenderer.Style(m.Items);
            m.Closed += (s, e) => BeginInvoke(new Action(() => { if (!m.Visible) m.Dispose(); }));
            rowMenu = m;
            return m;
        }

        void ShowRowMenu(int index, Point screen)
        {
            if (index < 0 || index >= list.Rows.Count) return;
            object tag = list.Rows[index].Tag;
            if (tag is HistoryItem) { ShowHistoryMenu((HistoryItem)tag, screen); return; }
            if (tag is Snippet) ShowSnippetMenu((Snippet)tag, screen);
        }

        void ShowHistoryMenu(HistoryItem h, Point screen)
        {
            NewMenu();
            rowMenu.Items.Add(Lang.T("貼り付け"), null, delegate { PasteHistory(h, ExecMode.Paste); });
            rowMenu.Items.Add(Lang.T("コピーのみ（Shift+クリック）"), null, delegate { PasteHistory(h, ExecMode.Copy); });
            if (!h.IsImage)
            {
                rowMenu.Items.Add(Lang.T("今のクリップボードの後ろに追加（Ctrl+クリック）"), null, delegate { PasteHistory(h, ExecMode.Append); });
                var fmt = new ToolStripMenuItem(Lang.T("整形して貼り付け"));
                // Each rule is copied to r so every submenu entry applies its own rule.
                foreach (FormatRule rule in S.FormatRules ?? new List<FormatRule>())
                {
                    FormatRule r = rule;
                    fmt.DropDownItems.Add(rule.Name, null, delegate { PasteFormatted(h, r, ExecMode.Paste); });
                }
                rowMenu.Items.Add(fmt);
            }
            rowMenu.Items.Add(new ToolStripSeparator());
            var reg = new ToolStripMenuItem(Lang.T("定型文に登録"));
            foreach (SnippetGroup group in Snips.Db.LiveGroups())
            {
                SnippetGroup g = group;
                reg.DropDownItems.Add(Lang.T("「") + group.Name + Lang.T("」タブに入れる"), null, delegate { QuickRegister(h, g); });
            }
            reg.DropDownItems.Add(new ToolStripSeparator());
            reg.DropDownItems.Add(Lang.T("編集してから登録..."), null, delegate
            {
                // Images are loaded from the history file and handed to the editor; text goes in
                // as the body.
                if (h.IsImage)
                {
                    using (Image img = LoadImage(Hist.ImagePath(h))) NewSnippet("", img);
                }
                else NewSnippet(h.Text, null);
            });
            rowMenu.Items.Add(reg);
            if (h.IsImage)
            {
                rowMenu.Items.Add(Lang.T("画像を名前を付けて保存..."), null, delegate
                {
                    RunModal(() =>
                    {
                        using (var d = new SaveFileDialog())
                        {
                            d.Filter = Lang.T("PNG 画像|*.png");
                            d.FileName = "image_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png";
                            // The stored file is copied byte for byte, overwriting the chosen
                            // name.
                            if (d.ShowDialog(this) == DialogResult.OK) File.Copy(Hist.ImagePath(h), d.FileName, true);
                        }
                    });
                });
            }
            // Deleting from the menu does not ask for confirmation.
            rowMenu.Items.Add(Lang.T("削除（Delete）"), null, delegate
            {
                Hist.Remove(h);
                Hist.SaveAndPurge();
                RefreshView(list.SelectedIndex);
            });
            rowMenu.Items.Add(new ToolStripSeparator());
            rowMenu.Items.Add(Lang.T("履歴を全てクリア..."), null, delegate { ClearHistory(); });
            rowMenu.Show(screen);
        }

        void ShowSnippetMenu(Snippet s, Point screen)
        {
            NewMenu();
            rowMenu.Items.Add(Lang.T("貼り付け"), null, delegate { PasteSnippet(s, ExecMode.Paste); });
            rowMenu.Items.Add(Lang.T("コピーのみ（Shift+クリック）"), null, delegate { PasteSnippet(s, ExecMode.Copy); });
            rowMenu.Items.Add(Lang.T("今のクリップボードの後ろに追加（Ctrl+クリック）"), null, delegate { PasteSnippet(s, ExecMode.Append); });
            rowMenu.Items.Add(new ToolStripSeparator());
            rowMenu.Items.Add(Lang.T("編集（F2）..."), null, delegate { EditSnippet(s); });
            rowMenu.Items.Add(Lang.T("新規追加（Ctrl+N）..."), null, delegate { NewSnippet(null, null); });
            // Pin state toggles and the view returns to the first row.
            rowMenu.Items.Add(s.Pinned ? Lang.T("★固定を外す") : Lang.T("★上に固定"), null, delegate
            {
                s.Pinned = !s.Pinned;
                s.Updated = Util.Now();
                SaveSnippets();
                RefreshView(0);
            });
            rowMenu.Items.Add(Lang.T("上へ"), null, delegate { MoveSnippet(s, -1); });
            rowMenu.Items.Add(Lang.T("下へ"), null, delegate { MoveSnippet(s, 1); });
            var move = new ToolStripMenuItem(Lang.T("別のタブへ移動"));
            foreach (SnippetGroup group in Snips.Db.LiveGroups())
            {
                SnippetGroup g = group;
                // The snippet's own group is left out of the move targets.
                if (group.Id == s.GroupId) continue;
                move.DropDownItems.Add(group.Name, null, delegate
                {
                    s.GroupId = g.Id;
                    // A moved snippet goes to the end of the target group.
                    s.Order = NextOrder(g.Id);
                    s.Updated = Util.Now();
                    SaveSnippets();
                    RefreshView(list.SelectedIndex);
                });
            }
            rowMenu.Items.Add(move);
            rowMenu.Items.Add(Lang.T("削除（Delete）..."), null, delegate { DeleteSelected(); });
            rowMenu.Show(screen);
        }

        void ClearHistory()
        {
            if (!ConfirmDq(Lang.T("クリップボード履歴を全て削除しますか？\n削除した履歴は元に戻せません（定型文は消えません）。"))) return;
            Hist.Clear(false);
            Hist.SaveAndPurge();
            RefreshView(0);
        }

        public static void OpenFolder(string dir)
        {
            try
            {
                // The folder is created first so Explorer opens even when it did not exist yet;
                // errors are ignored.
                Directory.CreateDirectory(dir);
                Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + dir + "\"");
            }
            catch { }
        }

        void Restart()
        {
            // Saves and detaches through ExitAppNoQuit, calls Program.ReleaseMutex, then starts
            // the executable again before this instance exits.
            ExitAppNoQuit();
            Program.ReleaseMutex();
            Process.Start(Application.ExecutablePath);
            Application.Exit();
        }

        void ExitAppNoQuit()
        {
            reallyExit = true;
            Native.RemoveClipboardFormatListener(Handle);
            hotkeys.Dispose();
            if (selWatch != null) selWatch.Dispose();
            Hist.Save();
            Snips.Save();
            SettingsStore.Save(S);
            tray.Visible = false;
        }

        void ShowMonitor()
        {
            // A monitor window closed by the user is disposed, so a new one is made.
            if (monitor == null || monitor.IsDisposed) monitor = new MonitorForm();
            monitor.Show();
            monitor.Activate();
            try
            {
                if (Clipboard.ContainsText()) monitor.ShowText(Clipboard.GetText());
                else if (Clipboard.ContainsImage())
                    using (Image img = Clipboard.GetImage()) monitor.ShowImage(img);
            }
            catch { }
        }

        void OpenDialog(Form f)
        {
            // Only one dialog at a time: while one is open it is brought forward and the new form
            // is disposed unused.
            if (modalOpen)
            {
                if (openDialog != null && !openDialog.IsDisposed) openDialog.Activate();
                f.Dispose();
                return;
            }
            HideMain();
            openDialog = f;
            // The main window hides first; openDialog lets RunCommand and the menu bring this
            // dialog forward while it blocks.
            RunModal(() => { using (f) f.ShowDialog(); });
            openDialog = null;
            // Under Mono an exit or restart from the dialog ends only the dialog's loop; this ends
            // the main one.
            if (reallyExit) Application.Exit();
        }

        public void OpenManager()
        {
            OpenDialog(new SnippetManagerForm(this));
            // Snippets may have changed in the manager, so a visible list is rebuilt.
            if (Visible) RefreshView(0);
        }

        public void OpenSettings(string page)
        {
            OpenDialog(new SettingsForm(this, page));
        }

        public void OpenBackup()
        {
            OpenDialog(new BackupForm(this));
        }

        public void ReopenStores()
        {
            // History is saved first and thumbnails dropped, since the reopened stores may point
            // at other folders.
            Hist.Save();
            ClearThumbs();
            OpenStores();
            RefreshView(0);
        }

        public void AfterSettingsChanged()
        {
            ApplyTheme();
            ApplyHotkeys(true);
            Startup_Register(S.StartWithWindows);
            Size = new Size(Math.Max(220, S.WindowWidth), Math.Max(260, S.WindowHeight));
            // Lowered limits take effect at once: history is trimmed to at least 10 entries and 1
            // image, then saved.
            Hist.Trim(Math.Max(10, S.MaxHistory), Math.Max(1, S.MaxImages));
            Hist.Save();
            SyncToggles();
            SyncMenuChecks();
            ShowStatus(null);
        }

        public string FullBackup()
        {
            string target = null;
            RunModal(() =>
            {
                using (var d = new SaveFileDialog())
                {
                    d.Filter = Lang.T("zip ファイル|*.zip");
                    d.FileName = Lang.T("こぴぺ_全バックアップ_") + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip";
                    d.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    if (d.ShowDialog() != DialogResult.OK) return;
                    target = d.FileName;
                    string full = Path.GetFullPath(target);
                    // The data folder gets a trailing backslash so a sibling such as "Data2"
                    // beside "Data" is not taken as inside it; saving inside asks first, and a no
                    // cancels the backup.
                    string dataDir = Path.GetFullPath(S.DataDir).TrimEnd('\\') + "\\";
                    if (full.StartsWith(dataDir, StringComparison.OrdinalIgnoreCase)
                        && !Dq.Confirm(null, Lang.T("同期フォルダの中に保存しますか？\nクリップボード履歴（パスワード等が含まれることがあります）もクラウドに送られます。")))
                        target = null;
                }
            });
            if (target == null) return null;
            try
            {
                // Stores and settings are saved first so the archive holds current data.
                Snips.Save();
                Hist.Save();
                SettingsStore.Save(S);
                // ZipFile.Open in Create mode does not overwrite an existing file, so the old one
                // is deleted first.
                if (File.Exists(target)) File.Delete(target);
                using (ZipArchive zip = ZipFile.Open(target, ZipArchiveMode.Create))
                {
                    // Entry paths use localized folder names; files that do not exist are skipped
                    // by AddToZip.
                    AddToZip(zip, Snips.MainPath, Lang.T("定型文/snippets.json"));
                    if (Directory.Exists(Snips.ImageDir))
                        foreach (string f in Directory.GetFiles(Snips.ImageDir))
                            AddToZip(zip, f, Lang.T("定型文/images/") + Path.GetFileName(f));
                    AddToZip(zip, Hist.MainPath, Lang.T("履歴/history.json"));
                    if (Directory.Exists(Hist.ImageDir))
                        foreach (string f in Directory.GetFiles(Hist.ImageDir))
                            AddToZip(zip, f, Lang.T("履歴/images/") + Path.GetFileName(f));
                    AddToZip(zip, SettingsStore.PathOf, Lang.T("設定/settings.json"));
                }
                Dq.Message(null, Lang.T("全データを保存しました。\n") + target);
                return target;
            }
            catch (Exception e)
            {
                Dq.Message(null, Lang.T("全バックアップに失敗しました。\n") + e.Message);
                return null;
            }
        }

        static void AddToZip(ZipArchive zip, string file, string name)
        {
            // Missing files are skipped; FileShare.ReadWrite lets the copy proceed while another
            // handle has the file open for writing.
            if (!File.Exists(file)) return;
            ZipArchiveEntry entry = zip.CreateEntry(name);
            using (Stream dst = entry.Open())
            using (var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                src.CopyTo(dst);
        }

        public static float ScaleOf(AppSettings s)
        {
            // 0 or less means 100%, and the result is clamped to 80–160%: 50 gives 0.8, 200 gives
            // 1.6.
            int pct = s.TextScale <= 0 ? 100 : s.TextScale;
            return Math.Max(80, Math.Min(160, pct)) / 100f;
        }

        static string[] BuildKeys()
        {
            // Produces "1" to "9", "0", then "a" to "z": 36 labels in keyboard order.
            var keys = new List<string>();
            for (int i = 1; i <= 9; i++) keys.Add(i.ToString());
            keys.Add("0");
            for (char c = 'a'; c <= 'z'; c++) keys.Add(c.ToString());
            return keys.ToArray();
        }

        // ------------------------------------------------------------
        // メニュー
        // ------------------------------------------------------------
        void BuildMenu()
        {
            mainMenu = new ContextMenuStrip();
            mainMenu.Font = Theme.UiFont;
            // A ContextMenuStrip with no items cancels its own opening, so a placeholder keeps it
            // openable; the real items are built in Opening, which then clears Cancel.
            mainMenu.Items.Add(Lang.T("(読み込み中)"));
            mainMenu.Opening += (s, e) =>
            {
                // While a dialog is open the menu stays shut and the dialog comes forward instead.
                if (modalOpen && openDialog != null && !openDialog.IsDisposed)
                {
                    e.Cancel = true;
                    openDialog.Activate();
                    return;
                }
                FillMenu();
                e.Cancel = false;
            };
        }

        // メニューは開くたびに作り直すので、ここで合わせるものはない
        void SyncMenuChecks()
        {
        }

        static ToolStripMenuItem Item(string text, bool check, Action click)
        {
            var item = new ToolStripMenuItem(text);
            item.Checked = check;
            item.Click += delegate { click(); };
            return item;
        }

        static ToolStripMenuItem Sub(string text, params ToolStripItem[] items)
        {
            var item = new ToolStripMenuItem(text);
            item.DropDownItems.AddRange(items);
            return item;
        }

        static IEnumerable<ToolStripItem> Cast(ToolStripItemCollection c)
        {
            foreach (ToolStripItem item in c) yield return item;
        }

        void FillMenu()
        {
            // Items are copied to a list before disposal, since disposing an item removes it from
            // the collection being walked.
            foreach (ToolStripItem old in new List<ToolStripItem>(Cast(mainMenu.Items))) old.Dispose();
            mainMenu.Items.Clear();
            ToolStripItemCollection items = mainMenu.Items;

            // The menu is rebuilt on every opening, so check marks read the current state
            // directly.
            items.Add(Item(Lang.T("表示する"), false, () => ShowMain(true)));
            string ready = Updater.ReadyVersion;
            // The apply-update entry appears only when a downloaded version is waiting.
            if (ready != null)
                items.Add(Item(Lang.T("今すぐ更新（") + ready + Lang.T(" に）"), false, () => ApplyUpdateNow()));
            var upd = new ToolStripMenuItem(Lang.T("アップデート（今: ") + Version + Lang.T("）"));
            upd.DropDownItems.Add(Item(Lang.T("今すぐ確認する"), false, () => RunUpdate(true)));
            if (ready != null)
                upd.DropDownItems.Add(Item(Lang.T("今すぐ更新（") + ready + Lang.T(" に）"), false, () => ApplyUpdateNow()));
            upd.DropDownItems.Add(new ToolStripSeparator());
            upd.DropDownItems.Add(Item(Lang.T("自動で更新する（Wi‑Fi のとき）"), S.AutoUpdate, () =>
            {
                S.AutoUpdate = !S.AutoUpdate;
                SettingsStore.Save(S);
            }));
            upd.DropDownItems.Add(Item(Lang.T("モバイル回線でも小さい更新はする（5MBまで）"), S.AllowMeteredUpdate, () =>
            {
                S.AllowMeteredUpdate = !S.AllowMeteredUpdate;
                SettingsStore.Save(S);
            }));
            items.Add(upd);
            items.Add(new ToolStripSeparator());

            items.Add(Item(Lang.T("自動で貼り付ける"), S.AutoPaste, () =>
            {
                S.AutoPaste = !S.AutoPaste;
                SettingsStore.Save(S);
                SyncToggles();
            }));
            items.Add(Item(Lang.T("連結モード（コピーを後ろにつなげる）"), S.ConcatMode, () => SetConcat(!S.ConcatMode)));
            items.Add(Item(Lang.T("連結時に改行を入れる"), S.ConcatNewline, () =>
            {
                S.ConcatNewline = !S.ConcatNewline;
                SettingsStore.Save(S);
                SyncToggles();
            }));
            // Exactly one of the three queue entries is checked, matching S.QueueMode.
            items.Add(Sub(Lang.T("順番貼り付け（Ctrl+Vのたびに1件ずつ）"),
                Item(Lang.T("OFF（ふつう）"), S.QueueMode == "normal", () => SetQueueMode("normal")),
                Item(Lang.T("コピーした順に貼る（FIFO）"), S.QueueMode == "fifo", () => SetQueueMode("fifo")),
                Item(Lang.T("新しい順に貼る（LIFO）"), S.QueueMode == "lifo", () => SetQueueMode("lifo"))));
            items.Add(AutoFormatMenu());
            items.Add(new ToolStripSeparator());

            items.Add(Item(Lang.T("履歴を全てクリア..."), false, () => ClearHistory()));
            items.Add(Item(Lang.T("現在のクリップボードをクリア"), false, () =>
            {
                try
                {
                    // The clipboard is emptied through Win32 calls and closed again only if
                    // opening succeeded.
                    if (Native.OpenClipboard(Handle))
                    {
                        Native.EmptyClipboard();
                        Native.CloseClipboard();
                    }
                    ShowStatus(Lang.T("クリップボードを空にしました"));
                }
                catch { }
            }));
            items.Add(Item(Lang.T("履歴の複数選択"), multiMode, () =>
            {
                // Multi select works on the list tabs, so the image tab switches to history first.
                if (tab == TabImage) SwitchTab(TabHist);
                ShowMain(true);
                SetMulti(!multiMode);
            }));
            items.Add(Item(Lang.T("監視ウィンドウ"), monitor != null && !monitor.IsDisposed && monitor.Visible, () => ShowMonitor()));
            items.Add(new ToolStripSeparator());

            items.Add(Item(Lang.T("定型文の編集..."), false, () => OpenManager()));
            items.Add(Sub(Lang.T("定型文の書き出し・取り込み"),
                Item(Lang.T("CSV に書き出す..."), false, () => DataTools.ExportCsv(null, this)),
                Item(Lang.T("CSV から取り込む（Clibor など）..."), false, () => DataTools.ImportCsv(null, this)),
                Item(Lang.T("ClipLauncher から取り込む..."), false, () => DataTools.ImportClipLauncher(null, this)),
                Item(Lang.T("テキストから取り込む（1行1件）..."), false, () => DataTools.ImportText(null, this))));
            items.Add(Item(Lang.T("バックアップ・復元..."), false, () => OpenBackup()));
            items.Add(Item(Lang.T("全データをバックアップ（zip）..."), false, () => FullBackup()));
            items.Add(Item(Lang.T("データフォルダを開く"), false, () => OpenFolder(S.DataDir)));
            items.Add(new ToolStripSeparator());

            items.Add(SettingsMenu());
            items.Add(new ToolStripSeparator());

            // Toggles only the in-memory pause; S.PauseOnStart is separate.
            items.Add(Item(Lang.T("クリップボード監視を停止"), monitorPaused, () =>
            {
                monitorPaused = !monitorPaused;
                ShowStatus(null);
            }));
            items.Add(Item(Lang.T("呼び出しキーを停止"), hotkeys != null && hotkeys.Suspended, () =>
            {
                hotkeys.Suspended = !hotkeys.Suspended;
                ShowStatus(null);
            }));
            items.Add(Item(Lang.T("常に表示する"), alwaysShow, () =>
            {
                alwaysShow = !alwaysShow;
                if (alwaysShow) ShowMain(true);
                ShowStatus(null);
            }));
            items.Add(new ToolStripSeparator());

            items.Add(Item(Lang.T("使い方（Webページ）"), false, () =>
            {
                try { Process.Start(new ProcessStartInfo("https://shop.example/kopipe/#usage") { UseShellExecute = true }); }
                catch { }
            }));
            items.Add(Item(Lang.T("再起動"), false, () => Restart()));
            items.Add(Item(Lang.T("終了"), false, () => ExitApp()));
            mainMenu.Padding = new Padding(2, 5, 2, 5);
            AppleMenuRenderer.Style(items);
        }

        ToolStripMenuItem AutoFormatMenu()
        {
            // An empty S.AutoFormat means no formatting; each rule's name is captured so its entry
            // sets exactly that name.
            var menu = new ToolStripMenuItem(Lang.T("コピー時の自動整形"));
            menu.DropDownItems.Add(Item(Lang.T("しない"), string.IsNullOrEmpty(S.AutoFormat), () =>
            {
                S.AutoFormat = "";
                SettingsStore.Save(S);
            }));
            foreach (FormatRule rule in S.FormatRules ?? new List<FormatRule>())
            {
                string name = rule.Name;
                menu.DropDownItems.Add(Item(name, S.AutoFormat == name, () =>
                {
                    S.AutoFormat = name;
                    SettingsStore.Save(S);
                    ShowStatus(Lang.T("コピー時に「") + name + Lang.T("」を自動で行います"));
                }));
            }
            menu.DropDownItems.Add(new ToolStripSeparator());
            menu.DropDownItems.Add(Item(Lang.T("整形ルールの編集..."), false, () => OpenSettings("format")));
            return menu;
        }

        ToolStripMenuItem SettingsMenu()
        {
            var menu = new ToolStripMenuItem(Lang.T("設定"));

            // Anything but "en" is shown as Japanese.
            string lang = S.Language == "en" ? "en" : "ja";
            var langMenu = new ToolStripMenuItem("言語 / Language");
            langMenu.DropDownItems.Add(Item("日本語", lang == "ja", () => SetLanguage("ja")));
            langMenu.DropDownItems.Add(Item("English", lang == "en", () => SetLanguage("en")));
            menu.DropDownItems.Add(langMenu);

            // 呼び出しキー（キーボードの1つめと、マウスボタン）
            string mainKey = "";
            string mouse = "";
            // The first keyboard entry in S.Hotkeys is the main key; the last mouse entry found is
            // the mouse button.
            foreach (string k in S.Hotkeys)
            {
                if (k.StartsWith("mouse:")) mouse = k;
                else if (mainKey == "") mainKey = k;
            }
            var keyMenu = new ToolStripMenuItem(Lang.T("呼び出しキー"));
            string[,] presets = {
                { "double:Ctrl", Lang.T("Ctrlキーを2回") },
                { "double:Shift", Lang.T("Shiftキーを2回") },
                { "double:Alt", Lang.T("Altキーを2回") },
                { "Insert", Lang.T("Insertキー") },
            };
            // When the main key matches none of the presets, the custom entry is checked and shows
            // the key.
            bool isPreset = false;
            for (int i = 0; i < presets.GetLength(0); i++)
            {
                string v = presets[i, 0];
                if (mainKey == v) isPreset = true;
                keyMenu.DropDownItems.Add(Item(presets[i, 1], mainKey == v, () => SetMainKey(v)));
            }
            keyMenu.DropDownItems.Add(Item(Lang.T("ほかのキーを指定...") + (!isPreset && mainKey != "" ? Lang.T("（今: ") + mainKey + Lang.T("）") : ""),
                !isPreset && mainKey != "", () => OpenSettings("key")));
            keyMenu.DropDownItems.Add(new ToolStripSeparator());
            // Choosing the checked mouse button again passes "", which removes it.
            keyMenu.DropDownItems.Add(Item(Lang.T("マウスの戻るボタンでも呼び出す"), mouse == "mouse:XButton1",
                () => SetMouseKey(mouse == "mouse:XButton1" ? "" : "mouse:XButton1")));
            keyMenu.DropDownItems.Add(Item(Lang.T("マウスの進むボタンでも呼び出す"), mouse == "mouse:XButton2",
                () => SetMouseKey(mouse == "mouse:XButton2" ? "" : "mouse:XButton2")));
            menu.DropDownItems.Add(keyMenu);

            var themeMenu = new ToolStripMenuItem(Lang.T("配色"));
            string current = Palette.Find(S.ThemeName).Id;
            foreach (Palette p in Palette.All)
            {
                string id = p.Id;
                // Separators group the palette list before the listed ids.
                if (id == "17pro-orange" || id == "18pro-burgundy" || id == "famicom" || id == "kusumi-asagi")
                    themeMenu.DropDownItems.Add(new ToolStripSeparator());
                themeMenu.DropDownItems.Add(Item(p.Name, current == id, () =>
                {
                    S.ThemeName = id;
                    SettingsStore.Save(S);
                    ApplyTheme();
                    RefreshView(list.SelectedIndex);
                }));
            }
            menu.DropDownItems.Add(themeMenu);

            var sizeMenu = new ToolStripMenuItem(Lang.T("文字の大きさ"));
            // Unset means 100%; each option sets its percentage through SetTextScale.
            int scale = S.TextScale <= 0 ? 100 : S.TextScale;
            foreach (int r in new[] { 90, 100, 120, 140, 160 })
            {
                int v = r;
                string label = r == 90 ? Lang.T("小さめ") : r == 100 ? Lang.T("標準") : r == 120 ? Lang.T("大きめ")
                    : r == 140 ? Lang.T("特大") : Lang.T("最大");
                sizeMenu.DropDownItems.Add(Item(label + Lang.T("（") + r + Lang.T("%）"), scale == r, () => SetTextScale(v)));
            }
            menu.DropDownItems.Add(sizeMenu);

            menu.DropDownItems.Add(Item(Lang.T("レート換算の手数料（％）..."), false, () => OpenRateFees()));
            menu.DropDownItems.Add(Item(Lang.T("なぞった金額も換算する（レート換算 ON のとき）"), S.RateSelection, () =>
            {
                S.RateSelection = !S.RateSelection;
                SettingsStore.Save(S);
                ApplySelectionWatch();
            }));
            menu.DropDownItems.Add(Item(Lang.T("みどり商店のセール情報を表示"), S.ShowSaleTicker, () => SetShowSaleTicker(!S.ShowSaleTicker)));

            var opacityMenu = new ToolStripMenuItem(Lang.T("透明度"));
            // Unset opacity shows as 90, matching ApplyWindowMode.
            int opacity = S.WindowOpacity <= 0 ? 90 : S.WindowOpacity;
            foreach (int w in new[] { 100, 90, 85, 80, 75, 70, 60, 50 })
            {
                int v = w;
                opacityMenu.DropDownItems.Add(Item(w == 100 ? Lang.T("100%（透けない）") : w + "%" + (w == 90 ? Lang.T("（標準）") : ""),
                    opacity == w, () => SetSetting(() => S.WindowOpacity = v)));
            }
            menu.DropDownItems.Add(Sub(Lang.T("ウィンドウ"),
                opacityMenu,
                new ToolStripSeparator(),
                Item(Lang.T("常に手前に表示"), S.WindowMode != "normal", () => SetSetting(() => S.WindowMode = "topmost")),
                Item(Lang.T("ふつう（他のウィンドウの裏に隠れる）"), S.WindowMode == "normal", () => SetSetting(() => S.WindowMode = "normal")),
                new ToolStripSeparator(),
                Item(Lang.T("マウスの位置に出す"), S.ShowPosition != "last", () => SetSetting(() => S.ShowPosition = "cursor")),
                Item(Lang.T("前回の位置に出す"), S.ShowPosition == "last", () => SetSetting(() => S.ShowPosition = "last")),
                new ToolStripSeparator(),
                Item(Lang.T("貼り付けたら隠す"), S.HideAfterPaste, () => SetSetting(() => S.HideAfterPaste = !S.HideAfterPaste)),
                Item(Lang.T("他の場所をクリックしたら隠す"), S.HideOnDeactivate, () => SetSetting(() => S.HideOnDeactivate = !S.HideOnDeactivate)),
                Item(Lang.T("中身をポップアップで見せる"), S.ShowTooltip, () => SetSetting(() => S.ShowTooltip = !S.ShowTooltip))));

            var histMenu = new ToolStripMenuItem(Lang.T("履歴"));
            histMenu.DropDownItems.Add(Item(Lang.T("画像も履歴に残す"), S.RecordImages, () => SetSetting(() => S.RecordImages = !S.RecordImages)));
            histMenu.DropDownItems.Add(new ToolStripSeparator());
            // One of these limits is checked only when S.MaxHistory equals it exactly.
            foreach (int n in new[] { 100, 300, 1000, 3000, 10000 })
            {
                int v = n;
                histMenu.DropDownItems.Add(Item(Lang.T("最大 ") + n.ToString("N0") + Lang.T(" 件まで残す"), S.MaxHistory == n,
                    () => SetSetting(() => S.MaxHistory = v)));
            }
            histMenu.DropDownItems.Add(new ToolStripSeparator());
            histMenu.DropDownItems.Add(Item(Lang.T("記録しないアプリ・言葉..."), false, () => OpenSettings("history")));
            menu.DropDownItems.Add(histMenu);

            var dirMenu = new ToolStripMenuItem(Lang.T("定型文の保存先"));
            var now = new ToolStripMenuItem(Lang.T("今: ") + S.DataDir);
            now.Enabled = false;
            dirMenu.DropDownItems.Add(now);
            // Offered only when Util.FindGoogleDrive finds a folder; the data then goes into a
            // RunKeyName subfolder of it.
            string drive = Util.FindGoogleDrive();
            if (drive != null)
                dirMenu.DropDownItems.Add(Item(Lang.T("Googleドライブにする（") + Path.Combine(drive, RunKeyName) + Lang.T("）"), false,
                    () => ChangeDataDir(Path.Combine(drive, RunKeyName))));
            dirMenu.DropDownItems.Add(Item(Lang.T("フォルダを選ぶ..."), false, () =>
            {
                RunModal(() =>
                {
                    using (var d = new FolderBrowserDialog())
                    {
                        d.Description = Lang.T("定型文を保存するフォルダ");
                        d.SelectedPath = S.DataDir;
                        if (d.ShowDialog() == DialogResult.OK) ChangeDataDir(d.SelectedPath);
                    }
                });
            }));
            dirMenu.DropDownItems.Add(Item(Lang.T("フォルダを開く"), false, () => OpenFolder(S.DataDir)));
            menu.DropDownItems.Add(dirMenu);
            menu.DropDownItems.Add(new ToolStripSeparator());

            menu.DropDownItems.Add(Item(Lang.T("Windowsの起動時に自動で起動"), S.StartWithWindows,
                () => SetSetting(() => S.StartWithWindows = !S.StartWithWindows)));
            menu.DropDownItems.Add(new ToolStripSeparator());
            menu.DropDownItems.Add(Item(Lang.T("詳細設定（除外・整形ルール・待ち時間など）..."), false, () => OpenSettings(null)));
            return menu;
        }

        void SetLanguage(string code)
        {
            // Null counts as Japanese; an unchanged choice does nothing, otherwise the app
            // restarts to apply it.
            if ((S.Language ?? "ja") == code) return;
            S.Language = code;
            SettingsStore.Save(S);
            Restart();
        }

        void SetTextScale(int v)
        {
            int cur = S.TextScale <= 0 ? 100 : S.TextScale;
            if (cur == v) return;
            // 文字に合わせてウィンドウの大きさも変える
            S.WindowWidth = Math.Max(220, S.WindowWidth * v / cur);
            S.WindowHeight = Math.Max(260, S.WindowHeight * v / cur);
            S.TextScale = v;
            SettingsStore.Save(S);
            ApplyTheme();
        }

        void SetSetting(Action change)
        {
            // Menu changes take this route: change, save, re-apply everything, then redraw a
            // visible list.
            change();
            SettingsStore.Save(S);
            AfterSettingsChanged();
            if (Visible) RefreshView(list.SelectedIndex);
        }

        void SetMainKey(string key)
        {
            // Keeps only mouse entries and puts the new key first, so other keyboard keys are
            // dropped: ["Insert", "mouse:XButton1"] with "double:Ctrl" becomes ["double:Ctrl",
            // "mouse:XButton1"].
            var keys = S.Hotkeys.FindAll(k => k.StartsWith("mouse:"));
            keys.Insert(0, key);
            S.Hotkeys = keys;
            SetSetting(() => { });
            ShowStatus(Lang.T("呼び出しキーを「") + HotkeyManager.Describe(key) + Lang.T("」にしました"));
        }

        void SetMouseKey(string mouse)
        {
            // All mouse entries are removed and at most the given one added back, so one mouse
            // button is active at a time.
            var keys = S.Hotkeys.FindAll(k => !k.StartsWith("mouse:"));
            if (mouse != "") keys.Add(mouse);
            S.Hotkeys = keys;
            SetSetting(() => { });
        }

        public bool ChangeDataDir(string newDir)
        {
            if (string.IsNullOrEmpty(newDir)) return false;
            // Paths are compared after expansion, without a trailing backslash and ignoring case,
            // so the same folder typed with different case or a final backslash is not a change.
            string full = Path.GetFullPath(newDir).TrimEnd('\\');
            if (string.Equals(full, Path.GetFullPath(S.DataDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return false;
            // An existing snippets.json decides the question: merge with what is there, or copy
            // the current set.
            bool exists = File.Exists(Path.Combine(newDir, "snippets.json"));
            string question = exists
                ? Lang.T("保存先を「") + newDir + Lang.T("」に変えますか？\nそこにある定型文と、今の定型文を統合します。")
                : Lang.T("保存先を「") + newDir + Lang.T("」に変えますか？\n今の定型文をそちらへコピーします（元の場所にも残ります）。");
            if (!ConfirmDq(question)) return false;
            try { Directory.CreateDirectory(newDir); }
            catch (Exception e)
            {
                Dq.Message(null, Lang.T("フォルダを作れませんでした。\n") + e.Message);
                return false;
            }
            // The old database and image folder are kept so they can be merged into the new store
            // after reopening.
            SnippetDb oldDb = Snips.Db;
            string oldImages = Snips.ImageDir;
            Snips.Save();
            Hist.Save();
            string oldHist = Hist.Dir;
            // History moves only when a custom HistoryDir was in use: it becomes a history_ folder
            // named after this machine inside the new data folder, copied from the old one unless
            // history.json is already there. Otherwise history stays in the local default.
            string newHist = string.IsNullOrEmpty(S.HistoryDir) ? "" : Path.Combine(newDir, "history_" + Environment.MachineName);
            if (newHist != "" && !File.Exists(Path.Combine(newHist, "history.json"))) SettingsForm.CopyDir(oldHist, newHist);
            S.DataDir = newDir;
            S.HistoryDir = newHist;
            ReopenStores();
            SettingsForm.CopyDir(oldImages, Snips.ImageDir);
            // Merging after ReopenStores combines the snippets already at the new location with
            // the old ones.
            Snips.ImportMergeRaw(oldDb);
            SettingsStore.Save(S);
            RefreshView(0);
            ShowStatus(Lang.T("定型文の保存先を変更しました"));
            if (tray != null) tray.ShowBalloonTip(3000, AppName, Lang.T("定型文の保存先を変更しました。\n") + newDir, ToolTipIcon.Info);
            return true;
        }
    }
}
