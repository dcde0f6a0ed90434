/*
 * Dialog that lists every currency with a numeric box for its fee percent, filled from settings
 * when it opens. The boxes are kept by currency code. Save writes each value back through SetFee
 * and closes with OK; Cancel closes without writing anything.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ClipStock {
// レート換算の手数料（通貨ごと）を設定する画面。
public class RateFeeForm : DqForm {
  readonly AppSettings s;
  readonly System.Collections.Generic.Dictionary<string, NumericUpDown> boxes =
    new System.Collections.Generic.Dictionary<string, NumericUpDown>();

  public RateFeeForm(AppSettings s) : base("レート換算の手数料", 520, 600) {
    this.s = s;
    DqWindow w = Win("通貨ごとに差し引く手数料（％）", 10, 8, 500, 540);
    At(w, Dq.Label("換算した金額から、この％を差し引きます（例：3 なら 3% 引き）。"
      + "上乗せしたいときはマイナス（−5 で 5% 上乗せ）。", true), 14, 26);

    Panel host = new Panel();
    host.Bounds = new Rectangle(8, 50, 484, 480);
    host.AutoScroll = true;
    host.BackColor = Dq.Card;
    w.Controls.Add(host);

    int y = 4;
    foreach (Currency cur in Currency.All) {
      Label lab = Dq.Label(cur.Code + "  " + cur.Name + (cur.Shopee ? "（Shopee）" : ""), false);
      lab.Location = new Point(6, y + 4);
      host.Controls.Add(lab);
      NumericUpDown n = Dq.Number(-500, 90, 90);
      n.DecimalPlaces = 2;
      n.Increment = 0.5m;
      n.Location = new Point(330, y);
      decimal fee;
      if (decimal.TryParse(s.GetFee(cur.Code), NumberStyles.Number, CultureInfo.InvariantCulture, out fee))
        n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, fee));
      host.Controls.Add(n);
      Label pct = Dq.Label("% 引き", false);
      pct.Location = new Point(425, y + 4);
      host.Controls.Add(pct);
      boxes[cur.Code] = n;
      y += 30;
    }

    Btn(this, "キャンセル", 300, 556, delegate { DialogResult = DialogResult.Cancel; });
    Btn(this, "保存", 410, 556, delegate { Save(); });
  }

  void Save() {
    foreach (var kv in boxes) {
      // "0.##" drops trailing zeros, so 3.50 becomes "3.5" and 3.00 becomes "3". Invariant culture
      // keeps '.' as the separator, which TryParseNumber requires.
      string v = kv.Value.Value.ToString("0.##", CultureInfo.InvariantCulture);
      s.SetFee(kv.Key, v);
    }
    DialogResult = DialogResult.OK;
  }
}
}
