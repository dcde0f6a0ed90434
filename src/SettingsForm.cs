/*
 * Provides the settings dialog: one panel per topic, each filled once from the shared settings
 * object when the dialog is built, with a left column of buttons that shows one panel at a time.
 * Nothing changes in the settings until Save runs. Save checks the storage folder and call keys
 * first and returns early on any problem or refusal. It then writes each control back, moves or
 * copies the data and history folders if their location changed, persists the settings and tells
 * the main window. Format rules are edited as JSON-round-tripped copies, and a loading flag stops
 * field events from writing back while a rule is being shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ClipStock
{
    /// <summary>▶こぴぺ の設定。項目を選んで、値を直して「セーブする」を押す。</summary>
    public class SettingsForm : DqForm
    {
        /// <summary>
        /// Owner window: it supplies the settings, the snippet and history stores, and the reopen,
        /// backup and refresh calls used on save.
        /// </summary>
        private readonly MainForm main;
        /// <summary>
        /// Settings read to fill every control at construction and written only by Save.
        /// </summary>
        private readonly AppSettings s;

        // 保存したときの知らせ（しばらくすると消える）
        private Label savedMsg;
        /// <summary>
        /// Clears the saved message three seconds after the last save.
        /// </summary>
        private System.Windows.Forms.Timer savedTimer;

        // ── 項目ごとの入れ物 ──
        private CheckBox cAuto, cHideAfter, cHideDeact, cTooltip, cStartup, cPauseStart;
        private NumericUpDown nWait;
        private DqChoice chKey, chMouse;
        private HotkeyBox hkMain, hkConcat;
        private NumericUpDown nTap, nMax, nMaxImg;
        private CheckBox cImages, cHistShared;
        private TextBox tExApps, tExWords;
        private DqChoice chMode, chPos, chTheme;
        private NumericUpDown nOpacity, nWidth, nHeight;

        /// <summary>
        /// Working copies of the format rules that the rule editor changes. They reach the settings
        /// only when Save copies them back.
        /// </summary>
        private List<FormatRule> rules;
        private ListBox lRules;
        private TextBox tRuleName, tFind, tReplace;
        private CheckBox cTrim, cNoNl, cNoBlank, cHan;
        private ComboBox cbAuto;
        /// <summary>
        /// True while controls are being filled from a rule, so their change events do not call
        /// StoreRule and write back half-loaded values.
        /// </summary>
        private bool loadingRule;

        private TextBox tDataDir, tMirror;

        // ── 項目リストの並び ──
        private static readonly string[,] Nav = {
            { "basic",   Lang.T("基本"),     Lang.T("貼り付けの動き・起動") },
            { "key",     Lang.T("呼び出し"), Lang.T("呼び出すキー") },
            { "history", Lang.T("履歴"),     Lang.T("履歴・画像・除外") },
            { "view",    Lang.T("表示"),     Lang.T("ウィンドウの見た目") },
            { "format",  Lang.T("整形"),     Lang.T("文字の整形ルール") },
            { "data",    Lang.T("データ"),   Lang.T("保存先・CSV・復元") },
        };

        /// <summary>
        /// Maps a page id from Nav to its panel. ShowPage walks it to show exactly one page.
        /// </summary>
        private readonly Dictionary<string, Panel> pages = new Dictionary<string, Panel>();
        /// <summary>
        /// Left-column buttons, each tagged with its page id so ShowPage can mark the selected one.
        /// </summary>
        private readonly List<DqButton> navButtons = new List<DqButton>();

        public SettingsForm(MainForm main, string page) : base(Lang.T("▶こぴぺ 設定"), 780, 600)
        {
            this.main = main;
            s = main.S;

            At(this, Dq.Label(Lang.T("詳細設定"), false), 14, 10).Font = Dq.Big;
            At(this, Dq.Label(Lang.T("左のメニューで項目を選び、変更したら画面下の「セーブする」で保存します。"), true), 16, 38);

            // 左の項目リスト
            var nav = Win(Lang.T("項目"), 10, 62, 190, 470);
            // Each row of Nav gives a button and a caption below it, spaced 72 pixels apart. Row
            // 2, for example, sits at y 170 and its caption at 204.
            for (int i = 0; i < Nav.GetLength(0); i++)
            {
                // Declared inside the loop so each click delegate captures its own id rather than
                // the final value of i.
                string id = Nav[i, 0];
                var b = Btn(nav, Nav[i, 1], 12, 26 + i * 72, delegate { ShowPage(id); });
                b.Width = 164;
                b.Tag = id;
                navButtons.Add(b);
                At(nav, Dq.Label(Nav[i, 2], true), 16, 26 + i * 72 + 34);
            }

            // All six pages are built here, before ShowPage, because ShowPage can only show panels
            // already in the pages map.
            BuildBasic();
            BuildKey();
            BuildHistory();
            BuildView();
            BuildFormat();
            BuildData();

            Btn(this, Lang.T("保存"), 210, 552, delegate { Save(); });
            savedMsg = At(this, Dq.Label("", false), 330, 558);
            Btn(this, Lang.T("閉じる"), 670, 552, delegate { Close(); });
            savedTimer = new System.Windows.Forms.Timer();
            savedTimer.Interval = 3000;
            savedTimer.Tick += delegate { savedTimer.Stop(); savedMsg.Text = ""; };

            // A null page opens the basic page. An id not in Nav hides every panel and selects no
            // button.
            ShowPage(page ?? "basic");
        }

        #region 項目ごとの組み立て

        /// <summary>右側に置く、項目ごとのページを作る。</summary>
        private Panel Page(string id)
        {
            // Every page takes the same area to the right of the nav column and starts hidden. The
            // dictionary entry is what later makes it visible.
            var p = new Panel();
            p.Bounds = new Rectangle(208, 62, 562, 476);
            p.BackColor = Dq.Bg;
            p.AutoScroll = true;
            p.Visible = false;
            Controls.Add(p);
            pages[id] = p;
            return p;
        }

        /// <summary>ページに置く枠。</summary>
        private static DqWindow PWin(Panel p, string title, int y, int h)
        {
            // Frames are fixed at 540 wide and placed by the caller's y and height, so a page's
            // frames stack only as well as the y values given.
            var w = new DqWindow(title);
            w.Bounds = new Rectangle(0, y, 540, h);
            p.Controls.Add(w);
            return w;
        }

        /// <summary>
        /// Sets the panel with a matching key visible and hides the rest, then marks the button
        /// whose tag equals id. Invalidate repaints the button so the selected state shows at once.
        /// </summary>
        private void ShowPage(string id)
        {
            foreach (KeyValuePair<string, Panel> kv in pages)
                kv.Value.Visible = kv.Key == id;
            foreach (DqButton b in navButtons)
            {
                b.Selected = (string)b.Tag == id;
                b.Invalidate();
            }
        }

        /// <summary>
        /// Returns the display label for an id from Nav, or the id itself when no row matches.
        /// </summary>
        private static string NavLabel(string id)
        {
            for (int i = 0; i < Nav.GetLength(0); i++)
                if (Nav[i, 0] == id) return Nav[i, 1];
            return id;
        }

        #endregion

        #region 基本

        private void BuildBasic()
        {
            var p = Page("basic");

            var w1 = PWin(p, Lang.T("貼り付け"), 0, 250);
            cAuto = At(w1, Dq.Check(Lang.T("選んだら自動で貼り付ける（オフならコピーだけ）")), 16, 26);
            cAuto.Checked = s.AutoPaste;
            cHideAfter = At(w1, Dq.Check(Lang.T("貼り付けたらウィンドウを隠す")), 16, 56);
            cHideAfter.Checked = s.HideAfterPaste;
            cHideDeact = At(w1, Dq.Check(Lang.T("他の場所をクリックしたらウィンドウを隠す")), 16, 86);
            cHideDeact.Checked = s.HideOnDeactivate;
            cTooltip = At(w1, Dq.Check(Lang.T("マウスを乗せた項目の中身をポップアップで見せる")), 16, 116);
            cTooltip.Checked = s.ShowTooltip;
            At(w1, Dq.Label(Lang.T("貼り付け前の待ち時間（ミリ秒）"), false), 16, 152);
            // Clamp uses the same 10–2000 bounds as the control, so a stored value outside them,
            // such as 5, loads as 10 instead of being rejected by the NumericUpDown.
            nWait = At(w1, Dq.Number(10, 2000, 80), 280, 149);
            nWait.Value = Clamp(s.PasteWaitMs, 10, 2000);
            At(w1, Dq.Label(Lang.T("貼り付けに失敗するアプリがあるときは大きくしてください（例: 200）。"), true), 16, 180);

            var w2 = PWin(p, Lang.T("起動"), 262, 120);
            cStartup = At(w2, Dq.Check(Lang.T("Windowsの起動時に自動で起動する（タスクトレイに常駐）")), 16, 26);
            cStartup.Checked = s.StartWithWindows;
            cPauseStart = At(w2, Dq.Check(Lang.T("起動したときはクリップボードの監視を止めておく")), 16, 56);
            cPauseStart.Checked = s.PauseOnStart;
        }

        #endregion

        #region 呼び出しキー

        private void BuildKey()
        {
            var p = Page("key");

            // ▶こぴぺ の呼び出しキー: 2回押し / ホットキー欄の値 / （なし）。
            string mainKey = "", mouseBtn = "";
            // Splits the stored key list: the last entry starting with mouse: becomes the mouse
            // choice and the first other entry becomes the main key. For example, double:Ctrl,
            // mouse:XButton1, F9 gives main double:Ctrl and mouse XButton1, and F9 is not shown.
            foreach (string keyStr in s.Hotkeys)
                if (keyStr.StartsWith("mouse:")) mouseBtn = keyStr;
                else if (mainKey == "") mainKey = keyStr;

            var w1 = PWin(p, Lang.T("呼び出しキー"), 0, 236);
            At(w1, Dq.Label(Lang.T("▶こぴぺ を呼び出すキー"), false), 16, 24);
            chKey = At(w1, new DqChoice(), 16, 50);
            chKey.Columns = 2;
            chKey.Width = 500;
            chKey.Add(Lang.T("Ctrlキーを2回"), "double:Ctrl");
            chKey.Add(Lang.T("Shiftキーを2回"), "double:Shift");
            chKey.Add(Lang.T("Altキーを2回"), "double:Alt");
            chKey.Add(Lang.T("ホットキー（下で指定）"), "combo");
            chKey.Add(Lang.T("（指定しない）"), "");
            hkMain = At(w1, new HotkeyBox(), 40, 140);
            hkMain.Width = 260;
            // Empty or double-tap values match a choice directly. Any other string is a key
            // combination, so the combo choice is picked and the box gets the string.
            if (mainKey.StartsWith("double:") || mainKey == "") chKey.SelectedValue = mainKey;
            else { chKey.SelectedValue = "combo"; hkMain.SetValue(mainKey); }
            // Clicking into the hotkey box switches the choice to combo, so a key typed there is
            // the one Save uses.
            hkMain.Enter += delegate { chKey.SelectedValue = "combo"; };
            At(w1, Dq.Label(Lang.T("例: Insert / Ctrl+Shift+V など。欄をクリックしてキーを押します（Deleteで消去）。"), true), 16, 170);
            At(w1, Dq.Label(Lang.T("2回押しの間隔（ミリ秒）"), false), 16, 200);
            nTap = At(w1, Dq.Number(150, 2000, 80), 220, 197);
            // Same clamping rule as the paste wait, with the double-tap bounds of 150–2000.
            nTap.Value = Clamp(s.DoubleTapMs, 150, 2000);

            var w2 = PWin(p, Lang.T("マウスで呼び出す"), 248, 100);
            chMouse = At(w2, new DqChoice(), 16, 26);
            chMouse.Columns = 3;
            chMouse.Width = 500;
            chMouse.Add(Lang.T("使わない"), "");
            chMouse.Add(Lang.T("戻るボタン"), "mouse:XButton1");
            chMouse.Add(Lang.T("進むボタン"), "mouse:XButton2");
            chMouse.SelectedValue = mouseBtn;
            At(w2, Dq.Label(Lang.T("マウスのサイドボタンで呼び出せます（ブラウザの戻る/進むには使われなくなります）。"), true), 16, 60);

            // 連結モードのキー
            var w3 = PWin(p, Lang.T("連結モードの切り替えキー"), 360, 100);
            At(w3, Dq.Label(Lang.T("連結モードのON/OFFを切り替えるキー（任意）"), false), 16, 26);
            hkConcat = At(w3, new HotkeyBox(), 16, 54);
            hkConcat.Width = 260;
            // An empty concat hotkey is allowed. Save stores whatever the box holds, empty
            // included.
            hkConcat.SetValue(s.ConcatHotkey);
        }

        #endregion

        #region 履歴

        private void BuildHistory()
        {
            var p = Page("history");

            var w1 = PWin(p, Lang.T("履歴"), 0, 196);
            At(w1, Dq.Label(Lang.T("履歴の最大件数"), false), 16, 28);
            nMax = At(w1, Dq.Number(10, 10000, 90), 240, 25);
            // Clamped to the control's 10–10000 range before assignment.
            nMax.Value = Clamp(s.MaxHistory, 10, 10000);
            cImages = At(w1, Dq.Check(Lang.T("画像（スクショなど）も履歴に残す")), 16, 60);
            cImages.Checked = s.RecordImages;
            At(w1, Dq.Label(Lang.T("画像の最大枚数"), false), 16, 94);
            nMaxImg = At(w1, Dq.Number(1, 1000, 90), 240, 91);
            nMaxImg.Value = Clamp(s.MaxImages, 1, 1000);
            cHistShared = At(w1, Dq.Check(Lang.T("履歴も定型文と同じ保存先に置く（他のPCと共有）")), 16, 126);
            // The shared-history box reflects only whether a history folder is set. Save
            // recomputes the folder from the data folder and the machine name.
            cHistShared.Checked = !string.IsNullOrEmpty(s.HistoryDir);
            At(w1, Dq.Label(Lang.T("ふだんはオフ推奨：履歴にはパスワード等が入ることがあるため、このPCだけに保存します。"), true), 16, 154);

            var w2 = PWin(p, Lang.T("記録しないもの"), 208, 250);
            At(w2, Dq.Label(Lang.T("記録しないアプリ（プロセス名をカンマ区切り）"), false), 16, 26);
            tExApps = At(w2, Dq.TextBox(500), 16, 50);
            tExApps.Text = s.ExcludeApps ?? "";
            At(w2, Dq.Label(Lang.T("記録しない言葉（1行に1つ。含まれていたら記録しない）"), false), 16, 84);
            tExWords = At(w2, Dq.TextBox(500), 16, 108);
            tExWords.Multiline = true;
            tExWords.Height = 90;
            tExWords.ScrollBars = ScrollBars.Vertical;
            // Collapses CRLF to LF first and then expands every LF to CRLF, so mixed input like
            // a\nb\r\nc becomes a\r\nb\r\nc without doubled CRs, as the multiline box expects.
            tExWords.Text = (s.ExcludeWords ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            At(w2, Dq.Label(Lang.T("パスワード管理ソフトがコピーした内容は、指定しなくても自動で記録しません。"), true), 16, 206);
        }

        #endregion

        #region 表示

        private void BuildView()
        {
            var p = Page("view");

            var w1 = PWin(p, Lang.T("配色"), 0, 100);
            chTheme = At(w1, new DqChoice(), 16, 26);
            chTheme.Columns = 2;
            chTheme.Width = 510;
            foreach (Palette pl in Palette.All) chTheme.Add(pl.Name, pl.Id);
            // The stored theme name goes through Palette.Find, and the id it returns is what the
            // choice selects.
            chTheme.SelectedValue = Palette.Find(s.ThemeName).Id;
            // The frame is resized after the choices are added, and every later frame is placed
            // from the previous frame's Bottom plus 12, so they follow this height.
            w1.Height = chTheme.Bottom + 14;   // 選択肢の行数で枠の高さを直す

            int y = w1.Bottom + 12;
            var w2 = PWin(p, Lang.T("ウィンドウ"), y, 130);
            chMode = At(w2, new DqChoice(), 16, 26);
            chMode.Width = 500;
            chMode.Add(Lang.T("常に手前（他のウィンドウの上に表示）"), "topmost");
            chMode.Add(Lang.T("ふつう（他のウィンドウの裏に隠れる）"), "normal");
            // Any stored mode other than normal, including null, shows as topmost.
            chMode.SelectedValue = s.WindowMode == "normal" ? "normal" : "topmost";
            At(w2, Dq.Label(Lang.T("ウィンドウの濃さ（%）\u3000100 で透けない"), false), 16, 90);
            nOpacity = At(w2, Dq.Number(30, 100, 70), 300, 87);
            // A stored opacity of zero or less loads as 90, and 120 loads as 100.
            nOpacity.Value = Clamp(s.WindowOpacity <= 0 ? 90 : s.WindowOpacity, 30, 100);

            y = w2.Bottom + 12;
            var w3 = PWin(p, Lang.T("表示する位置"), y, 90);
            chPos = At(w3, new DqChoice(), 16, 26);
            chPos.Width = 500;
            chPos.Add(Lang.T("マウスの位置に出す"), "cursor");
            chPos.Add(Lang.T("前回の位置に出す"), "last");
            chPos.SelectedValue = s.ShowPosition;

            y = w3.Bottom + 12;
            var w4 = PWin(p, Lang.T("大きさ"), y, 90);
            At(w4, Dq.Label(Lang.T("幅"), false), 16, 28);
            nWidth = At(w4, Dq.Number(220, 999, 70), 60, 25);
            nWidth.Value = Clamp(s.WindowWidth, 220, 999);
            At(w4, Dq.Label(Lang.T("高さ"), false), 160, 28);
            nHeight = At(w4, Dq.Number(260, 2000, 70), 210, 25);
            nHeight.Value = Clamp(s.WindowHeight, 260, 2000);
            At(w4, Dq.Label(Lang.T("ウィンドウの端をドラッグしても変えられます。"), true), 16, 56);
        }

        #endregion

        #region 整形

        private void BuildFormat()
        {
            var p = Page("format");

            // 編集中のコピーに入れて作る
            rules = new List<FormatRule>();
            // A null rule list falls back to the defaults. A JSON round trip copies each rule, so
            // edits here leave the settings' own objects untouched.
            foreach (FormatRule r in s.FormatRules ?? FormatRule.Defaults())
                rules.Add(Json.Deserialize<FormatRule>(Json.Serialize(r)));

            var w1 = PWin(p, Lang.T("整形ルール"), 0, 400);
            At(w1, Dq.Label(Lang.T("履歴の右クリック「整形して貼り付け」や、コピー時の自動整形で使います。"), true), 16, 24);
            lRules = At(w1, Dq.List(), 16, 46);
            lRules.Size = new Size(190, 250);
            // Changing the selection loads that rule into the edit fields.
            lRules.SelectedIndexChanged += delegate { LoadRule(); };

            Btn(w1, Lang.T("追加"), 16, 304, delegate
            {
                var r = new FormatRule();
                // The new name's number is the count after adding, so with three rules the new one
                // is numbered 4. It is selected at once by index.
                r.Name = Lang.T("新しいルール") + (rules.Count + 1);
                rules.Add(r);
                RefreshRules(rules.Count - 1);
            });
            Btn(w1, Lang.T("削除"), 112, 304, delegate
            {
                // Nothing happens without a selection or if the user declines. After removal the
                // same index is reselected, and RefreshRules clamps it to the new last item.
                int i = lRules.SelectedIndex;
                if (i < 0) return;
                if (!Dq.Confirm(this, Lang.T("ルール「") + rules[i].Name + Lang.T("」を削除しますか？\n「セーブする」を押すまでは確定しません。"))) return;
                rules.RemoveAt(i);
                RefreshRules(i);
            });

            int rx = 220;
            At(w1, Dq.Label(Lang.T("名前"), false), rx, 48);
            tRuleName = At(w1, Dq.TextBox(240), rx + 60, 45);
            cTrim = At(w1, Dq.Check(Lang.T("前後の空白・改行を削除")), rx, 80);
            cNoNl = At(w1, Dq.Check(Lang.T("改行を全て削除")), rx, 106);
            cNoBlank = At(w1, Dq.Check(Lang.T("空行を削除")), rx, 132);
            cHan = At(w1, Dq.Check(Lang.T("英数字・記号・スペースを半角に")), rx, 158);
            At(w1, Dq.Label(Lang.T("置き換え（正規表現）"), false), rx, 192);
            At(w1, Dq.Label(Lang.T("探す"), true), rx, 220);
            tFind = At(w1, Dq.TextBox(240), rx + 60, 217);
            At(w1, Dq.Label(Lang.T("置換後"), true), rx, 250);
            tReplace = At(w1, Dq.TextBox(240), rx + 60, 247);
            At(w1, Dq.Label(Lang.T("\\n で改行。例: 探す「\\s+」置換後「 」"), true), rx, 276);
            // Every edit field writes straight back to the selected working rule, so switching
            // rules keeps earlier edits without a separate apply step.
            tRuleName.TextChanged += delegate { StoreRule(); };
            tFind.TextChanged += delegate { StoreRule(); };
            tReplace.TextChanged += delegate { StoreRule(); };
            cTrim.CheckedChanged += delegate { StoreRule(); };
            cNoNl.CheckedChanged += delegate { StoreRule(); };
            cNoBlank.CheckedChanged += delegate { StoreRule(); };
            cHan.CheckedChanged += delegate { StoreRule(); };

            At(w1, Dq.Label(Lang.T("コピーしたとき自動で行う整形"), false), 16, 350);
            cbAuto = At(w1, Dq.Combo(250), 260, 346);
            // Fills both lists for the first time. The combo is still empty here, so the saved
            // auto-format name picks its initial item.
            RefreshRules(0);
        }

        /// <summary>
        /// Rebuilds the rule list and the auto-format combo from the working rules, then selects
        /// sel clamped to 0..Count-1. With three rules, sel 5 selects index 2.
        /// </summary>
        private void RefreshRules(int sel)
        {
            loadingRule = true;
            lRules.Items.Clear();
            foreach (FormatRule r in rules) lRules.Items.Add(r.Name);
            // The auto choice is kept by name across refreshes, and index 0 stays "none". Before
            // the combo is first filled, the saved AutoFormat is used.
            string cur = cbAuto.SelectedIndex < 0 ? s.AutoFormat : cbAuto.SelectedIndex > 0 ? (string)cbAuto.SelectedItem : "";
            cbAuto.Items.Clear();
            cbAuto.Items.Add(Lang.T("（しない）"));
            foreach (FormatRule r in rules) cbAuto.Items.Add(r.Name);
            // A name no longer present gives IndexOf -1 and falls back to index 0, none. With
            // duplicate names the first match wins.
            cbAuto.SelectedIndex = Math.Max(0, cbAuto.Items.IndexOf(cur ?? ""));
            loadingRule = false;
            // LoadRule is also called directly below, so the fields update even when the index did
            // not change and are disabled when no rules remain.
            if (rules.Count > 0) lRules.SelectedIndex = Math.Max(0, Math.Min(sel, rules.Count - 1));
            LoadRule();
        }

        /// <summary>
        /// The fields are enabled only for a valid selection. With none, they keep their previous
        /// text but cannot be edited.
        /// </summary>
        private void LoadRule()
        {
            int i = lRules.SelectedIndex;
            // Setting each field fires its change event. Without the flag, setting the name would
            // call StoreRule and copy the previous rule's find text into this rule.
            loadingRule = true;
            bool en = i >= 0 && i < rules.Count;
            tRuleName.Enabled = tFind.Enabled = tReplace.Enabled = cTrim.Enabled = cNoNl.Enabled = cNoBlank.Enabled = cHan.Enabled = en;
            if (en)
            {
                FormatRule r = rules[i];
                tRuleName.Text = r.Name; tFind.Text = r.Find ?? ""; tReplace.Text = r.Replace ?? "";
                cTrim.Checked = r.Trim; cNoNl.Checked = r.RemoveNewlines; cNoBlank.Checked = r.RemoveBlankLines; cHan.Checked = r.ToHankaku;
            }
            loadingRule = false;
        }

        /// <summary>
        /// Copies every edit field into the selected working rule. It does nothing while loading or
        /// when no valid rule is selected.
        /// </summary>
        private void StoreRule()
        {
            if (loadingRule) return;
            int i = lRules.SelectedIndex;
            if (i < 0 || i >= rules.Count) return;
            FormatRule r = rules[i];
            // A blank or whitespace-only name is stored as the no-name label. The text box itself
            // keeps what the user typed.
            r.Name = tRuleName.Text.Trim() == "" ? Lang.T("名前なし") : tRuleName.Text.Trim();
            r.Find = tFind.Text;
            r.Replace = tReplace.Text;
            r.Trim = cTrim.Checked;
            r.RemoveNewlines = cNoNl.Checked;
            r.RemoveBlankLines = cNoBlank.Checked;
            r.ToHankaku = cHan.Checked;
            // The list item is replaced only when the text differs, and with the flag raised so
            // selection events from the replacement do not store again. The auto-format combo,
            // which has "none" first, takes the new name too.
            if ((string)lRules.Items[i] != r.Name) { loadingRule = true; lRules.Items[i] = r.Name; cbAuto.Items[i + 1] = r.Name; loadingRule = false; }
        }

        #endregion

        #region データ

        private void BuildData()
        {
            var p = Page("data");

            var w1 = PWin(p, Lang.T("定型文の保存先"), 0, 200);
            At(w1, Dq.Label(Lang.T("定型文の保存先（Googleドライブ推奨。他のPCとも自動で共有されます）"), false), 16, 24);
            tDataDir = At(w1, Dq.TextBox(500), 16, 48);
            // Shows the current data folder. Save compares its trimmed, full-path form with the
            // stored one to decide whether the snippets move.
            tDataDir.Text = s.DataDir;
            Btn(w1, Lang.T("参照..."), 16, 78, delegate { Browse(tDataDir); });
            Btn(w1, Lang.T("Googleドライブ"), 140, 78, delegate
            {
                // When no drive folder is found, only a message appears. Otherwise a ClipStock
                // subfolder of it is proposed, and nothing is created until Save.
                string d = Util.FindGoogleDrive();
                if (d == null) { Dq.Message(this, Lang.T("Googleドライブ（パソコン版）が見つかりませんでした。\nインストールしてログインすると「マイドライブ」が表示されます。")); return; }
                tDataDir.Text = Path.Combine(d, "ClipStock");
            });
            Btn(w1, Lang.T("開く"), 300, 78, delegate { MainForm.OpenFolder(tDataDir.Text); });
            At(w1, Dq.Label(Lang.T("予備バックアップ先（空欄＝このPC）"), false), 16, 120);
            tMirror = At(w1, Dq.TextBox(370), 16, 144);
            tMirror.Text = s.MirrorBackupDir ?? "";
            Btn(w1, Lang.T("参照..."), 396, 140, delegate { Browse(tMirror); });

            var w2 = PWin(p, Lang.T("バックアップ"), 212, 108);
            At(w2, Dq.Label(Lang.T("自動の世代バックアップから戻したり、全データを zip で保存できます。"), false), 16, 24);
            Btn(w2, Lang.T("バックアップ・復元..."), 16, 56, delegate
            {
                // Opens the backup dialog modally over this form and disposes it when it closes.
                using (var f = new BackupForm(main)) f.ShowDialog(this);
            });
            Btn(w2, Lang.T("全データをzipで保存"), 230, 56, delegate { main.FullBackup(); });

            var w3 = PWin(p, Lang.T("書き出し・取り込み"), 332, 140);
            At(w3, Dq.Label(Lang.T("CSVは Excel で編集できます（列：タブ, タイトル, 本文）。取り込みは追加になります。"), true), 16, 24);
            // The CSV and import actions act on the main window's data right away and do not wait
            // for Save.
            Btn(w3, Lang.T("CSVに書き出す"), 16, 50, delegate { DataTools.ExportCsv(this, main); });
            Btn(w3, Lang.T("CSVから取り込む"), 160, 50, delegate { DataTools.ImportCsv(this, main); });
            Btn(w3, Lang.T("ClipLauncher から"), 304, 50, delegate { DataTools.ImportClipLauncher(this, main); });
            Btn(w3, Lang.T("テキストから（1行1件）"), 16, 90, delegate { DataTools.ImportText(this, main); });
        }

        /// <summary>
        /// Starts the folder picker at the box's current path and changes the box only when the
        /// user confirms with OK.
        /// </summary>
        private void Browse(TextBox t)
        {
            using (FolderBrowserDialog f = new FolderBrowserDialog())
            {
                f.SelectedPath = t.Text;
                if (f.ShowDialog(this) == DialogResult.OK) t.Text = f.SelectedPath;
            }
        }

        #endregion

        #region 保存

        private void Save()
        {
            string dir = tDataDir.Text.Trim();
            if (dir == "") { Dq.Message(this, Lang.T("定型文の保存先を指定してください。")); ShowPage("data"); return; }
            string newDir;
            // GetFullPath throws on a malformed path, so the message appears and the save stops
            // before anything is written.
            try { newDir = Path.GetFullPath(dir).TrimEnd('\\'); }
            catch (Exception e) { Dq.Message(this, Lang.T("フォルダを作れませんでした。\n") + e.Message); return; }
            // The comparison ignores case and a trailing backslash. D:\Data\ and d:\data count as
            // the same folder, so nothing moves.
            bool movedSnippets = !string.Equals(newDir, Path.GetFullPath(s.DataDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            if (movedSnippets)
            {
                // Checks the target folder for an existing snippets.json only to choose the merge
                // or copy wording. Declining stops the whole save with no settings changed.
                bool hasOld = File.Exists(Path.Combine(dir, "snippets.json"));
                string msg = hasOld
                    ? Lang.T("保存先を「") + dir + Lang.T("」に変えますか？\nそこにある定型文と、今の定型文を統合します。")
                    : Lang.T("保存先を「") + dir + Lang.T("」に変えますか？\n今の定型文をそちらへコピーします（元の場所にも残ります）。");
                if (!Dq.Confirm(this, msg)) return;
                try { Directory.CreateDirectory(dir); }
                catch (Exception e) { Dq.Message(this, Lang.T("フォルダを作れませんでした。\n") + e.Message); return; }
            }

            // Combo means the key typed in the box. Otherwise the choice value is used directly: a
            // double-tap value, or empty for none.
            string mainKey = chKey.SelectedValue == "combo" ? hkMain.Value : chKey.SelectedValue;
            if (chKey.SelectedValue == "combo" && hkMain.Value == "")
            {
                Dq.Message(this, Lang.T("ホットキーの欄でキーを押して指定してください。")); ShowPage("key");
                return;
            }
            // Having neither a main key nor a mouse button is allowed only after confirmation.
            if (string.IsNullOrEmpty(mainKey) && chMouse.SelectedValue == "" &&
                !Dq.Confirm(this, Lang.T("呼び出しキーが1つもありません。よろしいですか？\nタスクトレイのアイコンをクリックすれば表示できます。")))
                return;

            s.AutoPaste = cAuto.Checked;
            s.HideAfterPaste = cHideAfter.Checked;
            s.HideOnDeactivate = cHideDeact.Checked;
            s.ShowTooltip = cTooltip.Checked;
            s.PasteWaitMs = (int)nWait.Value;
            s.StartWithWindows = cStartup.Checked;
            s.PauseOnStart = cPauseStart.Checked;

            // The list is rebuilt with the main key first and the mouse button after it, the
            // layout BuildKey reads back: first non-mouse entry and last mouse entry.
            s.Hotkeys = new List<string>();
            if (!string.IsNullOrEmpty(mainKey)) s.Hotkeys.Add(mainKey);
            if (chMouse.SelectedValue != "") s.Hotkeys.Add(chMouse.SelectedValue);
            s.DoubleTapMs = (int)nTap.Value;
            s.ConcatHotkey = hkConcat.Value;

            s.MaxHistory = (int)nMax.Value;
            s.MaxImages = (int)nMaxImg.Value;
            s.RecordImages = cImages.Checked;
            s.ExcludeApps = tExApps.Text;
            s.ExcludeWords = tExWords.Text;

            s.WindowMode = chMode.SelectedValue;
            s.WindowOpacity = (int)nOpacity.Value;
            s.ShowPosition = chPos.SelectedValue;
            s.WindowWidth = (int)nWidth.Value;
            s.WindowHeight = (int)nHeight.Value;
            s.ThemeName = chTheme.SelectedValue;

            // Writes the current field values into the selected rule once more before the rules
            // are copied.
            StoreRule();
            // The settings get copies, so edits made later in this form wait for the next save.
            s.FormatRules = rules.ConvertAll(r => Json.Deserialize<FormatRule>(Json.Serialize(r)));
            // Index 0 is none and is stored as an empty name. Any other index stores the rule name
            // shown there.
            s.AutoFormat = cbAuto.SelectedIndex > 0 ? (string)cbAuto.SelectedItem : "";
            s.MirrorBackupDir = tMirror.Text.Trim();

            // 履歴の保存先
            string newH = cHistShared.Checked ? Path.Combine(dir, "history_" + System.Environment.MachineName) : "";
            // A snippet move always counts as a history move, because the shared history path
            // depends on the data folder.
            bool movedHistory = movedSnippets || newH != (s.HistoryDir ?? "");

            if (movedSnippets)
            {
                // The old database, image folder and history folder are captured before the stores
                // are reopened, since after that main points at the new locations.
                SnippetDb oldDb = main.Snips.Db;
                string imgOld = main.Snips.ImageDir;
                string histOld = main.Hist.Dir;
                // Both stores are saved first so their files on disk are current before they are
                // copied.
                main.Snips.Save();
                main.Hist.Save();
                string histNew = string.IsNullOrEmpty(newH) ? Path.Combine(Util.LocalAppDir, "history") : newH;
                // History is copied only when the destination has no history.json, so an existing
                // history there is never overwritten.
                if (!File.Exists(Path.Combine(histNew, "history.json"))) CopyDir(histOld, histNew);
                // The new folders go into the settings before ReopenStores, and the image target
                // is read after it so it names the new image folder.
                s.DataDir = dir;
                s.HistoryDir = newH;
                main.ReopenStores();
                CopyDir(imgOld, main.Snips.ImageDir);
                // The captured old database is merged into the freshly opened store, matching the
                // merge or copy the confirmation described.
                main.Snips.ImportMergeRaw(oldDb);
            }
            else if (movedHistory)
            {
                string histOld = main.Hist.Dir;
                main.Hist.Save();
                // Only history moves here. The new folder is set first, and the same
                // copy-unless-present rule applies before reopening.
                s.HistoryDir = newH;
                string histNew = string.IsNullOrEmpty(newH) ? Path.Combine(Util.LocalAppDir, "history") : newH;
                if (!File.Exists(Path.Combine(histNew, "history.json"))) CopyDir(histOld, histNew);
                main.ReopenStores();
            }

            // The settings are persisted after any folder moves, so the stored folders match the
            // stores that are now open.
            SettingsStore.Save(s);
            main.AfterSettingsChanged();
            main.RefreshView(0);
            savedMsg.Text = Lang.T("保存しました");
            // Stopping before starting restarts the three-second countdown, so the message stays
            // three seconds after the latest save.
            savedTimer.Stop();
            savedTimer.Start();
        }

        /// <summary>フォルダの中身を別の場所へ（なければコピー、あれば残す）。</summary>
        public static void CopyDir(string from, string to)
        {
            // The catch belongs to each call, so a failure in a subfolder is logged and the parent
            // goes on with its other subfolders, while a failure in this call skips the rest of
            // this folder.
            try
            {
                if (!Directory.Exists(from)) return;
                Directory.CreateDirectory(to);
                foreach (string f in Directory.GetFiles(from))
                {
                    string dest = Path.Combine(to, Path.GetFileName(f));
                    // Files already present at the destination are kept, so repeated copies only
                    // fill in what is missing.
                    if (!File.Exists(dest)) File.Copy(f, dest);
                }
                foreach (string d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
            }
            catch (Exception e) { Util.Log("CopyDir: " + e.Message); }
        }

        /// <summary>
        /// Returns decimal for NumericUpDown.Value and pins v between min and max. For example,
        /// Clamp(5, 10, 2000) gives 10 and Clamp(3000, 10, 2000) gives 2000.
        /// </summary>
        private static decimal Clamp(int v, int min, int max) { return Math.Max(min, Math.Min(max, v)); }

        #endregion
    }
}
