/*
 * Builds a calculator expression from key presses or typed characters, evaluates it with
 * CalcEngine into a Fraction, and draws the tape and answer in a nested display control. Press,
 * Evaluate, Backspace and the history menu all change the shared fields expr, justEvaluated,
 * lastResult, hasResult and error, then call Redraw, which repaints the display and refreshes the
 * rate bar. Before evaluating a half-typed expression, Evaluate, GetDisplay, TryCurrentValue and
 * Current all trim trailing operators and "(" and then append any missing ")". Answers go into a
 * capped history, and text leaves the panel only through the DeliverText, CopyText and Status
 * events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Numerics;
using System.Windows.Forms;

namespace ClipStock
{
    // 計算モード本体。0〜9と四則演算・割合・小数・括弧のキーで計算式（テープ）を組み立て、
    // キーボードから文字で打ち込んでも計算できます。
    //   = のあとに演算記号を押すと、答えから続けて計算します（1000+200=+30=→1230）
    //   割り切れない答えは小数12桁で四捨五入して貼る
    //   入力中は 1,234,567 のようにカンマを付けて表示
    public class CalcPanel : Panel
    {
        /// <summary>
        /// Raised by Deliver with the text to paste; CopyText is raised only by Evaluate, and
        /// Status only through Say.
        /// </summary>
        public event Action<string> DeliverText;      // 答えを貼る
        public event Action<string, bool> Status;     // 取得・入力状態の表示
        public event Action<string> CopyText;         // コピーだけ（貼り付けない）

        // レートバー
        public event Action RateSettingsChanged;      // レート・方向・手数料が変わった → 表示を洗い直す
        public event Action RateFeeRequested;         // 手数料の設定を開く
        public event Action RateRefreshRequested;     // レートを最新にする
        /// <summary>
        /// May be null; the rate members check for null before they read or write it.
        /// </summary>
        public AppSettings Settings;

        readonly CalcDisplay display;
        readonly FlowLayoutPanel copyBar;
        readonly FlatBtn bResult, bExpr, bBoth, bComma;
        readonly Panel keypad;
        readonly List<CalcKey> keys = new List<CalcKey>();
        readonly ClipList history;
        /// <summary>
        /// Kept in step with historyValues: index i in both lists is the same calculation, newest
        /// at 0. Evaluate caps both at 100, and ShowHistoryMenu reads both by one index, so any
        /// change must touch both.
        /// </summary>
        readonly List<string[]> historyItems = new List<string[]>();   // { 式, 答え, 答えだけ }
        readonly List<Fraction> historyValues = new List<Fraction>();
        RateBar rateBar;

        // 式と状態
        string expr = "";          // 入力中の式（テープ）
        /// <summary>
        /// Set only by a successful Evaluate. While it is true, a digit, "." or "(" starts a new
        /// expression, and an operator or % continues from the answer.
        /// </summary>
        bool justEvaluated;        // 直前に「=」で確定した
        Fraction lastResult;       // justEvaluated のときの答え（そのまま続けて計算できるように）
        /// <summary>
        /// Stays true after Evaluate until Clear or FeedAmount; ResultAsExpr returns "" without it.
        /// </summary>
        bool hasResult;
        /// <summary>
        /// Cleared at the start of every Press; when set, the display shows it in place of the
        /// answer.
        /// </summary>
        string error;              // 0 による除算など
        bool commas;               // 貼るときだけカンマを付ける（画面表示には常に付ける）

        // キー盤面（5行×4列）
        static readonly string[,] KeyLayout = {
            { "C", "⌫", "%", "÷" },
            { "7", "8", "9", "×" },
            { "4", "5", "6", "−" },
            { "1", "2", "3", "+" },
            { "0", "00", ".", "=" },
        };

        public CalcPanel()
        {
            display = new CalcDisplay(this) { Dock = DockStyle.Top };

            copyBar = new FlowLayoutPanel { Dock = DockStyle.Top, WrapContents = false, Padding = new Padding(4, 3, 0, 0) };
            bResult = new FlatBtn("結果を貼る"); bResult.Click += (s, e) => CopyResult();
            bExpr = new FlatBtn("式を貼る"); bExpr.Click += (s, e) => CopyExpr();
            bBoth = new FlatBtn("式＝結果"); bBoth.Click += (s, e) => CopyBoth();
            bComma = new FlatBtn("3桁,"); bComma.Toggle = true; bComma.Checked = commas;
            bComma.Click += (s, e) => { commas = bComma.Checked; Say(commas ? "貼り付けるとき 3桁ごとにカンマを付けます（1,234）" : "貼り付けるとき カンマを付けません（1234）", false); };
            copyBar.Controls.AddRange(new Control[] { bResult, bExpr, bBoth, bComma });
            ToolTip tip = new ToolTip();
            tip.SetToolTip(bResult, "答えを貼り付け（Ctrl+C でコピーだけ）");
            tip.SetToolTip(bExpr, "式を貼り付け");
            tip.SetToolTip(bBoth, "「式 ＝ 答え」を貼り付け");
            tip.SetToolTip(bComma, "貼り付ける数字に 3桁ごとのカンマを付ける");

            keypad = new Panel { Dock = DockStyle.Top };
            for (int r = 0; r < KeyLayout.GetLength(0); r++)
            {
                for (int c = 0; c < KeyLayout.GetLength(1); c++)
                {
                    string key = KeyLayout[r, c];
                    CalcKey b = new CalcKey(key);
                    // key is declared inside the loop, so each lambda captures its own label
                    // rather than the last one.
                    b.Click += (s, e) => Press(key);
                    keypad.Controls.Add(b);
                    keys.Add(b);
                }
            }
            keypad.Resize += (s, e) => LayoutKeys();

            history = new ClipList { Dock = DockStyle.Fill, EmptyText = "計算した式がここにたまります\nクリックで答えを貼り付け" };
            // Item [2] is the answer text formatted with the comma setting that was active when it
            // was calculated.
            history.RowClicked += (s, e) => { if (e.Index >= 0 && e.Index < historyItems.Count) Deliver(historyItems[e.Index][2], "答え"); };
            history.RowRightClicked += (s, e) => ShowHistoryMenu(e.Index, history.PointToScreen(e.Location));

            // 表示・コピー行・キー盤面・レートバーを上から並べ、履歴は残りを埋める
            rateBar = new RateBar(this) { Dock = DockStyle.Top };
            // Added in reverse of the on-screen order, because WinForms docks the last-added
            // control first: display ends up on top, and history, added first, fills whatever is
            // left.
            Controls.Add(history);
            Controls.Add(rateBar);
            Controls.Add(keypad);
            Controls.Add(copyBar);
            Controls.Add(display);
            Resize += (s, e) => DoLayout();
            ApplyTheme();
        }

        public void ApplyTheme()
        {
            BackColor = Theme.Back;
            copyBar.BackColor = Theme.Header;
            keypad.BackColor = Theme.Back;
            display.BackColor = Theme.Back;
            if (rateBar != null) rateBar.ApplyTheme();
            foreach (Control c in Controls) c.Invalidate(true);
        }

        void DoLayout()
        {
            display.Height = Theme.Px(66);
            copyBar.Height = Theme.Px(28);
            rateBar.Height = rateBar.WantedHeight;
            // Height remaining for the keypad and history; if it would go negative, it is floored
            // at 0.
            int left = Math.Max(0, Height - display.Height - copyBar.Height - rateBar.Height);
            // Each of the 5 key rows gets 55% of the remaining height. For example, left = 300
            // gives 300*55/100/5 = 33, which is then clamped between Px(26) and Px(42).
            int keyH = Math.Max(Theme.Px(26), Math.Min(Theme.Px(42), left * 55 / 100 / 5));
            // 5 rows plus 8 px covers the 3 px top margin in LayoutKeys and leaves the rest below
            // the last row.
            keypad.Height = keyH * 5 + 8;
            LayoutKeys();
        }

        void LayoutKeys()
        {
            int cols = KeyLayout.GetLength(1), rows = KeyLayout.GetLength(0);
            int gap = Math.Max(3, Theme.Px(4));
            // Subtracts 4 px of margin on each side and the gaps between columns. For example, a
            // width of 208 with gap 4 gives (208-8-12)/4 = 47.
            int w = (keypad.ClientSize.Width - 8 - gap * (cols - 1)) / cols;
            int h = (keypad.ClientSize.Height - 6 - gap * (rows - 1)) / rows;
            for (int i = 0; i < keys.Count; i++)
            {
                // keys were added row by row in the constructor, so index i maps back to row
                // i/cols and column i%cols.
                int r = i / cols, c = i % cols;
                keys[i].Bounds = new Rectangle(4 + c * (w + gap), 3 + r * (h + gap), w, h);
            }
        }

        // -------- 入力（キー・文字入力） --------

        static bool IsOp(char c) { return c == '+' || c == '-' || c == '*' || c == '/'; }

        public void Press(string t)
        {
            error = null;
            switch (t)
            {
                case "C": Clear(); return;
                case "⌫": Backspace(); return;
                case "=": Evaluate(); return;
                // The display glyphs for ×, ÷ and − become the ASCII operators that expr and
                // CalcEngine use.
                case "×": t = "*"; break;
                case "÷": t = "/"; break;
                case "−": t = "-"; break;
            }
            // This length limit applies only to keys that add text; C, ⌫ and = have already
            // returned.
            if (expr.Length > 300) { Say("式が長すぎます", true); return; }
            // "00" starts with '0', so it takes the digit branch and is appended whole.
            char key = t[0];

            // 数字
            if (char.IsDigit(key))
            {
                if (justEvaluated) { expr = ""; justEvaluated = false; }
                expr += t;
            }
            // 小数点（直前の数に点があるなら追加しない）
            else if (key == '.')
            {
                if (justEvaluated) { expr = ""; justEvaluated = false; }
                // Walks back over the current digit run; if a '.' sits just before it, this number
                // already has a point. For example, "12.5" stops at '.' and the key is ignored.
                int i = expr.Length - 1;
                while (i >= 0 && char.IsDigit(expr[i])) i--;
                if (i >= 0 && expr[i] == '.') return;
                // A point with no digit before it gets a leading zero, so "3+" becomes "3+0.".
                expr += (expr.Length == 0 || !char.IsDigit(expr[expr.Length - 1])) ? "0." : ".";
            }
            // 演算子（末尾の演算子は差し替える。先頭の − だけ認める）
            else if (IsOp(key))
            {
                if (justEvaluated) { expr = ResultAsExpr(); justEvaluated = false; }
                // On an empty expression, only '-' is accepted, as the sign of the first number.
                if (expr.Length == 0) { if (key == '-') expr = "-"; Redraw(); return; }
                char last = expr[expr.Length - 1];
                if (IsOp(last))
                {
                    // A minus after * or / is kept as the sign of the next number, so "2*"
                    // followed by − gives "2*-".
                    if (key == '-' && (last == '*' || last == '/')) expr += "-";   // 2 × −3 のような数あと記号
                    else
                    {
                        // After "(" only the sign stays, so "(-" followed by "*" keeps its minus.
                        if (key != '-' && expr.TrimEnd('+', '-', '*', '/').EndsWith("(")) return;
                        // Any run of trailing operators is replaced by the new one: "2*-" followed
                        // by + gives "2+", and "5+" followed by * gives "5*".
                        expr = expr.TrimEnd('+', '-', '*', '/');
                        // If only operators were left, as in "-" followed by +, the expression
                        // becomes empty, or "-" again when the key is minus.
                        if (expr.Length == 0) { if (key == '-') expr = "-"; Redraw(); return; }
                        expr += key;
                    }
                }
                else
                {
                    // Right after "(", only a sign may follow.
                    if (last == '(' && key != '-') return;
                    expr += key;
                }
            }
            // %（計算式のその場で、その数に対する割合。20% ＝ 0.2）
            else if (key == '%')
            {
                if (justEvaluated) { expr = ResultAsExpr(); justEvaluated = false; }
                // % attaches only to a finished operand, meaning a digit or ")". Elsewhere the key
                // does nothing.
                if (expr.Length > 0 && (char.IsDigit(expr[expr.Length - 1]) || expr[expr.Length - 1] == ')')) expr += "%";
            }
            // 括弧
            else if (key == '(')
            {
                if (justEvaluated) { expr = ""; justEvaluated = false; }
                expr += "(";
            }
            else if (key == ')')
            {
                // Counts "(" minus ")". A ")" is added only while one is unmatched and the last
                // character is an operand, so "(3+" followed by ) is ignored.
                int depth = 0;
                foreach (char ch in expr) { if (ch == '(') depth++; else if (ch == ')') depth--; }
                if (depth > 0 && expr.Length > 0 && !IsOp(expr[expr.Length - 1]) && expr[expr.Length - 1] != '(') expr += ")";
            }
            Redraw();
        }

        // 打ち込んだ文字1つを受け取る。認めた記号なら true
        public bool TypeChar(char c)
        {
            // Accepts both the ASCII and the full-width equals sign.
            if (c == '=' || c == '\uFF1D') { Press("="); return true; }
            // 全角の演算記号なども使えるように、打つ前に半角へそろえる
            string s = CalcEngine.Normalize(c.ToString());
            // If Normalize does not yield exactly one character, the key is rejected, except for
            // ASCII and full-width commas, which are swallowed as handled.
            if (s.Length != 1) return c == ',' || c == '\uFF0C';
            c = s[0];
            switch (c)
            {
                case '0': case '1': case '2': case '3': case '4':
                case '5': case '6': case '7': case '8': case '9':
                case '+': case '-': case '*': case '/': case '%': case '(': case ')': case '.':
                    Press(c.ToString()); return true;
                case '=': Press("="); return true;
                // x and X act as the multiply key.
                case 'x': case 'X': Press("*"); return true;
                case ',': return true;        // 入力にカンマは使わない（貼るときだけ付ける）
            }
            return false;
        }

        /// <summary>
        /// True only when there is neither an expression nor a kept answer.
        /// </summary>
        public bool IsEmpty { get { return expr.Length == 0 && !hasResult; } }

        public void SetCommas(bool on)
        {
            commas = on;
            bComma.Checked = on;
            bComma.Invalidate();
        }

        public void Clear()
        {
            expr = ""; justEvaluated = false; hasResult = false; error = null;
            Redraw();
        }

        void Backspace()
        {
            // After =, backspace edits the answer in its expression form, so an answer of 1230
            // becomes "123".
            if (justEvaluated) { justEvaluated = false; expr = ResultAsExpr(); }
            if (expr.Length > 0) expr = expr.Substring(0, expr.Length - 1);
            Redraw();
        }

        // その場の答えを、そのまま続けて計算できる式にする
        string ResultAsExpr()
        {
            if (!hasResult) return "";
            // The exact flag reports whether the decimal text holds the value in full at
            // CalcEngine.DisplayDecimals digits.
            bool exact; string s = lastResult.ToDecimalString(CalcEngine.DisplayDecimals, out exact);
            // A negative answer is wrapped, as in "(-5)", so that an operator typed next applies
            // to the whole number.
            if (exact) return s.StartsWith("-") ? "(" + s + ")" : s;
            // A value that the decimal text cannot hold exactly is carried as a fraction, such as
            // "(1/3)", so continuing from it loses no precision.
            return "(" + lastResult.Num.ToString() + "/" + lastResult.Den.ToString() + ")";
        }

        void Evaluate()
        {
            // A second = or an = on an empty expression does nothing.
            if (justEvaluated || expr.Length == 0) return;
            int depth = 0; foreach (char c in expr.TrimEnd('+', '-', '*', '/', '(')) { if (c == '(') depth++; else if (c == ')') depth--; }
            // Trailing operators and "(" are dropped before closing, as in the preview, so "5+(3*"
            // becomes "5+(3" and then "5+(3)", and "5+(" becomes "5". A lone "-" trims to empty and
            // is passed to the engine as is.
            string e = expr.TrimEnd('+', '-', '*', '/', '(') + new string(')', Math.Max(0, depth));
            try
            {
                Fraction v = CalcEngine.Evaluate(e);
                // expr and the result fields change only on success. On a CalcException, the typed
                // expression stays and error holds the message.
                expr = e;                      // 足りない ) を補った式を残す
                lastResult = v; hasResult = true; justEvaluated = true;
                bool exact;
                string disp = CalcEngine.Format(v, true, out exact);
                // The history entry holds the pretty expression, the comma display text with ≈
                // when rounded, and the paste text under the current comma setting.
                historyItems.Insert(0, new string[] { CalcEngine.Pretty(expr), (exact ? "" : "≈") + disp, ResultText(v) });
                historyValues.Insert(0, v);
                // Drops the oldest entry from both lists so they stay the same length.
                if (historyItems.Count > 100) { historyItems.RemoveAt(historyItems.Count - 1); historyValues.RemoveAt(historyValues.Count - 1); }
                RefreshHistory();
                string result = ResultText(v);
                // The answer is put on the clipboard only; it is not pasted.
                if (CopyText != null) CopyText(result);
                Say("＝ 答え「" + result + "」をコピーしました" + (exact ? "（Ctrl+V で貼れます）" : "（割り切れないため小数" + CalcEngine.DisplayDecimals + "桁で四捨五入）"), true);
            }
            catch (CalcException ex) { error = ex.Message; }
            Redraw();
        }

        // 貼り付け用の文字（カンマ設定を反映）
        string ResultText(Fraction v) { bool exact; return CalcEngine.Format(v, commas, out exact); }

        // 表示用：式テープ（小さい字）＋答え（大きい字）。err が付くと答えの代わりに赤でエラー
        public void GetDisplay(out string exprText, out string resultText, out bool isPreview, out string err)
        {
            err = error;
            // After evaluation, the tape ends with " =" to show that it is finished.
            exprText = expr.Length == 0 ? "" : CalcEngine.Pretty(expr) + (justEvaluated ? " =" : "");
            isPreview = !justEvaluated;
            resultText = "0";
            if (justEvaluated && hasResult)
            {
                bool exact; string s = CalcEngine.Format(lastResult, true, out exact);
                resultText = (exact ? "" : "≈") + s; return;
            }
            if (expr.Length == 0) return;
            // A lone number, including one with a leading minus, shows only as the big line with
            // commas. For example, "-1234.5" shows as "-1,234.5".
            if (!HasOperator(expr)) { exprText = ""; isPreview = false; resultText = FormatTyped(expr); return; } // 数字だけ：そのままカンマ表示
            // 不完全な入力（末尾の演算記号・足りない ）を片付けて、答えの先読み）
            string preview = expr.TrimEnd('+', '-', '*', '/', '(');
            int depth = 0; foreach (char c in preview) { if (c == '(') depth++; else if (c == ')') depth--; }
            preview += new string(')', Math.Max(0, depth));
            try
            {
                // Input such as "-(" trims to nothing, so the result line keeps "0".
                if (preview.Length > 0)
                {
                    bool exact; string s = CalcEngine.Format(CalcEngine.Evaluate(preview), true, out exact);
                    resultText = (exact ? "" : "≈") + s;
                }
            }
            catch (CalcException) { resultText = ""; }
        }

        void Redraw()
        {
            display.Invalidate();
            if (rateBar != null) rateBar.UpdateValues();
        }

        // ---- 入金額の受け渡し ----

        // 式に打ち込んだ値。確定直後なら答え
        public bool TryCurrentValue(out Fraction v)
        {
            // Returns false with 0 when there is nothing usable to evaluate or the evaluation
            // fails.
            v = Fraction.FromInt(0);
            if (justEvaluated && hasResult) { v = lastResult; return true; }
            if (expr.Length == 0) return false;
            string e = expr.TrimEnd('+', '-', '*', '/', '(');
            int depth = 0; foreach (char c in e) { if (c == '(') depth++; else if (c == ')') depth--; }
            e += new string(')', Math.Max(0, depth));
            if (e.Length == 0 || e == "-") return false;
            try { v = CalcEngine.Evaluate(e); return true; }
            catch (CalcException) { return false; }
        }

        // 取り込んだ入金額を、そのまま続けて計算できる式として置く
        public void FeedAmount(Fraction amount, string code)
        {
            // The amount is written as decimal text and the exact flag is not used, so a value
            // that does not end within DisplayDecimals digits is rounded here.
            bool exact; expr = amount.ToDecimalString(CalcEngine.DisplayDecimals, out exact);
            justEvaluated = false; hasResult = false; error = null;
            if (Settings != null)
            {
                // A known code other than JPY becomes the rate currency, with conversion toward
                // yen. JPY switches the direction toward the foreign currency, and an unknown code
                // leaves the settings alone. The change event fires in every case where Settings
                // is set.
                if (code != "JPY" && Currency.Find(code) != null)
                {
                    Settings.RateCurrency = code;
                    Settings.RateToForeign = false;
                }
                else if (code == "JPY") Settings.RateToForeign = true;
                if (RateSettingsChanged != null) RateSettingsChanged();
            }
            Redraw();
            // Runs after Redraw so the rate bar controls show the settings that were just written.
            if (rateBar != null) rateBar.SyncControls();
        }

        public bool RateEnabled { get { return Settings != null && Settings.RateEnabled; } }
        /// <summary>
        /// DoLayout re-reads rateBar.WantedHeight, so a rate change can resize the keypad.
        /// </summary>
        internal void OnRateChanged() { if (RateSettingsChanged != null) RateSettingsChanged(); DoLayout(); Redraw(); }
        internal void OnRateFee() { if (RateFeeRequested != null) RateFeeRequested(); }
        internal void OnRateRefresh() { if (RateRefreshRequested != null) RateRefreshRequested(); }
        internal void OnRateDeliver(string text, string what) { Deliver(text, what); }
        internal bool CommasOn { get { return commas; } }

        public void RefreshRates()      // レートバーの表示を取り直す
        {
            if (rateBar != null) { rateBar.SyncControls(); rateBar.UpdateValues(); }
            DoLayout();
        }

        static bool HasOperator(string e)
        {
            for (int i = 0; i < e.Length; i++)
            {
                char c = e[i];
                // A leading '-' is a sign, so "-5" has no operator, while "5%" or "-5-2" does.
                if (i == 0 && c == '-') continue;
                if (c == '+' || c == '-' || c == '*' || c == '/' || c == '%' || c == '(' || c == ')') return true;
            }
            return false;
        }

        // 入力途中の数値を、3桁ごとのカンマ付きにする
        static string FormatTyped(string s)
        {
            // For example, "1234567.89" becomes "1,234,567.89" and ".5" becomes "0.5"; the
            // fraction part is never grouped.
            bool neg = s.StartsWith("-");
            if (neg) s = s.Substring(1);
            int dot = s.IndexOf('.');
            string iPart = dot < 0 ? s : s.Substring(0, dot);
            string frac = dot < 0 ? "" : s.Substring(dot);
            if (iPart.Length == 0) iPart = "0";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int k = 0; k < iPart.Length; k++)
            {
                // A comma goes before position k whenever the number of digits left from k is a
                // multiple of 3.
                if (k > 0 && (iPart.Length - k) % 3 == 0) sb.Append(',');
                sb.Append(iPart[k]);
            }
            return (neg ? "-" : "") + sb.ToString() + frac;
        }

        void RefreshHistory()
        {
            List<RowItem> rows = new List<RowItem>();
            for (int i = 0; i < historyItems.Count; i++)
            {
                // Row keys are numbered from 1, newest first, and the -1 passed to SetRows marks
                // no selection.
                RowItem row = new RowItem(); row.Key = (i + 1).ToString();
                row.Text = historyItems[i][0] + " = " + historyItems[i][1];
                rows.Add(row);
            }
            history.SetRows(rows, -1);
        }

        // --- コピー行 ---

        bool Current(out string exprText, out string resultText)
        {
            exprText = null; resultText = null;
            Fraction v;
            if (justEvaluated && hasResult) v = lastResult;
            else
            {
                if (expr.Length == 0) return false;
                string e = expr.TrimEnd('+', '-', '*', '/', '(');
                int depth = 0; foreach (char c in e) { if (c == '(') depth++; else if (c == ')') depth--; }
                e += new string(')', Math.Max(0, depth));
                // On success, the tidied expression with its closing parentheses replaces expr, so
                // later copies show the same text. Errors are only reported through Say and are
                // not stored in error.
                try { v = CalcEngine.Evaluate(e); expr = e; }
                catch (CalcException ex) { Say(ex.Message, true); return false; }
            }
            exprText = CalcEngine.Pretty(expr);
            resultText = ResultText(v);
            return true;
        }

        public void CopyResult() { string e, r; if (Current(out e, out r)) Deliver(r, "答え"); }
        public void CopyExpr() { string e, r; if (Current(out e, out r)) Deliver(e, "式"); }
        public void CopyBoth() { string e, r; if (Current(out e, out r)) Deliver(e + " = " + r, "式＝答え"); }

        void Deliver(string text, string what)
        {
            if (DeliverText != null) DeliverText(text);
            // Status messages cut the delivered text to 30 characters plus an ellipsis.
            Say(what + "「" + (text.Length > 30 ? text.Substring(0, 30) + "…" : text) + "」を貼り付けました", true);
        }
        void Say(string msg, bool strong) { if (Status != null) Status(msg, strong); }

        void ShowHistoryMenu(int i, Point screen)
        {
            if (i < 0 || i >= historyItems.Count) return;
            // The entry and its value are captured when the menu opens, so the menu actions do not
            // reread the lists by index.
            string[] h = historyItems[i];
            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add("答えを貼る", null, delegate { Deliver(h[2], "答え"); });
            m.Items.Add("式を貼る", null, delegate { Deliver(h[0], "式"); });
            m.Items.Add("式＝答え を貼る", null, delegate { Deliver(h[0] + " = " + h[2], "式＝答え"); });
            m.Items.Add(new ToolStripSeparator());
            Fraction hv = historyValues[i];
            m.Items.Add("この答えから続けて計算", null, delegate {
                // justEvaluated stays false, so the next digit is appended to the answer instead
                // of replacing it.
                lastResult = hv; hasResult = true; justEvaluated = false;
                expr = ResultAsExpr();
                Redraw();
            });
            m.Items.Add("履歴を消す", null, delegate { historyItems.Clear(); historyValues.Clear(); RefreshHistory(); });
            AppleMenuRenderer.Style(m.Items);
            // Disposal is queued with BeginInvoke so it runs after the Closed event has finished,
            // not inside the menu's own handler.
            m.Closed += delegate { BeginInvoke(new Action(m.Dispose)); };
            m.Show(screen);
        }

        // ==== 表示部 ====
        // 上＝入力中の式（小さい字）、下＝答え（大きい字）。上をクリックで式、下をクリックで答えを貼る
        // 答えがその場の見込み値のときは、前に「= 」を付けて薄い色で表示する
        class CalcDisplay : Control
        {
            readonly CalcPanel owner;
            public CalcDisplay(CalcPanel o)
            {
                owner = o;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
            }
            protected override void OnMouseUp(MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                // The top 40% copies the expression and the rest copies the answer, which roughly
                // matches the 38% band that OnPaint gives the tape.
                if (e.Y < Height * 40 / 100) owner.CopyExpr(); else owner.CopyResult();
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(Theme.Back);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle box = new Rectangle(4, 4, Width - 9, Height - 8);
                using (GraphicsPath path = FlatBtn.Round(box, Theme.P.Pixel ? 4 : 8))
                {
                    using (SolidBrush f = new SolidBrush(Theme.RowA)) g.FillPath(f, path);
                    using (Pen p = new Pen(Theme.Line, Theme.P.Pixel ? 2 : 1)) g.DrawPath(p, path);
                }
                string exprText, resultText, err; bool isPreview;
                owner.GetDisplay(out exprText, out resultText, out isPreview, out err);
                TextFormatFlags fmt = TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
                Rectangle ru = new Rectangle(box.X + 8, box.Y + 2, box.Width - 16, box.Height * 38 / 100);
                Rectangle rl = new Rectangle(box.X + 8, ru.Bottom, box.Width - 16, box.Bottom - ru.Bottom - 2);
                string et = exprText;
                // Drops three leading characters behind an ellipsis until the tape fits. Because
                // the second pass also removes the earlier ellipsis, the text keeps exactly one
                // ellipsis. The loop stops at one character or when the text no longer changes.
                while (et.Length > 1)
                {
                    Size s = TextRenderer.MeasureText(et, Theme.SmallFont);
                    if (s.Width <= ru.Width) break;
                    string shorter = "…" + et.Substring(Math.Min(et.Length - 1, 3));
                    if (shorter == et) break;
                    et = shorter;
                }
                TextRenderer.DrawText(g, et, Theme.SmallFont, ru, Theme.SubText, fmt);
                string line = err ?? resultText;
                // Errors use the warning color; a preview next to a non-empty tape is dimmed, and
                // a finished answer or a lone number uses the normal text color.
                Color color = err != null ? Dq.Warn : (isPreview && exprText.Length > 0 ? Theme.SubText : Theme.Text);
                float size = 18 * Theme.Scale;
                using (Font f = new Font(Theme.Family, size))
                {
                    Font useF = f;
                    // Shrinks the font one point at a time until the line fits, down to a floor of
                    // 7. Intermediate fonts are disposed, and f itself is disposed by the using
                    // block.
                    while (TextRenderer.MeasureText(line, useF).Width > rl.Width && size > 7)
                    {
                        size -= 1;
                        if (useF != f) useF.Dispose();
                        useF = new Font(Theme.Family, size);
                    }
                    // The "= " prefix marks a live preview; it is left off for errors, empty lines
                    // and finished answers.
                    TextRenderer.DrawText(g, ((isPreview && exprText.Length > 0 && err == null && line.Length > 0 ? "= " : "") + line), useF, rl, color, fmt | TextFormatFlags.EndEllipsis);
                    if (useF != f) useF.Dispose();
                }
            }
        }
    }
}
