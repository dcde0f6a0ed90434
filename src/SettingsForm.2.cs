/*
 * A settings dialog that builds one hidden panel per left-menu entry, shows one at a time, and
 * fills each input from the settings object read from main.S. Format rules are edited as a
 * JSON-copied list, so the rule list, the editor fields and the auto-format combo must be kept in
 * step, with loadingRule guarding the write-back. Save checks the data folder and call keys before
 * changing anything in s. It then writes every control back, moves or merges the snippet, image
 * and history stores if a folder changed, persists the settings and asks the main form to apply
 * and redraw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace ClipStock {

    /// <summary>
    /// 詳細設定。項目を左のメニューで切り替えます。
    /// 変更は保存ボタンを押すまでは反映しません。
    /// </summary>
    public class SettingsForm : DqForm {
        private readonly MainForm main;
        /// <summary>
        /// Settings object taken from main.S; the Build methods only read it, and only Save writes
        /// into it.
        /// </summary>
        private readonly AppSettings s;
        /// <summary>
        /// Keyed by the Nav ids and filled by Page; ShowPage toggles the Visible flag of each
        /// entry.
        /// </summary>
        private readonly Dictionary<string, Panel> pages = new Dictionary<string, Panel>();
        /// <summary>
        /// Each button's Tag holds its page id, which ShowPage compares to mark the selected one.
        /// </summary>
        private readonly List<DqButton> navButtons = new List<DqButton>();
        private Label savedMsg;
        /// <summary>
        /// Clears savedMsg three seconds after the latest save.
        /// </summary>
        private Timer savedTimer;

        // 左のメニュー（ID, 表示名, 説明）
        private static readonly string[,] Nav = {
            { "basic", "基本", "貼り付けの動き・起動" },
            { "key", "呼び出し", "呼び出すキー" },
            { "history", "履歴", "履歴・画像・除外" },
            { "view", "表示", "ウィンドウの見た目" },
            { "format", "整形", "文字の整形ルール" },
            { "data", "データ", "保存先・CSV・復元" },
        };

        // 入力部品（保存時に集めて AppSettings へ移します）
        private CheckBox cAuto, cHideAfter, cHideDeact, cTooltip, cStartup, cPauseStart;
        private NumericUpDown nWait;
        private DqChoice chKey, chMouse;
        private HotkeyBox hkMain, hkConcat;
        private NumericUpDown nTap;
        private NumericUpDown nMax, nMaxImg;
        private CheckBox cImages, cHistShared;
        private TextBox tExApps, tExWords;
        private DqChoice chMode, chPos, chTheme;
        private NumericUpDown nOpacity, nWidth, nHeight;
        // 整形
        private List<FormatRule> rules;
        private ListBox lRules;
        private TextBox tRuleName, tFind, tReplace;
        private CheckBox cTrim, cNoNl, cNoBlank, cHan;
        private ComboBox cbAuto;
        /// <summary>
        /// True while fields are filled from code, so their change handlers do not call StoreRule.
        /// </summary>
        private bool loadingRule;
        // データ
        private TextBox tDataDir, tMirror;

        /// <summary>
        /// page chooses the first panel shown; null falls back to "basic", and an id not in Nav
        /// leaves every page hidden and no button selected.
        /// </summary>
        public SettingsForm(MainForm main, string page) : base("▶こぴぺ 設定", 780, 600) {
            this.main = main;
            s = main.S;

            // 共通部分（左の項目メニュー）
            Label head = At(this, Dq.Label("詳細設定", false), 14, 10); head.Font = Dq.Big;
            At(this, Dq.Label("左のメニューで項目を選び、変更したら画面下の「セーブする」で保存します。", true), 16, 38);

            DqWindow nav = Win("項目", 10, 62, 190, 470);
            for (int i = 0; i < Nav.GetLength(0); i++) {
                // The delegate captures this per-iteration local; capturing i would give 6 (the
                // end value) to every button.
                string id = Nav[i, 0];
                // Buttons are 72 px apart with the description 34 px below, e.g. entry 2
                // ("history") has its button at y 98 and its label at 132.
                DqButton b = Btn(nav, Nav[i, 1], 12, 26 + i * 72, delegate { ShowPage(id); });
                b.Width = 164;
                b.Tag = id;
                navButtons.Add(b);
                At(nav, Dq.Label(Nav[i, 2], true), 16, 26 + i * 72 + 34);
            }

            // 各項目のページ（最初は表示しない。右の枠の中に入れ替える）
            BuildBasic();
            BuildKey();
            BuildHistory();
            BuildView();
            BuildFormat();
            BuildData();

            // 共通のボタン
            Btn(this, "保存", 210, 552, delegate { Save(); });
            savedMsg = At(this, Dq.Label("", false), 330, 558);
            Btn(this, "閉じる", 670, 552, delegate { Close(); });

            savedTimer = new Timer();
            savedTimer.Interval = 3000;
            savedTimer.Tick += delegate { savedTimer.Stop(); savedMsg.Text = ""; };

            // Runs after all pages exist, since it only toggles panels already registered in
            // pages.
            ShowPage(page ?? "basic");
        }

        /// <summary>項目ごとのページを1つ作る（右の枠と同じ位置・大きさ）</summary>
        private Panel Page(string id) {
            // Same bounds as the right-hand area for every page; AutoScroll lets a taller page
            // scroll inside it.
            Panel p = new Panel(); p.Bounds = new System.Drawing.Rectangle(208, 62, 562, 476);
            p.BackColor = Dq.Bg; p.AutoScroll = true; p.Visible = false;
            Controls.Add(p); pages[id] = p;
            return p;
        }

        /// <summary>ページの中の枠</summary>
        private static DqWindow PWin(Panel p, string title, int y, int h) {
            DqWindow w = new DqWindow(title); w.Bounds = new System.Drawing.Rectangle(0, y, 540, h);
            p.Controls.Add(w);
            return w;
        }

        private void ShowPage(string id) {
            // Only the panel whose key equals id stays visible.
            foreach (KeyValuePair<string, Panel> kv in pages) kv.Value.Visible = kv.Key == id;
            foreach (DqButton b in navButtons) {
                b.Selected = (string)b.Tag == id; b.Invalidate();
            }
        }

        /// <summary>
        /// Returns the menu label for an id, or the id itself when it is not in Nav.
        /// </summary>
        private static string NavLabel(string id) {
            for (int i = 0; i < Nav.GetLength(0); i++) if (Nav[i, 0] == id) return Nav[i, 1];
            return id;
        }

        // ---------------------------------------------------------------
        // 各ページ

        private void BuildBasic() {
            Panel p = Page("basic");
            DqWindow w = PWin(p, "貼り付け", 0, 250);
            cAuto = At(w, Dq.Check("選んだら自動で貼り付ける（オフならコピーだけ）"), 16, 26);
            cAuto.Checked = s.AutoPaste;
            cHideAfter = At(w, Dq.Check("貼り付けたらウィンドウを隠す"), 16, 56);
            cHideAfter.Checked = s.HideAfterPaste;
            cHideDeact = At(w, Dq.Check("他の場所をクリックしたらウィンドウを隠す"), 16, 86);
            cHideDeact.Checked = s.HideOnDeactivate;
            cTooltip = At(w, Dq.Check("マウスを乗せた項目の中身をポップアップで見せる"), 16, 116);
            cTooltip.Checked = s.ShowTooltip;
            At(w, Dq.Label("貼り付け前の待ち時間（ミリ秒）", false), 16, 152);
            nWait = At(w, Dq.Number(10, 2000, 80), 280, 149);
            // Clamp uses the bounds passed to Dq.Number, e.g. a stored 5 shows as 10, because
            // NumericUpDown rejects a Value outside its Minimum..Maximum.
            nWait.Value = Clamp(s.PasteWaitMs, 10, 2000);
            At(w, Dq.Label("貼り付けに失敗するアプリがあるときは大きくしてください（例: 200）。", true), 16, 180);

            DqWindow w2 = PWin(p, "起動", 262, 120);
            cStartup = At(w2, Dq.Check("Windowsの起動時に自動で起動する（タスクトレイに常駐）"), 16, 26);
            cStartup.Checked = s.StartWithWindows;
            cPauseStart = At(w2, Dq.Check("起動したときはクリップボードの監視を止めておく"), 16, 56);
            cPauseStart.Checked = s.PauseOnStart;
        }

        private void BuildKey() {
            Panel p = Page("key");
            // 保存形から、欄に出す分を決める
            string mainKey = "", mouseBtn = "";
            // Any "mouse:" entry goes to the mouse choice (the last one wins) and the first other
            // entry becomes the main key; e.g. ["double:Ctrl", "mouse:XButton1", "F9"] shows Ctrl
            // double-tap and the back button, and "F9" is left out of the rebuilt list on Save.
            foreach (string k in s.Hotkeys) {
                if (k.StartsWith("mouse:")) mouseBtn = k; else if (mainKey == "") mainKey = k;
            }
            DqWindow w = PWin(p, "呼び出しキー", 0, 236);
            At(w, Dq.Label("▶こぴぺ を呼び出すキー", false), 16, 24);
            chKey = At(w, new DqChoice(), 16, 50); chKey.Columns = 2; chKey.Width = 500;
            chKey.Add("Ctrlキーを2回", "double:Ctrl");
            chKey.Add("Shiftキーを2回", "double:Shift");
            chKey.Add("Altキーを2回", "double:Alt");
            chKey.Add("ホットキー（下で指定）", "combo");
            chKey.Add("（指定しない）", "");
            hkMain = At(w, new HotkeyBox(), 40, 140); hkMain.Width = 260;
            // Double-tap values and "" match a choice directly; anything else is taken as a key
            // combination and shown in hkMain.
            if (mainKey.StartsWith("double:") || mainKey == "") {
                chKey.SelectedValue = mainKey;
            } else {
                chKey.SelectedValue = "combo";
                hkMain.SetValue(mainKey);
            }
            // Clicking into the hotkey box switches the choice to "combo", so a key typed there is
            // the one Save uses.
            hkMain.Enter += delegate { chKey.SelectedValue = "combo"; };
            At(w, Dq.Label("例: Insert / Ctrl+Shift+V など。欄をクリックしてキーを押します（Deleteで消去）。", true), 16, 170);
            At(w, Dq.Label("2回押しの間隔（ミリ秒）", false), 16, 200);
            nTap = At(w, Dq.Number(150, 2000, 80), 220, 197);
            nTap.Value = Clamp(s.DoubleTapMs, 150, 2000);

            DqWindow w2 = PWin(p, "マウスで呼び出す", 248, 100);
            chMouse = At(w2, new DqChoice(), 16, 26); chMouse.Columns = 3; chMouse.Width = 500;
            chMouse.Add("使わない", "");
            chMouse.Add("戻るボタン", "mouse:XButton1");
            chMouse.Add("進むボタン", "mouse:XButton2");
            chMouse.SelectedValue = mouseBtn;
            At(w2, Dq.Label("マウスのサイドボタンで呼び出せます（ブラウザの戻る/進むには使われなくなります）。", true), 16, 60);

            DqWindow w3 = PWin(p, "連結モードの切り替えキー", 360, 100);
            At(w3, Dq.Label("連結モードのON/OFFを切り替えるキー（任意）", false), 16, 26);
            hkConcat = At(w3, new HotkeyBox(), 16, 54); hkConcat.Width = 260;
            hkConcat.SetValue(s.ConcatHotkey);
        }

        private void BuildHistory() {
            Panel p = Page("history");
            DqWindow w = PWin(p, "履歴", 0, 196);
            At(w, Dq.Label("履歴の最大件数", false), 16, 28);
            nMax = At(w, Dq.Number(10, 10000, 90), 240, 25);
            nMax.Value = Clamp(s.MaxHistory, 10, 10000);
            cImages = At(w, Dq.Check("画像（スクショなど）も履歴に残す"), 16, 60);
            cImages.Checked = s.RecordImages;
            At(w, Dq.Label("画像の最大枚数", false), 16, 94);
            nMaxImg = At(w, Dq.Number(1, 1000, 90), 240, 91);
            nMaxImg.Value = Clamp(s.MaxImages, 1, 1000);
            cHistShared = At(w, Dq.Check("履歴も定型文と同じ保存先に置く（他のPCと共有）"), 16, 126);
            // Checked when any HistoryDir is set; Save rebuilds the path from the data folder, so
            // a differently placed HistoryDir is replaced by that path.
            cHistShared.Checked = !string.IsNullOrEmpty(s.HistoryDir);
            At(w, Dq.Label("ふだんはオフ推奨：履歴にはパスワード等が入ることがあるため、このPCだけに保存します。", true), 16, 154);

            DqWindow w2 = PWin(p, "記録しないもの", 208, 250);
            At(w2, Dq.Label("記録しないアプリ（プロセス名をカンマ区切り）", false), 16, 26);
            tExApps = At(w2, Dq.TextBox(500), 16, 50);
            tExApps.Text = s.ExcludeApps ?? "";
            At(w2, Dq.Label("記録しない言葉（1行に1つ。含まれていたら記録しない）", false), 16, 84);
            tExWords = At(w2, Dq.TextBox(500), 16, 108);
            tExWords.Multiline = true; tExWords.Height = 90; tExWords.ScrollBars = ScrollBars.Vertical;
            // Line breaks are normalised to CRLF so the multiline box shows each word on its own
            // line, e.g. "a\nb\r\nc" becomes "a\r\nb\r\nc".
            tExWords.Text = (s.ExcludeWords ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            At(w2, Dq.Label("パスワード管理ソフトがコピーした内容は、指定しなくても自動で記録しません。", true), 16, 206);
        }

        private void BuildView() {
            Panel p = Page("view");
            DqWindow w = PWin(p, "配色", 0, 100);
            chTheme = At(w, new DqChoice(), 16, 26); chTheme.Columns = 2; chTheme.Width = 510;
            foreach (Palette pal in Palette.All) chTheme.Add(pal.Name, pal.Id);
            // The choice is set from the id of the palette that Palette.Find returns for the
            // stored name.
            chTheme.SelectedValue = Palette.Find(s.ThemeName).Id;
            // The frame fits the theme choice, whose height depends on the number of palettes; the
            // frames below are stacked from it with 12 px gaps.
            w.Height = chTheme.Bottom + 14;
            int y = w.Bottom + 12;
            DqWindow w2 = PWin(p, "ウィンドウ", y, 130);
            chMode = At(w2, new DqChoice(), 16, 26); chMode.Width = 500;
            chMode.Add("常に手前（他のウィンドウの上に表示）", "topmost");
            chMode.Add("ふつう（他のウィンドウの裏に隠れる）", "normal");
            // Any stored value other than "normal", null included, shows as topmost.
            chMode.SelectedValue = s.WindowMode == "normal" ? "normal" : "topmost";
            At(w2, Dq.Label("ウィンドウの濃さ（%）　100 で透けない", false), 16, 90);
            nOpacity = At(w2, Dq.Number(30, 100, 70), 300, 87);
            // A stored 0 or less means 90; after that the range is 30..100, e.g. 20 becomes 30.
            nOpacity.Value = Clamp(s.WindowOpacity <= 0 ? 90 : s.WindowOpacity, 30, 100);
            y = w2.Bottom + 12;
            DqWindow w3 = PWin(p, "表示する位置", y, 90);
            chPos = At(w3, new DqChoice(), 16, 26); chPos.Width = 500;
            chPos.Add("マウスの位置に出す", "cursor");
            chPos.Add("前回の位置に出す", "last");
            chPos.SelectedValue = s.ShowPosition;
            y = w3.Bottom + 12;
            DqWindow w4 = PWin(p, "大きさ", y, 90);
            At(w4, Dq.Label("幅", false), 16, 28);
            nWidth = At(w4, Dq.Number(220, 999, 70), 60, 25);
            nWidth.Value = Clamp(s.WindowWidth, 220, 999);
            At(w4, Dq.Label("高さ", false), 160, 28);
            nHeight = At(w4, Dq.Number(260, 2000, 70), 210, 25);
            nHeight.Value = Clamp(s.WindowHeight, 260, 2000);
            At(w4, Dq.Label("ウィンドウの端をドラッグしても変えられます。", true), 16, 56);
        }

        private void BuildFormat() {
            Panel p = Page("format");
            rules = new List<FormatRule>();
            // Rules are copied through a JSON round trip so editing never touches the objects in
            // s.FormatRules; when that list is null the defaults are edited instead.
            foreach (FormatRule r in s.FormatRules ?? FormatRule.Defaults()) {
                rules.Add(Json.Deserialize<FormatRule>(Json.Serialize(r)));
            }
            DqWindow w = PWin(p, "整形ルール", 0, 400);
            At(w, Dq.Label("履歴の右クリック「整形して貼り付け」や、コピー時の自動整形で使います。", true), 16, 24);
            lRules = At(w, Dq.List(), 16, 46);
            lRules.Size = new System.Drawing.Size(190, 250);
            lRules.SelectedIndexChanged += delegate { LoadRule(); };
            Btn(w, "追加", 16, 304, delegate {
                // The name counts from the current size, e.g. with 3 rules the new one is
                // "新しいルール4"; names are not checked for duplicates.
                FormatRule nr = new FormatRule(); nr.Name = "新しいルール" + (rules.Count + 1);
                rules.Add(nr); RefreshRules(rules.Count - 1);
            });
            Btn(w, "削除", 112, 304, delegate {
                int i = lRules.SelectedIndex;
                if (i < 0) return;
                if (!Dq.Confirm(this, "ルール「" + rules[i].Name + "」を削除しますか？\n「セーブする」を押すまでは確定しません。")) return;
                // Keeps the selection at the same position, clamped by RefreshRules, e.g. deleting
                // index 2 of 3 selects the new last rule at index 1.
                rules.RemoveAt(i); RefreshRules(i);
            });

            int fx = 220;
            At(w, Dq.Label("名前", false), fx, 48);
            tRuleName = At(w, Dq.TextBox(240), fx + 60, 45);
            cTrim = At(w, Dq.Check("前後の空白・改行を削除"), fx, 80);
            cNoNl = At(w, Dq.Check("改行を全て削除"), fx, 106);
            cNoBlank = At(w, Dq.Check("空行を削除"), fx, 132);
            cHan = At(w, Dq.Check("英数字・記号・スペースを半角に"), fx, 158);
            At(w, Dq.Label("置き換え（正規表現）", false), fx, 192);
            At(w, Dq.Label("探す", true), fx, 220);
            tFind = At(w, Dq.TextBox(240), fx + 60, 217);
            At(w, Dq.Label("置換後", true), fx, 250);
            tReplace = At(w, Dq.TextBox(240), fx + 60, 247);
            At(w, Dq.Label("\\n で改行。例: 探す「\\s+」置換後「 」", true), fx, 276);
            // One handler for every editor field, so each keystroke or tick is written into the
            // selected rule at once.
            EventHandler changed = delegate { StoreRule(); };
            tRuleName.TextChanged += changed; tFind.TextChanged += changed; tReplace.TextChanged += changed;
            cTrim.CheckedChanged += changed; cNoNl.CheckedChanged += changed;
            cNoBlank.CheckedChanged += changed; cHan.CheckedChanged += changed;

            At(w, Dq.Label("コピーしたとき自動で行う整形", false), 16, 350);
            cbAuto = At(w, Dq.Combo(250), 260, 346);
            RefreshRules(0);
        }

        private void RefreshRules(int sel) {
            // Suppresses StoreRule while the list and combo are cleared and refilled.
            loadingRule = true;
            lRules.Items.Clear();
            foreach (FormatRule r in rules) lRules.Items.Add(r.Name);
            // The current auto-format choice is kept by name across the rebuild, "(none)" as "";
            // before the combo is first filled it falls back to the saved setting. If the name no
            // longer exists, IndexOf gives -1 and Max turns that into 0, "(none)".
            string prev = cbAuto.SelectedIndex < 0 ? s.AutoFormat : cbAuto.SelectedIndex > 0 ? (string)cbAuto.SelectedItem : "";
            cbAuto.Items.Clear();
            cbAuto.Items.Add("（しない）");
            foreach (FormatRule r in rules) cbAuto.Items.Add(r.Name);
            cbAuto.SelectedIndex = Math.Max(0, cbAuto.Items.IndexOf(prev ?? ""));
            loadingRule = false;
            // sel is clamped to the list, e.g. 5 with 3 rules selects index 2; with no rules
            // nothing is selected.
            if (rules.Count > 0) lRules.SelectedIndex = Math.Max(0, Math.Min(sel, rules.Count - 1));
            // Called directly so that with no rules the editor fields are still disabled, as no
            // selection event happens then.
            LoadRule();
        }

        /// <summary>
        /// Enables the editor only for a valid selection and copies that rule into it; when
        /// disabled, the old text stays in the fields.
        /// </summary>
        private void LoadRule() {
            int i = lRules.SelectedIndex;
            // Without the flag, setting tRuleName would make StoreRule save the new name together
            // with the previous rule's Find and check boxes.
            loadingRule = true;
            bool on = i >= 0 && i < rules.Count;
            Control[] cs = { tRuleName, tFind, tReplace, cTrim, cNoNl, cNoBlank, cHan };
            foreach (Control c in cs) c.Enabled = on;
            if (on) {
                FormatRule r = rules[i];
                tRuleName.Text = r.Name; tFind.Text = r.Find ?? ""; tReplace.Text = r.Replace ?? "";
                cTrim.Checked = r.Trim; cNoNl.Checked = r.RemoveNewlines;
                cNoBlank.Checked = r.RemoveBlankLines; cHan.Checked = r.ToHankaku;
            }
            loadingRule = false;
        }

        /// <summary>
        /// Writes the editor fields into the selected rule; it does nothing while loading or when
        /// no rule is selected.
        /// </summary>
        private void StoreRule() {
            if (loadingRule) return;
            int i = lRules.SelectedIndex;
            if (i < 0 || i >= rules.Count) return;
            FormatRule r = rules[i];
            // The name is stored trimmed and a blank one becomes "名前なし", while the text box keeps
            // what was typed.
            r.Name = tRuleName.Text.Trim() == "" ? "名前なし" : tRuleName.Text.Trim();
            r.Find = tFind.Text; r.Replace = tReplace.Text;
            r.Trim = cTrim.Checked; r.RemoveNewlines = cNoNl.Checked;
            r.RemoveBlankLines = cNoBlank.Checked; r.ToHankaku = cHan.Checked;
            // The list item is renamed only when it differs, and under loadingRule, because
            // setting Items[i] can fire SelectedIndexChanged and reload the fields during typing.
            // The auto-format combo, which has "(none)" first, takes the new name too.
            if ((string)lRules.Items[i] != r.Name) { loadingRule = true; lRules.Items[i] = r.Name; cbAuto.Items[i + 1] = r.Name; loadingRule = false; }
        }

        private void BuildData() {
            Panel p = Page("data");
            DqWindow w = PWin(p, "定型文の保存先", 0, 200);
            At(w, Dq.Label("定型文の保存先（Googleドライブ推奨。他のPCとも自動で共有されます）", false), 16, 24);
            tDataDir = At(w, Dq.TextBox(500), 16, 48);
            tDataDir.Text = s.DataDir;
            Btn(w, "参照...", 16, 78, delegate { Browse(tDataDir); });
            Btn(w, "Googleドライブ", 140, 78, delegate {
                // A null result means no drive folder was found; otherwise only the text box
                // changes, to a "ClipStock" folder inside it, until Save.
                string drive = Util.FindGoogleDrive();
                if (drive == null) { Dq.Message(this, "Googleドライブ（パソコン版）が見つかりませんでした。\nインストールしてログインすると「マイドライブ」が表示されます。"); return; }
                tDataDir.Text = Path.Combine(drive, "ClipStock");
            });
            // Opens the folder as typed in the box, not the saved DataDir.
            Btn(w, "開く", 300, 78, delegate { MainForm.OpenFolder(tDataDir.Text); });
            At(w, Dq.Label("予備バックアップ先（空欄＝このPC）", false), 16, 120);
            tMirror = At(w, Dq.TextBox(370), 16, 144);
            tMirror.Text = s.MirrorBackupDir ?? "";
            Btn(w, "参照...", 396, 140, delegate { Browse(tMirror); });

            DqWindow w2 = PWin(p, "バックアップ", 212, 108);
            At(w2, Dq.Label("自動の世代バックアップから戻したり、全データを zip で保存できます。", false), 16, 24);
            // Unlike the fields, the backup, zip and CSV buttons act at once through main and do
            // not wait for Save.
            Btn(w2, "バックアップ・復元...", 16, 56, delegate { using (BackupForm f = new BackupForm(main)) f.ShowDialog(this); });
            Btn(w2, "全データをzipで保存", 230, 56, delegate { main.FullBackup(); });

            DqWindow w3 = PWin(p, "書き出し・取り込み", 332, 140);
            At(w3, Dq.Label("CSVは Excel で編集できます（列：タブ, タイトル, 本文）。取り込みは追加になります。", true), 16, 24);
            Btn(w3, "CSVに書き出す", 16, 50, delegate { DataTools.ExportCsv(this, main); });
            Btn(w3, "CSVから取り込む", 160, 50, delegate { DataTools.ImportCsv(this, main); });
            Btn(w3, "ClipLauncher から", 304, 50, delegate { DataTools.ImportClipLauncher(this, main); });
            Btn(w3, "テキストから（1行1件）", 16, 90, delegate { DataTools.ImportText(this, main); });
        }

        /// <summary>
        /// Starts the dialog at the box's current path; Cancel leaves the box unchanged.
        /// </summary>
        private void Browse(TextBox t) {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog()) {
                dlg.SelectedPath = t.Text;
                if (dlg.ShowDialog(this) == DialogResult.OK) t.Text = dlg.SelectedPath;
            }
        }

        // ---------------------------------------------------------------
        // 保存

        private void Save() {
            // 保存先
            string newDir = tDataDir.Text.Trim();
            // An empty folder stops the save before s is changed and shows the data page.
            if (newDir == "") { Dq.Message(this, "定型文の保存先を指定してください。"); ShowPage("data"); return; }
            bool dirChanged;
            try {
                // Full paths are compared without a trailing backslash and ignoring case, so
                // "D:\Data\" and "d:\data" count as unchanged; GetFullPath throws on an invalid
                // path, which ends the save.
                dirChanged = !string.Equals(Path.GetFullPath(newDir).TrimEnd('\\'),
                    Path.GetFullPath(s.DataDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            } catch (Exception ex) { Dq.Message(this, "フォルダを作れませんでした。\n" + ex.Message); return; }
            if (dirChanged) {
                // An existing snippets.json in the new folder means its snippets will be merged
                // with the current ones, which the prompt says.
                bool hasOld = File.Exists(Path.Combine(newDir, "snippets.json"));
                string msg = hasOld
                    ? "保存先を「" + newDir + "」に変えますか？\nそこにある定型文と、今の定型文を統合します。"
                    : "保存先を「" + newDir + "」に変えますか？\n今の定型文をそちらへコピーします（元の場所にも残ります）。";
                if (!Dq.Confirm(this, msg)) return;
                try { Directory.CreateDirectory(newDir); }
                catch (Exception ex) { Dq.Message(this, "フォルダを作れませんでした。\n" + ex.Message); return; }
            }
            // 呼び出しキー
            string mainKey = chKey.SelectedValue == "combo" ? hkMain.Value : chKey.SelectedValue;
            // A combination choice with an empty hotkey box stops the save and shows the key page.
            if (chKey.SelectedValue == "combo" && hkMain.Value == "") { Dq.Message(this, "ホットキーの欄でキーを押して指定してください。"); ShowPage("key"); return; }
            if (string.IsNullOrEmpty(mainKey) && chMouse.SelectedValue == "") {
                if (!Dq.Confirm(this, "呼び出しキーが1つもありません。よろしいですか？\nタスクトレイのアイコンをクリックすれば表示できます。")) return;
            }
            // Every early return is above this point, so a refused or failed check leaves s as it
            // was.
            s.AutoPaste = cAuto.Checked;
            s.HideAfterPaste = cHideAfter.Checked;
            s.HideOnDeactivate = cHideDeact.Checked;
            s.ShowTooltip = cTooltip.Checked;
            s.PasteWaitMs = (int)nWait.Value;
            s.StartWithWindows = cStartup.Checked;
            s.PauseOnStart = cPauseStart.Checked;
            // The list is rebuilt with at most two entries: the main key first, then the mouse
            // button.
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
            // Flushes the open rule's fields before the list is copied.
            StoreRule();
            // Copies of the edited rules replace the stored list only here; until then, and after
            // it, Cancel or Close leaves the settings unchanged.
            s.FormatRules = rules.ConvertAll(r => Json.Deserialize<FormatRule>(Json.Serialize(r)));
            // Index 0 is "(none)", saved as "".
            s.AutoFormat = cbAuto.SelectedIndex > 0 ? (string)cbAuto.SelectedItem : "";
            s.MirrorBackupDir = tMirror.Text.Trim();
            // Each PC gets its own history folder inside the shared data folder, e.g. data folder
            // D:\Drive\ClipStock on PC1 gives D:\Drive\ClipStock\history_PC1.
            string newHist = cHistShared.Checked ? Path.Combine(newDir, "history_" + Environment.MachineName) : "";
            // Moving the data folder always counts as a history change, since a shared history
            // path depends on it.
            bool histChanged = dirChanged || newHist != (s.HistoryDir ?? "");

            if (dirChanged) {
                // The old database, image folder and history folder are captured before
                // ReopenStores replaces the stores.
                SnippetDb oldDb = main.Snips.Db;
                string oldImg = main.Snips.ImageDir;
                string oldHistDir = main.Hist.Dir;
                main.Snips.Save(); main.Hist.Save();      // 元の場所を空にして上書きされないように、先に書いておく
                // Unshared history lives in the history folder under Util.LocalAppDir.
                string newHistDir = string.IsNullOrEmpty(newHist) ? Path.Combine(Util.LocalAppDir, "history") : newHist;
                // Old history is copied only if the target has no history.json, so history already
                // there is kept.
                if (!File.Exists(Path.Combine(newHistDir, "history.json"))) CopyDir(oldHistDir, newHistDir);
                // The new paths are set in s before ReopenStores is called.
                s.DataDir = newDir; s.HistoryDir = newHist;
                main.ReopenStores();
                // Runs after reopening, so main.Snips.ImageDir is already the new image folder.
                CopyDir(oldImg, main.Snips.ImageDir);
                // The old snippets are merged into the store opened from the new folder.
                main.Snips.ImportMergeRaw(oldDb);
            } else if (histChanged) {
                string oldHistDir = main.Hist.Dir;
                main.Hist.Save();
                s.HistoryDir = newHist;
                string newHistDir = string.IsNullOrEmpty(newHist) ? Path.Combine(Util.LocalAppDir, "history") : newHist;
                if (!File.Exists(Path.Combine(newHistDir, "history.json"))) CopyDir(oldHistDir, newHistDir);
                main.ReopenStores();
            }
            // Settings are written after any store move, then applied and the list redrawn.
            SettingsStore.Save(s);
            main.AfterSettingsChanged();
            main.RefreshView(0);
            savedMsg.Text = "保存しました";
            // Restarting the timer keeps the message for three seconds after the latest save.
            savedTimer.Stop(); savedTimer.Start();
        }

        /// <summary>フォルダをまるごとコピーする（無いフォルダは作る。ファイルはあれば上書きしない）</summary>
        public static void CopyDir(string from, string to) {
            try {
                if (!Directory.Exists(from)) return;
                Directory.CreateDirectory(to);
                foreach (string f in Directory.GetFiles(from)) {
                    string dst = Path.Combine(to, Path.GetFileName(f));
                    if (!File.Exists(dst)) File.Copy(f, dst);
                }
                foreach (string d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
            } catch (Exception ex) { Util.Log("CopyDir: " + ex.Message); }
        }

        /// <summary>
        /// Returns decimal to suit NumericUpDown.Value, e.g. Clamp(5000, 10, 2000) gives 2000.
        /// </summary>
        private static decimal Clamp(int v, int min, int max) { return Math.Max(min, Math.Min(max, v)); }
    }
}
