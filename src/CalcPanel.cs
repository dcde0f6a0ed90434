/*
 * A calculator panel that builds an expression string key by key, evaluates it to an exact
 * Fraction through CalcEngine, and hands the expression or answer text out through events instead
 * of pasting anything itself. Keypad clicks go to Press, and TypeChar maps typed characters onto
 * it. Every edit ends in Redraw, which repaints CalcDisplay (which pulls its text from GetDisplay)
 * and refreshes the rate bar. The fields expr, justEvaluated, lastResult, hasResult and error are
 * shared by all of these, and justEvaluated decides whether the next key starts a new expression
 * or continues from the last answer. Evaluation, preview, copying and TryCurrentValue all drop
 * trailing operators and "(" and close open parentheses before evaluating, so they agree on what
 * an unfinished expression means.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Numerics;
using System.Windows.Forms;

namespace ClipStock
{
    /// <summary>計算機。表示そのものが「いま貼り付けようとしている内容」で、
    /// 答えを押せば 式／答え／式＝答え を貼り付けられる（カンマの有無も切替可）。
    /// 0.1＋0.2 を小数じゃなく有理数で計算する（割り切れない時だけ表示で四捨五入）。<br/>
    /// 下に通貨換算の帯と計算の履歴を置く。</summary>
    public class CalcPanel : Panel
    {
        /// <summary>
        /// Raised by Deliver, which then reports the pasted text through Status.
        /// </summary>
        public event Action<string> DeliverText;     // 式／答えの貼り付け
        public event Action<string, bool> Status;    // フッター
        /// <summary>
        /// Raised only by Evaluate, with the answer formatted using the current comma setting.
        /// </summary>
        public event Action<string> CopyText;         // 計算した「答え」だけ静かにコピー（貼り付けない）
        public event Action RateSettingsChanged;      // 通貨換算の設定が変わった
        public event Action RateFeeRequested;         // 手数料の値を入れてもらう
        public event Action RateRefreshRequested;     // 為替レートの更新
        /// <summary>
        /// May be null; FeedAmount and RateEnabled check it before use.
        /// </summary>
        public AppSettings Settings;                  // 通貨換算の設定（App から渡す）
        RateBar rateBar;                              // 通貨換算の帯

        // ---- 状態 ----
        string expr = "";               // 入力中の式（正規化済み）
        /// <summary>
        /// True right after a successful "=". A digit, "." or "(" then starts a new expression,
        /// while an operator, "%" or backspace continues from the answer through ResultAsExpr.
        /// </summary>
        bool justEvaluated = false;
        Fraction lastResult;            // 直近の結果（有理数）
        /// <summary>
        /// Guards lastResult; Clear and FeedAmount reset it so a stale value is never shown or
        /// reused.
        /// </summary>
        bool hasResult = false;
        /// <summary>
        /// Cleared at the start of every Press and set only when Evaluate catches a CalcException;
        /// GetDisplay shows it in place of the result.
        /// </summary>
        string error = null;            // 直近の計算エラー
        /// <summary>
        /// Affects only text handed out through ResultText. The on-screen result always uses
        /// separators because it calls Format with true.
        /// </summary>
        bool commas = false;

        // ---- 表示 ----
        readonly CalcDisplay display;   // 式と結果を描く面（クリックで式／答えを貼る）

        // ---- 下の操作帯：貼り付けの3ボタンとカンマ（電卓本体から分けた）----
        readonly FlowLayoutPanel copyBar;
        readonly FlatBtn bResult, bExpr, bBoth, bComma;

        // ---- 電卓のキー ----
        readonly Panel keypad;
        /// <summary>
        /// Filled in the same row-major order as KeyLayout; LayoutKeys derives each key's row and
        /// column from its index.
        /// </summary>
        readonly List<CalcKey> keys = new List<CalcKey>();

        public CalcPanel()
        {
            // Takes this panel as owner so it can read GetDisplay and call CopyExpr or CopyResult
            // when clicked.
            display = new CalcDisplay(this) { Dock = DockStyle.Top };

            copyBar = new FlowLayoutPanel { Dock = DockStyle.Top, WrapContents = false, Padding = new Padding(4, 3, 0, 0) };
            bResult = new FlatBtn(Lang.T("結果を貼る"));
            bResult.Click += (s, e) => CopyResult();
            bExpr = new FlatBtn(Lang.T("式を貼る"));
            bExpr.Click += (s, e) => CopyExpr();
            bBoth = new FlatBtn(Lang.T("式＝結果"));
            bBoth.Click += (s, e) => CopyBoth();
            bComma = new FlatBtn(Lang.T("3桁,"));
            bComma.Toggle = true;
            bComma.Checked = commas;
            // The toggle flips Checked before Click runs, so commas copies the new state.
            bComma.Click += (s, e) => { commas = bComma.Checked; Say(commas ? Lang.T("貼り付けるとき 3桁ごとにカンマを付けます（1,234）") : Lang.T("貼り付けるとき カンマを付けません（1234）"), false); };
            copyBar.Controls.AddRange(new Control[] { bResult, bExpr, bBoth, bComma });
            var barTips = new ToolTip();
            barTips.SetToolTip(bResult, Lang.T("答えを貼り付け（Ctrl+C でコピーだけ）"));
            barTips.SetToolTip(bExpr, Lang.T("式を貼り付け"));
            barTips.SetToolTip(bBoth, Lang.T("「式 ＝ 答え」を貼り付け"));
            barTips.SetToolTip(bComma, Lang.T("貼り付ける数字に 3桁ごとのカンマを付ける"));

            keypad = new Panel { Dock = DockStyle.Top };
            for (int r = 0; r < KeyLayout.GetLength(0); r++)
                for (int c = 0; c < KeyLayout.GetLength(1); c++)
                {
                    // Copied into a loop-local variable so each handler captures its own label.
                    // The ×, ÷ and − labels are mapped to ASCII operators by Press.
                    string t = KeyLayout[r, c];
                    var k = new CalcKey(t);
                    k.Click += delegate { Press(t); };
                    keypad.Controls.Add(k);
                    keys.Add(k);
                }
            // 大きさが変わったらキーを並べ直す
            keypad.Resize += delegate { LayoutKeys(); };

            // 履歴：式＝答えの1行で、クリックで答えを貼る
            history = new ClipList();
            history.Dock = DockStyle.Fill;
            history.EmptyText = Lang.T("計算した式がここにたまります\nクリックで答えを貼り付け");
            history.RowClicked += delegate(object s, RowEventArgs e)
            {
                // Each history row holds the pretty expression, the displayed result and the paste
                // text, in that order. A click pastes the paste text, whose separators follow the
                // comma setting at the time of evaluation.
                if (e.Index >= 0 && e.Index < historyItems.Count) Deliver(historyItems[e.Index][2], Lang.T("答え"));
            };
            history.RowRightClicked += delegate(object s, RowEventArgs e) { ShowHistoryMenu(e.Index, history.PointToScreen(e.Location)); };

            rateBar = new RateBar(this) { Dock = DockStyle.Top };
            // With Top docking, later-added controls sit higher, so from top to bottom the panel
            // shows display, copy bar, keypad, rate bar, then history.
            this.Controls.Add(history);        // Fill なので先に足して残りを埋める
            this.Controls.Add(rateBar);
            this.Controls.Add(keypad);
            this.Controls.Add(copyBar);
            this.Controls.Add(display);
            this.Resize += delegate { DoLayout(); };
            // Runs after rateBar is created, so its theme is applied too.
            ApplyTheme();
        }
        readonly ClipList history;
        /// <summary>
        /// Index-aligned with historyValues. Both are inserted at 0 and trimmed together, so row i
        /// in one list matches row i in the other.
        /// </summary>
        readonly List<string[]> historyItems = new List<string[]>();
        readonly List<Fraction> historyValues = new List<Fraction>();

        public void ApplyTheme()
        {
            this.BackColor = Theme.Back;
            copyBar.BackColor = Theme.Header;
            keypad.BackColor = Theme.Back;
            display.BackColor = Theme.Back;
            if (rateBar != null) rateBar.ApplyTheme();
            // Invalidate(true) also repaints every child of each control.
            foreach (Control c in this.Controls) c.Invalidate(true);
        }

        /// <summary>
        /// Display and copy bar get fixed scaled heights, and the rate bar chooses its own. The
        /// keypad takes a share of what is left.
        /// </summary>
        void DoLayout()
        {
            display.Height = Theme.Px(66);
            copyBar.Height = Theme.Px(28);
            rateBar.Height = rateBar.WantedHeight;
            int rest = Math.Max(0, this.Height - display.Height - copyBar.Height - rateBar.Height);
            // Each key is 55% of the remaining height split over five rows, clamped between Px(26)
            // and Px(42). For example, rest 300 gives 300*55/100 = 165, then 165/5 = 33, which is
            // kept if it lies inside those bounds.
            int keyH = Math.Max(Theme.Px(26), Math.Min(Theme.Px(42), rest * 55 / 100 / 5));
            keypad.Height = keyH * 5 + 8;       // 一番下のキーの下に少し空け
            LayoutKeys();
        }

        // 電卓のキーの並び（5行×4列）
        static readonly string[,] KeyLayout = new string[,]
        {
            {"C","⌫","%","÷"},
            {"7","8","9","×"},
            {"4","5","6","−"},
            {"1","2","3","+"},
            {"0","00",".","="}
        };

        void LayoutKeys()
        {
            int cols = 4, rows = 5, gap = Math.Max(3, Theme.Px(4));
            // A 4px margin on each side and 3px at top and bottom. For example, width 308 with gap
            // 4 gives w = 300 and cw = (300-12)/4 = 72. Pixels lost to integer division stay at
            // the right edge.
            int w = keypad.ClientSize.Width - 8;
            int h = keypad.ClientSize.Height - 6;
            int cw = (w - gap * (cols - 1)) / cols;
            int ch = (h - gap * (rows - 1)) / rows;
            for (int i = 0; i < keys.Count; i++)
            {
                int r = i / cols, c = i % cols;
                keys[i].Bounds = new Rectangle(4 + c * (cw + gap), 3 + r * (ch + gap), cw, ch);
            }
        }

        // =====================  入力  =====================

        static bool IsOp(char c) { return c == '+' || c == '-' || c == '*' || c == '/'; }

        public void Press(string t)
        {
            // Clearing here makes a failed "=" message disappear on the next key.
            error = null;
            switch (t)
            {
                case "C": Clear(); return;
                case "⌫": Backspace(); return;
                case "=": Evaluate(); return;
                // expr stores only ASCII operators, so the display symbols are translated before
                // any rule below checks them.
                case "×": t = "*"; break;
                case "÷": t = "/"; break;
                case "−": t = "-"; break;
            }
            // Checked after C, ⌫ and = have returned, so those keys still work on an over-long
            // expression.
            if (expr.Length > 300) { Say(Lang.T("式が長すぎます"), true); return; }
            // "00" also starts with a digit, so it is appended whole.
            char key = t[0];
            if (char.IsDigit(key))
            {
                if (justEvaluated) { expr = ""; justEvaluated = false; }
                expr += t;
            }
            else if (key == '.')
            {
                if (justEvaluated) { expr = ""; justEvaluated = false; }
                // いま打ち込んでいる数に . があれば追加しない
                int j = expr.Length - 1;
                while (j >= 0 && char.IsDigit(expr[j])) j--;
                // Scans back over the digits of the number being typed. "12.5" stops on '.' and
                // adds nothing, while "1.5+2" stops on '+' and allows a point.
                if (j >= 0 && expr[j] == '.') return;
                // A point with no digit before it gets a leading zero: "3+" becomes "3+0.".
                expr += (expr.Length == 0 || !char.IsDigit(expr[expr.Length - 1])) ? "0." : ".";
            }
            else if (IsOp(key))
            {
                // An operator after "=" continues from the answer, for example "(1/3)" followed by
                // "*".
                if (justEvaluated) { expr = ResultAsExpr(); justEvaluated = false; }
                // On an empty expression only a minus sign, as the sign of a number, is accepted.
                if (expr.Length == 0) { if (key == '-') expr = "-"; Redraw(); return; }
                char last = expr[expr.Length - 1];
                if (IsOp(last))
                {
                    // 2つ目の演算子は末尾の演算子を置き換える（ただし × ÷ の後の - は符号として足す）
                    if (key == '-' && (last == '*' || last == '/')) { expr += "-"; }
                    else
                    {
                        // Stripping every trailing operator turns "5*-" plus "+" into "5+". If
                        // nothing is left but a leading sign, expr becomes empty, and only "-" can
                        // start it again. After "(" only the sign stays, so "(-" keeps its minus.
                        if (key != '-' && expr.TrimEnd('+', '-', '*', '/').EndsWith("(")) return;
                        expr = expr.TrimEnd('+', '-', '*', '/');
                        if (expr.Length == 0) { if (key == '-') expr = "-"; Redraw(); return; }
                        expr += key;
                    }
                }
                else
                {
                    // After "(" only a sign may follow; "(+" and "(*" are refused.
                    if (last == '(' && key != '-') return;
                    expr += key;
                }
            }
            else if (key == '%')
            {
                if (justEvaluated) { expr = ResultAsExpr(); justEvaluated = false; }
                // "%" attaches only to a number or a closing parenthesis, so "5+%" is refused.
                if (expr.Length > 0 && (char.IsDigit(expr[expr.Length - 1]) || expr[expr.Length - 1] == ')'))
                    expr += "%";
            }
            else if (key == '(')
            {
                if (justEvaluated) { expr = ""; justEvaluated = false; }
                expr += "(";
            }
            else if (key == ')')
            {
                // Net count of open parentheses. ")" is added only when one is unmatched and the
                // last character can end an operand: "(2+3" becomes "(2+3)", but "(2+" is left
                // unchanged.
                int depth = 0;
                foreach (char c in expr) { if (c == '(') depth++; else if (c == ')') depth--; }
                if (depth > 0 && expr.Length > 0 && !IsOp(expr[expr.Length - 1]) && expr[expr.Length - 1] != '(')
                    expr += ")";
            }
            Redraw();
        }

        /// <summary>キー入力。処理したら true。</summary>
        public bool TypeChar(char c)
        {
            // Both the ASCII and the full-width equals sign evaluate.
            if (c == '=' || c == '＝') { Press("="); return true; }
            // Normalize maps the typed character; only a single-character result is used as a key.
            string s = CalcEngine.Normalize(c.ToString());
            if (s.Length == 1)
            {
                c = s[0];
                switch (c)
                {
                    case '0': case '1': case '2': case '3': case '4':
                    case '5': case '6': case '7': case '8': case '9':
                    case '+': case '-': case '*': case '/': case '%': case '(': case ')': case '.':
                        Press(c.ToString()); return true;
                    case '=': Press("="); return true;
                    case 'x': case 'X': Press("*"); return true;
                    // A typed comma is accepted but ignored, so thousands separators typed by hand
                    // do not reach the expression.
                    case ',': return true;
                }
            }
            else if (c == ',' || c == '，') return true;
            // False lets the caller handle any other key.
            return false;
        }

        /// <summary>
        /// True only with no expression and no kept answer; history does not count.
        /// </summary>
        public bool IsEmpty { get { return expr.Length == 0 && !hasResult; } }

        /// <summary>カンマ表示（復元時は SetCommas で。購読する前のコードが呼ぶので Redraw しない）。</summary>
        public void SetCommas(bool on)
        {
            commas = on;
            bComma.Checked = on;
            // Repaints only the button; the display is left alone, as the summary requires.
            bComma.Invalidate();
        }
        /// <summary>
        /// History is kept; only the current expression and answer are reset.
        /// </summary>
        public void Clear() { expr = ""; justEvaluated = false; hasResult = false; error = null; Redraw(); }

        void Backspace()
        {
            // After "=", the answer becomes editable text first. For example, an answer of 1.5
            // becomes "1.5" and then "1.".
            if (justEvaluated) { justEvaluated = false; expr = ResultAsExpr(); }
            if (expr.Length > 0) expr = expr.Substring(0, expr.Length - 1);
            Redraw();
        }

        /// <summary>
        /// Converts the last answer into text that can start a new expression.
        /// </summary>
        string ResultAsExpr()
        {
            if (!hasResult) return "";
            bool exact;
            string s = lastResult.ToDecimalString(CalcEngine.DisplayDecimals, out exact);
            // Negative answers are bracketed so a following operator reads correctly: -2 becomes
            // "(-2)", and then "*" gives "(-2)*".
            if (exact) return s.StartsWith("-") ? "(" + s + ")" : s;
            // When ToDecimalString reports the decimal as not exact, the fraction itself is
            // written out, for example "(1/3)", so continuing keeps the exact value.
            return "(" + lastResult.Num.ToString() + "/" + lastResult.Den.ToString() + ")";
        }

        // =====================  計算  =====================

        void Evaluate()
        {
            // Pressing "=" again after an answer does nothing.
            if (justEvaluated || expr.Length == 0) return;
            // 未完結の括弧を閉じてから計算
            int depth = 0;
            foreach (char c in expr.TrimEnd('+', '-', '*', '/', '(')) { if (c == '(') depth++; else if (c == ')') depth--; }
            // Trailing operators and "(" are dropped and open parentheses are closed, so "(2+3*"
            // is evaluated as "(2+3)" and "5+(" as "5".
            string e = expr.TrimEnd('+', '-', '*', '/', '(') + new string(')', Math.Max(0, depth));
            try
            {
                // If this throws, expr is left as typed and only error is set.
                Fraction r = CalcEngine.Evaluate(e);
                // The completed form replaces expr, so "(2+3*" is shown as "(2+3) =".
                expr = e;
                lastResult = r; hasResult = true; justEvaluated = true;
                bool exact;
                string disp = CalcEngine.Format(r, true, out exact);
                historyItems.Insert(0, new string[] { CalcEngine.Pretty(expr), (exact ? "" : "≈") + disp, ResultText(r) });
                historyValues.Insert(0, r);
                // Only the newest 100 rows are kept; the oldest entry is removed from both lists.
                if (historyItems.Count > 100) { historyItems.RemoveAt(historyItems.Count - 1); historyValues.RemoveAt(historyValues.Count - 1); }
                RefreshHistory();
                // 答えは貼り付けずにコピーだけしておく
                string outText = ResultText(r);
                // The answer is only copied here; pasting happens through DeliverText.
                if (CopyText != null) CopyText(outText);
                Say(Lang.T("＝ 答え「") + outText + Lang.T("」をコピーしました") + (exact ? Lang.T("（Ctrl+V で貼れます）") : Lang.T("（割り切れないため小数") + CalcEngine.DisplayDecimals + Lang.T("桁で四捨五入）")), true);
            }
            catch (CalcException ex)
            {
                error = ex.Message;
            }
            Redraw();
        }

        /// <summary>
        /// The exact flag is discarded; this is text to hand out, and the comma setting applies.
        /// </summary>
        string ResultText(Fraction v)
        {
            bool exact;
            return CalcEngine.Format(v, commas, out exact);
        }

        // =====================  表示用テキスト（面が描くのに使う）  =====================

        /// <summary>面に出す4つ組：<br/>
        ///   exprText＝式（空なら式の行を出さない）／resultText＝結果（空なら "0"）／isPreview＝結果が「これから計算される値」か／err＝計算エラー。<br/>
        ///   演算子のない入力は式の行を出さず、3桁区切りにして結果の行に出す。</summary>
        public void GetDisplay(out string exprText, out string resultText, out bool isPreview, out string err)
        {
            err = error;
            // " =" marks an expression that has been evaluated.
            exprText = expr.Length == 0 ? "" : (CalcEngine.Pretty(expr) + (justEvaluated ? " =" : ""));
            isPreview = !justEvaluated;
            resultText = "0";
            if (justEvaluated && hasResult)
            {
                bool exact; string disp = CalcEngine.Format(lastResult, true, out exact);
                resultText = (exact ? "" : "≈") + disp;
                return;
            }
            if (expr.Length == 0) return;
            // A bare number is shown in the result line with separators. For example, "-1234.5"
            // shows as "-1,234.5".
            if (!HasOperator(expr))
            {
                exprText = "";
                isPreview = false;
                resultText = FormatTyped(expr);
                return;
            }
            // Like Evaluate, the preview trims a trailing "(". A preview that fails shows an empty
            // result rather than an error.
            string trimmed = expr.TrimEnd('+', '-', '*', '/', '(');
            int depth = 0;
            foreach (char c in trimmed) { if (c == '(') depth++; else if (c == ')') depth--; }
            trimmed += new string(')', Math.Max(0, depth));
            // Leaves "0" when nothing remains after trimming, as with "(".
            try { if (trimmed.Length > 0) { bool exact; string disp = CalcEngine.Format(CalcEngine.Evaluate(trimmed), true, out exact); resultText = (exact ? "" : "≈") + disp; } }
            catch (CalcException) { resultText = ""; }
        }

        void Redraw()
        {
            display.Invalidate();
            // The rate bar converts the current value, so it refreshes on every change.
            if (rateBar != null) rateBar.UpdateValues();
        }

        // =====================  外部へ渡す値  =====================

        /// <summary>いまの式の値。<br/>
        ///   空は false／式が途中で切れていても括弧を閉じて計算する（Evaluate と同じ）。</summary>
        public bool TryCurrentValue(out Fraction v)
        {
            // The value is 0 when returning false.
            v = Fraction.FromInt(0);
            if (justEvaluated && hasResult) { v = lastResult; return true; }
            if (expr.Length == 0) return false;
            string trimmed = expr.TrimEnd('+', '-', '*', '/', '(');
            int depth = 0;
            foreach (char ch in trimmed) { if (ch == '(') depth++; else if (ch == ')') depth--; }
            trimmed += new string(')', Math.Max(0, depth));
            // A lone sign has no value.
            if (trimmed.Length == 0 || trimmed == "-") return false;
            try { v = CalcEngine.Evaluate(trimmed); return true; }
            catch (CalcException) { return false; }
        }

        /// <summary>数値を式の入力状態に置く。<br/>
        ///   code が外貨なら換算元をその通貨（外貨→円）に、JPY なら円→外貨にする。</summary>
        public void FeedAmount(Fraction amount, string code)
        {
            bool exact;
            // The exact flag is ignored, so expr holds the decimal string ToDecimalString gives at
            // DisplayDecimals places, even for a value that does not terminate.
            expr = amount.ToDecimalString(CalcEngine.DisplayDecimals, out exact);
            justEvaluated = false; hasResult = false; error = null;
            if (Settings != null)
            {
                // A code that Currency.Find does not know, other than JPY, leaves the direction
                // and currency unchanged.
                if (code != "JPY" && Currency.Find(code) != null)
                {
                    Settings.RateCurrency = code; Settings.RateToForeign = false;
                }
                else if (code == "JPY") Settings.RateToForeign = true;
                // Raised whenever Settings exists, even if nothing changed.
                if (RateSettingsChanged != null) RateSettingsChanged();
            }
            Redraw();
            if (rateBar != null) rateBar.SyncControls();
        }
        public bool RateEnabled { get { return Settings != null && Settings.RateEnabled; } }
        /// <summary>
        /// A rate setting change can change WantedHeight, hence the relayout.
        /// </summary>
        internal void OnRateChanged() { if (RateSettingsChanged != null) RateSettingsChanged(); DoLayout(); Redraw(); }
        internal void OnRateFee() { if (RateFeeRequested != null) RateFeeRequested(); }
        internal void OnRateRefresh() { if (RateRefreshRequested != null) RateRefreshRequested(); }
        internal void OnRateDeliver(string text, string what) { Deliver(text, what); }
        internal bool CommasOn { get { return commas; } }
        public void RefreshRates() { if (rateBar != null) { rateBar.SyncControls(); rateBar.UpdateValues(); } DoLayout(); }

        /// <summary>
        /// Draws the expression line and the result line, and turns a click into a copy.
        /// </summary>
        class CalcDisplay : Control
        {
            readonly CalcPanel owner;
            /// <summary>
            /// User-painted and double-buffered to avoid flicker while repainting on each key and
            /// resize.
            /// </summary>
            public CalcDisplay(CalcPanel o) { owner = o; SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Cursor = Cursors.Hand; }
            protected override void OnMouseUp(MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                // The top 40% roughly matches the expression line, which is 38% of the box, and
                // pastes the expression; anywhere lower pastes the answer.
                if (e.Y < Height * 40 / 100) owner.CopyExpr(); else owner.CopyResult();
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics; g.Clear(Theme.Back); g.SmoothingMode = SmoothingMode.AntiAlias;
                var box = new Rectangle(4, 4, Width - 9, Height - 8);
                using (GraphicsPath p = FlatBtn.Round(box, Theme.P.Pixel ? 4 : 8))
                {
                    using (var b = new SolidBrush(Theme.RowA)) g.FillPath(b, p);
                    using (var pen = new Pen(Theme.Line, Theme.P.Pixel ? 2f : 1f)) g.DrawPath(pen, p);
                }
                string exprText, resultText, err; bool isPreview;
                owner.GetDisplay(out exprText, out resultText, out isPreview, out err);
                var flags = TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                var exprR = new Rectangle(box.X + 8, box.Y + 2, box.Width - 16, box.Height * 38 / 100);
                var resR = new Rectangle(box.X + 8, exprR.Bottom, box.Width - 16, box.Bottom - exprR.Bottom - 2);
                string et = exprText;
                // Long expressions are cut from the left so the latest input stays visible. Each
                // pass drops the first three characters, including any earlier ellipsis, and puts
                // one ellipsis in front, down to two characters.
                while (et.Length > 2)
                {
                    Size sz = TextRenderer.MeasureText(et, Theme.SmallFont);
                    if (sz.Width <= exprR.Width) break;
                    et = Lang.T("…") + et.Substring(Math.Min(et.Length - 1, 3));
                }
                TextRenderer.DrawText(g, et, Theme.SmallFont, exprR, Theme.SubText, flags);
                string text = err != null ? err : resultText;
                // An error shows in the warning color; a live preview under an expression is
                // dimmed; a bare number or final answer uses normal text.
                Color col = err != null ? Dq.Warn : (isPreview && exprText.Length > 0 ? Theme.SubText : Theme.Text);
                float fs = 18f * Theme.Scale;
                using (var f = new Font(Theme.Family, fs))
                {
                    Font use = f;
                    // Shrinks the font 1pt at a time, down to 7pt, until the text fits. Each
                    // replaced font is disposed, but f is left to its using block.
                    while (TextRenderer.MeasureText(text, use).Width > resR.Width && fs > 7)
                    {
                        fs--;
                        if (use != f) use.Dispose();
                        use = new Font(Theme.Family, fs);
                    }
                    // "= " marks a preview of a value not yet evaluated.
                    TextRenderer.DrawText(g, (isPreview && exprText.Length > 0 && err == null && text.Length > 0 ? "= " : "") + text,
                        use, resR, col, flags | TextFormatFlags.EndEllipsis);
                    if (use != f) use.Dispose();
                }
            }
        }

        // ---------------- 式の表示 ----------------

        static bool HasOperator(string e)
        {
            for (int i = 0; i < e.Length; i++)
            {
                char c = e[i];
                // "-5" alone is a number, so it is shown and not previewed.
                if (i == 0 && c == '-') continue;   // 先頭の符号は演算子ではない
                // "%" and parentheses count too, so "(5)" is treated as an expression.
                if (c == '+' || c == '-' || c == '*' || c == '/' || c == '%' || c == '(' || c == ')') return true;
            }
            return false;
        }

        /// <summary>演算子のない式を 1,000 区切りで（1000000 → 1,000,000）。</summary>
        static string FormatTyped(string s)
        {
            // Adds separators to a typed number. For example, "1234567.25" becomes "1,234,567.25",
            // and a lone "-" becomes "-0" because the empty integer part becomes "0".
            bool neg = s.StartsWith("-");
            if (neg) s = s.Substring(1);
            int dot = s.IndexOf('.');
            string intp = dot < 0 ? s : s.Substring(0, dot);
            string frac = dot < 0 ? "" : s.Substring(dot);
            if (intp.Length == 0) intp = "0";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < intp.Length; i++)
            {
                // A comma goes before a digit when the number of digits left is a multiple of
                // three: in "1234", it goes before "2" with three digits left.
                if (i > 0 && (intp.Length - i) % 3 == 0) sb.Append(',');
                sb.Append(intp[i]);
            }
            return (neg ? "-" : "") + sb + frac;
        }

        // ---------------- 履歴 ----------------

        void RefreshHistory()
        {
            var rows = new List<RowItem>();
            for (int i = 0; i < historyItems.Count; i++)
            {
                var it = new RowItem();
                // Rows are numbered from 1, newest first, and show the displayed result, which may
                // be marked ≈.
                it.Key = (i + 1).ToString(); it.Text = historyItems[i][0] + " = " + historyItems[i][1];
                rows.Add(it);
            }
            history.SetRows(rows, -1);
        }

        bool Current(out string exprText, out string resultText)
        {
            exprText = null; resultText = null;
            Fraction v;
            if (justEvaluated && hasResult) v = lastResult;
            else
            {
                if (expr.Length == 0) return false;
                // 未完結の式も、見えている結果と同じものを貼り付ける（trimmed＋括弧を閉じて計算したもの・TryCurrentValue と同じ）
                string trimmed = expr.TrimEnd('+', '-', '*', '/', '(');
                int depth = 0;
                foreach (char ch in trimmed) { if (ch == '(') depth++; else if (ch == ')') depth--; }
                trimmed += new string(')', Math.Max(0, depth));
                // Replaces expr with the completed form, so copying also completes an unfinished
                // expression on screen, but justEvaluated stays false.
                try { v = CalcEngine.Evaluate(trimmed); expr = trimmed; }
                catch (CalcException ex) { Say(ex.Message, true); return false; }
            }
            exprText = CalcEngine.Pretty(expr);
            resultText = ResultText(v);
            return true;
        }

        public void CopyResult() { string exprText, resultText; if (Current(out exprText, out resultText)) Deliver(resultText, Lang.T("答え")); }
        public void CopyExpr() { string exprText, resultText; if (Current(out exprText, out resultText)) Deliver(exprText, Lang.T("式")); }
        public void CopyBoth() { string exprText, resultText; if (Current(out exprText, out resultText)) Deliver(exprText + " = " + resultText, Lang.T("式＝答え")); }

        void Deliver(string text, string what)
        {
            if (DeliverText != null) DeliverText(text);
            // Long text is cut to 30 characters plus an ellipsis in the footer; the full text is
            // still delivered.
            Say(what + Lang.T("「") + (text.Length > 30 ? text.Substring(0, 30) + Lang.T("…") : text) + Lang.T("」を貼り付けました"), true);
        }

        void Say(string msg, bool strong) { if (Status != null) Status(msg, strong); }

        void ShowHistoryMenu(int i, Point screen)
        {
            if (i < 0 || i >= historyItems.Count) return;
            string[] h = historyItems[i];
            var m = new ContextMenuStrip();
            // Each handler captures the row array h, so it still works after the history changes.
            m.Items.Add(Lang.T("答えを貼る"), null, delegate { Deliver(h[2], Lang.T("答え")); });
            m.Items.Add(Lang.T("式を貼る"), null, delegate { Deliver(h[0], Lang.T("式")); });
            m.Items.Add(Lang.T("式＝答え を貼る"), null, delegate { Deliver(h[0] + " = " + h[2], Lang.T("式＝答え")); });
            m.Items.Add(new ToolStripSeparator());
            Fraction hv = historyValues[i];
            // Loads the chosen answer as an editable expression with justEvaluated false, so the
            // next keys append to it.
            m.Items.Add(Lang.T("この答えから続けて計算"), null, delegate { lastResult = hv; hasResult = true; justEvaluated = false; expr = ResultAsExpr(); Redraw(); });
            // Clears both lists together to keep them aligned.
            m.Items.Add(Lang.T("履歴を消す"), null, delegate { historyItems.Clear(); historyValues.Clear(); RefreshHistory(); });
            AppleMenuRenderer.Style(m.Items);
            // Disposal is deferred until after the Closed handler returns, so the menu is not
            // disposed while raising its own event.
            m.Closed += delegate { BeginInvoke(new Action(m.Dispose)); };
            m.Show(screen);
        }
    }
}
