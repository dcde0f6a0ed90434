/*
 * Lets the user set a fee percentage for each currency used by the rate conversion. The
 * constructor builds a scrolling list with one labelled NumericUpDown per entry in Currency.All.
 * Each box is prefilled from AppSettings.GetFee and kept by currency code. Save writes every box
 * back through SetFee and closes with OK, while Cancel only closes and writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ClipStock
{
    /// <summary>
    /// レート換算の手数料を、通貨ごとに入力する。
    ///   円→外貨 売値　＝ 計算結果を 1−％ で割る（売値が計算結果ぴったり残る）
    ///   外貨→円        ＝ 計算結果に 1−％ を掛ける（差し引いたあとの受取額）
    /// </summary>
    public class RateFeeForm : DqForm
    {
        private readonly AppSettings s;
        /// <summary>
        /// Keyed by currency code, so Save can write each value back under the same code.
        /// </summary>
        private readonly Dictionary<string, NumericUpDown> boxes = new Dictionary<string, NumericUpDown>();

        public RateFeeForm(AppSettings s)
            : base(Lang.T("レート換算の手数料"), 520, 600)
        {
            this.s = s;
            var w = Win(Lang.T("通貨ごとの手数料（％）"), 10, 8, 500, 540);
            At(w, Dq.Label(Lang.T("円→外貨（売るとき）… 手数料を引かれても元の金額が残る売値にします（÷(1−％)）"), true), 14, 26);
            At(w, Dq.Label(Lang.T("外貨→円（受け取るとき）… 手数料を引いたあとの受取額にします（×(1−％)）"), true), 14, 46);

            var list = new Panel { Bounds = new Rectangle(8, 70, 484, 460), AutoScroll = true, BackColor = Dq.Card };
            w.Controls.Add(list);
            int y = 4;
            foreach (var c in Currency.All)
            {
                var l = Dq.Label(c.Code + "  " + c.Name + (c.Shopee ? Lang.T("（Shopee）") : ""), false);
                l.Location = new Point(6, y + 4);
                list.Controls.Add(l);
                var n = Dq.Number(0, 90, 90);
                n.DecimalPlaces = 2; n.Increment = 0.5M; n.Location = new Point(330, y);
                decimal v;
                // Stored text is parsed with the invariant culture and clamped into the box's
                // range. Text that cannot be parsed leaves the box at its initial value.
                if (decimal.TryParse(s.GetFee(c.Code), NumberStyles.Number, CultureInfo.InvariantCulture, out v)) n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, v));
                list.Controls.Add(n);
                var pct = Dq.Label("%", false); pct.Location = new Point(425, y + 4); list.Controls.Add(pct);
                boxes[c.Code] = n;
                // Rows are 30 pixels apart, and the panel scrolls when they exceed its height.
                y += 30;
            }

            Btn(this, Lang.T("キャンセル"), 300, 556, (sender, e) => DialogResult = DialogResult.Cancel);
            Btn(this, Lang.T("保存"), 410, 556, (sender, e) => Save());
        }

        private void Save()
        {
            foreach (var kv in boxes)
            {
                // Written in the invariant culture with at most two decimals and no trailing
                // zeros, so 2.50 is saved as "2.5" and 3.00 as "3".
                string v = kv.Value.Value.ToString("0.##", CultureInfo.InvariantCulture);
                // Every currency is written, including those whose value was not changed.
                s.SetFee(kv.Key, v);
            }
            DialogResult = DialogResult.OK;
        }
    }
}
