/*
 * Shows a strip under the calculator that converts the calculator's current value between yen and
 * a chosen currency, adds a fee-adjusted second figure, and gives a line about the rate's source
 * and age. RateBar owns the header controls (on/off toggle, currency combo, fee button and
 * direction swap). It writes each choice straight into the owner's AppSettings, then calls
 * SyncControls and the owner's OnRateChanged. RateLines repaints its three rows from the settings
 * and RateService on every paint, and remembers the text to paste and the rectangles to hit-test.
 * Pasting, refreshing and the fee dialog are handed back to CalcPanel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ClipStock
{
    /// <summary>
    /// 電卓の下の「レート換算」帯。
    /// 計算結果（確定値）を、選んだ通貨に換算して表示する。向きは ⇄ で入れ替えられる。
    /// </summary>
    public class RateBar : Panel
    {
        private readonly CalcPanel owner;
        private readonly FlatBtn toggle;
        private readonly ComboBox combo;
        private readonly FlatBtn swap;
        private readonly FlatBtn feeBtn;
        private readonly RateLines lines;
        /// <summary>
        /// True while SyncControls sets combo.SelectedIndex, so that the SelectedIndexChanged
        /// handler does not write the setting back or report a change during a programmatic update.
        /// </summary>
        private bool syncing;

        public RateBar(CalcPanel owner)
        {
            this.owner = owner;
            toggle = new FlatBtn(Lang.T("レート換算")) { Toggle = true };
            // With no settings the click is ignored. Turning the strip on asks the owner to
            // refresh rates before the controls are synced and the change is reported.
            toggle.Click += (s, e) => { if (owner.Settings == null) return; owner.Settings.RateEnabled = toggle.Checked; if (toggle.Checked) owner.OnRateRefresh(); SyncControls(); owner.OnRateChanged(); };

            combo = new ComboBox();
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.FlatStyle = FlatStyle.Flat;
            combo.Font = Theme.SmallFont;
            combo.MaxDropDownItems = 22;
            // Items are added in Currency.All order, so a combo index is also an index into
            // Currency.All, which the handler below relies on.
            foreach (var c in Currency.All) combo.Items.Add(c.Code + "  " + c.Name + (c.Shopee ? Lang.T("（Shopee）") : ""));
            combo.SelectedIndexChanged += (s, e) => { if (syncing || owner.Settings == null || combo.SelectedIndex < 0) return; owner.Settings.RateCurrency = Currency.All[combo.SelectedIndex].Code; SyncControls(); owner.OnRateChanged(); };

            swap = new FlatBtn("⇄");
            swap.Width = Theme.Px(28);
            swap.Click += (s, e) => { if (owner.Settings == null) return; owner.Settings.RateToForeign = !owner.Settings.RateToForeign; SyncControls(); owner.OnRateChanged(); };

            feeBtn = new FlatBtn(Lang.T("手数料"));
            feeBtn.Click += (s, e) => owner.OnRateFee();

            var tip = new ToolTip();
            tip.SetToolTip(feeBtn, Lang.T("通貨ごとの手数料（％）を設定（円→外貨は売値に上乗せ、外貨→円は受取額から差し引き）"));
            tip.SetToolTip(toggle, Lang.T("電卓の金額を、選んだ通貨に換算して表示（ON/OFF）"));
            tip.SetToolTip(swap, Lang.T("向きを切り替え：円→外貨 ⇔ 外貨→円"));
            tip.SetToolTip(this, Lang.T("換算欄を右クリック：手数料（差し引く％）の設定・レート更新"));

            lines = new RateLines(this);
            Controls.AddRange(new Control[] { toggle, combo, feeBtn, swap, lines });
            Resize += (s, e) => DoLayout();
            ApplyTheme();
        }

        internal CalcPanel Owner { get { return owner; } }
        private bool On { get { return owner.Settings != null && owner.Settings.RateEnabled; } }

        /// <summary>欲しい高さ。OFFのあいだは見出しの1行だけ。</summary>
        public int WantedHeight
        {
            get
            {
                // Only the header row while off. When on, Theme.Px(80) more is added for the three
                // rows of RateLines.
                if (!On) return Theme.Px(30);
                return Theme.Px(30) + Theme.Px(80);
            }
        }

        public void ApplyTheme()
        {
            BackColor = Theme.Header;
            combo.BackColor = Theme.RowA; combo.ForeColor = Theme.Text;
            lines.BackColor = Theme.Header;
            foreach (Control c in Controls) c.Invalidate();
        }

        private void DoLayout()
        {
            // The buttons are placed from the right edge inward: swap first, then the fee button
            // to its left. The combo fills the gap between the toggle and the fee button but is
            // never narrower than 60. RateLines takes everything below the header row.
            int pad = 4, row = 4, h = toggle.Height;
            toggle.Location = new Point(pad, row);
            swap.Size = new Size(Theme.Px(28), h);
            swap.Location = new Point(ClientSize.Width - swap.Width - pad, row);
            feeBtn.Location = new Point(swap.Left - feeBtn.Width - pad, row);
            combo.Location = new Point(toggle.Right + 6, row - 1);
            combo.Width = Math.Max(60, feeBtn.Left - combo.Left - 6);
            lines.Bounds = new Rectangle(0, Theme.Px(30), ClientSize.Width, Math.Max(0, ClientSize.Height - Theme.Px(30)));
        }

        public void SyncControls()
        {
            syncing = true;
            AppSettings s = owner.Settings;
            toggle.Checked = s != null && s.RateEnabled; toggle.Invalidate();
            combo.Visible = swap.Visible = feeBtn.Visible = lines.Visible = On;
            if (s != null)
            {
                // A missing or unknown code selects the first currency in the combo. Because
                // syncing is set, the stored setting itself is left as it was.
                int idx = Array.FindIndex(Currency.All, (Currency c) => c.Code == s.RateCurrency);
                combo.SelectedIndex = idx < 0 ? 0 : idx;
            }
            syncing = false;
            // Layout is redone after the visibility changes, then the rows are repainted with the
            // new state.
            DoLayout();
            lines.Invalidate();
        }

        /// <summary>レートを取得し直したとき・電卓の値が変わったとき。</summary>
        public void UpdateValues()
        {
            lines.Invalidate();
        }

        /// <summary>換算結果の2行とレート情報の1行。クリックで貼り付け・更新・手数料設定。</summary>
        private class RateLines : Control
        {
            private readonly RateBar bar;
            private Rectangle row1;
            private Rectangle row2;
            private Rectangle row3;
            private Rectangle feeRect;
            private string paste1;
            private string paste2;
            /// <summary>
            /// -1 means nothing is hovered, 0 to 2 mean rows 1 to 3, and 3 means the fee label.
            /// </summary>
            private int hover = -1;

            public RateLines(RateBar b)
            {
                bar = b;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Hand;
            }

            private int Hit(Point p)
            {
                // The fee label sits inside row2, so it is tested first and takes precedence over
                // row 2.
                if (feeRect.Contains(p)) return 3;
                if (row1.Contains(p)) return 0;
                if (row2.Contains(p)) return 1;
                if (row3.Contains(p)) return 2;
                return -1;
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                int h = Hit(e.Location);
                // The control repaints only when the hovered part changes, not on every mouse
                // move.
                if (h != hover) { hover = h; Invalidate(); }
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                hover = -1;
                Invalidate();
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                int h = Hit(e.Location);
                // A right click opens the menu wherever it lands, even outside any row.
                if (e.Button == MouseButtons.Right) { ShowMenu(PointToScreen(e.Location)); return; }
                // paste1 and paste2 are null when there is no value or no rate, so such clicks do
                // nothing.
                if (h == 0 && paste1 != null) { bar.Owner.OnRateDeliver(paste1, Lang.T("換算額")); return; }
                if (h == 1 && paste2 != null)
                {
                    // The toast label follows the current direction, matching the row 2 text drawn
                    // in OnPaint.
                    bar.Owner.OnRateDeliver(paste2, bar.Owner.Settings != null && bar.Owner.Settings.RateToForeign ? Lang.T("手数料込みの売値") : Lang.T("手数料を引いた受取額"));
                    return;
                }
                // When no rate is available, row3 covers the whole control, so any left click
                // retries the refresh.
                if (h == 2) { bar.Owner.OnRateRefresh(); return; }
                if (h == 3) bar.Owner.OnRateFee();
            }

            private void ShowMenu(Point screen)
            {
                var m = new ContextMenuStrip();
                m.Items.Add(Lang.T("手数料（％）の設定..."), null, (s, e) => bar.Owner.OnRateFee());
                m.Items.Add(Lang.T("レートを今すぐ更新"), null, (s, e) => bar.Owner.OnRateRefresh());
                m.Items.Add(Lang.T("向きを切り替え（円→外貨 ⇔ 外貨→円）"), null, (s, e) =>
                {
                    AppSettings st = bar.Owner.Settings;
                    if (st == null) return;
                    st.RateToForeign = !st.RateToForeign;
                    bar.SyncControls();
                    bar.Owner.OnRateChanged();
                });
                AppleMenuRenderer.Style(m.Items);
                // Disposal is queued with BeginInvoke so that it runs after the Closed event has
                // finished.
                m.Closed += (s, e) => BeginInvoke(new Action(m.Dispose));
                m.Show(screen);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(Theme.Header);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Cleared on every paint so that clicks never deliver text left over from a value
                // or rate that is gone.
                paste1 = paste2 = null;
                AppSettings s = bar.Owner.Settings;
                if (s == null) return;
                // Same fallback as the combo: an unknown code is shown as the first currency.
                Currency c = Currency.Find(s.RateCurrency) ?? Currency.All[0];
                int rh = Theme.Px(24);
                row1 = new Rectangle(4, 2, Width - 8, rh);
                row2 = new Rectangle(4, row1.Bottom + 2, Width - 8, rh);
                // Row 3 takes whatever height remains below row 2.
                row3 = new Rectangle(4, row2.Bottom + 2, Width - 8, Height - row2.Bottom - 4);
                TextFormatFlags left = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                TextFormatFlags right = TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

                Fraction perYen;
                if (!RateService.TryGetPerYen(c.Code, out perYen))
                {
                    // LastError tells a failed fetch apart from one that is still in progress.
                    string msg = RateService.LastError != null ? Lang.T("レートを取得できません（クリックで再試行）") : Lang.T("レートを取得しています…");
                    TextRenderer.DrawText(g, msg, Theme.SmallFont, new Rectangle(8, 0, Width - 16, Height), Theme.SubText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                    // The whole control becomes row 3 and the other hit areas are emptied, so any
                    // click means retry.
                    row1 = row2 = Rectangle.Empty;
                    row3 = new Rectangle(0, 0, Width, Height);
                    feeRect = Rectangle.Empty;
                    return;
                }

                bool toForeign = s.RateToForeign;
                string from = toForeign ? Lang.T("円") : c.Code;
                string to = toForeign ? c.Code : Lang.T("円");
                // Yen always uses 0 decimals; the foreign side uses the currency's own count, so
                // yen to KRW rounds to whole won and yen to USD to cents.
                int dec = toForeign ? c.Decimals : 0;

                string feeText = s.GetFee(c.Code);
                Fraction fee;
                // Fee text that cannot be parsed, or that is negative, is treated as 0 and shown
                // as "0".
                if (!RateService.TryParseNumber(feeText, out fee) || fee.Num.Sign < 0)
                {
                    fee = Fraction.FromInt(0);
                    feeText = "0";
                }

                Fraction value;
                bool has = bar.Owner.TryCurrentValue(out value);
                string plain = "—", net = "—";
                if (has)
                {
                    // The conversion is done with a zero fee, and ApplyFee then adds the fee for
                    // the current direction. Row 1 therefore shows the plain amount and row 2 the
                    // fee-adjusted one.
                    Fraction conv = RateService.Convert(value, perYen, toForeign, Fraction.FromInt(0));
                    Fraction withFee = RateService.ApplyFee(conv, fee, toForeign);
                    // The display always passes true as the third argument, while pasted text
                    // passes the owner's CommasOn.
                    plain = RateService.Round(conv, dec, true);
                    net = RateService.Round(withFee, dec, true);
                    // Pasted text is prefixed by direction, for example "USD 12.34" toward a
                    // foreign currency or "¥1234" toward yen.
                    string prefix = toForeign ? c.Code + " " : "¥";
                    paste1 = prefix + RateService.Round(conv, dec, bar.Owner.CommasOn);
                    paste2 = prefix + RateService.Round(withFee, dec, bar.Owner.CommasOn);
                }
                // A null row1Text makes DrawRow show the input hint. Row 2 shows a dash instead.
                string row1Text = has ? (toForeign ? c.Code + " " : "") + plain + (toForeign ? "" : Lang.T(" 円")) : null;
                string row2Text = has ? (toForeign ? c.Code + " " : "") + net + (toForeign ? "" : Lang.T(" 円")) : "—";
                DrawRow(g, row1, hover == 0 && has, from + " → " + to, row1Text, left, right, false);

                string feeLabel = fee.IsZero ? Lang.T("手数料 0%")
                    : toForeign ? Lang.T("手数料 ") + feeText + Lang.T("% 込みの売値")
                    : Lang.T("手数料 ") + feeText + Lang.T("% 引きの受取額");
                DrawRow(g, row2, hover == 1 && has, feeLabel, row2Text, left, right, true);

                Size ls = TextRenderer.MeasureText(feeLabel, Theme.SmallFont);
                // The clickable fee area spans the measured label plus 8 pixels, starting 4 pixels
                // inside row 2. The underline drawn below it is dotted unless hovered, when it
                // turns solid in the accent color.
                feeRect = new Rectangle(row2.X + 4, row2.Y, ls.Width + 8, row2.Height);
                int uy = row2.Y + row2.Height / 2 + ls.Height / 2 - 1;
                using (var pen = new Pen(hover == 3 ? Theme.Accent : Theme.SubText))
                {
                    if (hover != 3) pen.DashStyle = DashStyle.Dot;
                    g.DrawLine(pen, row2.X + 10, uy, row2.X + 4 + ls.Width, uy);
                }

                // The inverse of perYen, so a perYen of 1/150 prints as 150 to two decimals.
                string yenPer = RateService.Round(Fraction.FromInt(1) / perYen, 2, true);
                // The time is left empty when UpdatedUtc was never set, and is otherwise shown in
                // local time.
                string when = RateService.UpdatedUtc > DateTime.MinValue ? RateService.UpdatedUtc.ToLocalTime().ToString("M/d HH:mm") : "";
                // If a rate exists but the last fetch failed, the line is marked as showing the
                // earlier data.
                string info = "1 " + c.Code + " = " + yenPer + Lang.T("円  ") + when + Lang.T("時点  ") + RateService.SourceName + (RateService.LastError != null ? Lang.T("（前回分）") : "");
                TextRenderer.DrawText(g, info, Theme.SmallFont, row3, hover == 2 ? Theme.Text : Theme.SubText, left);
            }

            private void DrawRow(Graphics g, Rectangle r, bool hot, string label, string value, TextFormatFlags left, TextFormatFlags right, bool strong)
            {
                // The corner radius is 3 when Theme.P.Pixel is set and 6 otherwise.
                using (GraphicsPath path = FlatBtn.Round(r, Theme.P.Pixel ? 3 : 6))
                using (var br = new SolidBrush(hot ? Theme.RowHover : Theme.RowA))
                    g.FillPath(br, path);

                var inner = new Rectangle(r.X + 8, r.Y, r.Width - 16, r.Height);
                TextRenderer.DrawText(g, label, Theme.SmallFont, inner, Theme.SubText, left);
                // With no value, the input hint is drawn right-aligned in the space after the
                // label, which is measured and padded by 12 pixels so the two do not overlap.
                if (value == null)
                {
                    int off = TextRenderer.MeasureText(label, Theme.SmallFont).Width + 12;
                    TextRenderer.DrawText(g, Lang.T("金額を入力かコピーで換算"), Theme.SmallFont, new Rectangle(inner.X + off, inner.Y, inner.Width - off, inner.Height), Theme.SubText, right | TextFormatFlags.EndEllipsis);
                    return;
                }
                TextRenderer.DrawText(g, value, strong ? Theme.BoldFont : Theme.UiFont, inner, Theme.Text, right);
            }
        }
    }
}
