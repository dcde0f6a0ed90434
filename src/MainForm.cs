/*
 * Keeps a borderless window running from the tray that records each clipboard change into a
 * history store, lists history items and snippets in pages of 36 numbered rows, and puts a chosen
 * item back on the clipboard, optionally returning to the window used before and sending Ctrl+V
 * there. Clipboard notifications reach WndProc, are debounced by readTimer and filtered in
 * ReadClipboard before entering Hist; writes made here go through SetClipboard, which records
 * ownSeq and ignoreUntil so they are not read back in. The constructor builds the UI, then
 * SetVisibleCore runs Startup once the window handle exists, and Startup opens the stores before
 * the hotkeys, listener, tray and timers that depend on them. Shared fields such as tab, the page
 * indexes, groupIndex, marked, queue, the concat accumulator and modalOpen drive what RefreshView
 * draws and what ShowStatus summarises. Update checks, rate fetches and sale fetches run on the
 * thread pool and come back to the UI thread through BeginInvoke.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace ClipStock
{
    public class MainForm : Form
    {
        /// <summary>
        /// Used as the window text, the tray tooltip, every balloon title, and the start of the
        /// header label.
        /// </summary>
        public const string AppName = "▶こぴぺ";
        /// <summary>
        /// Value name written under the per-user Run key by Startup_Register; it is also appended
        /// to a folder path to form one of the data-folder choices in the settings menu.
        /// </summary>
        public const string RunKeyName = "ClipStock";
        /// <summary>
        /// BuildUi shows only Substring(0, 3) of this in the header, so it must be at least three
        /// characters long; the full value appears in update messages and the tray menu.
        /// </summary>
        public const string Version = "1.5.3";

        // ---------------- table ----------------
        ContextMenuStrip rowMenu;
        /// <summary>
        /// True while the snippet editor panel replaces the list. BeginEdit sets it and EndEdit
        /// clears it; while it is set, ProcessCmdKey handles only Esc, Ctrl+Enter and Ctrl+S, and
        /// RefreshView ends the edit if the tab leaves 1.
        /// </summary>
        bool editing;
        /// <summary>
        /// Rows marked in multi-select mode, keyed by the row's Tag object (a HistoryItem or
        /// Snippet). It is cleared on every tab switch and when multi mode turns off; PasteMarked
        /// pastes in store order, not in the order the rows were marked.
        /// </summary>
        readonly HashSet<object> marked = new HashSet<object>();
        /// <summary>
        /// Filled by Enqueue only while S.QueueMode is not "normal", emptied by SetQueueMode on
        /// every mode change, and consumed one item per detected paste by AdvanceQueue: FIFO serves
        /// index 0, LIFO serves the last index.
        /// </summary>
        readonly List<HistoryItem> queue = new List<HistoryItem>();   // 順番貼り付けの待ち行列
        /// <summary>
        /// The form currently shown through OpenDialog, or null. While modalOpen is set,
        /// RunCommand, OpenDialog and the tray menu activate this form instead of opening anything
        /// new.
        /// </summary>
        Form openDialog;
        // ソフトがクリップボードに残す「コピーではない」印（これが付いた内容は履歴に入れない）
        static readonly string[] IgnoreFormats = new string[] {
            "ExcludeClipboardContentFromMonitorProcessing",   // 1Password / 各種PW管理
            "Clipboard Viewer Ignore",                        // 旧式
        };
        /// <summary>
        /// With the variable set to "1", ProcessCmdKey swallows every key, OnKeyPress skips
        /// calculator typing, and ApplySelectionWatch keeps the selection watcher off.
        /// </summary>
        static readonly bool TestNoKeys = Environment.GetEnvironmentVariable("CLIPSTOCK_NOKEYS") == "1";
        /// <summary>
        /// Built once by BuildKeys as "1"–"9", "0", "a"–"z": 36 labels, the same as PageSize, so
        /// KeyLabels[i - start] in RefreshView never runs past the end of a page.
        /// </summary>
        static readonly string[] KeyLabels = BuildKeys();
        /// <summary>
        /// When set, ShowWithoutActivation returns true and ShowMain returns right after Show()
        /// without forcing the window to the foreground or moving focus.
        /// </summary>
        static readonly bool TestNoFocus = Environment.GetEnvironmentVariable("CLIPSTOCK_NOFOCUS") == "1";
        public AppSettings S;
        public SnippetStore Snips;
        public HistoryStore Hist;
        /// <summary>
        /// Created in Startup with this form's Handle, so it stays null until then; methods that
        /// can run earlier check it for null.
        /// </summary>
        HotkeyManager hotkeys;
        NotifyIcon tray;
        ContextMenuStrip mainMenu;
        /// <summary>
        /// One-shot 90 ms debounce: OnClipboardUpdate restarts it on every change and the tick
        /// stops it before reading, so a burst of notifications leads to a single ReadClipboard.
        /// </summary>
        readonly Timer readTimer = new Timer();
        /// <summary>
        /// One-shot 1.5 s save delay. Each history change restarts it, so a run of quick copies
        /// produces one Hist.Save after the last of them.
        /// </summary>
        readonly Timer saveTimer = new Timer();
        /// <summary>
        /// 15 s heartbeat that checks snippet sync, rates, the sale feed and updates; each of those
        /// methods carries its own guard against running too often or twice at once.
        /// </summary>
        readonly Timer syncTimer = new Timer();
        /// <summary>
        /// One-shot 4 s timer started by ShowStatus for explicit messages; its tick calls
        /// ShowStatus(null) to put back the summary line.
        /// </summary>
        readonly Timer statusTimer = new Timer();
        /// <summary>
        /// 300 ms poll that keeps lastExternalFg current and closes a stray preview popup.
        /// </summary>
        readonly Timer fgTimer = new Timer();
        PreviewForm preview;
        MonitorForm monitor;
        /// <summary>
        /// Rows per page for both lists; it has to equal KeyLabels.Length, since each row on a page
        /// gets one key label.
        /// </summary>
        const int PageSize = 36;

        // ---------------- state ----------------
        int tab;             // 0 = 履歴 1 = 定型文
        /// <summary>
        /// May be driven past either end by Page; RefreshView wraps it into range modulo the page
        /// count.
        /// </summary>
        int histPage;
        /// <summary>
        /// Page passes int.MaxValue to mean "last page"; RefreshView clamps it to 0..pages-1 before
        /// using it.
        /// </summary>
        int snipPage;
        /// <summary>
        /// A position in Snips.Db.LiveGroups(), not a group id, so it can point at a different
        /// group once groups are reordered or deleted; RefreshView clamps it and
        /// MoveGroupTab/DeleteGroupTab adjust it.
        /// </summary>
        int groupIndex;
        /// <summary>
        /// The paste target used by Deliver, copied from lastExternalFg each time ShowMain runs.
        /// </summary>
        IntPtr prevHwnd;
        /// <summary>
        /// Clipboard sequence number read just after the last SetClipboard; OnClipboardUpdate skips
        /// notifications carrying this number.
        /// </summary>
        uint ownSeq;
        /// <summary>
        /// Environment.TickCount deadline before which clipboard notifications are ignored;
        /// SetClipboard sets it 400 ms ahead before writing and 250 ms ahead after.
        /// </summary>
        int ignoreUntil;
        /// <summary>
        /// Starts from S.PauseOnStart and is toggled from the tray menu; while true,
        /// OnClipboardUpdate and AddCalcToHistory record nothing.
        /// </summary>
        bool monitorPaused;
        /// <summary>
        /// When true, Deliver and OnDeactivate do not hide the window after a paste or focus loss.
        /// </summary>
        bool alwaysShow;
        /// <summary>
        /// Set for the duration of RunModal and ConfirmDq, each of which restores the previous
        /// value, so nested calls leave it set until the outermost one ends.
        /// </summary>
        bool modalOpen;
        bool multiMode;
        /// <summary>
        /// Lets OnFormClosing go through instead of turning the close into a hide; set by ExitApp,
        /// ExitAppNoQuit and a cancelled first-run setup.
        /// </summary>
        bool reallyExit;
        /// <summary>
        /// Concatenated text built since concat mode was switched on; null until the first piece
        /// arrives.
        /// </summary>
        string concatAcc;
        /// <summary>
        /// Pieces added since concat mode started; SetConcat saves the accumulated text to history
        /// on switch-off only when this is at least 2.
        /// </summary>
        int concatCount;
        IntPtr lastExternalFg;      // 呼び出したキー・出現させるたびに記録する「貼り付け先」
        /// <summary>
        /// First automatic update check comes 30 s after launch; UpdateTick then pushes it 6 hours
        /// ahead, and a metered connection pushes it 15 minutes ahead.
        /// </summary>
        DateTime nextUpdateCheckUtc = DateTime.UtcNow.AddSeconds(30);
        /// <summary>
        /// Thumbnails keyed by file path. A failed load is stored as null so the file is not tried
        /// again; RefreshView clears the whole cache once it holds more than 400 entries.
        /// </summary>
        readonly Dictionary<string, Image> thumbCache = new Dictionary<string, Image>();
        /// <summary>
        /// The single full-size image shown in the preview popup; SafeLoad disposes it before
        /// loading the next, so at most one is held.
        /// </summary>
        Image previewImage;

        // ---------------- UI ----------------
        Panel tabBar, header, footer;
        AdBar adBar;
        SaleTicker saleTicker;
        /// <summary>
        /// Set while a sale-feed fetch is running on the thread pool, so StartSaleFetch never
        /// starts a second one.
        /// </summary>
        bool saleFetching;
        /// <summary>
        /// startedPixel and startedScale record the Pixel flag and scale in effect at launch;
        /// ApplyTheme restarts the app when either differs from the current settings.
        /// </summary>
        bool startedPixel;          // テーマ変更時に丸め直しが要るか判定する
        float startedScale;
        /// <summary>
        /// Command number received before startup finished; Startup runs it last and resets it to
        /// 0.
        /// </summary>
        int pendingCommand;        // 起動の瞬間に届いたコマンド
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

        // ---------------- clipboard watching ----------------
        bool updateBusy;
        bool updateNoticeShown;
        bool rateFetching;
        SelectionWatcher selWatch;

        // ---------------- startup ----------------
        public MainForm()
        {
            // Settings are loaded before anything else because the palette, scale, fonts and
            // window size below are all derived from them.
            S = SettingsStore.Load();
            Theme.P = Palette.Find(S.ThemeName);
            // ScaleOf turns S.TextScale into a factor between 0.8 and 1.6.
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
            // The stored size is clamped to at least 220×260 before use.
            Size = new Size(Math.Max(220, S.WindowWidth), Math.Max(260, S.WindowHeight));
            Icon = Icons.AppIcon();
            // BuildUi has to come before ApplyTheme, since ApplyTheme colours the panels and
            // labels that BuildUi creates; the window handle does not exist yet, so ApplyTheme
            // cannot trigger a restart here.
            BuildUi();
            ApplyTheme();

            readTimer.Interval = 90;
            // The tick stops the timer first, turning it into a one-shot that fires 90 ms after
            // the last restart.
            readTimer.Tick += (s, e) => { readTimer.Stop(); ReadClipboard(); };
            saveTimer.Interval = 1500;
            // Hist is assigned only in Startup; this timer is started only from history changes
            // that happen after that.
            saveTimer.Tick += (s, e) => { saveTimer.Stop(); Hist.Save(); };
            syncTimer.Interval = 15000;
            // Every 15 s: retry or check snippet sync, fetch rates when enabled, refresh the sale
            // feed and consider an update check.
            syncTimer.Tick += (s, e) =>
            {
                CheckSync();
                if (S.RateEnabled) StartRateFetch(false);
                StartSaleFetch();
                UpdateTick();
            };
            fgTimer.Interval = 300;
            fgTimer.Tick += (s, e) =>
            {
                // Polling keeps the last outside window known even when the window is opened by a
                // route that does not pass through ShowMain first.
                TrackForeground();
                // マウスが窓からもポップアップからも離れたら中身のポップアップを閉じる
                if (preview != null && preview.Visible && Visible
                    && !Bounds.Contains(Cursor.Position) && !preview.Bounds.Contains(Cursor.Position)
                    && (!list.Focused || list.SelectedIndex < 0 || list.HoverIndex >= 0))
                    preview.Hide();
            };
            statusTimer.Interval = 4000;
            // After 4 s of showing an explicit message, the status line returns to the computed
            // summary.
            statusTimer.Tick += (s, e) => { statusTimer.Stop(); ShowStatus(null); };
        }

        /// <summary>
        /// The first time visibility is set, no handle exists yet. The handle is created so Handle
        /// is valid for hotkeys and the clipboard listener, the window is forced to stay hidden,
        /// and Startup runs once. Later calls pass straight through.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (!IsHandleCreated)
            {
                CreateHandle();
                value = false;      // 起動時は隠したまま常駐する
                Startup();
            }
            base.SetVisibleCore(value);
        }

        void Startup()
        {
            // First run, or no data folder: the setup dialog has to succeed before any store is
            // opened.
            if (!S.FirstRunDone || string.IsNullOrEmpty(S.DataDir))
            {
                using (var setup = new SetupForm(S))
                {
                    if (setup.ShowDialog() != DialogResult.OK)
                    {
                        // reallyExit stops OnFormClosing from cancelling the close, and
                        // Application.Exit is posted so it runs after SetVisibleCore has returned.
                        reallyExit = true;
                        BeginInvoke(new Action(Application.Exit));
                        return;
                    }
                }
                S.FirstRunDone = true;
                SettingsStore.Save(S);
            }
            // Stores are opened first because later steps such as RefreshView, the status line and
            // RunCommand read Snips and Hist.
            OpenStores();
            preview = new PreviewForm();
            // Handle is valid here because SetVisibleCore created it just before calling Startup.
            hotkeys = new HotkeyManager(Handle);
            hotkeys.Triggered = OnHotkeyAction;
            selWatch = new SelectionWatcher();
            selWatch.Selected += OnTextSelected;
            ApplySelectionWatch();
            // In a queue mode, a detected paste schedules AdvanceQueue 450 ms later through a
            // one-shot timer on the UI thread, so the current item is pasted before the clipboard
            // is switched to the next one.
            hotkeys.PasteDetected += (s, e) =>
            {
                if (queue.Count > 0 || S.QueueMode != "normal")
                {
                    BeginInvoke((Action)(() =>
                    {
                        // 貼り付けが終わるのを待ってから次の1件に入れ替える
                        var t = new Timer { Interval = 450 };
                        t.Tick += (a, b) => { t.Stop(); t.Dispose(); AdvanceQueue(); };
                        t.Start();
                    }));
                }
            };
            ApplyHotkeys(false);
            // From here on, WM_CLIPBOARDUPDATE messages reach WndProc and flow into
            // OnClipboardUpdate.
            Native.AddClipboardFormatListener(Handle);
            BuildMenu();
            tray = new NotifyIcon();
            tray.Icon = Icons.AppIcon();
            tray.Text = AppName;
            tray.ContextMenuStrip = mainMenu;
            tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowMain(true); };
            tray.Visible = true;
            // The Run registry value is rewritten or removed on every launch so it matches
            // S.StartWithWindows.
            Startup_Register(S.StartWithWindows);
            // Recording starts paused when S.PauseOnStart is set.
            monitorPaused = S.PauseOnStart;
            syncTimer.Start();
            fgTimer.Start();
            RateService.LoadCache();
            calcPanel.RefreshRates();
            if (S.RateEnabled) StartRateFetch(false);
            adBar.Start();
            SaleFeed.LoadCache();
            UpdateSaleTicker();
            StartSaleFetch();
            SyncToggles();
            // An empty QueueMode is stored as "normal"; the rest of the form compares against that
            // exact string.
            if (string.IsNullOrEmpty(S.QueueMode)) S.QueueMode = "normal";
            // The first status line reports an offline snippet store, or the store's last error,
            // or falls back to the summary when neither applies.
            ShowStatus(Snips.Offline ? "保存先に接続できません。このPCに一時保存し、つながったら自動で統合します"
                     : Snips.LastError != null ? "定型文: " + Snips.LastError : null);
            // A command that arrived before the handle existed is taken out of pendingCommand and
            // posted, so it runs after Startup and SetVisibleCore have finished.
            if (pendingCommand != 0)
            {
                int cmd = pendingCommand;
                pendingCommand = 0;
                BeginInvoke((Action)(() => RunCommand(cmd)));
            }
        }

        /// <summary>
        /// Loads both stores. A snippet-store load failure switches it to LoadOffline. A custom
        /// history folder that fails to load is replaced by the local default under
        /// Util.LocalAppDir, and a failure there is ignored, keeping whatever that store holds.
        /// </summary>
        void OpenStores()
        {
            Snips = new SnippetStore(S.DataDir, S.MirrorBackupDir);
            try { Snips.Load(); }
            catch (Exception e)
            {
                Util.Log("保存先に接続できません: " + e.Message);
                Snips.LoadOffline();
            }
            string histDir = string.IsNullOrEmpty(S.HistoryDir) ? Path.Combine(Util.LocalAppDir, "history") : S.HistoryDir;
            Hist = new HistoryStore(histDir);
            try { Hist.Load(); }
            catch (Exception e)
            {
                Util.Log("履歴の保存先に接続できません: " + e.Message);
                Hist = new HistoryStore(Path.Combine(Util.LocalAppDir, "history"));
                try { Hist.Load(); } catch { }
            }
            var groups = Snips.Db.LiveGroups();
            // FindIndex returns -1 when the remembered group no longer exists, and Math.Max turns
            // that into the first group.
            groupIndex = Math.Max(0, groups.FindIndex(g => g.Id == S.LastGroupId));
        }

        /// <summary>
        /// Pushes current settings into the hotkey manager: double-tap gap of at least 150 ms,
        /// Ctrl+V watching only in a queue mode, and the concat key passed as the extra action
        /// "concat". Keys that fail to register are listed in the status line, plus a balloon once
        /// the tray icon exists.
        /// </summary>
        public void ApplyHotkeys(bool report)
        {
            hotkeys.DoubleGapMs = Math.Max(150, S.DoubleTapMs);
            hotkeys.WatchPaste = S.QueueMode != "normal";
            var extra = new Dictionary<string, string>();
            extra["concat"] = S.ConcatHotkey;
            List<string> failed = hotkeys.Apply(S.Hotkeys, extra);
            if (failed.Count > 0)
            {
                string msg = "次のキーは他のアプリが使っているため登録できませんでした: " + string.Join(", ", failed.ToArray());
                ShowStatus(msg);
                if (tray != null) tray.ShowBalloonTip(4000, AppName, msg, ToolTipIcon.Warning);
            }
        }

        /// <summary>ウィンドウができる前に届いたコマンドは、起動処理の最後に実行する。</summary>
        public void BeginStartCommand(int cmd) { pendingCommand = cmd; }

        /// <summary>
        /// Runs a numbered command sent to the window. Before the stores are open it does nothing;
        /// while a modal is up it only activates the open dialog. Dialog commands are posted with
        /// BeginInvoke so they open after WndProc returns.
        /// </summary>
        void RunCommand(int cmd)
        {
            if (Snips == null) return;
            if (modalOpen)
            {
                if (openDialog != null && !openDialog.IsDisposed) openDialog.Activate();
                return;
            }
            switch (cmd)
            {
                case 1:
                    BeginInvoke((Action)(() => OpenSettings(null)));
                    return;
                case 2:
                    BeginInvoke((Action)OpenManager);
                    return;
                case 3:
                    BeginInvoke((Action)OpenBackup);
                    return;
                case 4:
                    tab = 1; ShowMain(true); RefreshView(0);
                    return;
                case 5:
                    mainMenu.Show(Cursor.Position);
                    return;
                case 6:
                    tab = 2; ShowMain(true); RefreshView(0);
                    return;
                case 21:
                    tab = 0; ShowMain(true); RefreshView(0);
                    return;
                case 7:
                    NewSnippet(null, null);
                    return;
                case 8:
                    tab = 3; ApplyWindowMode(); ShowMain(true); RefreshView(0);
                    return;
                case 10:
                    if (tray != null) tray.ShowBalloonTip(5000, AppName, "バージョン " + Version + " に更新しました", ToolTipIcon.Info);
                    return;
                case 20:
                    ExitApp();
                    return;
                case 9:
                    return;
                default:
                    // Commands 11–16 select a settings page by offset, for example 13 → pages[2] =
                    // "history"; any other unknown number just shows the window.
                    if (cmd >= 11 && cmd <= 16)
                    {
                        var pages = new[] { "basic", "key", "history", "view", "format", "data" };
                        string pg = pages[cmd - 11];
                        BeginInvoke((Action)(() => OpenSettings(pg)));
                        return;
                    }
                    ShowMain(true);
                    return;
            }
        }

        /// <summary>
        /// "show" toggles the window; "concat" flips concat mode. Other action names are ignored.
        /// </summary>
        void OnHotkeyAction(string action)
        {
            if (action == "show") { ToggleMain(); return; }
            if (action == "concat") SetConcat(!S.ConcatMode);
        }

        /// <summary>
        /// Adds or removes this program under the per-user Run key, storing the executable path in
        /// quotes. Any failure, including OpenSubKey returning null for a missing key, ends in the
        /// catch and is logged.
        /// </summary>
        public static void Startup_Register(bool on)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (on) key.SetValue(RunKeyName, "\"" + Application.ExecutablePath + "\"");
                    else if (key.GetValue(RunKeyName) != null) key.DeleteValue(RunKeyName);
                }
            }
            catch (Exception e) { Util.Log("スタートアップ登録失敗: " + e.Message); }
        }

        /// <summary>
        /// Creates every control and wires its events; ApplyTheme, called from the constructor
        /// afterwards, sets the colours.
        /// </summary>
        void BuildUi()
        {
            tabBar = new Panel { Dock = DockStyle.Top, Height = Theme.Px(32) };
            // Paints one rounded background behind the four segment buttons, with an outline only
            // when Theme.P.Pixel is set.
            tabBar.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var path = FlatBtn.Round(new Rectangle(6, 5, tabBar.Width - 13, Theme.Px(23)), 8))
                {
                    using (var brush = new SolidBrush(Theme.TabOff)) e.Graphics.FillPath(brush, path);
                    if (Theme.P.Pixel)
                        using (var pen = new Pen(Theme.Line, 1.5f)) e.Graphics.DrawPath(pen, path);
                }
            };
            tabHist = new FlatBtn("クリップボード");
            tabSnip = new FlatBtn("定型文");
            tabImg = new FlatBtn("画像");
            tabCalc = new FlatBtn("電卓");
            tabHist.Click += delegate { SwitchTab(0); };
            tabSnip.Click += delegate { SwitchTab(1); };
            tabImg.Click += delegate { SwitchTab(2); };
            tabCalc.Click += delegate { SwitchTab(3); };
            // In Pixel mode the tabs get a fixed 8-point font multiplied by Theme.Scale instead of
            // the normal UI font.
            Font tabFont = Theme.P.Pixel ? new Font(Theme.Family, 8f * Theme.Scale) : Theme.UiFont;
            foreach (var b in new[] { tabHist, tabSnip, tabImg, tabCalc })
            {
                b.Font = tabFont;
                b.Segment = true;
                tabBar.Controls.Add(b);
            }
            closeBtn = new FlatBtn("×");
            closeBtn.Font = Theme.UiFont;
            closeBtn.Click += delegate { HideMain(); };
            new ToolTip().SetToolTip(closeBtn, "閉じる（Esc）。アプリは右下で動いたままです");
            // LayoutTabs places the tab buttons by hand, so it runs on every resize of the bar.
            tabBar.Resize += delegate { LayoutTabs(); };
            tabBar.MouseDown += DragWindow;

            header = new Panel { Dock = DockStyle.Top, Height = Theme.Px(24), Padding = new Padding(0, 2, 4, 1) };
            appLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Padding = new Padding(6, 0, 0, 0),
                Font = Theme.SmallFont,
                Text = AppName + " ver" + Version.Substring(0, 3),
                TextAlign = ContentAlignment.MiddleLeft
            };
            appLabel.MouseDown += DragWindow;
            infoLabel = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                Font = Theme.SmallFont,
                TextAlign = ContentAlignment.MiddleRight,
                Cursor = Cursors.Hand
            };
            // On the snippet tab the info label opens the group menu; on other tabs it drags the
            // window like the header.
            infoLabel.MouseDown += (s, e) =>
            {
                if (tab == 1) { ShowGroupMenu(); return; }
                DragWindow(s, e);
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
            // Any change to the search text restarts both lists at page 0 and the first row.
            search.TextChanged += delegate { histPage = 0; snipPage = 0; RefreshView(0); };
            search.KeyDown += SearchKeyDown;

            list = new ClipList { Dock = DockStyle.Fill };
            // Modifier keys held at click time choose the mode: Shift copies, Ctrl appends, no
            // modifier pastes.
            list.RowClicked += (s, e) => ActivateRow(e.Index, ModeFromKeys());
            list.RowRightClicked += (s, e) =>
            {
                if (e.Index < 0) { mainMenu.Show(list.PointToScreen(e.Location)); return; }
                ShowRowMenu(e.Index, list.PointToScreen(e.Location));
            };
            list.SelectionChanged += delegate { UpdatePreview(true); };
            list.RowMoved += (from, to) => MoveSnippetByDrag(from, to);
            list.HoverChanged += delegate { UpdatePreview(false); };

            imagePanel = new Panel { Dock = DockStyle.Fill, Visible = false };
            var imgBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Theme.Px(56), WrapContents = true, Padding = new Padding(2, 3, 0, 0) };
            var bCopy = new FlatBtn("チェックした画像をまとめてコピー");
            bCopy.Height = Theme.Px(22);
            imgBar.Resize += delegate { bCopy.Width = Math.Max(120, imgBar.ClientSize.Width - 10); };
            bCopy.Click += delegate { CopyCheckedImages(); };
            var bAll = new FlatBtn("全部チェック");
            // Checks all images if any is unchecked, otherwise unchecks all.
            bAll.Click += delegate
            {
                bool check = imageView.Cells.Exists(c => !c.Checked);
                foreach (var c in imageView.Cells) c.Checked = check;
                imageView.Invalidate();
                ImageCheckStatus();
            };
            var bOrder = new FlatBtn(S.ImagesNewestFirst ? "新しい順" : "古い順");
            // Flips the image order, saves the setting right away and rebuilds the grid.
            bOrder.Click += delegate
            {
                S.ImagesNewestFirst = !S.ImagesNewestFirst;
                bOrder.Text = S.ImagesNewestFirst ? "新しい順" : "古い順";
                bOrder.Invalidate();
                SettingsStore.Save(S);
                RefreshImages();
            };
            var bDelete = new FlatBtn("削除");
            bDelete.Click += delegate { DeleteCheckedImages(); };
            imgBar.Controls.AddRange(new Control[] { bCopy, bAll, bOrder, bDelete });
            imageView = new ImageGrid { Dock = DockStyle.Fill };
            imageView.CheckChanged += () => ImageCheckStatus();
            // Right-click opens the history menu for the image and left-click pastes it; other
            // buttons do nothing.
            imageView.CellClicked += (c, btn, pt) =>
            {
                var item = (HistoryItem)c.Tag;
                if (btn == MouseButtons.Right) { ShowHistoryMenu(item, pt); return; }
                if (btn == MouseButtons.Left) PasteHistory(item, ModeFromKeys());
            };
            imageView.CellActivated += c => PasteHistory((HistoryItem)c.Tag, ModeFromKeys());
            imageView.DeletePressed += () => DeleteCheckedImages();
            // The preview is anchored across the full window width at the hovered cell's height; a
            // null cell or tooltips switched off hides it.
            imageView.CellHover += (c, r) =>
            {
                if (c == null || !S.ShowTooltip) { preview.Hide(); return; }
                ShowPreviewFor((HistoryItem)c.Tag, new Rectangle(Left, r.Top, Width, r.Height));
            };
            imagePanel.Controls.Add(imageView);
            imagePanel.Controls.Add(imgBar);

            footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.Px(48) };
            var toggles = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Theme.Px(28), Padding = new Padding(4, 5, 0, 0), WrapContents = false };
            btnAuto = new FlatBtn("自動で貼る");
            btnAuto.Toggle = true;
            // Copies the button's Checked state into S.AutoPaste, saves, and updates the label to
            // match.
            btnAuto.Click += delegate
            {
                S.AutoPaste = btnAuto.Checked;
                SettingsStore.Save(S);
                SyncToggles();
                ShowStatus(S.AutoPaste ? "自動で貼る：選ぶと元の場所に貼り付けます" : "コピーだけ：選ぶとコピーするだけ。貼り付けは自分で Ctrl+V", true);
            };
            btnConcat = new FlatBtn("連結");
            btnConcat.Toggle = true;
            // Concat and newline toggles write to S immediately; SetConcat also ends any queue
            // mode.
            btnConcat.Click += delegate { SetConcat(btnConcat.Checked); };
            btnNewline = new FlatBtn("改行");
            btnNewline.Toggle = true;
            btnNewline.Click += delegate
            {
                S.ConcatNewline = btnNewline.Checked;
                SettingsStore.Save(S);
                ShowStatus(S.ConcatNewline ? "連結の区切り：改行あり" : "連結の区切り：改行なし（そのままつなげる）");
            };
            btnMulti = new FlatBtn("複数");
            btnMulti.Toggle = true;
            btnMulti.Click += delegate { SetMulti(btnMulti.Checked); };
            btnMenu = new FlatBtn("≡");
            btnMenu.Click += delegate { mainMenu.Show(btnMenu, new Point(0, btnMenu.Height)); };
            toggles.Controls.AddRange(new Control[] { btnAuto, btnConcat, btnNewline, btnMulti, btnMenu });
            statusLabel = new Label { Dock = DockStyle.Fill, Font = Theme.SmallFont, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            statusLabel.MouseDown += DragWindow;
            footer.Controls.Add(statusLabel);
            footer.Controls.Add(toggles);

            groupTabs = new GroupTabs { Dock = DockStyle.Top, Visible = false };
            groupTabs.TabSelected += i => SelectGroup(i);
            groupTabs.AddClicked += () => AddGroupTab();
            groupTabs.Renamed += (i, name) => RenameGroupTab(i, name);
            groupTabs.MenuRequested += (i, pt) => ShowGroupTabMenu(i, pt);
            groupTabs.Moved += (from, to) => MoveGroupTab(from, to, false);
            groupTabs.DragFinished += () => SaveSnippets();

            snipBar = new FlowLayoutPanel { Dock = DockStyle.Left, WrapContents = false, Padding = new Padding(4, 3, 0, 0), Visible = false, AutoSize = true };
            var bNew = new FlatBtn("＋ 新しい定型文");
            bNew.Click += delegate { NewSnippet(null, null); };
            snipBar.Controls.Add(bNew);

            pageBar = new Panel { Dock = DockStyle.Top, Height = Theme.Px(28), Padding = new Padding(0, 2, 4, 2) };
            var pager = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, Padding = new Padding(0, 2, 0, 0), BackColor = Color.Transparent };
            pager.Controls.Add(prevBtn);
            pager.Controls.Add(nextBtn);
            pageBar.Controls.Add(infoLabel);
            pageBar.Controls.Add(pager);
            pageBar.Controls.Add(snipBar);
            infoLabel.Padding = new Padding(0, 0, 4, 0);

            editor = new SnippetEditorPanel { Dock = DockStyle.Fill, Visible = false };
            editor.SaveRequested += () => SaveEdit();
            editor.CancelRequested += () => { EndEdit(); ShowStatus("取り消しました"); };

            saleTicker = new SaleTicker { Visible = false };
            adBar = new AdBar { Ticker = saleTicker };

            calcPanel = new CalcPanel { Dock = DockStyle.Fill, Visible = false };
            // A calculator result sent as a paste is recorded in history first, then delivered
            // with ExecMode.Paste as plain text.
            calcPanel.DeliverText += text =>
            {
                AddCalcToHistory(text);
                Deliver(TextData(text, ExecMode.Paste), ExecMode.Paste);
            };
            calcPanel.Status += (msg, strong) => ShowStatus(msg, strong);
            // The copy path records the result and only writes the clipboard, without switching
            // windows.
            calcPanel.CopyText += text =>
            {
                AddCalcToHistory(text);
                SetClipboardText(text);
            };
            calcPanel.Settings = S;
            calcPanel.RateSettingsChanged += () => { SettingsStore.Save(S); ApplySelectionWatch(); };
            calcPanel.RateRefreshRequested += () => StartRateFetch(true);
            calcPanel.RateFeeRequested += () => OpenRateFees();

            // Fill controls are added first and edge bars last. WinForms docks the last-added
            // controls first, so footer and header take the outer edges and the top bars stack
            // below header in reverse order of adding: tabBar, groupTabs, search, pageBar.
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

            var tips = new ToolTip();
            tips.SetToolTip(btnAuto, "クリックで切り替え：自動で貼る（元の場所に貼り付けまで）⇔ コピーだけ（貼り付けは自分で Ctrl+V）");
            tips.SetToolTip(btnConcat, "ONの間にコピーした文字を、1つのクリップボードに後ろへつなげていく");
            tips.SetToolTip(btnNewline, "連結するとき、間に改行を入れる");
            tips.SetToolTip(btnMulti, "クリックで複数の項目に印を付け、まとめて貼り付ける");
            tips.SetToolTip(btnMenu, "メニュー");
        }

        /// <summary>電卓で貼り付け・コピーした答えも履歴に残す。</summary>
        void AddCalcToHistory(string text)
        {
            // Skipped while recording is paused. Restarting saveTimer batches the save with other
            // history changes.
            if (string.IsNullOrEmpty(text) || monitorPaused) return;
            Hist.AddText(text, "電卓", Math.Max(10, S.MaxHistory));
            saveTimer.Stop();
            saveTimer.Start();
        }

        /// <summary>
        /// Runs for each WM_CLIPBOARDUPDATE and schedules a read unless recording is paused or the
        /// change came from this form's own write.
        /// </summary>
        void OnClipboardUpdate()
        {
            if (monitorPaused) return;
            uint seq = Native.GetClipboardSequenceNumber();
            // A sequence number equal to ownSeq means the clipboard still holds what SetClipboard
            // wrote, so that change is skipped. The time left until ignoreUntil, taken as
            // unsigned, is 1 to 400 ms only inside the ignore window (400 is the longest set), so
            // it stays correct when Environment.TickCount is negative or wraps past
            // int.MaxValue, and before any window was set: with ignoreUntil = 100 and
            // TickCount = 50, 50 ms are left, inside the window.
            if (seq == ownSeq || (uint)(ignoreUntil - Environment.TickCount) - 1 < 400) return;
            // Restarting rather than starting means a burst of updates produces one read, 90 ms
            // after the last notification.
            readTimer.Stop();
            readTimer.Start();       // 書き込み途中のクリップボードを掴まないよう少し待つ
        }

        /// <summary>
        /// Reads the clipboard and adds one history item for text, or one or more for images. Items
        /// are dropped for skip formats, this form's own content, excluded apps and excluded words.
        /// The result then feeds concat, the queue, the rate calculator and the monitor window.
        /// </summary>
        void ReadClipboard()
        {
            IDataObject d = null;
            // GetDataObject throws while another process holds the clipboard open, so it is
            // retried up to 5 times, 60 ms apart; after that the change is dropped.
            for (int i = 0; i < 5 && d == null; i++)
            {
                try { d = Clipboard.GetDataObject(); }
                catch { Thread.Sleep(60); }
            }
            if (d == null) return;
            try
            {
                foreach (var fmt in IgnoreFormats)
                    if (d.GetDataPresent(fmt)) return;

                // Content whose "CanIncludeInClipboardHistory" value reads as Int32 zero from its
                // first four bytes is not recorded; a shorter or missing stream does not block it.
                if (d.GetDataPresent("CanIncludeInClipboardHistory"))
                {
                    var ms = d.GetData("CanIncludeInClipboardHistory") as MemoryStream;
                    if (ms != null && ms.Length >= 4)
                    {
                        byte[] b = ms.ToArray();
                        if (BitConverter.ToInt32(b, 0) == 0) return;
                    }
                }

                // The source app is the owner window's process, or the foreground window's process
                // when no owner is set; content owned by this process is skipped only when an
                // owner window exists.
                IntPtr owner = Native.GetClipboardOwner();
                string app = Native.ProcessNameOf(owner != IntPtr.Zero ? owner : Native.GetForegroundWindow());
                if (app.Equals(Process.GetCurrentProcess().ProcessName, StringComparison.OrdinalIgnoreCase)
                    && owner != IntPtr.Zero) return;      // 自分の貼り付けはそのまま残す
                // ExcludeApps may be separated by commas, ideographic commas or newlines, and each
                // entry matches as a case-insensitive substring of the process name, so "note"
                // also excludes "notepad".
                foreach (var ex in (S.ExcludeApps ?? "").Split(new[] { ',', '、', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    if (ex.Trim() != "" && app.IndexOf(ex.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) return;

                HistoryItem h = null;
                if (d.GetDataPresent(DataFormats.UnicodeText))
                {
                    string text = d.GetData(DataFormats.UnicodeText) as string;
                    if (string.IsNullOrEmpty(text)) return;
                    // ExcludeWords is one word per line and matches case-sensitively anywhere in
                    // the copied text.
                    foreach (var w in (S.ExcludeWords ?? "").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        if (w.Trim() != "" && text.Contains(w.Trim())) return;
                    // When the auto-format rule changes the text to something non-empty, the
                    // formatted text replaces the clipboard. SetClipboardText records ownSeq, so
                    // that rewrite is not read back as a new copy.
                    var rule = FindRule(S.AutoFormat);
                    if (rule != null)
                    {
                        string f = rule.Apply(text);
                        if (f != text && f != "")
                        {
                            text = f;
                            SetClipboardText(text);
                        }
                    }
                    // Hist.AddText is given a history limit of at least 10; its result becomes h,
                    // which is checked for null below.
                    h = Hist.AddText(text, app, Math.Max(10, S.MaxHistory));

                    // コピーした金額（¥付き/番地付き）をそのまま換算に回す
                    if (S.RateEnabled && PriceParser.TryParse(text, out var amt, out var cur))
                    {
                        calcPanel.FeedAmount(amt, cur);
                        ShowStatus("コピーした金額「" + text.Trim() + "」を電卓で換算しました（電卓タブ）", true);
                    }
                    if (S.ConcatMode) Concat(text);
                    if (monitor != null && monitor.Visible) monitor.ShowText(text);
                }
                else
                {
                    // Images are recorded only when S.RecordImages is set. The clipboard image is
                    // disposed after Hist.AddImage, and the history limit is at least 10 and the
                    // image limit at least 1.
                    if (S.RecordImages && (d.GetDataPresent(DataFormats.Bitmap) || d.GetDataPresent("PNG") || d.GetDataPresent(DataFormats.Dib)))
                    {
                        using (Image img = GetClipboardImage(d))
                        {
                            if (img == null) return;
                            h = Hist.AddImage(img, app, Math.Max(10, S.MaxHistory), Math.Max(1, S.MaxImages));
                            if (monitor != null && monitor.Visible) monitor.ShowImage(img);
                        }
                    }
                    else if (S.RecordImages && d.GetDataPresent(DataFormats.FileDrop))
                    {
                        // 画像ファイルをコピーしてきた場合も画像として履歴に入れる
                        var files = d.GetData(DataFormats.FileDrop) as string[];
                        // At most 20 image files are taken from one drop, files over 50 × 1024 ×
                        // 1024 = 52,428,800 bytes are skipped, and a file that fails is logged and
                        // skipped without stopping the rest. h ends up as the last image added.
                        if (files != null)
                        {
                            int added = 0;
                            foreach (var f in files)
                            {
                                if (added >= 20) break;
                                if (!IsImageFile(f)) continue;
                                try
                                {
                                    if (new FileInfo(f).Length > 50L * 1024 * 1024) continue;
                                    using (Image img = LoadImageUpright(f))
                                    {
                                        h = Hist.AddImage(img, Path.GetFileName(f), Math.Max(10, S.MaxHistory), Math.Max(1, S.MaxImages));
                                        if (monitor != null && monitor.Visible) monitor.ShowImage(img);
                                    }
                                    added++;
                                }
                                catch (Exception fe) { Util.Log("画像ファイル読込: " + f + ": " + fe.Message); }
                            }
                            if (added > 0) ShowStatus("画像ファイル " + added + " 枚を履歴に入れました");
                        }
                    }
                }
                // Nothing to record, such as a format that is neither text nor image, or images
                // with recording off.
                if (h == null) return;
                // In a queue mode every new item also joins the paste queue.
                if (S.QueueMode != "normal") Enqueue(h);

                saveTimer.Stop();
                saveTimer.Start();
                // Only the history and image tabs show new items; the current selection index is
                // kept.
                if (Visible && (tab == 0 || tab == 2)) RefreshView(list.SelectedIndex);
                ShowStatus(null);
            }
            catch (Exception e) { Util.Log("クリップボード読込: " + e); }
        }

        /// <summary>
        /// Compares the lower-cased extension with a fixed list of image types; a path without an
        /// extension gives false.
        /// </summary>
        static bool IsImageFile(string path)
        {
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".bmp" || ext == ".tif" || ext == ".tiff" || ext == ".jfif";
        }

        /// <summary>
        /// 画像ファイルを開く。写真は「横向きのまま＋回転情報」で保存されていることがあるので、
        /// 回転を直して取り込む。
        /// </summary>
        static Image LoadImageUpright(string path)
        {
            // The file is read fully into memory so the image never holds the file open.
            var bytes = File.ReadAllBytes(path);
            using (var ms = new MemoryStream(bytes))
            using (var img = Image.FromStream(ms))
            {
                var flip = RotateFlipType.RotateNoneFlipNone;
                try
                {
                    if (Array.IndexOf(img.PropertyIdList, 0x112) >= 0)    // 0x112 = Orientation
                    {
                        // Only orientations 3, 6 and 8 are turned into rotations; any other value,
                        // or a missing or unreadable property, leaves the image as it is.
                        int o = img.GetPropertyItem(0x112).Value[0];
                        flip = o == 3 ? RotateFlipType.Rotate180FlipNone
                             : o == 6 ? RotateFlipType.Rotate90FlipNone
                             : o == 8 ? RotateFlipType.Rotate270FlipNone : RotateFlipType.RotateNoneFlipNone;
                    }
                }
                catch { }
                // A new Bitmap is copied out before the stream closes, so the returned image does
                // not depend on ms.
                var bmp = new Bitmap(img);
                if (flip != RotateFlipType.RotateNoneFlipNone) bmp.RotateFlip(flip);
                return bmp;
            }
        }

        /// <summary>クリップボードの画像を取る。PNG データがあるものはそちらを優先する（透過が残る）。</summary>
        static Image GetClipboardImage(IDataObject d)
        {
            // Tries the "PNG" stream, then Clipboard.GetImage, then the Bitmap format, swallowing
            // each failure; returns null when all three fail. The caller owns and disposes the
            // result.
            try
            {
                if (d.GetDataPresent("PNG"))
                {
                    var ms = d.GetData("PNG") as MemoryStream;
                    if (ms != null) using (var src = Image.FromStream(ms)) return new Bitmap(src);
                }
            }
            catch { }
            try
            {
                var ci = Clipboard.GetImage();
                if (ci != null) return ci;
            }
            catch { }
            try
            {
                var src = d.GetData(DataFormats.Bitmap) as Image;
                if (src != null) return new Bitmap(src);
            }
            catch { }
            return null;
        }

        FormatRule FindRule(string name)
        {
            // Returns null for an empty name or no rules; otherwise the first rule whose name
            // matches exactly.
            if (string.IsNullOrEmpty(name) || S.FormatRules == null) return null;
            return S.FormatRules.Find(r => r.Name == name);
        }

        /// <summary>
        /// 我々が置いた内容を乗っ取らないようにしつつ、クリップボードに書き込む。
        /// SetDataObject が失敗したら少し待って数回やり直す。
        /// </summary>
        void SetClipboard(DataObject data)
        {
            // The 400 ms window covers notifications that fire during the retries below, before
            // the final sequence number is known.
            ignoreUntil = Environment.TickCount + 400;
            // Up to five attempts, each of which lets SetDataObject retry five times 60 ms apart;
            // 80 ms pass between attempts, and only the fifth failure is shown and logged.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    Clipboard.SetDataObject(data, true, 5, 60);
                }
                catch (Exception e)
                {
                    if (i == 4) { ShowStatus("クリップボードに書き込めませんでした"); Util.Log("SetClipboard: " + e.Message); }
                    Thread.Sleep(80);
                    continue;
                }
                break;
            }
            // After the write, the new sequence number and a shorter 250 ms window let
            // OnClipboardUpdate skip this form's own change.
            ownSeq = Native.GetClipboardSequenceNumber();
            ignoreUntil = Environment.TickCount + 250;   // 自分が置いた内容は取り込まない
            // SetDataObject は DIB / PNG を「取った時点で変換して渡したまま」にする。渡し切りにしておく。
            foreach (string fmt in new[] { DataFormats.Bitmap, "PNG" })
                try { var o = data.GetData(fmt, false) as IDisposable; if (o != null) o.Dispose(); } catch { }
        }

        /// <summary>
        /// Writes text alone to the clipboard as Unicode text, with null written as an empty
        /// string.
        /// </summary>
        void SetClipboardText(string text)
        {
            var d = new DataObject();
            d.SetData(DataFormats.UnicodeText, text ?? "");
            SetClipboard(d);
        }

        /// <summary>
        /// Builds clipboard data for an image file with both a bitmap and a PNG stream. The bitmap
        /// and stream stay open because the data object holds them.
        /// </summary>
        DataObject ImageData(string path)
        {
            var d = new DataObject();
            var bmp = LoadImage(path);
            d.SetImage(bmp);
            var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);   // 透過を保つため PNG の実体も持たせる
            d.SetData("PNG", false, ms);
            return d;
        }

        /// <summary>
        /// Returns "" when there is no text or the clipboard cannot be read, so callers can test
        /// for "" without catching.
        /// </summary>
        static string CurrentClipboardText()
        {
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
            catch { return ""; }
        }

        // ---------------- concat ----------------
        void SetConcat(bool on)
        {
            // Switching concat off after two or more pieces saves the joined text as one extra
            // history item with source "連結"; a single piece is already in history by itself.
            if (!on && S.ConcatMode && concatCount >= 2 && !string.IsNullOrEmpty(concatAcc))
            {
                Hist.AddText(concatAcc, "連結", Math.Max(10, S.MaxHistory));
                saveTimer.Stop(); saveTimer.Start();
            }
            S.ConcatMode = on;
            if (on && S.QueueMode != "normal") SetQueueMode("normal");   // 連結と順番貼り付けは同時には動かさない
            // The accumulator and count are reset on every call, on or off.
            concatAcc = null; concatCount = 0;
            SettingsStore.Save(S);
            SyncToggles(); SyncMenuChecks();
            ShowStatus(on ? "連結ON：これからコピーした文字を後ろにつなげます" : "連結OFF");
            if (Visible) RefreshView(list.SelectedIndex);
        }

        /// <summary>
        /// The first piece is only stored, since it is already on the clipboard. Each later piece
        /// is appended and written back; with newline on, "a" then "b" gives "a\r\nb".
        /// ReadClipboard has already recorded each piece as its own history item.
        /// </summary>
        void Concat(string piece)
        {
            concatCount++;
            if (concatAcc == null) { concatAcc = piece; }
            else
            {
                string sep = S.ConcatNewline ? "\r\n" : "";
                concatAcc = concatAcc + sep + piece;
                SetClipboardText(concatAcc);
            }
        }

        // ---------------- 順番貼り付け（連番コピー） ----------------
        // FIFO：最初にコピーしたものから / LIFO：一番新しくコピーしたものから
        // Ctrl+V を押すたびに 1 件だけクリップボードに置く。5番を貼りたいだけのときも 1〜4 が消えない。
        void SetQueueMode(string mode)
        {
            // Any mode change empties the queue, including switching to the mode that is already
            // active.
            S.QueueMode = mode;
            queue.Clear();
            if (mode != "normal" && S.ConcatMode) SetConcat(false);   // 連結と順番貼り付けは同時には動かさない
            if (hotkeys != null) hotkeys.WatchPaste = mode != "normal";   // Ctrl+V を監視するのはこのときだけ
            SettingsStore.Save(S);
            SyncToggles(); SyncMenuChecks();
            ShowStatus(mode == "fifo" ? "順番貼り付け：コピーした順に、Ctrl+V のたびに1件ずつ貼ります"
                     : mode == "lifo" ? "順番貼り付け：新しい順に、Ctrl+V のたびに1件ずつ貼ります"
                     : "順番貼り付け OFF");
        }

        /// <summary>
        /// A new copy replaces what is on the clipboard. In FIFO mode with more than one item, the
        /// oldest is put back so the next paste still gives it: copying A then B leaves A on the
        /// clipboard. In LIFO mode the newest is already there.
        /// </summary>
        void Enqueue(HistoryItem h)
        {
            queue.Add(h);
            // 最初にコピーした 1 件は、打った瞬間に（手動で位置を合わせる操作のあいだに）貼れるよう先に乗せておく
            if (S.QueueMode == "fifo" && queue.Count > 1) PutOnClipboard(queue[0]);
            ShowStatus(null);
        }

        /// <summary>Ctrl+V が押された：キューから 1 件取り出してクリップボードへ（貼り付けるのはこの直後のキー入力）。</summary>
        void AdvanceQueue()
        {
            // Called after a paste. FIFO drops the head it just pasted and loads the next ([A,B,C]
            // → B); LIFO drops the tail ([A,B,C] → B).
            if (S.QueueMode == "normal" || queue.Count == 0) return;
            if (S.QueueMode == "fifo") queue.RemoveAt(0);
            else queue.RemoveAt(queue.Count - 1);
            if (queue.Count > 0) PutOnClipboard(S.QueueMode == "fifo" ? queue[0] : queue[queue.Count - 1]);
            ShowStatus(queue.Count == 0 ? "順番貼り付け：全部貼り終わりました" : null);
        }

        /// <summary>
        /// Images go back on the clipboard through ImageData and text through SetClipboardText; any
        /// failure is only logged, leaving the clipboard unchanged.
        /// </summary>
        void PutOnClipboard(HistoryItem h)
        {
            try
            {
                if (h.IsImage) SetClipboard(ImageData(Hist.ImagePath(h)));
                else SetClipboardText(h.Text);
            }
            catch (Exception e) { Util.Log("PutOnClipboard: " + e.Message); }
        }

        // ---------------- paste actions ----------------
        ExecMode ModeFromKeys()
        {
            // Shift is tested first, so Shift+Ctrl counts as copy only.
            if ((Control.ModifierKeys & Keys.Shift) != 0) return ExecMode.Copy;
            if ((Control.ModifierKeys & Keys.Control) != 0) return ExecMode.Append;
            return ExecMode.Paste;
        }

        /// <summary>
        /// In multi mode a plain activation toggles the row's mark instead of pasting; Shift and
        /// Ctrl still copy or append at once.
        /// </summary>
        void ActivateRow(int index, ExecMode mode)
        {
            if (index < 0 || index >= list.Rows.Count) return;
            var item = list.Rows[index].Tag;
            if (multiMode && mode == ExecMode.Paste)
            {
                ToggleMark(index);
                return;
            }
            var h = item as HistoryItem;
            if (h != null) { PasteHistory(h, mode); return; }
            var s = item as Snippet;
            if (s != null) PasteSnippet(s, mode);
        }

        void ToggleMark(int index)
        {
            var item = list.Rows[index].Tag;
            // Remove returns false when the item was not marked, and then the item is added; this
            // flips the mark in one step.
            if (!marked.Remove(item)) marked.Add(item);
            RefreshView(index);
            ShowStatus(null);
        }

        /// <summary>
        /// Gathers marked items in store order: history order on tab 0, otherwise group order then
        /// snippet order across all live groups, so marks left in other groups by a search are
        /// included. Images are skipped and snippets go through Expand; the parts are joined with
        /// CRLF or nothing.
        /// </summary>
        void PasteMarked(ExecMode mode)
        {
            var parts = new List<string>();
            var ordered = new List<object>();
            if (tab == 0)
            {
                foreach (var h in Hist.Db.Items) ordered.Add(h);
            }
            else
            {
                foreach (var g in Snips.Db.LiveGroups())
                    foreach (var s in Snips.Db.LiveSnippets(g.Id)) ordered.Add(s);
            }
            foreach (var o in ordered)
            {
                if (!marked.Contains(o)) continue;
                var h = o as HistoryItem;
                if (h != null && !h.IsImage) parts.Add(h.Text);
                var s = o as Snippet;
                if (s != null) parts.Add(Expand(s.Body));
            }
            if (parts.Count == 0)
            {
                ShowStatus("印の付いた項目がありません");
                return;
            }
            string text = string.Join(S.ConcatNewline ? "\r\n" : "", parts.ToArray());
            // Marks and multi mode are cleared before delivery, so the status line and list no
            // longer show the old marks.
            marked.Clear();
            SetMulti(false);
            Deliver(TextData(text, mode), mode);
        }

        DataObject TextData(string text, ExecMode mode)
        {
            // Append puts the current clipboard text in front: clipboard "abc" plus "def" with
            // newline on gives "abc\r\ndef". An empty clipboard leaves the text as it is.
            if (mode == ExecMode.Append)
            {
                string cur = CurrentClipboardText();
                if (cur != "") text = cur + (S.ConcatNewline ? "\r\n" : "") + text;
            }
            var d = new DataObject();
            d.SetData(DataFormats.UnicodeText, text);
            return d;
        }

        void PasteHistory(HistoryItem h, ExecMode mode)
        {
            try
            {
                // Image items always deliver image data, so Append behaves like Copy or Paste for
                // them; any error is shown in the status line.
                DataObject d = h.IsImage ? ImageData(Hist.ImagePath(h)) : TextData(h.Text, mode);
                Deliver(d, mode);
            }
            catch (Exception e) { ShowStatus("貼り付けできませんでした: " + e.Message); }
        }

        public void PasteFormatted(HistoryItem h, FormatRule rule, ExecMode mode)
        {
            Deliver(TextData(rule.Apply(h.Text), mode), mode);
        }

        void PasteSnippet(Snippet s, ExecMode mode)
        {
            try
            {
                DataObject d;
                // A snippet's image file wins over its body, but only while the file exists;
                // otherwise the body is expanded and sent as text.
                if (!string.IsNullOrEmpty(s.ImageFile) && File.Exists(Snips.ImagePath(s.ImageFile)))
                    d = ImageData(Snips.ImagePath(s.ImageFile));
                else
                {
                    string text = Expand(s.Body);
                    d = TextData(text, mode);
                }
                Deliver(d, mode);
            }
            catch (Exception e) { ShowStatus("貼り付けできませんでした: " + e.Message); }
        }

        /// <summary>
        /// 定型文の中身と貼り付けのあいだで行われる処理
        /// {clip} …… 今のクリップボードの文字に差し替え
        /// {date} {time} {date:yyyy/MM/dd} …… 今日の日付・時刻
        /// </summary>
        public static string Expand(string body)
        {
            // Null comes back as "", and an empty body comes back unchanged.
            if (string.IsNullOrEmpty(body)) return body ?? "";
            string s = body;
            // The clipboard is read only when a placeholder is present, and both spellings get the
            // same text.
            if (s.Contains("[クリップボード自動挿入]") || s.Contains("{clip}"))
            {
                string clip = CurrentClipboardText();
                s = s.Replace("[クリップボード自動挿入]", clip).Replace("{clip}", clip);
            }
            var now = DateTime.Now;
            s = s.Replace("{date}", now.ToString("yyyy/MM/dd")).Replace("{time}", now.ToString("HH:mm"));
            // "{date:...}" takes a custom DateTime format, so "{date:MM-dd}" gives month and day;
            // an invalid format leaves the whole placeholder in place.
            s = Regex.Replace(s, @"\{date:([^}]+)\}", m =>
            {
                try { return now.ToString(m.Groups[1].Value); }
                catch { return m.Value; }   // 書式が不正なら、そのまま出す
            });
            return s;
        }

        /// <summary>
        /// Puts the data on the clipboard. A plain paste with AutoPaste then switches back to
        /// prevHwnd and sends Ctrl+V after S.PasteWaitMs (at least 10 ms). All other cases only
        /// report the copy, hiding the window after a plain paste when so set.
        /// </summary>
        void Deliver(DataObject data, ExecMode mode)
        {
            SetClipboard(data);
            if (mode == ExecMode.Paste && S.AutoPaste)
            {
                if (S.HideAfterPaste && !alwaysShow) HideMain();
                else if (preview != null) preview.Hide();
                // The target is copied now, so a later ShowMain that changes prevHwnd cannot
                // redirect this paste.
                IntPtr target = prevHwnd;
                Native.ForceForeground(target);
                // 前面に来たのを見届けてから Ctrl+V（固定の時間で送ると、遅いときに貼り付け先が古くなる）
                var t = new Timer { Interval = Math.Max(10, S.PasteWaitMs) };
                t.Tick += (a, b) =>
                {
                    t.Stop(); t.Dispose();
                    IntPtr fg = Native.GetForegroundWindow();
                    // 確認できたときだけ送る（テレワーク先のデスクトップへ Ctrl+V や日本語キーを送ると誤動作する）
                    if (target != IntPtr.Zero && (fg == target || Native.GetAncestor(fg, 3 /* GA_ROOTOWNER */) == Native.GetAncestor(target, 3 /* GA_ROOTOWNER */)))
                        Native.SendCtrlV();
                    else
                        ShowStatus("貼り付け先に戻れなかったため、コピーだけしました（Ctrl+Vで貼り付け）");
                };
                t.Start();
            }
            else
            {
                ShowStatus(mode == ExecMode.Append ? "クリップボードの後ろに追加しました" : "コピーしました");
                if (mode == ExecMode.Paste && S.HideAfterPaste && !alwaysShow) HideMain();
            }
        }

        // ---------------- images panel ----------------
        List<HistoryItem> CheckedImages()
        {
            var r = new List<HistoryItem>();
            // Collects the Tag of each checked cell; every tag is a HistoryItem set by
            // RefreshImages.
            foreach (var c in imageView.CheckedCells()) r.Add((HistoryItem)c.Tag);
            return r;
        }

        /// <summary>
        /// Checked images go on the clipboard as a file-drop list; a single image also carries
        /// bitmap and PNG data by reusing ImageData with the file list added.
        /// </summary>
        void CopyCheckedImages()
        {
            var sel = CheckedImages();
            if (sel.Count == 0) { ShowStatus("チェックした画像がありません"); return; }
            var files = new System.Collections.Specialized.StringCollection();
            foreach (var h in sel) files.Add(Hist.ImagePath(h));
            var d = new DataObject();
            d.SetFileDropList(files);            // Discord・Explorerなどへそのまま貼れる
            if (sel.Count == 1)
            {
                // 1件ならビットマップも付ける
                var one = ImageData(Hist.ImagePath(sel[0]));
                one.SetFileDropList(files);
                d = one;
            }
            SetClipboard(d);
            ShowStatus(sel.Count + "枚コピーしました（Ctrl+V でまとめて貼り付け）");
        }

        void DeleteCheckedImages()
        {
            var sel = CheckedImages();
            // With nothing checked, the selected cell is deleted instead. Deletion needs a
            // confirmation, then removes and purges in one save.
            if (sel.Count == 0 && imageView.SelectedCell != null) sel.Add((HistoryItem)imageView.SelectedCell.Tag);
            if (sel.Count == 0) return;
            if (!ConfirmDq("画像 " + sel.Count + "枚を削除しますか？\n削除した画像は元に戻せません。")) return;
            foreach (var h in sel) Hist.Remove(h);
            Hist.SaveAndPurge();
            RefreshView(0);
        }

        // ---------------- keyboard ----------------
        /// <summary>電卓に数字・演算子を打ち込む（ほかの欄に入力中は横取りしない）。</summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // On the calculator tab, typed characters go to the calculator unless the editor or
            // search box has them; characters the calculator refuses fall through to the base
            // handler.
            if (tab == 3 && !editing && !search.Focused && !TestNoKeys && calcPanel.TypeChar(e.KeyChar))
            { e.Handled = true; return; }
            base.OnKeyPress(e);
        }

        /// <summary>
        /// Keys are tried in a fixed order: test switch, tab rename, snippet editor, calculator
        /// keys, Esc, Tab, Ctrl+F, the search box, the image and calculator tabs, and then the list
        /// keys. Moving a check earlier changes which handler a key reaches.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (TestNoKeys) return true;   // 試験用：キー操作をすべて無視する
            Keys key = keyData & Keys.KeyCode, mod = keyData & Keys.Modifiers;

            if (groupTabs.IsRenaming) return base.ProcessCmdKey(ref msg, keyData);   // タブ名の編集を優先

            if (editing)
            {
                if (keyData == Keys.Escape) { EndEdit(); ShowStatus("取り消しました"); return true; }
                if (keyData == (Keys.Control | Keys.Enter) || keyData == (Keys.Control | Keys.S)) { SaveEdit(); return true; }
                return base.ProcessCmdKey(ref msg, keyData);
            }

            // 電卓の専用キー（検索中は数字をそのまま入力コンボへ通す）
            if (tab == 3 && !search.Visible)
            {
                if (keyData == Keys.Return) { calcPanel.Press("="); return true; }
                if (keyData == Keys.Back) { calcPanel.Press("⌫"); return true; }
                if (keyData == Keys.Delete) { calcPanel.Press("C"); return true; }
                if (keyData == Keys.Escape)
                {
                    if (calcPanel.IsEmpty) HideMain(); else calcPanel.Clear();
                    return true;
                }
                if (keyData == (Keys.Control | Keys.C)) { calcPanel.CopyResult(); return true; }
            }

            if (key == Keys.Escape)
            {
                if (search.Visible) CloseSearch();
                else HideMain();
                return true;
            }
            // Tab with no modifier or only Shift cycles the tabs, Shift going backwards; SwitchTab
            // wraps below 0 and above 3.
            if (key == Keys.Tab && (mod & ~Keys.Shift) == 0)
            {
                SwitchTab(tab + ((mod & Keys.Shift) != 0 ? -1 : 1));
                return true;
            }
            if (keyData == (Keys.Control | Keys.F)) { OpenSearch(); return true; }
            if (search.Focused) return base.ProcessCmdKey(ref msg, keyData);

            // 電卓のキー操作はテキスト欄にも通す（Enterは「次のコントロールへ」に取られるため）
            if (tab == 2 || tab == 3) return base.ProcessCmdKey(ref msg, keyData);

            switch (key)
            {
                case Keys.Up:
                    // Up and Down wrap between the first and last row; Up with nothing selected
                    // (-1) goes to the last row.
                    list.SelectedIndex = list.SelectedIndex <= 0 ? list.Rows.Count - 1 : list.SelectedIndex - 1;
                    return true;
                case Keys.Down:
                    list.SelectedIndex = list.SelectedIndex >= list.Rows.Count - 1 ? 0 : list.SelectedIndex + 1;
                    return true;
                case Keys.Left:
                    Page(-1); return true;
                case Keys.Right:
                    Page(1); return true;
                case Keys.PageUp:
                    Page(-1); return true;
                case Keys.PageDown:
                    Page(1); return true;
                case Keys.Home:
                    list.SelectedIndex = 0; return true;
                case Keys.End:
                    list.SelectedIndex = list.Rows.Count - 1; return true;
                case Keys.Return:
                    // With marks present, Enter pastes all marked rows (Shift copies them) instead
                    // of activating the selected row.
                    if (multiMode && marked.Count > 0) { PasteMarked(mod == Keys.Shift ? ExecMode.Copy : ExecMode.Paste); return true; }
                    ActivateRow(list.SelectedIndex, mod == Keys.Shift ? ExecMode.Copy : (mod == Keys.Control ? ExecMode.Append : ExecMode.Paste));
                    return true;
                case Keys.Space:
                    // Space marks the selected row and turns multi mode on if it was off.
                    if (list.SelectedIndex >= 0) { ToggleMark(list.SelectedIndex); if (!multiMode) SetMulti(true); }
                    return true;
                case Keys.Delete:
                    DeleteSelected();
                    return true;
                case Keys.F2:
                    if (tab == 1) EditSelectedSnippet();
                    return true;
                case Keys.Apps:
                    if (list.SelectedIndex >= 0) ShowRowMenu(list.SelectedIndex, list.PointToScreen(new Point(30, list.RowBounds(list.SelectedIndex).Bottom)));
                    return true;
                default:
                    if (keyData == (Keys.Control | Keys.N) && tab == 1) { NewSnippet(null, null); return true; }
                    string label = null;
                    // Digits and letters pick a row by label: "1" is row 0, "0" is row 9, "a" is
                    // row 10. Labels without a row on this page are swallowed without effect.
                    if (key >= Keys.D0 && key <= Keys.D9) label = ((int)(key - Keys.D0)).ToString();
                    else if (key >= Keys.NumPad0 && key <= Keys.NumPad9) label = ((int)(key - Keys.NumPad0)).ToString();
                    else if (key >= Keys.A && key <= Keys.Z) label = ((char)('a' + (key - Keys.A))).ToString();
                    if (label != null && (mod & (Keys.Control | Keys.Alt)) == 0)
                    {
                        int idx = Array.IndexOf(KeyLabels, label);
                        if (idx >= 0 && idx < list.Rows.Count)
                        {
                            list.SelectedIndex = idx;
                            ActivateRow(idx, mod == Keys.Shift ? ExecMode.Copy : (mod == Keys.Control ? ExecMode.Append : ExecMode.Paste));
                        }
                        return true;
                    }
                    break;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Produces 36 labels ordered 1–9, 0, a–z, matching how the keyboard handler maps keys to
        /// rows.
        /// </summary>
        static string[] BuildKeys()
        {
            var l = new List<string>();
            for (int i = 1; i <= 9; i++) l.Add(i.ToString());
            l.Add("0");
            for (char c = 'a'; c <= 'z'; c++) l.Add(c.ToString());
            return l.ToArray();
        }

        void OpenSearch()
        {
            // The search box is shown and focused, and SelectAll lets the next typed text replace
            // the old query.
            search.Visible = true;
            search.Focus();
            search.SelectAll();
        }

        void CloseSearch()
        {
            // Clearing the text fires TextChanged, which already resets the pages and refreshes;
            // the extra RefreshView runs after the box is hidden.
            search.Text = "";
            search.Visible = false;
            RefreshView(0);
            list.Focus();
        }

        /// <summary>検索欄にいるときのキー（↓で一覧へ。Enterで選択中の項目を貼り付け、Shift+Enterはコピーのみ）。</summary>
        void SearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Down)
            {
                e.Handled = true;
                // Down leaves the search box for the image grid on the image tab, otherwise for
                // the list with row 0 selected.
                if (tab == 2) imageView.Focus(); else { list.Focus(); list.SelectedIndex = 0; }
            }
            else if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                // Enter in the search box acts on row 0 when nothing is selected, on the tabs that
                // show the list.
                if (tab < 2) ActivateRow(Math.Max(0, list.SelectedIndex), e.Shift ? ExecMode.Copy : ExecMode.Paste);
            }
        }

        // ---------------- selection ----------------
        void SetMulti(bool on)
        {
            // Turning multi mode off drops every mark.
            multiMode = on;
            if (!on) marked.Clear();
            SyncToggles();
            if (Visible) RefreshView(list.SelectedIndex);
            ShowStatus(on ? "複数選択：クリック/Spaceで印 → Enterでまとめて貼り付け" : null);
        }

        /// <summary>
        /// History rows are removed and purged at once without asking. Snippets are only flagged
        /// Deleted, with a new Updated time, and only after confirmation.
        /// </summary>
        void DeleteSelected()
        {
            var row = list.SelectedRow;
            if (row == null) return;
            int index = list.SelectedIndex;
            var h = row.Tag as HistoryItem;
            if (h != null) { Hist.Remove(h); Hist.SaveAndPurge(); RefreshView(index); return; }
            var s = row.Tag as Snippet;
            if (s != null && ConfirmDq("「" + Shorten(s.DisplayText) + "」を削除しますか？\n削除した定型文はバックアップからのみ戻せます。"))
            {
                s.Deleted = true; s.Updated = Util.Now();
                SaveSnippets();
                RefreshView(index);
            }
        }

        /// <summary>
        /// Strings longer than 24 characters are cut to 24 plus "…".
        /// </summary>
        static string Shorten(string s) { return s.Length <= 24 ? s : s.Substring(0, 24) + "…"; }

        /// <summary>主画面より前面に出す確認（メッセージを出している間は他のキーに切り替えさせない）。</summary>
        public bool ConfirmDq(string text)
        {
            // modalOpen stays set while Dq.Confirm runs and goes back to its previous value
            // afterwards, even if the call throws.
            bool was = modalOpen;
            modalOpen = true;
            try { return Dq.Confirm(this, text); }
            finally { modalOpen = was; }
        }

        public void SaveSnippets()
        {
            // A failed save is reported together with Snips.LastError; the status summary keeps
            // showing a pending-save note while that error remains.
            if (!Snips.Save()) ShowStatus("⚠定型文の保存に失敗しました（このPCには退避済み）: " + Snips.LastError);
        }

        // ---------------- editing a snippet ----------------
        void EditSelectedSnippet()
        {
            // Does nothing unless the selected row holds a Snippet.
            var s = list.SelectedRow == null ? null : list.SelectedRow.Tag as Snippet;
            if (s != null) EditSnippet(s);
        }

        public void EditSnippet(Snippet s) => BeginEdit(s, false, null);

        public void NewSnippet(string body, Image image)
        {
            var groups = Snips.Db.LiveGroups();
            // The new snippet goes to the current group, with groupIndex clamped into range first.
            var s = new Snippet { Id = Util.NewId(), GroupId = groups[Math.Max(0, Math.Min(groupIndex, groups.Count - 1))].Id, Body = body ?? "" };
            BeginEdit(s, true, image);
        }

        /// <summary>
        /// Shows the editor in place of the list on the snippet tab, switching tab and showing the
        /// window first when needed. An existing snippet's image path is passed in; a new one gets
        /// none. The window is then forced to the foreground.
        /// </summary>
        void BeginEdit(Snippet s, bool isNew, Image image)
        {
            if (preview != null) preview.Hide();
            if (tab != 1) { tab = 1; RefreshView(0); }
            if (!Visible) ShowMain(true);
            editing = true;
            list.Visible = false;
            pageBar.Visible = false;
            editor.Begin(s, isNew, image, Snips.Db.LiveGroups(), isNew ? null : Snips.ImagePath(s.ImageFile));
            Native.ForceForeground(Handle); Activate();
        }

        void EndEdit()
        {
            // Safe to call twice: a second call returns at once. List and bars return according to
            // the current tab.
            if (!editing) return;
            editing = false;
            editor.End();
            list.Visible = tab < 2;
            pageBar.Visible = tab < 2;
            snipBar.Visible = tab == 1;
            list.Focus();
        }

        /// <summary>
        /// Validates and saves the editor's content. An edit with no body, no title and no image is
        /// refused. A text-only snippet equal to one already in the target group is not saved; the
        /// existing one is shown instead.
        /// </summary>
        void SaveEdit()
        {
            var s = editor.Target;
            if (s == null) { EndEdit(); return; }
            bool hasImage = editor.HasImage && !editor.ImageRemoved;
            if (editor.BodyText.Trim() == "" && editor.TitleText == "" && !hasImage)
            {
                ShowStatus("本文か画像を入れてください");
                return;
            }
            string gid = editor.GroupId ?? s.GroupId;
            if (!hasImage)
            {
                var dup = Snips.Db.FindSame(gid, editor.TitleText, editor.BodyText, s.Id);
                if (dup != null)
                {
                    EndEdit();
                    var groups = Snips.Db.LiveGroups();
                    groupIndex = Math.Max(0, groups.FindIndex(g => g.Id == gid));
                    var gl = Snips.Db.LiveSnippets(gid);
                    int di = gl.IndexOf(dup);
                    // The duplicate's index gives its page and row: index 40 gives page 40 / 36 =
                    // 1 and row 40 % 36 = 4.
                    snipPage = di < 0 ? 0 : di / PageSize;
                    RefreshView(di < 0 ? 0 : di % PageSize);
                    ShowStatus("同じ定型文がこのタブにあるので、そちらを表示しました", true);
                    return;
                }
            }
            // New snippets and snippets moved to another group go to the end of the target group's
            // order.
            if (editor.IsNew || gid != s.GroupId) s.Order = NextOrder(gid);
            s.GroupId = gid;
            s.Title = editor.TitleText;
            s.Body = editor.BodyText;
            // A new image is stored and its file name kept; a removed image, or none, clears
            // ImageFile.
            if (editor.NewImage != null) s.ImageFile = Snips.SaveSnippetImage(editor.NewImage);
            else if (editor.ImageRemoved || !editor.HasImage) s.ImageFile = null;
            s.Updated = Util.Now();
            if (editor.IsNew) Snips.Db.Snippets.Add(s);

            // Saved before the view is rebuilt, so the refreshed list reads the stored state;
            // groupIndex and the page follow the snippet to where it now sits.
            SaveSnippets();
            var groups2 = Snips.Db.LiveGroups();
            groupIndex = Math.Max(0, groups2.FindIndex(g => g.Id == gid));
            S.LastGroupId = gid;
            bool wasNew = editor.IsNew;
            EndEdit();
            var gl2 = Snips.Db.LiveSnippets(gid);
            int pos = gl2.IndexOf(s);
            snipPage = pos < 0 ? 0 : pos / PageSize;
            RefreshView(pos < 0 ? 0 : pos % PageSize);
            ShowStatus(wasNew ? "定型文を登録しました" : "定型文を保存しました");
        }

        /// <summary>履歴の行から、指定タブへそのまま登録する。</summary>
        void QuickRegister(HistoryItem h, SnippetGroup g)
        {
            // Adds a history item to group g without opening the editor. Duplicate text in the
            // group is refused. An image is loaded and copied into the snippet images with an
            // empty body. The snippet list then opens on that group's last page, where the new
            // snippet lands.
            try
            {
                if (!h.IsImage && Snips.Db.FindSame(g.Id, "", h.Text, null) != null)
                {
                    ShowStatus("「" + g.Name + "」タブにはもう登録されています", true);
                    return;
                }
                var s = new Snippet { Id = Util.NewId(), GroupId = g.Id, Order = NextOrder(g.Id), Updated = Util.Now() };
                if (h.IsImage)
                {
                    using (Image img = LoadImage(Hist.ImagePath(h)))
                        s.ImageFile = Snips.SaveSnippetImage(img);
                    s.Body = "";
                }
                else s.Body = h.Text;
                Snips.Db.Snippets.Add(s);
                SaveSnippets();
                var groups = Snips.Db.LiveGroups();
                groupIndex = Math.Max(0, groups.FindIndex(x => x.Id == g.Id));
                snipPage = PageCount(Snips.Db.LiveSnippets(g.Id).Count) - 1;
                S.LastGroupId = g.Id;
                ShowStatus("✓「" + g.Name + "」タブに登録しました（定型文タブで確認できます）", true);
            }
            catch (Exception e) { ShowStatus("登録できませんでした: " + e.Message); }
        }

        /// <summary>
        /// Returns one more than the highest Order among live snippets of the group, so an empty
        /// group gives 1.
        /// </summary>
        public double NextOrder(string groupId)
        {
            double max = 0;
            foreach (var x in Snips.Db.Snippets)
                if (x.GroupId == groupId && !x.Deleted && x.Order > max) max = x.Order;
            return max + 1;
        }

        /// <summary>
        /// Runs an action with modalOpen set and the preview hidden. Afterwards the earlier
        /// modalOpen value comes back, and a visible window is brought back to the front.
        /// </summary>
        public void RunModal(Action a)
        {
            bool was = modalOpen;
            modalOpen = true;
            if (preview != null) preview.Hide();
            try { a(); }
            finally
            {
                modalOpen = was;
                if (Visible) { Native.ForceForeground(Handle); Activate(); }
            }
        }

        /// <summary>
        /// Swaps a snippet with its neighbour in direction dir. Nothing moves at either end of the
        /// group or across the line between pinned and unpinned snippets.
        /// </summary>
        void MoveSnippet(Snippet s, int dir)
        {
            var items = Snips.Db.LiveSnippets(s.GroupId);
            int i = items.IndexOf(s), j = i + dir;
            if (i < 0 || j < 0 || j >= items.Count) return;
            if (items[i].Pinned != items[j].Pinned) return;      // 固定／通常には行き来しない
            foreach (var x in Util.Reorder(items, i, j, sn => sn.Order, (sn, v) => sn.Order = v))
                x.Updated = Util.Now();
            SaveSnippets();
            RefreshView(list.SelectedIndex + dir);
        }

        /// <summary>行をドラッグしたときの並び替え（定型文だけ。複数選択中は指定しない）。</summary>
        void MoveSnippetByDrag(int fromRow, int toRow)
        {
            if (tab != 1 || multiMode) return;
            var gs = Snips.Db.LiveGroups();
            var gid = gs[Math.Max(0, Math.Min(groupIndex, gs.Count - 1))].Id;
            // 固定行を掴んでいるときは、固定の中だけを移動対象にする（そのまま通常の中へ落とすと固定が崩れるため）
            var items = Snips.Db.LiveSnippets(gid);
            // Row numbers on the page become indexes in the whole group; for example row 2 on page
            // 1 is index 36 + 2 = 38. A target beyond the list is clamped to the last item.
            int idxFrom = snipPage * PageSize + fromRow;
            int idxTo = snipPage * PageSize + toRow;
            if (idxFrom < 0 || idxFrom >= items.Count) return;
            idxTo = Math.Max(0, Math.Min(items.Count - 1, idxTo));
            if (idxFrom == idxTo) return;
            var moving = items[idxFrom];
            int range = items.FindAll(x => x.Pinned).Count;    // 固定の件数さえ分かれば、固定／通常の境目が計算できる
            // With 3 pinned snippets, indexes 0–2 are pinned: a pinned item may only move within
            // 0–2, and an unpinned one only to 3 or later.
            bool outside = moving.Pinned ? idxTo >= range : idxTo < range;
            if (outside)
            {
                ShowStatus(moving.Pinned ? "★固定の項目は、固定の中でだけ並べ替えできます"
                                         : "★固定の項目より上には移動できません（固定すると上に置けます）");
                return;
            }
            var changed = Util.Reorder(items, idxFrom, idxTo, sn => sn.Order, (sn, v) => sn.Order = v);
            foreach (var s in changed) s.Updated = Util.Now();
            SaveSnippets();
            // The selection follows the moved item, converted back to a row on the current page.
            RefreshView(idxTo - snipPage * PageSize);
            ShowStatus("並べ替えました");
        }

        // ---------------- tabs in the middle ----------------
        void ShowGroupMenu()
        {
            // Lists each live group with its snippet count and a check on the current one;
            // choosing one opens its first page.
            var m = NewMenu();
            var gs = Snips.Db.LiveGroups();
            for (int i = 0; i < gs.Count; i++)
            {
                int idx = i;
                var it = new ToolStripMenuItem(gs[i].Name + "  (" + Snips.Db.LiveSnippets(gs[i].Id).Count + ")");
                it.Checked = i == groupIndex;
                it.Click += delegate
                {
                    groupIndex = idx;
                    snipPage = 0;
                    S.LastGroupId = gs[idx].Id;
                    RefreshView(0);
                };
                m.Items.Add(it);
            }
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("タブの編集...", null, delegate { OpenManager(); });
            m.Show(infoLabel, new Point(0, infoLabel.Height));
        }

        /// <summary>
        /// Ignored while editing or for an index outside the live groups. An active search is
        /// dropped so the chosen group is shown rather than search results.
        /// </summary>
        void SelectGroup(int i)
        {
            if (editing) return;
            var gs = Snips.Db.LiveGroups();
            if (i < 0 || i >= gs.Count) return;
            if (search.Visible && search.Text != "") { search.Text = ""; search.Visible = false; }
            groupIndex = i;
            snipPage = 0;
            S.LastGroupId = gs[i].Id;
            RefreshView(0);
            list.Focus();
        }

        void AddGroupTab()
        {
            var gs = Snips.Db.LiveGroups();
            // The new group is ordered after the last existing one, or gets 1 when there are none.
            var g = new SnippetGroup { Id = Util.NewId(), Name = "新しいタブ", Updated = Util.Now() };
            g.Order = gs.Count > 0 ? gs[gs.Count - 1].Order + 1 : 1;
            Snips.Db.Groups.Add(g);
            SaveSnippets();
            // gs was read before the add, so gs.Count is the index of the new group.
            SelectGroup(gs.Count);                  // 新しいタブを表示する
            groupTabs.BeginRename(gs.Count);        // そのまま名前を入れられるように
        }

        void RenameGroupTab(int i, string name)
        {
            var gs = Snips.Db.LiveGroups();
            if (i < 0 || i >= gs.Count) return;
            gs[i].Name = name;
            gs[i].Updated = Util.Now();
            SaveSnippets();
            RefreshView(list.SelectedIndex);
            ShowStatus("タブの名前を「" + name + "」にしました");
        }

        void MoveGroupTab(int from, int to, bool save)
        {
            var gs = Snips.Db.LiveGroups();
            // Indexes outside the live groups, or equal ones, do nothing. The selected group is
            // remembered as an object and found again after reordering, so the same group stays
            // open.
            if (from < 0 || to < 0 || from >= gs.Count || to >= gs.Count || from == to) return;
            var selected = groupIndex >= 0 && groupIndex < gs.Count ? gs[groupIndex] : null;
            long now = Util.Now();
            foreach (var g in Util.Reorder(gs, from, to, x => x.Order, (x, v) => x.Order = v)) g.Updated = now;
            gs = Snips.Db.LiveGroups();
            if (selected != null) groupIndex = gs.IndexOf(selected);   // 選んでいたタブを並べ替え後も選んだままにする
            if (save) SaveSnippets();
            RefreshView(list.SelectedIndex);
        }

        void DeleteGroupTab(int i)
        {
            var gs = Snips.Db.LiveGroups();
            if (i < 0 || i >= gs.Count) return;
            // The last remaining group cannot be deleted, so LiveGroups always has at least one
            // entry for the other methods.
            if (gs.Count <= 1) { ShowStatus("タブは最低1つ必要です"); return; }
            var g = gs[i];
            var items = Snips.Db.LiveSnippets(g.Id);
            if (!ConfirmDq("タブ「" + g.Name + "」を削除しますか？\n中の定型文 " + items.Count + " 件も削除されます（バックアップからは戻せます）。")) return;
            long now = Util.Now();
            // The group and its snippets are flagged Deleted with one shared timestamp rather than
            // removed.
            g.Deleted = true; g.Updated = now;
            foreach (var s in items) { s.Deleted = true; s.Updated = now; }
            SaveSnippets();
            // A tab deleted left of the open one moves it down by one. There is one group fewer
            // after the delete, so the index is clamped to Count - 2.
            if (i < groupIndex) groupIndex--;
            groupIndex = Math.Max(0, Math.Min(groupIndex, gs.Count - 2));
            RefreshView(0);
        }

        void ShowGroupTabMenu(int i, Point screen)
        {
            var m = NewMenu();
            int n = Snips.Db.LiveGroups().Count;
            // A negative index means the click was outside every tab, so only the add and open
            // items are offered.
            if (i >= 0)
            {
                m.Items.Add("名前を変更（ダブルクリック）", null, delegate { groupTabs.BeginRename(i); });
                m.Items.Add("このタブに定型文を追加...", null, delegate { SelectGroup(i); NewSnippet(null, null); });
                var left = m.Items.Add("左へ移動", null, delegate { MoveGroupTab(i, i - 1, true); });
                var right = m.Items.Add("右へ移動", null, delegate { MoveGroupTab(i, i + 1, true); });
                left.Enabled = i > 0;
                right.Enabled = i < n - 1;
                m.Items.Add(new ToolStripSeparator());
            }
            m.Items.Add("新しいタブを追加", null, delegate { AddGroupTab(); });
            m.Items.Add("定型文の編集画面を開く...", null, delegate { OpenManager(); });
            if (i >= 0)
            {
                m.Items.Add(new ToolStripSeparator());
                var del = m.Items.Add("このタブを削除...", null, delegate { DeleteGroupTab(i); });
                del.Enabled = n > 1;
            }
            m.Show(screen);
        }

        /// <summary>右クリックメニュー用（閉じたあと Dispose されても生かしておけるよう、開くたびに作り直す）。</summary>
        ContextMenuStrip NewMenu()
        {
            // Only one row menu is kept: an earlier one is disposed unless it is still showing.
            if (rowMenu != null && !rowMenu.IsDisposed && !rowMenu.Visible) rowMenu.Dispose();
            var cm = new ContextMenuStrip();
            cm.Padding = new Padding(2, 5, 2, 5);   // 窓の丸みに項目が食い込まないように
            cm.Opening += delegate { AppleMenuRenderer.Style(cm.Items); };
            // Disposal is posted with BeginInvoke so it runs after the Closed event has returned,
            // and is skipped if the menu is showing again by then.
            cm.Closed += delegate { BeginInvoke((Action)(() => { if (!cm.Visible) cm.Dispose(); })); };
            rowMenu = cm;
            return cm;
        }

        void ShowRowMenu(int index, Point screen)
        {
            // Rows outside the list are ignored; image and text history rows share one menu, and
            // snippet rows get their own.
            if (index < 0 || index >= list.Rows.Count) return;
            var obj = list.Rows[index].Tag;
            if (obj is HistoryItem) ShowHistoryMenu((HistoryItem)obj, screen);
            else if (obj is Snippet) ShowSnippetMenu((Snippet)obj, screen);
        }

        void ShowHistoryMenu(HistoryItem h, Point screen)
        {
            var m = NewMenu();
            m.Items.Add("貼り付け", null, delegate { PasteHistory(h, ExecMode.Paste); });
            m.Items.Add("コピーのみ（Shift+クリック）", null, delegate { PasteHistory(h, ExecMode.Copy); });
            if (!h.IsImage)
            {
                m.Items.Add("今のクリップボードの後ろに追加（Ctrl+クリック）", null, delegate { PasteHistory(h, ExecMode.Append); });
                var fmt = new ToolStripMenuItem("整形して貼り付け");
                // Each rule is copied into rr so every submenu item applies its own rule, not the
                // last one in the loop.
                foreach (var rule in S.FormatRules ?? new List<FormatRule>()) { var rr = rule; fmt.DropDownItems.Add(rule.Name, null, delegate { PasteFormatted(h, rr, ExecMode.Paste); }); }
                m.Items.Add(fmt);
            }
            m.Items.Add(new ToolStripSeparator());
            var reg = new ToolStripMenuItem("定型文に登録");
            foreach (var g in Snips.Db.LiveGroups())
            {
                var gg = g;
                // gg captures the group per iteration for the same reason.
                reg.DropDownItems.Add("「" + g.Name + "」タブに入れる", null, delegate { QuickRegister(h, gg); });
            }
            reg.DropDownItems.Add(new ToolStripSeparator());
            reg.DropDownItems.Add("編集してから登録...", null, delegate
            {
                if (h.IsImage)
                    using (var img = LoadImage(Hist.ImagePath(h))) NewSnippet("", img);
                else NewSnippet(h.Text, null);
            });
            m.Items.Add(reg);
            if (h.IsImage) m.Items.Add("画像を名前を付けて保存...", null, delegate
            {
                RunModal(delegate
                {
                    using (var dlg = new SaveFileDialog())
                    {
                        dlg.Filter = "PNG 画像|*.png";
                        dlg.FileName = "image_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png";
                        // The stored image file is copied as it is to the chosen path, overwriting
                        // any file already there.
                        if (dlg.ShowDialog(this) == DialogResult.OK) File.Copy(Hist.ImagePath(h), dlg.FileName, true);
                    }
                });
            });
            m.Items.Add("削除（Delete）", null, delegate { Hist.Remove(h); Hist.SaveAndPurge(); RefreshView(list.SelectedIndex); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("履歴を全てクリア...", null, delegate { ClearHistory(); });
            m.Show(screen);
        }

        void ShowSnippetMenu(Snippet s, Point screen)
        {
            var m = NewMenu();
            m.Items.Add("貼り付け", null, delegate { PasteSnippet(s, ExecMode.Paste); });
            m.Items.Add("コピーのみ（Shift+クリック）", null, delegate { PasteSnippet(s, ExecMode.Copy); });
            m.Items.Add("今のクリップボードの後ろに追加（Ctrl+クリック）", null, delegate { PasteSnippet(s, ExecMode.Append); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("編集（F2）...", null, delegate { EditSnippet(s); });
            m.Items.Add("新規追加（Ctrl+N）...", null, delegate { NewSnippet(null, null); });
            // Pinning or unpinning saves at once and jumps to the first row, since pinned snippets
            // sit at the top.
            m.Items.Add(s.Pinned ? "★固定を外す" : "★上に固定", null, delegate { s.Pinned = !s.Pinned; s.Updated = Util.Now(); SaveSnippets(); RefreshView(0); });
            m.Items.Add("上へ", null, delegate { MoveSnippet(s, -1); });
            m.Items.Add("下へ", null, delegate { MoveSnippet(s, 1); });
            var mv = new ToolStripMenuItem("別のタブへ移動");
            // Moving to another group puts the snippet at the end of that group's order.
            foreach (var g in Snips.Db.LiveGroups()) if (g.Id != s.GroupId) { var gg = g; mv.DropDownItems.Add(g.Name, null, delegate { s.GroupId = gg.Id; s.Order = NextOrder(gg.Id); s.Updated = Util.Now(); SaveSnippets(); RefreshView(list.SelectedIndex); }); }
            m.Items.Add(mv);
            m.Items.Add("削除（Delete）...", null, delegate { DeleteSelected(); });
            m.Show(screen);
        }

        void ClearHistory()
        {
            // Clears history after confirmation, then saves and purges; snippets are untouched.
            if (!ConfirmDq("クリップボード履歴を全て削除しますか？\n削除した履歴は元に戻せません（定型文は消えません）。")) return;
            Hist.Clear(false);
            Hist.SaveAndPurge();
            RefreshView(0);
        }

        public static void OpenFolder(string dir)
        {
            try
            {
                // The folder is created if missing and opened in Explorer from the Windows folder;
                // any failure is ignored.
                Directory.CreateDirectory(dir);
                Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + dir + "\"");
            }
            catch { }
        }

        void Restart()
        {
            // Data is saved and the listener and hotkeys released before the mutex is released and
            // a new process started.
            ExitAppNoQuit();
            Program.ReleaseMutex();
            Process.Start(Application.ExecutablePath);
            Application.Exit();
        }

        void ExitAppNoQuit()
        {
            // Same shutdown steps as ExitApp but without ending the message loop, so callers can
            // restart or apply an update first.
            reallyExit = true;
            Native.RemoveClipboardFormatListener(Handle);
            hotkeys.Dispose();
            if (selWatch != null) selWatch.Dispose();
            Hist.Save(); Snips.Save(); SettingsStore.Save(S);
            tray.Visible = false;
        }

        void ShowMonitor()
        {
            // A monitor window closed earlier is recreated; the current clipboard text or image is
            // shown at once, and read errors are ignored.
            if (monitor == null || monitor.IsDisposed) monitor = new MonitorForm();
            monitor.Show();
            monitor.Activate();
            try
            {
                if (Clipboard.ContainsText()) monitor.ShowText(Clipboard.GetText());
                else if (Clipboard.ContainsImage()) using (Image img = Clipboard.GetImage()) monitor.ShowImage(img);
            }
            catch { }
        }

        void OpenDialog(Form f)
        {
            // When a modal is already up, the new form is disposed unused and the open dialog is
            // activated.
            if (modalOpen)
            {   // すでにメッセージ等を出している最中は開かない（画面が隠れた状態でキーだけ効くのを防ぐ）
                if (openDialog != null && !openDialog.IsDisposed) openDialog.Activate();
                f.Dispose();
                return;
            }
            // The main window is hidden while the dialog runs. The using block disposes the form
            // when the dialog closes, and openDialog is cleared afterwards.
            HideMain();
            openDialog = f;
            RunModal(delegate { using (f) f.ShowDialog(); });
            openDialog = null;
        }

        public void OpenManager()
        {
            OpenDialog(new SnippetManagerForm(this));
            if (Visible) RefreshView(0);
        }

        public void OpenSettings(string page)
        {
            OpenDialog(new SettingsForm(this, page));
        }

        public void OpenBackup() => OpenDialog(new BackupForm(this));

        /// <summary>保存先が変わったとき、定型文と履歴を読み込み直す。</summary>
        public void ReopenStores()
        {
            // History is saved and thumbnails dropped before the stores reload, because image
            // paths may point to a new folder.
            Hist.Save();
            ClearThumbs();
            OpenStores();
            RefreshView(0);
        }

        // ---------------- アップデート ----------------
        void UpdateTick()
        {
            // Automatic checks run at most every 6 hours, only when enabled and no check is
            // running; the first runs 30 s after launch.
            if (!S.AutoUpdate || updateBusy || DateTime.UtcNow < nextUpdateCheckUtc) return;
            nextUpdateCheckUtc = DateTime.UtcNow.AddHours(6);
            RunUpdate(false);
        }

        /// <summary>
        /// Checks for and downloads an update on the thread pool, then reports on the UI thread.
        /// Manual checks report "up to date" or the error; automatic ones stay quiet unless
        /// something is ready or waiting.
        /// </summary>
        void RunUpdate(bool manual)
        {
            if (updateBusy) return;
            updateBusy = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string msg = null;
                bool ready = false;
                bool waitWifi = false, askMetered = false;
                var info = Updater.Check();
                // With no update info, a manual check reports an error unless LastError contains
                // "404", which is reported as already being on the latest version.
                if (info == null) msg = manual ? (Updater.LastError != null && !Updater.LastError.Contains("404") ? "更新を確認できませんでした（" + Updater.LastError + "）" : "最新の版です（" + Version + "）") : null;
                else if (!Updater.NewerThanCurrent(info.Version)) msg = manual ? "最新の版です（" + Version + "）" : null;
                else if (Updater.ReadyVersion == info.Version) ready = true;
                else
                {
                    bool metered = Updater.IsMetered();
                    // On a metered connection a download is allowed only with AllowMeteredUpdate
                    // and a size of at most 5 × 1024 × 1024 = 5,242,880 bytes.
                    bool allowed = !metered || (S.AllowMeteredUpdate && info.Size <= 5 * 1024 * 1024);
                    if (allowed) ready = Updater.Download(info);
                    else if (manual) askMetered = true;     // 手動で押したときだけ聞く
                    else waitWifi = true;                   // 自動は聞かない。Wi‑Fi につながるまで待つ
                    if (allowed && !ready) msg = "更新のダウンロードに失敗しました（" + Updater.LastError + "）";
                }
                try
                {
                    // BeginInvoke throws once the window handle is gone, and the catch then clears
                    // updateBusy directly.
                    BeginInvoke((Action)(() =>
                    {
                        updateBusy = false;
                        if (waitWifi)
                        {
                            nextUpdateCheckUtc = DateTime.UtcNow.AddMinutes(15);
                            if (!updateNoticeShown) { updateNoticeShown = true; ShowStatus("新しい版 " + info.Version + " があります。Wi‑Fi につながったら自動で準備します", true); }
                        }
                        // The metered question shows the size in KB as Size / 1024, at least 1. A
                        // "yes" starts a second background download under the same busy flag.
                        if (askMetered && ConfirmDq("今はモバイル回線（従量制）です。新しい版 " + info.Version + "（約" + Math.Max(1, info.Size / 1024) + "KB）をダウンロードしますか？\n「いいえ」なら Wi‑Fi につながったときに自動で準備します。"))
                        {
                            updateBusy = true;
                            ThreadPool.QueueUserWorkItem(_2 =>
                            {
                                bool ok = Updater.Download(info);
                                BeginInvoke((Action)(() => { updateBusy = false; if (ok) UpdateReady(info); else ShowStatus("更新のダウンロードに失敗しました（" + Updater.LastError + "）", true); }));
                            });
                        }
                        if (ready) UpdateReady(info);
                        if (msg != null) ShowStatus(msg, manual);
                    }));
                }
                catch { updateBusy = false; }
            });
        }

        /// <summary>
        /// Reports a downloaded update in the status line and in a tray balloon, adding the release
        /// notes when present.
        /// </summary>
        void UpdateReady(UpdateInfo info)
        {
            // 通知は1回だけにする（タイマーで定期確認しているため毎回出さない。メニューに「今すぐ更新」も出している）
            ShowStatus("新しい版 " + info.Version + " の準備ができました（メニュー →「今すぐ更新」、または次の起動時に更新）", true);
            if (tray != null) tray.ShowBalloonTip(6000, AppName, "新しい版 " + info.Version + " の準備ができました。\n" + (string.IsNullOrEmpty(info.Notes) ? "" : info.Notes + "\n") + "次に起動したときに自動で更新されます（メニューの「今すぐ更新」でもOK）。", ToolTipIcon.Info);
        }

        /// <summary>今すぐ更新：入れ替えてすぐ再起動（storeをきれいに閉じたあとで）。</summary>
        public void ApplyUpdateNow()
        {
            // Does nothing until an update is ready. The callback saves data and releases the
            // mutex before the files are replaced; if the replacement fails, the app keeps running
            // and reports the error.
            if (Updater.ReadyVersion == null) return;
            bool ok = Updater.ApplyAndRestart(delegate { ExitAppNoQuit(); Program.ReleaseMutex(); });
            if (ok) Application.Exit();
            else ShowStatus("更新できませんでした（" + Updater.LastError + "）。ZIP を展開して入れ替えてください", true);
        }

        // ---------------- セール情報 ----------------
        void UpdateSaleTicker()
        {
            saleTicker.Reload();
            adBar.ShowTicker = S.ShowSaleTicker;
        }

        /// <summary>
        /// Fetches only when the ticker is shown, no fetch is running and the feed needs a refresh;
        /// the ticker reloads on the UI thread once the fetch returns.
        /// </summary>
        void StartSaleFetch()
        {
            if (!S.ShowSaleTicker || saleFetching || !SaleFeed.NeedsRefresh) return;
            saleFetching = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                SaleFeed.Fetch();
                try { BeginInvoke((Action)(() => { saleFetching = false; UpdateSaleTicker(); })); }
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

        // ---------------- なぞった金額の換算 ----------------
        void ApplySelectionWatch()
        {
            // The selection watcher runs only when rates and selection conversion are both on and
            // the no-keys test variable is not "1".
            if (selWatch != null)
                selWatch.Enabled = S.RateEnabled && S.RateSelection && Environment.GetEnvironmentVariable("CLIPSTOCK_NOKEYS") != "1";
        }

        void OnTextSelected(string text)
        {
            Fraction amt; string cur;
            // Selected text is ignored unless both switches are on and it reads as an amount with
            // a currency.
            if (!S.RateEnabled || !S.RateSelection || !PriceParser.TryParse(text, out amt, out cur)) return;
            calcPanel.FeedAmount(amt, cur);
            ShowStatus("なぞった金額「" + text.Trim() + "」を電卓で換算しました（電卓タブ）", true);
        }

        // ---------------- レート換算 ----------------
        void StartRateFetch(bool force)
        {
            // A forced fetch skips the NeedsRefresh check but never starts while another fetch
            // runs; only forced fetches report their result in the status line.
            if (rateFetching || (!force && !RateService.NeedsRefresh)) return;
            rateFetching = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                bool ok = RateService.Fetch();
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        rateFetching = false;
                        calcPanel.RefreshRates();
                        if (force) ShowStatus(ok ? "レートを更新しました" : "レートを取得できませんでした（前回のレートで計算します）", !ok);
                    }));
                }
                catch { rateFetching = false; }
            });
        }

        public void OpenRateFees()
        {
            // Settings are saved and rates redrawn after the dialog closes.
            OpenDialog(new RateFeeForm(S));
            SettingsStore.Save(S);
            calcPanel.RefreshRates();
        }

        // ---------------- layout / theme ----------------
        void LayoutTabs()
        {
            // The history tab gets 34% of the inner width and the other three share the rest. With
            // tabBar 218 wide: inner 201, wide 68, narrow 44, and the last tab gets 201 − 68 − 88
            // = 45, taking the leftover pixel.
            int x = 8;
            int inner = tabBar.Width - 17;
            int wide = inner * 34 / 100;            // 残り66% をほかの3つで分ける
            int narrow = (inner - wide) / 3;
            tabHist.Bounds = new Rectangle(x, 7, wide, Theme.Px(19));
            tabSnip.Bounds = new Rectangle(x + wide, 7, narrow, Theme.Px(19));
            tabImg.Bounds = new Rectangle(x + wide + narrow, 7, narrow, Theme.Px(19));
            tabCalc.Bounds = new Rectangle(x + wide + narrow * 2, 7, inner - wide - narrow * 2, Theme.Px(19));
            tabBar.Invalidate();
        }

        /// <summary>
        /// Applies the palette chosen in settings. A change of Pixel mode or scale since launch
        /// restarts the app, but only once the handle exists, so the constructor call never
        /// restarts.
        /// </summary>
        public void ApplyTheme()
        {
            Theme.P = Palette.Find(S.ThemeName);
            if ((Theme.P.Pixel != startedPixel || ScaleOf(S) != startedScale) && IsHandleCreated)
            {
                BeginInvoke((Action)Restart);   // モード変化（丸め形・文字サイズ）は作り直して整える
                return;
            }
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

        /// <summary>常に手前に出すか・透明度を、いまの設定とタブに合わせる。</summary>
        void ApplyWindowMode()
        {
            // Any WindowMode other than "normal" keeps the window on top.
            TopMost = S.WindowMode != "normal";
            // Opacity defaults to 90% when unset, is always 100% on the calculator tab, and is
            // clamped to 30–100%, so 20 becomes 0.3. It is assigned only when it actually changes.
            int pct = S.WindowOpacity <= 0 ? 90 : S.WindowOpacity;
            if (tab == 3) pct = 100;   // 電卓タブはいつも100%
            double op = Math.Max(30, Math.Min(100, pct)) / 100.0;
            if (Math.Abs(Opacity - op) > 0.001) Opacity = op;
        }

        void SyncToggles()
        {
            // The auto-paste button's label changes with its state, unlike the other toggles.
            btnAuto.Checked = S.AutoPaste; btnAuto.Text = S.AutoPaste ? "自動で貼る" : "コピーだけ";
            btnConcat.Checked = S.ConcatMode;
            btnNewline.Checked = S.ConcatNewline;
            btnMulti.Checked = multiMode;
            foreach (var b in new[] { btnAuto, btnConcat, btnNewline, btnMulti }) b.Invalidate();
        }

        void DragWindow(object sender, MouseEventArgs e)
        {
            // Left button only: releasing capture and sending WM_NCLBUTTONDOWN with HTCAPTION lets
            // Windows drag the borderless window as if by its title bar.
            if (e.Button != MouseButtons.Left) return;
            Native.ReleaseCapture();
            Native.SendMessage(Handle, 0xA1 /* WM_NCLBUTTONDOWN */, (IntPtr)2 /* HTCAPTION */, IntPtr.Zero);
        }

        // ---------------- form behaviour ----------------
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.RoundCorners(Handle);
        }

        protected override bool ShowWithoutActivation { get { return TestNoFocus; } }

        protected override void WndProc(ref Message m)
        {
            // Clipboard, hotkey and command messages are handled here and not passed to the base
            // procedure.
            if (m.Msg == 0x031D /* WM_CLIPBOARDUPDATE */) { OnClipboardUpdate(); return; }
            if (m.Msg == 0x0312 /* WM_HOTKEY */)
            {
                if (hotkeys != null) hotkeys.OnHotkey(m.WParam.ToInt32());
                return;
            }
            if (m.Msg == Program.ShowMessage) { RunCommand(m.WParam.ToInt32()); return; }
            base.WndProc(ref m);
            // 左・右・下のふちからリサイズできるようにする
            if (m.Msg == 0x0084 /* WM_NCHITTEST */)
            {
                // LParam holds signed 16-bit screen coordinates; edges within about 5 pixels on
                // the left, right and bottom become resize areas, while the top edge stays as it
                // is.
                Point p = PointToClient(new Point((short)((int)m.LParam.ToInt64() & 0xFFFF), (short)((int)m.LParam.ToInt64() >> 16)));
                bool right = p.X >= Width - 5, bottom = p.Y >= Height - 5, left = p.X <= 4;
                if (right && bottom) m.Result = (IntPtr)17;        // HTBOTTOMRIGHT
                else if (left && bottom) m.Result = (IntPtr)16;    // HTBOTTOMLEFT
                else if (bottom) m.Result = (IntPtr)15;            // HTBOTTOM
                else if (right) m.Result = (IntPtr)11;             // HTRIGHT
                else if (left) m.Result = (IntPtr)10;              // HTLEFT
            }
        }

        /// <summary>
        /// Fires after a move as well as a resize, so both the size and the last position are
        /// saved.
        /// </summary>
        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);
            S.WindowWidth = Width;
            S.WindowHeight = Height;
            S.LastX = Left; S.LastY = Top;
            SettingsStore.Save(S);
        }

        /// <summary>
        /// Shows the window when hidden and brings it forward when visible but not in front;
        /// otherwise hides it. It does nothing while a modal is open.
        /// </summary>
        void ToggleMain()
        {
            if (modalOpen) return;          // 設定・バックアップを開いているあいだは他操作に切り替えない
            if (!Visible) { ShowMain(true); return; }
            if (Native.GetForegroundWindow() != Handle) { ShowMain(false); return; }
            HideMain();
        }

        /// <summary>
        /// Records the paste target, checks sync, and when hidden and reposition is true, places
        /// the window at the last position or 12 px up-left of the cursor. The list is refreshed
        /// before showing, and focus goes to the control for the current tab.
        /// </summary>
        public void ShowMain(bool reposition)
        {
            TrackForeground();          // 呼び出し直前に触っていたウィンドウを貼り付け先として覚える
            prevHwnd = lastExternalFg;
            CheckSync();
            if (!Visible && reposition)
            {
                Point p;
                Rectangle area;
                if (S.ShowPosition == "last" && S.LastX >= 0) p = new Point(S.LastX, S.LastY);
                else p = new Point(Cursor.Position.X - 12, Cursor.Position.Y - 12);
                area = Screen.FromPoint(p).WorkingArea;
                // The window is clamped into the working area: with a working area 1920 wide and a
                // window 300 wide, X = 1800 becomes 1620.
                p.X = Math.Max(area.Left, Math.Min(p.X, area.Right - Width));
                p.Y = Math.Max(area.Top, Math.Min(p.Y, area.Bottom - Height));
                Location = p;
            }
            if (!Visible) RefreshView(0);
            Show();
            if (TestNoFocus) return;
            Native.ForceForeground(Handle);
            Activate();
            if (tab == 2) imageView.Focus(); else if (tab == 3) calcPanel.Focus(); else list.Focus();
        }

        /// <summary>キーを押す前に触っていた、このアプリではないウィンドウを記録しておく。</summary>
        void TrackForeground()
        {
            // Only windows of other processes count; taskbar, tray overflow, desktop and shell
            // host windows are skipped by class name, so they never become the paste target.
            IntPtr fg = Native.GetForegroundWindow();
            if (fg == IntPtr.Zero || fg == Handle) return;
            uint pid;
            Native.GetWindowThreadProcessId(fg, out pid);
            if ((int)pid == Process.GetCurrentProcess().Id) return;
            string cls = Native.ClassOf(fg);
            if (cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd" || cls == "NotifyIconOverflowWindow"
                || cls == "TopLevelWindowForOverflowXamlIsland" || cls == "Windows.UI.Core.CoreWindow"
                || cls == "Progman" || cls == "WorkerW" || cls == "XamlExplorerHostIslandWindow")
                return;
            lastExternalFg = fg;
        }

        public void HideMain()
        {
            // An empty search box is closed on hide, while one holding a query stays for the next
            // show.
            if (preview != null) preview.Hide();
            if (search.Visible && search.Text == "") CloseSearch();
            Hide();
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            // Posted so the check sees the window that actually took activation. If the preview
            // popup took it, focus goes back to the main window. Otherwise the preview is hidden
            // and, if so set, the window hides unless it still holds focus or a menu is open.
            BeginInvoke((Action)(() =>
            {
                // 中身のポップアップはこちらが触っていないのに前面に出ることがある（貼り付け先のフォーカスを
                // 取ってしまう）。取ったら戻し、自分でも触っていないので隠す。
                if (preview != null && preview.IsHandleCreated && Native.GetForegroundWindow() == preview.Handle)
                {
                    Native.ForceForeground(Handle);
                    return;
                }
                if (preview != null) preview.Hide();
                if (S.HideOnDeactivate && !alwaysShow && !modalOpen && Visible && !ContainsFocus && !MenuOpen()) HideMain();
            }));
        }

        /// <summary>
        /// True while the tray menu or the current row menu is open.
        /// </summary>
        bool MenuOpen() { return (mainMenu != null && mainMenu.Visible) || (rowMenu != null && rowMenu.Visible); }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A close by the user only hides the window; an unplanned close, such as shutdown,
            // saves everything and hides the tray icon, ignoring errors.
            if (!reallyExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideMain();
            }
            else if (!reallyExit)
            {   // 予期せぬOS終了（シャットダウン・ログオフ）：クリップボード履歴などを残す
                try { if (Hist != null) Hist.Save(); if (Snips != null) Snips.Save(); SettingsStore.Save(S); } catch { }
                try { if (tray != null) { tray.Visible = false; } } catch { }
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Unregisters the listener, hotkeys and selection watcher, saves all data, removes the
        /// tray icon and ends the app. Any error on the way is logged and does not stop the exit.
        /// </summary>
        public void ExitApp()
        {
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

        // ---------------- refresh ----------------
        void SwitchTab(int t)
        {
            // (t + 4) % 4 wraps the four tabs: -1 becomes 3 and 4 becomes 0.
            tab = (t + 4) % 4;
            ApplyWindowMode();                  // 電卓のときはガラスにしない
            ShowStatus(null);
            marked.Clear();
            RefreshView(0);
            if (tab == 2) imageView.Focus(); else if (tab == 3) calcPanel.Focus(); else list.Focus();
        }

        void Page(int d)
        {
            // History pages wrap inside RefreshView, so Page(-1) on the first page shows the last.
            if (tab == 0) { histPage += d; RefreshView(0); }
            else if (tab == 1)
            {
                if (search.Visible && search.Text != "") { snipPage += d; RefreshView(0); return; }
                var gs = Snips.Db.LiveGroups();
                // Within a group the page moves normally. Past either end the view moves to the
                // next or previous group, wrapping, and int.MaxValue as the page is clamped by
                // RefreshView to that group's last page.
                int pages = PageCount(Snips.Db.LiveSnippets(gs[Math.Min(groupIndex, gs.Count - 1)].Id).Count);
                if (snipPage + d >= 0 && snipPage + d < pages) snipPage += d;
                else
                {
                    groupIndex = (groupIndex + d + gs.Count) % gs.Count;
                    snipPage = d > 0 ? 0 : int.MaxValue;
                    S.LastGroupId = gs[groupIndex].Id;
                }
                RefreshView(0);
            }
        }

        /// <summary>
        /// Rounds up and never returns less than 1: 0 → 1, 36 → 1, 37 → 2.
        /// </summary>
        static int PageCount(int n) { return Math.Max(1, (n + PageSize - 1) / PageSize); }

        /// <summary>
        /// With an active query, every word separated by an ASCII or ideographic space must occur
        /// in the text, ignoring case; null text never matches.
        /// </summary>
        bool Match(string text)
        {
            if (!search.Visible || search.Text == "") return true;
            if (text == null) return false;
            foreach (var w in search.Text.Split(new[] { ' ', '　' }, StringSplitOptions.RemoveEmptyEntries))
                if (text.IndexOf(w, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        List<HistoryItem> FilteredHistory()
        {
            // Image items are matched against the word "画像" instead of their text.
            return Hist.Db.Items.FindAll(h => Match(h.IsImage ? "画像" : h.Text));
        }

        /// <summary>
        /// Rebuilds the view for the current tab and selects row select on the page. It returns
        /// early while Hist is not loaded and on the calculator tab. The image tab rebuilds the
        /// grid; tabs 0 and 1 build up to PageSize rows with key labels and update infoLabel.
        /// </summary>
        public void RefreshView(int select)
        {
            if (Hist == null) return;     // プレビュー作成などForm生成中に呼ばれても止めない
            // The cache is dropped in full rather than trimmed once it holds more than 400
            // thumbnails.
            if (thumbCache.Count > 400) ClearThumbs();
            ApplyWindowMode();
            tabHist.Checked = tab == 0; tabSnip.Checked = tab == 1; tabImg.Checked = tab == 2; tabCalc.Checked = tab == 3;
            tabHist.Invalidate(); tabSnip.Invalidate(); tabImg.Invalidate(); tabCalc.Invalidate();
            if (editing && tab != 1) EndEdit();
            list.Visible = tab < 2 && !editing;
            imagePanel.Visible = tab == 2;
            calcPanel.Visible = tab == 3;
            snipBar.Visible = tab == 1;
            pageBar.Visible = tab < 2 && !editing;
            list.AllowDrag = tab == 1 && (!search.Visible || search.Text == "");   // 定型文タブ・未検索のときだけ並べ替え
            list.EmptyText = tab == 1 ? "まだ定型文がありません\n上の「＋ 新しい定型文」から追加できます" : "（なし）";
            prevBtn.Visible = nextBtn.Visible = tab < 2;
            groupTabs.Visible = tab == 1;
            if (tab == 3) { if (preview != null) preview.Hide(); return; }
            var rows = new List<RowItem>();
            int total;
            if (tab == 2)
            {
                RefreshImages();
                infoLabel.Text = "画像 " + Hist.Db.Items.FindAll(h => h.IsImage).Count + "枚";
                return;
            }
            if (tab == 0)
            {
                var all = FilteredHistory();
                int pages = PageCount(all.Count);
                // Wraps any page number into range: with 3 pages, -1 becomes 2 and 3 becomes 0.
                histPage = (histPage % pages + pages) % pages;
                int start = histPage * PageSize, end = Math.Min(all.Count, start + PageSize);
                for (int i = start; i < end; i++)
                {
                    var h = all[i];
                    rows.Add(new RowItem { Key = KeyLabels[i - start], Tag = h, Text = h.DisplayText,
                        Thumb = h.IsImage ? Thumb(Hist.ImagePath(h)) : null, Pinned = marked.Contains(h) });
                }
                string prefix = search.Visible && search.Text != "" ? "検索" : "履歴" + (histPage + 1);
                // Page 2 of 80 items reads "履歴2(37〜72件/80件中)"; an active search replaces the
                // prefix with "検索".
                infoLabel.Text = all.Count == 0 ? prefix + "(0件)" : prefix + "(" + (start + 1) + "〜" + end + "件/" + all.Count + "件中)";
            }
            else
            {
                var groups = Snips.Db.LiveGroups();
                groupIndex = Math.Max(0, Math.Min(groupIndex, groups.Count - 1));
                List<Snippet> items;
                string title;
                if (search.Visible && search.Text != "")
                {
                    // A search covers live snippets of every group, matching title plus body, and
                    // the group tabs get no highlight (-1).
                    items = Snips.Db.Snippets.FindAll(s => !s.Deleted && Match((s.Title ?? "") + " " + s.Body));
                    title = "検索";
                }
                else
                {
                    items = Snips.Db.LiveSnippets(groups[groupIndex].Id);
                    title = "【" + groups[groupIndex].Name + "】";
                }
                var names = groups.ConvertAll(g => g.Name);
                groupTabs.SetTabs(names, search.Visible && search.Text != "" ? -1 : groupIndex);
                int pages = PageCount(items.Count);
                snipPage = Math.Max(0, Math.Min(snipPage, pages - 1));
                int start = snipPage * PageSize, end = Math.Min(items.Count, start + PageSize);
                for (int i = start; i < end; i++)
                {
                    var s = items[i];
                    var r = new RowItem { Key = KeyLabels[i - start], Tag = s, Text = s.DisplayText, Pinned = s.Pinned || marked.Contains(s) };
                    if (!string.IsNullOrEmpty(s.ImageFile)) r.Thumb = Thumb(Snips.ImagePath(s.ImageFile));
                    rows.Add(r);
                }
                total = items.Count;
                infoLabel.Text = title + (pages > 1 ? " " + (snipPage + 1) + "/" + pages : "") + "  (" + total + ")";
            }
            // The selection is clamped into the rows; with no rows it becomes 0.
            int sel = Math.Max(0, Math.Min(select, rows.Count - 1));
            list.SetRows(rows, sel);
        }

        /// <summary>
        /// Returns a cached thumbnail 96 px high, or 192 px wide when that would be wider, keeping
        /// proportions. A 400×200 image becomes 192×96 and a 1000×100 image becomes 192×19; a
        /// failed load caches null.
        /// </summary>
        Image Thumb(string path)
        {
            if (path == null) return null;
            Image img;
            if (thumbCache.TryGetValue(path, out img)) return img;
            try
            {
                using (var src = LoadImage(path))
                {
                    int h = 96, w = Math.Max(1, src.Width * h / Math.Max(1, src.Height));
                    if (w > 192) { w = 192; h = Math.Max(1, src.Height * w / Math.Max(1, src.Width)); }
                    img = new Bitmap(w, h);
                    using (var g = Graphics.FromImage(img))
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

        /// <summary>サムネイルを捨てる（必要になればまた作る）。
        /// 一覧が捨てた画像を指したままにならないよう、先に一覧を空にする。</summary>
        void ClearThumbs()
        {
            if (imageView != null) imageView.SetCells(new List<ImageGrid.Cell>());
            if (list != null) list.SetRows(new List<RowItem>(), 0);
            foreach (var img in thumbCache.Values) if (img != null) img.Dispose();
            thumbCache.Clear();
        }

        /// <summary>ファイルをつかんだままにしない Image を作る。</summary>
        public static Image LoadImage(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            using (var ms = new MemoryStream(bytes))
            using (var src = Image.FromStream(ms))
                return new Bitmap(src);
        }

        void RefreshImages()
        {
            // Checked cells are remembered by their HistoryItem, so checks survive the rebuild;
            // the order is reversed when ImagesNewestFirst is false.
            var sel = new HashSet<object>();
            foreach (var c in imageView.Cells) if (c.Checked) sel.Add(c.Tag);
            var items = Hist.Db.Items.FindAll(h => h.IsImage);
            if (!S.ImagesNewestFirst) items.Reverse();
            var cells = new List<ImageGrid.Cell>();
            foreach (var h in items)
            {
                var c = new ImageGrid.Cell();
                c.Tag = h;
                c.Thumb = Thumb(Hist.ImagePath(h));
                // h.Time is read as UTC ticks and shown in local time as "MM/dd HH:mm".
                c.Label = new DateTime(h.Time, DateTimeKind.Utc).ToLocalTime().ToString("MM/dd HH:mm");
                c.Checked = sel.Contains(h);
                cells.Add(c);
            }
            imageView.SetCells(cells);
        }

        void ImageCheckStatus()
        {
            int n = imageView.CheckedCells().Count;
            ShowStatus(n == 0 ? "クリックで貼り付け／左上の丸でチェック" : n + "枚選択中 → 上のボタンでまとめてコピー");
        }

        // ---------------- preview ----------------
        void UpdatePreview(bool fromKeyboard)
        {
            if (!S.ShowTooltip || !Visible) { preview.Hide(); return; }
            // A hovered row wins; the selected row is used only when the call came from a
            // selection change, otherwise no preview is shown.
            int index = list.HoverIndex >= 0 ? list.HoverIndex : (fromKeyboard ? list.SelectedIndex : -1);
            if (index < 0 || index >= list.Rows.Count) { preview.Hide(); return; }
            var rc = list.RectangleToScreen(list.RowBounds(index));
            var anchor = new Rectangle(Left, rc.Top, Width, rc.Height);
            object o = list.Rows[index].Tag;
            var h = o as HistoryItem;
            if (h != null) { ShowPreviewFor(h, anchor); return; }
            var s = o as Snippet;
            if (s != null)
            {
                // A snippet image goes through SafeLoad, which replaces the single preview image;
                // an untitled snippet shows "定型文" as the title.
                Image img = string.IsNullOrEmpty(s.ImageFile) ? null : SafeLoad(Snips.ImagePath(s.ImageFile));
                string title = string.IsNullOrEmpty(s.Title) ? "定型文" : s.Title;
                preview.ShowFor(title, s.Body, img, anchor);
            }
        }

        void ShowPreviewFor(HistoryItem h, Rectangle anchor)
        {
            // The title shows local time and source, plus the size for images or the character
            // count for text.
            string title = new DateTime(h.Time, DateTimeKind.Utc).ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss");
            if (!string.IsNullOrEmpty(h.Source)) title += "  " + h.Source;
            if (h.IsImage) preview.ShowFor(title + "  " + h.Width + "×" + h.Height, "", SafeLoad(Hist.ImagePath(h)), anchor);
            else preview.ShowFor(title + "  " + h.Text.Length + "文字", h.Text, null, anchor);
        }

        Image SafeLoad(string path)
        {
            // 前に見せていたプレビュー画像は捨ててから読み込む
            try { if (previewImage != null) { previewImage.Dispose(); previewImage = null; } previewImage = LoadImage(path); return previewImage; }
            catch { return null; }
        }

        // ---------------- status & sync ----------------
        public void ShowStatus(string msg) { ShowStatus(msg, false); }

        /// <summary>
        /// An explicit message stays for 4 s, styled as strong or normal. With null, the line shows
        /// the active modes joined by " / ", or key hints for the current tab when none are active.
        /// </summary>
        public void ShowStatus(string msg, bool strong)
        {
            statusTimer.Stop();
            statusLabel.ForeColor = strong ? Theme.Accent : Theme.SubText;
            statusLabel.Font = strong ? Theme.BoldFont : Theme.SmallFont;
            if (msg != null)
            {
                statusLabel.Text = msg;
                statusTimer.Start();
                return;
            }
            var parts = new List<string>();
            if (monitorPaused) parts.Add("監視停止中");
            if (hotkeys != null && hotkeys.Suspended) parts.Add("呼び出し停止中");
            if (S.ConcatMode) parts.Add(concatCount > 0 ? "連結中 " + concatCount + "件" : "連結ON：次のコピーから");
            if (S.QueueMode == "fifo") parts.Add("順番貼り付け(古い順) 残り" + queue.Count);
            if (S.QueueMode == "lifo") parts.Add("順番貼り付け(新しい順) 残り" + queue.Count);
            if (multiMode) parts.Add("複数選択 " + marked.Count + "件 Enterで貼付");
            if (alwaysShow) parts.Add("常に表示");
            if (Snips != null && Snips.Offline) parts.Add("⚠保存先に未接続（このPCに一時保存中）");
            else if (Snips != null && Snips.LastError != null) parts.Add("⚠定型文の保存を保留中");
            statusLabel.Text = parts.Count > 0 ? string.Join(" / ", parts.ToArray())
                : (tab == 3 ? "テンキーで入力  Enter:＝  Del:クリア  Ctrl+C:答え" : "Esc:閉じる  Tab:切替  Ctrl+F:検索");
        }

        /// <summary>
        /// An offline store tries to reconnect and refreshes the view on success; an online one
        /// refreshes the snippet tab after an outside change. Errors are logged only.
        /// </summary>
        void CheckSync()
        {
            try
            {
                if (Snips == null) return;
                if (Snips.Offline)
                {
                    if (Snips.TryGoOnline())
                    {
                        ShowStatus("保存先に接続しました（オフライン中の変更も統合済み）");
                        if (Visible) RefreshView(list.SelectedIndex);
                    }
                    return;
                }
                if (Snips.CheckExternalChange() && Visible && tab == 1) RefreshView(list.SelectedIndex);
            }
            catch (Exception e) { Util.Log("同期確認: " + e.Message); }
        }

        // ---------------- tray menu ----------------
        void BuildMenu()
        {
            // The menu is refilled on every opening; the placeholder only gives it an item before
            // the first fill. While a modal dialog is open, opening is cancelled and the dialog is
            // activated.
            mainMenu = new ContextMenuStrip();
            mainMenu.Font = Theme.UiFont;
            mainMenu.Items.Add("(読み込み中)");
            mainMenu.Opening += (s, e) =>
            {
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

        void SyncMenuChecks() { }       // 次に開いたときに FillMenu で反映される

        /// <summary>
        /// Builds a menu item with a check state and a click action.
        /// </summary>
        static ToolStripMenuItem Item(string text, bool check, Action click)
        {
            var it = new ToolStripMenuItem(text);
            it.Checked = check;
            it.Click += (s, e) => click();
            return it;
        }

        static ToolStripMenuItem Sub(string text, params ToolStripItem[] items)
        {
            var it = new ToolStripMenuItem(text);
            it.DropDownItems.AddRange(items);
            return it;
        }

        void FillMenu()
        {
            // The old items are copied to a list before being disposed, so the loop does not
            // enumerate the collection it is disposing from.
            foreach (var it in new List<ToolStripItem>(Cast(mainMenu.Items))) it.Dispose();
            mainMenu.Items.Clear();
            var m = mainMenu.Items;
            m.Add(Item("表示する", false, () => ShowMain(true)));
            string pendingVer = Updater.ReadyVersion;
            if (pendingVer != null)
                m.Add(Item("今すぐ更新（" + pendingVer + " に）", false, () => ApplyUpdateNow()));
            var upd = new ToolStripMenuItem("アップデート（今: " + Version + "）");
            upd.DropDownItems.Add(Item("今すぐ確認する", false, () => RunUpdate(true)));
            if (pendingVer != null)
                upd.DropDownItems.Add(Item("今すぐ更新（" + pendingVer + " に）", false, () => ApplyUpdateNow()));
            upd.DropDownItems.Add(new ToolStripSeparator());
            upd.DropDownItems.Add(Item("自動で更新する（Wi‑Fi のとき）", S.AutoUpdate, () => { S.AutoUpdate = !S.AutoUpdate; SettingsStore.Save(S); }));
            upd.DropDownItems.Add(Item("モバイル回線でも小さい更新はする（5MBまで）", S.AllowMeteredUpdate, () => { S.AllowMeteredUpdate = !S.AllowMeteredUpdate; SettingsStore.Save(S); }));
            m.Add(upd);
            m.Add(new ToolStripSeparator());
            m.Add(Item("自動で貼り付ける", S.AutoPaste, () => { S.AutoPaste = !S.AutoPaste; SettingsStore.Save(S); SyncToggles(); }));
            m.Add(Item("連結モード（コピーを後ろにつなげる）", S.ConcatMode, () => SetConcat(!S.ConcatMode)));
            m.Add(Item("連結時に改行を入れる", S.ConcatNewline, () => { S.ConcatNewline = !S.ConcatNewline; SettingsStore.Save(S); SyncToggles(); }));
            m.Add(Sub("順番貼り付け（Ctrl+Vのたびに1件ずつ）",
                Item("OFF（ふつう）", S.QueueMode == "normal", () => SetQueueMode("normal")),
                Item("コピーした順に貼る（FIFO）", S.QueueMode == "fifo", () => SetQueueMode("fifo")),
                Item("新しい順に貼る（LIFO）", S.QueueMode == "lifo", () => SetQueueMode("lifo"))));
            m.Add(AutoFormatMenu());
            m.Add(new ToolStripSeparator());
            m.Add(Item("履歴を全てクリア...", false, () => ClearHistory()));
            // Empties the clipboard through direct calls, and only when OpenClipboard succeeds.
            m.Add(Item("現在のクリップボードをクリア", false, () => { try { if (Native.OpenClipboard(Handle)) { Native.EmptyClipboard(); Native.CloseClipboard(); } ShowStatus("クリップボードを空にしました"); } catch { } }));
            // Leaves the image tab for history, shows the window, and flips multi mode.
            m.Add(Item("履歴の複数選択", multiMode, () => { if (tab == 2) SwitchTab(0); ShowMain(true); SetMulti(!multiMode); }));
            m.Add(Item("監視ウィンドウ", monitor != null && !monitor.IsDisposed && monitor.Visible, () => ShowMonitor()));
            m.Add(new ToolStripSeparator());
            m.Add(Item("定型文の編集...", false, () => OpenManager()));
            m.Add(Sub("定型文の書き出し・取り込み",
                Item("CSV に書き出す...", false, () => DataTools.ExportCsv(null, this)),
                Item("CSV から取り込む（Clibor など）...", false, () => DataTools.ImportCsv(null, this)),
                Item("ClipLauncher から取り込む...", false, () => DataTools.ImportClipLauncher(null, this)),
                Item("テキストから取り込む（1行1件）...", false, () => DataTools.ImportText(null, this))));
            m.Add(Item("バックアップ・復元...", false, () => OpenBackup()));
            m.Add(Item("全データをバックアップ（zip）...", false, () => FullBackup()));
            m.Add(Item("データフォルダを開く", false, () => OpenFolder(S.DataDir)));
            m.Add(new ToolStripSeparator());
            m.Add(SettingsMenu());
            m.Add(new ToolStripSeparator());
            m.Add(Item("クリップボード監視を停止", monitorPaused, () => { monitorPaused = !monitorPaused; ShowStatus(null); }));
            m.Add(Item("呼び出しキーを停止", hotkeys != null && hotkeys.Suspended, () => { hotkeys.Suspended = !hotkeys.Suspended; ShowStatus(null); }));
            m.Add(Item("常に表示する", alwaysShow, () => { alwaysShow = !alwaysShow; if (alwaysShow) ShowMain(true); ShowStatus(null); }));
            m.Add(new ToolStripSeparator());
            m.Add(Item("使い方（Webページ）", false, () => { try { Process.Start(new ProcessStartInfo("https://help.example/kopipe/#usage") { UseShellExecute = true }); } catch { } }));
            m.Add(Item("再起動", false, () => Restart()));
            m.Add(Item("終了", false, () => ExitApp()));
            mainMenu.Padding = new Padding(2, 5, 2, 5);
            AppleMenuRenderer.Style(m);
        }

        static IEnumerable<ToolStripItem> Cast(ToolStripItemCollection c) { foreach (ToolStripItem i in c) yield return i; }

        /// <summary>
        /// "しない" stores an empty AutoFormat, which FindRule turns into no rule; each rule name is
        /// captured per iteration.
        /// </summary>
        ToolStripMenuItem AutoFormatMenu()
        {
            var sub = new ToolStripMenuItem("コピー時の自動整形");
            sub.DropDownItems.Add(Item("しない", string.IsNullOrEmpty(S.AutoFormat), () => { S.AutoFormat = ""; SettingsStore.Save(S); }));
            foreach (var rule in S.FormatRules ?? new List<FormatRule>())
            {
                var name = rule.Name;
                sub.DropDownItems.Add(Item(name, S.AutoFormat == name, () => { S.AutoFormat = name; SettingsStore.Save(S); ShowStatus("コピー時に「" + name + "」を自動で行います"); }));
            }
            sub.DropDownItems.Add(new ToolStripSeparator());
            sub.DropDownItems.Add(Item("整形ルールの編集...", false, () => OpenSettings("format")));
            return sub;
        }

        ToolStripMenuItem SettingsMenu()
        {
            var sub = new ToolStripMenuItem("設定");

            // 呼び出しキーは「メイン1つ + マウスボタン」で1 ハンドラを作る仕組みのため、ここでは専用に組み立てる
            string main = "", mouse = "";
            // The first non-mouse entry is the main key and any "mouse:" entry is the mouse key;
            // the last one found wins.
            foreach (var k in S.Hotkeys) { if (k.StartsWith("mouse:")) mouse = k; else if (main == "") main = k; }
            var hk = new ToolStripMenuItem("呼び出しキー");
            var keyChoices = new[,] { { "double:Ctrl", "Ctrlキーを2回" }, { "double:Shift", "Shiftキーを2回" }, { "double:Alt", "Altキーを2回" }, { "Insert", "Insertキー" } };
            bool isPreset = false;
            for (int i = 0; i < keyChoices.GetLength(0); i++)
            {
                string v = keyChoices[i, 0];
                if (main == v) isPreset = true;
                hk.DropDownItems.Add(Item(keyChoices[i, 1], main == v, () => SetMainKey(v)));
            }
            // Shows the current key when it is not one of the presets, and opens the key settings
            // page when chosen.
            hk.DropDownItems.Add(Item("ほかのキーを指定..." + (!isPreset && main != "" ? "（今: " + main + "）" : ""), !isPreset && main != "", () => OpenSettings("key")));
            hk.DropDownItems.Add(new ToolStripSeparator());
            hk.DropDownItems.Add(Item("マウスの戻るボタンでも呼び出す", mouse == "mouse:XButton1", () => SetMouseKey(mouse == "mouse:XButton1" ? "" : "mouse:XButton1")));
            hk.DropDownItems.Add(Item("マウスの進むボタンでも呼び出す", mouse == "mouse:XButton2", () => SetMouseKey(mouse == "mouse:XButton2" ? "" : "mouse:XButton2")));
            sub.DropDownItems.Add(hk);

            var theme = new ToolStripMenuItem("配色");
            var cur = Palette.Find(S.ThemeName).Id;
            foreach (var p in Palette.All)
            {
                var id = p.Id;
                if (id == "17pro-orange" || id == "18pro-burgundy" || id == "famicom" || id == "kusumi-asagi") theme.DropDownItems.Add(new ToolStripSeparator());
                theme.DropDownItems.Add(Item(p.Name, cur == id, () => { S.ThemeName = id; SettingsStore.Save(S); ApplyTheme(); RefreshView(list.SelectedIndex); }));
            }
            sub.DropDownItems.Add(theme);

            var size = new ToolStripMenuItem("文字の大きさ");
            // A stored TextScale of 0 or less counts as 100; 160 falls through to the "最大" label.
            int scale = S.TextScale <= 0 ? 100 : S.TextScale;
            foreach (int s in new[] { 90, 100, 120, 140, 160 })
            {
                int vv = s;
                var label = s == 140 ? "特大" : s == 120 ? "大きめ" : s == 100 ? "標準" : s == 90 ? "小さめ" : "最大";
                size.DropDownItems.Add(Item(label + "（" + s + "%）", scale == s, () => SetTextScale(vv)));
            }
            sub.DropDownItems.Add(size);

            sub.DropDownItems.Add(Item("レート換算の手数料（％）...", false, () => OpenRateFees()));
            sub.DropDownItems.Add(Item("なぞった金額も換算する（レート換算 ON のとき）", S.RateSelection, () => { S.RateSelection = !S.RateSelection; SettingsStore.Save(S); ApplySelectionWatch(); }));
            sub.DropDownItems.Add(Item("お得の森のセール情報を表示", S.ShowSaleTicker, () => SetShowSaleTicker(!S.ShowSaleTicker)));

            // ウィンドウとしての見え方
            var op = new ToolStripMenuItem("透明度");
            // The current opacity is shown checked, with an unset value counted as 90.
            int curOp = S.WindowOpacity <= 0 ? 90 : S.WindowOpacity;
            foreach (int p in new[] { 100, 90, 85, 80, 75, 70, 60, 50 })
            {
                int vv = p;
                op.DropDownItems.Add(Item(p == 100 ? "100%（透けない）" : p + "%" + (p == 90 ? "（標準）" : ""), curOp == p, () => SetSetting(() => S.WindowOpacity = vv)));
            }
            sub.DropDownItems.Add(Sub("ウィンドウ",
                op, new ToolStripSeparator(),
                Item("常に手前に表示", S.WindowMode != "normal", () => SetSetting(() => S.WindowMode = "topmost")),
                Item("ふつう（他のウィンドウの裏に隠れる）", S.WindowMode == "normal", () => SetSetting(() => S.WindowMode = "normal")), new ToolStripSeparator(),
                Item("マウスの位置に出す", S.ShowPosition != "last", () => SetSetting(() => S.ShowPosition = "cursor")),
                Item("前回の位置に出す", S.ShowPosition == "last", () => SetSetting(() => S.ShowPosition = "last")), new ToolStripSeparator(),
                Item("貼り付けたら隠す", S.HideAfterPaste, () => SetSetting(() => S.HideAfterPaste = !S.HideAfterPaste)),
                Item("他の場所をクリックしたら隠す", S.HideOnDeactivate, () => SetSetting(() => S.HideOnDeactivate = !S.HideOnDeactivate)),
                Item("中身をポップアップで見せる", S.ShowTooltip, () => SetSetting(() => S.ShowTooltip = !S.ShowTooltip))));

            var hist = new ToolStripMenuItem("履歴");
            hist.DropDownItems.Add(Item("画像も履歴に残す", S.RecordImages, () => SetSetting(() => S.RecordImages = !S.RecordImages)));
            hist.DropDownItems.Add(new ToolStripSeparator());
            // Only exact matches with S.MaxHistory show as checked.
            foreach (int n in new[] { 100, 300, 1000, 3000, 10000 })
            {
                int nn = n;
                hist.DropDownItems.Add(Item("最大 " + n.ToString("N0") + " 件まで残す", S.MaxHistory == n, () => SetSetting(() => S.MaxHistory = nn)));
            }
            hist.DropDownItems.Add(new ToolStripSeparator());
            hist.DropDownItems.Add(Item("記録しないアプリ・言葉...", false, () => OpenSettings("history")));
            sub.DropDownItems.Add(hist);

            var dir = new ToolStripMenuItem("定型文の保存先");
            var nowDir = new ToolStripMenuItem("今: " + S.DataDir); nowDir.Enabled = false;
            dir.DropDownItems.Add(nowDir);
            string gd = Util.FindGoogleDrive();
            if (gd != null) dir.DropDownItems.Add(Item("Googleドライブにする（" + Path.Combine(gd, RunKeyName) + "）", false, () => ChangeDataDir(Path.Combine(gd, RunKeyName))));
            dir.DropDownItems.Add(Item("フォルダを選ぶ...", false, delegate
            {
                RunModal(delegate
                {
                    using (var dlg = new FolderBrowserDialog())
                    {
                        dlg.Description = "定型文を保存するフォルダ";
                        dlg.SelectedPath = S.DataDir;
                        if (dlg.ShowDialog() == DialogResult.OK) ChangeDataDir(dlg.SelectedPath);
                    }
                });
            }));
            dir.DropDownItems.Add(Item("フォルダを開く", false, () => OpenFolder(S.DataDir)));
            sub.DropDownItems.Add(dir);
            sub.DropDownItems.Add(new ToolStripSeparator());

            sub.DropDownItems.Add(Item("Windowsの起動時に自動で起動", S.StartWithWindows, () => SetSetting(() => S.StartWithWindows = !S.StartWithWindows)));
            sub.DropDownItems.Add(new ToolStripSeparator());
            sub.DropDownItems.Add(Item("詳細設定（除外・整形ルール・待ち時間など）...", false, () => OpenSettings(null)));
            return sub;
        }

        /// <summary>
        /// Changes the text scale and resizes the window in proportion: 300 px wide at 100% becomes
        /// 360 px at 120%, with the 220×260 minimum. ApplyTheme then restarts the app because the
        /// scale changed.
        /// </summary>
        void SetTextScale(int v)
        {
            int cur = S.TextScale <= 0 ? 100 : S.TextScale;
            if (cur == v) return;
            // 窓の大きさも一緒に拡げる（文字だけ大きくなり、窓が合わなくなるのを防ぐ）
            S.WindowWidth = Math.Max(220, S.WindowWidth * v / cur);
            S.WindowHeight = Math.Max(260, S.WindowHeight * v / cur);
            S.TextScale = v;
            SettingsStore.Save(S);
            ApplyTheme();
        }

        /// <summary>
        /// Applies one change, saves, reapplies everything dependent through AfterSettingsChanged,
        /// and refreshes a visible list.
        /// </summary>
        void SetSetting(Action change)
        {
            change();
            SettingsStore.Save(S);
            AfterSettingsChanged();
            if (Visible) RefreshView(list.SelectedIndex);
        }

        void SetMainKey(string key)
        {
            // マウスの指定はそのまま残す
            var keep = S.Hotkeys.FindAll(k => k.StartsWith("mouse:"));
            // The new main key goes first, ahead of the kept mouse entries.
            keep.Insert(0, key);
            S.Hotkeys = keep;
            SetSetting(() => { });
            ShowStatus("呼び出しキーを「" + HotkeyManager.Describe(key) + "」にしました");
        }

        void SetMouseKey(string mouse)
        {
            // All mouse entries are removed first and at most one is added back, so an empty
            // string means no mouse key.
            var keep = S.Hotkeys.FindAll(k => !k.StartsWith("mouse:"));
            if (mouse != "") keep.Add(mouse);
            S.Hotkeys = keep;
            SetSetting(() => { });
        }

        /// <summary>定型文の保存先（データフォルダ）を変え、既存データをそこへ移して読み込み直す。</summary>
        public bool ChangeDataDir(string newDir)
        {
            if (string.IsNullOrEmpty(newDir)) return false;
            // Paths are compared in full form, ignoring case and a trailing backslash, so choosing
            // the current folder does nothing.
            string full = Path.GetFullPath(newDir).TrimEnd('\\');
            if (string.Equals(full, Path.GetFullPath(S.DataDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return false;
            // An existing snippets.json there means the two sets of snippets will be merged;
            // otherwise the current snippets are copied over.
            bool existed = File.Exists(Path.Combine(newDir, "snippets.json"));
            string msg = existed
                ? "保存先を「" + newDir + "」に変えますか？\nそこにある定型文と、今の定型文を統合します。"
                : "保存先を「" + newDir + "」に変えますか？\n今の定型文をそちらへコピーします（元の場所にも残ります）。";
            if (!ConfirmDq(msg)) return false;
            try { Directory.CreateDirectory(newDir); }
            catch (Exception e) { Dq.Message(null, "フォルダを作れませんでした。\n" + e.Message); return false; }
            // 現在のデータを失わないよう、いったん書き出しておく
            var oldDb = Snips.Db;
            string oldImg = Snips.ImageDir;
            Snips.Save();
            Hist.Save();
            string oldHist = Hist.Dir;
            // Only a custom history folder moves: it becomes history_<machine name> inside the new
            // folder and is copied the first time only. An empty HistoryDir keeps the local
            // default.
            string newHist = string.IsNullOrEmpty(S.HistoryDir) ? "" : Path.Combine(newDir, "history_" + Environment.MachineName);
            if (newHist != "" && !File.Exists(Path.Combine(newHist, "history.json")))
                SettingsForm.CopyDir(oldHist, newHist);   // 初めて専用フォルダを作るときだけ移す（共有先には触れない）
            S.DataDir = newDir;
            S.HistoryDir = newHist;
            // Stores are reopened on the new folder, then the old images are copied and the old
            // database, including deleted items, is merged in.
            ReopenStores();
            SettingsForm.CopyDir(oldImg, Snips.ImageDir);
            Snips.ImportMergeRaw(oldDb);            // ゴミ箱の中も含めて取り込む
            SettingsStore.Save(S);
            RefreshView(0);
            ShowStatus("定型文の保存先を変更しました");
            if (tray != null) tray.ShowBalloonTip(3000, AppName, "定型文の保存先を変更しました。\n" + newDir, ToolTipIcon.Info);
            return true;
        }

        /// <summary>設定が変わったとき、他のタブの設定も組み直す共通処理。</summary>
        public void AfterSettingsChanged()
        {
            // Reapplies theme, hotkeys, startup registration and window size, and trims history to
            // at least 10 items and 1 image before saving.
            ApplyTheme();
            ApplyHotkeys(true);
            Startup_Register(S.StartWithWindows);
            Size = new Size(Math.Max(220, S.WindowWidth), Math.Max(260, S.WindowHeight));
            Hist.Trim(Math.Max(10, S.MaxHistory), Math.Max(1, S.MaxImages));
            Hist.Save();
            SyncToggles(); SyncMenuChecks();
            ShowStatus(null);
        }

        /// <summary>
        /// Asks for a zip path. A path inside the data folder needs an extra confirmation because
        /// history would be stored there too. Snippets, history, their images and settings are
        /// saved, then written under fixed entry names. Returns the path, or null when cancelled or
        /// on error.
        /// </summary>
        public string FullBackup()
        {
            string target = null;
            RunModal(delegate
            {
                using (var dlg = new SaveFileDialog())
                {
                    dlg.Filter = "zip ファイル|*.zip";
                    dlg.FileName = "こぴぺ_全バックアップ_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip";
                    dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    target = dlg.FileName;
                    string p = Path.GetFullPath(target);
                    string d = Path.GetFullPath(S.DataDir).TrimEnd('\\') + "\\";
                    if (p.StartsWith(d, StringComparison.OrdinalIgnoreCase)
                        && !Dq.Confirm(null, "同期フォルダの中に保存しますか？\nクリップボード履歴（パスワード等が含まれることがあります）もクラウドに送られます。"))
                        target = null;
                }
            });
            if (target == null) return null;
            try
            {
                Snips.Save();
                Hist.Save();
                SettingsStore.Save(S);
                // An existing file at the target is deleted first, because ZipArchiveMode.Create
                // needs a new file.
                if (File.Exists(target)) File.Delete(target);
                using (var z = ZipFile.Open(target, ZipArchiveMode.Create))
                {
                    AddToZip(z, Snips.MainPath, "定型文/snippets.json");
                    if (Directory.Exists(Snips.ImageDir))
                        foreach (var f in Directory.GetFiles(Snips.ImageDir))
                            AddToZip(z, f, "定型文/images/" + Path.GetFileName(f));
                    AddToZip(z, Hist.MainPath, "履歴/history.json");
                    if (Directory.Exists(Hist.ImageDir))
                        foreach (var f in Directory.GetFiles(Hist.ImageDir))
                            AddToZip(z, f, "履歴/images/" + Path.GetFileName(f));
                    AddToZip(z, SettingsStore.PathOf, "設定/settings.json");
                }
                Dq.Message(null, "全データを保存しました。\n" + target);
                return target;
            }
            catch (Exception e)
            {
                Dq.Message(null, "全バックアップに失敗しました。\n" + e.Message);
                return null;
            }
        }

        static void AddToZip(ZipArchive z, string file, string name)
        {
            // Missing files are skipped. FileShare.ReadWrite lets the file be read while another
            // handle has it open for writing.
            if (!File.Exists(file)) return;
            var e = z.CreateEntry(name);
            using (var s = e.Open())
            using (var f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                f.CopyTo(s);
        }

        public static float ScaleOf(AppSettings s)
        {
            // 0 or less counts as 100%, and the result is clamped to 80–160%: 200 gives 1.6 and 90
            // gives 0.9.
            int p = s.TextScale <= 0 ? 100 : s.TextScale;
            return Math.Max(80, Math.Min(160, p)) / 100f;
        }
    }
}
