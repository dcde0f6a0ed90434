/*
 * Shows a header strip on the calculator panel that switches currency conversion on and off, picks
 * the currency and the direction, and, when conversion is on, paints conversion rows below it.
 * Each button or combo change writes into the owner's settings, calls SyncControls to bring
 * visibility and selection back in line, and then notifies the owner through OnRateChanged. The
 * nested RateLines control recomputes every amount at paint time from the current rate, the
 * owner's current value and the per-currency fee. It also stores the copy strings and hit
 * rectangles that its mouse handlers read later.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Numerics;
using System.Windows.Forms;

namespace ClipStock {
public class RateBar : Panel {
  readonly CalcPanel owner;
  readonly FlatBtn toggle;
  readonly FlatBtn swap;
  readonly FlatBtn feeBtn;
  readonly ComboBox combo;
  readonly RateLines lines;
  /// <summary>
  /// Set only while SyncControls runs, so the combo's change handler can tell a programmatic
  /// selection from a user one.
  /// </summary>
  bool syncing;

  public RateBar(CalcPanel owner) {
    this.owner = owner;
    toggle = new FlatBtn("レート換算");
    toggle.Toggle = true;
    // Turning conversion on asks for a rate refresh before resyncing, so the rows can show fetched
    // rates; with no settings object the handler returns before touching anything.
    toggle.Click += delegate {
      if (owner.Settings == null) return;
      owner.Settings.RateEnabled = toggle.Checked;
      if (toggle.Checked) owner.OnRateRefresh();
      SyncControls();
      owner.OnRateChanged();
    };

    combo = new ComboBox();
    combo.DropDownStyle = ComboBoxStyle.DropDownList;
    combo.FlatStyle = FlatStyle.Flat;
    combo.Font = Theme.SmallFont;
    combo.MaxDropDownItems = 22;
    // Items are added in Currency.All order, so a combo index maps straight back to a Currency.All
    // position; the change handler and SyncControls both rely on this.
    foreach (Currency c in Currency.All)
      combo.Items.Add(c.Code + "  " + c.Name + (c.Shopee ? "（Shopee）" : ""));
    combo.SelectedIndexChanged += delegate {
      // Skipped while syncing, so that the selection set inside SyncControls does not re-enter
      // SyncControls or raise OnRateChanged a second time.
      if (syncing || owner.Settings == null || combo.SelectedIndex < 0) return;
      owner.Settings.RateCurrency = Currency.All[combo.SelectedIndex].Code;
      SyncControls();
      owner.OnRateChanged();
    };

    swap = new FlatBtn("⇄");
    swap.Width = Theme.Px(28);
    swap.Click += delegate {
      if (owner.Settings == null) return;
      // Flips between yen-to-foreign and foreign-to-yen, using the same write, resync and notify
      // steps as the context menu item.
      owner.Settings.RateToForeign = !owner.Settings.RateToForeign;
      SyncControls();
      owner.OnRateChanged();
    };

    feeBtn = new FlatBtn("手数料");
    feeBtn.Click += delegate { owner.OnRateFee(); };

    ToolTip tip = new ToolTip();
    tip.SetToolTip(feeBtn, "通貨ごとに差し引く手数料（％）を設定");
    tip.SetToolTip(toggle, "電卓の金額を、選んだ通貨に換算して表示（ON/OFF）");
    tip.SetToolTip(swap, "向きを切り替え：円→外貨 ⇔ 外貨→円");
    tip.SetToolTip(this, "換算欄を右クリック：手数料（差し引く％）の設定・レート更新");

    lines = new RateLines(this);
    Controls.AddRange(new Control[] { toggle, combo, feeBtn, swap, lines });
    Resize += delegate { DoLayout(); };
    ApplyTheme();
  }

  internal CalcPanel Owner { get { return owner; } }
  bool On { get { return owner.Settings != null && owner.Settings.RateEnabled; } }

  /// <summary>
  /// Only the scaled 30 px control row when conversion is off; when it is on, another scaled 80 px
  /// is added for the three rows that RateLines paints.
  /// </summary>
  public int WantedHeight {
    get { return On ? Theme.Px(30) + Theme.Px(80) : Theme.Px(30); }
  }

  public void ApplyTheme() {
    BackColor = Theme.Header;
    combo.BackColor = Theme.RowA;
    combo.ForeColor = Theme.Text;
    lines.BackColor = Theme.Header;
    foreach (Control c in Controls) c.Invalidate();
  }

  /// <summary>
  /// Places controls from the right edge inward: swap sits against the right margin, the fee button
  /// sits left of it, and the combo stretches between the toggle and the fee button with a 60 px
  /// minimum width. The lines area takes everything below the control row, and its height is
  /// clamped at zero.
  /// </summary>
  void DoLayout() {
    int margin = 4, top = 4, h = toggle.Height;
    toggle.Location = new Point(margin, top);
    swap.Size = new Size(Theme.Px(28), h);
    swap.Location = new Point(ClientSize.Width - swap.Width - margin, top);
    feeBtn.Location = new Point(swap.Left - feeBtn.Width - margin, top);
    combo.Location = new Point(toggle.Right + 6, top - 1);
    combo.Width = Math.Max(60, feeBtn.Left - combo.Left - 6);
    lines.Bounds = new Rectangle(0, Theme.Px(30), ClientSize.Width,
      Math.Max(0, ClientSize.Height - Theme.Px(30)));
  }

  public void SyncControls() {
    syncing = true;
    AppSettings s = owner.Settings;
    toggle.Checked = s != null && s.RateEnabled;
    toggle.Invalidate();
    // All four follow On, so with conversion off only the toggle is left visible.
    combo.Visible = swap.Visible = feeBtn.Visible = lines.Visible = On;
    if (s != null) {
      // A stored code that is not in Currency.All selects index 0. Because syncing is set, the
      // change handler does not write that choice back, so settings keep the stored code.
      int idx = Array.FindIndex(Currency.All, delegate(Currency c) { return c.Code == s.RateCurrency; });
      combo.SelectedIndex = idx < 0 ? 0 : idx;
    }
    syncing = false;
    // Layout runs after the visibility changes so the positions reflect the current button sizes.
    DoLayout();
    lines.Invalidate();
  }

  // 表示と金額だけ更新（コンボは再作成しない）
  public void UpdateValues() { lines.Invalidate(); }

  /// <summary>
  /// Paints a plain converted amount, an amount after the fee, and an inverse-rate line with the
  /// update time, and maps clicks on those areas to owner actions.
  /// </summary>
  class RateLines : Control {
    readonly RateBar bar;
    /// <summary>
    /// Rewritten on every paint and then read by Hit, so hit testing always follows the last
    /// painted layout; before the first paint they are empty and nothing is hit.
    /// </summary>
    Rectangle row1, row2, row3, feeRect;
    /// <summary>
    /// Formatted text handed to the owner on click; null when there is no amount, which turns
    /// delivery off for that row.
    /// </summary>
    string paste1, paste2;
    int hover = -1; // 0 換算欄 / 1 手数料後 / 2 更新時刻欄 / 3 手数料

    public RateLines(RateBar b) {
      bar = b;
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
        | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Cursor = Cursors.Hand;
    }

    int Hit(Point p) {
      // feeRect lies inside row2, so it has to be checked first, or a click on the fee label would
      // deliver the after-fee amount instead.
      if (feeRect.Contains(p)) return 3;
      if (row1.Contains(p)) return 0;
      if (row2.Contains(p)) return 1;
      if (row3.Contains(p)) return 2;
      return -1;
    }
    protected override void OnMouseMove(MouseEventArgs e) {
      int h = Hit(e.Location);
      // Repaints only when the hovered target changes, not on every mouse move.
      if (h != hover) { hover = h; Invalidate(); }
    }
    protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e) {
      int h = Hit(e.Location);
      // A right click opens the menu wherever it lands; other buttons fall through to the target
      // actions. When no rate is loaded, row3 covers the whole control, so any click there
      // refreshes.
      if (e.Button == MouseButtons.Right) { ShowMenu(PointToScreen(e.Location)); return; }
      if (h == 0 && paste1 != null) bar.Owner.OnRateDeliver(paste1, "換算額");
      else if (h == 1 && paste2 != null) bar.Owner.OnRateDeliver(paste2, "手数料を引いた額");
      else if (h == 2) bar.Owner.OnRateRefresh();
      else if (h == 3) bar.Owner.OnRateFee();
    }
    void ShowMenu(Point screen) {
      ContextMenuStrip m = new ContextMenuStrip();
      m.Items.Add("手数料（％）の設定...", null, delegate { bar.Owner.OnRateFee(); });
      m.Items.Add("レートを今すぐ更新", null, delegate { bar.Owner.OnRateRefresh(); });
      m.Items.Add("向きを切り替え（円→外貨 ⇔ 外貨→円）", null, delegate {
        AppSettings s = bar.Owner.Settings;
        if (s == null) return;
        s.RateToForeign = !s.RateToForeign;
        bar.SyncControls();
        bar.Owner.OnRateChanged();
      });
      AppleMenuRenderer.Style(m.Items);
      // Disposal is posted through BeginInvoke so that the strip is released after its Closed
      // handling finishes, not during it.
      m.Closed += delegate { BeginInvoke(new Action(delegate { m.Dispose(); })); };
      m.Show(screen);
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.Clear(Theme.Header);
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // Cleared first, so any early return leaves no stale amount for a click to deliver.
      paste1 = paste2 = null;

      AppSettings s = bar.Owner.Settings;
      if (s == null) return;
      // An unknown code falls back to the first currency, the same choice SyncControls makes for
      // the combo.
      Currency cur = Currency.Find(s.RateCurrency) ?? Currency.All[0];

      int h = Theme.Px(24);
      row1 = new Rectangle(4, 2, Width - 8, h);
      row2 = new Rectangle(4, row1.Bottom + 2, Width - 8, h);
      // row3 takes whatever height is left below row2, minus a 4 px bottom margin.
      row3 = new Rectangle(4, row2.Bottom + 2, Width - 8,
        Height - row2.Bottom - 4);

      TextFormatFlags left = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
        | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
      TextFormatFlags right = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
        | TextFormatFlags.Right | TextFormatFlags.VerticalCenter;

      Fraction perYen;
      // With no rate for this currency, the message reads as still fetching unless the last fetch
      // set LastError.
      if (!RateService.TryGetPerYen(cur.Code, out perYen)) {
        // レートがまだ → 行を分けず静かなメッセージだけ出す
        string msg = RateService.LastError == null ? "レートを取得しています…" : "レートを取得できません（クリックで再試行）";
        TextRenderer.DrawText(g, msg, Theme.SmallFont,
          new Rectangle(8, 0, Width - 16, Height), Theme.SubText,
          TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
          | TextFormatFlags.WordBreak);
        // With no rate yet, the whole area becomes the refresh target and the other targets are
        // removed.
        row1 = row2 = Rectangle.Empty;
        row3 = new Rectangle(0, 0, Width, Height); // 1 行まるごと「更新」の当たり
        feeRect = Rectangle.Empty;
        return;
      }
      bool toForeign = s.RateToForeign;
      string fromCode = toForeign ? "円" : cur.Code;
      string toCode = toForeign ? cur.Code : "円";
      // Yen results are rounded to whole yen; foreign results use the currency's own decimal
      // count.
      int dec = toForeign ? cur.Decimals : 0;

      Fraction fee;
      string feeText = s.GetFee(cur.Code);
      // Fee text that cannot be parsed counts as 0% and is shown as "0".
      if (!RateService.TryParseNumber(feeText, out fee)) { fee = Fraction.FromInt(0); feeText = "0"; }
      Fraction src;
      bool have = bar.Owner.TryCurrentValue(out src);
      // Display strings are always comma-grouped, while the paste strings follow CommasOn. The
      // stored fee is negated before Convert: 1000 yen at 0.0067 per yen with fee 3 gives 6.7 ×
      // 0.97 = 6.499, which shows as "6.50".
      string plain = have ? RateService.Round(RateService.Convert(src, perYen, toForeign, Fraction.FromInt(0)), dec, true) : "—";
      string after = have ? RateService.Round(RateService.Convert(src, perYen, toForeign, -fee), dec, true) : "—";
      if (have) {
        string unit = toForeign ? cur.Code + " " : "¥"; // 円へ換算するときは円記号
        // The paste unit differs from the display: yen results get a leading "¥" here, but a
        // trailing 円 on screen.
        paste1 = unit + RateService.Round(RateService.Convert(src, perYen, toForeign, Fraction.FromInt(0)), dec, bar.Owner.CommasOn);
        paste2 = unit + RateService.Round(RateService.Convert(src, perYen, toForeign, -fee), dec, bar.Owner.CommasOn);
      }

      // A null value makes DrawRow show the input hint instead of an amount.
      string row1Text = have ? (toForeign ? cur.Code + " " : "") + plain + (toForeign ? "" : " 円") : null;
      DrawRow(g, row1, hover == 0 && have, fromCode + " → " + toCode, row1Text, left, right, false);

      // A positive fee is labelled as a deduction; a negative one is labelled as a surcharge, with
      // the minus sign stripped from the text.
      string feeMark = fee.IsZero ? "手数料 0%"
        : (fee.Num.Sign > 0 ? "手数料 " + feeText + "% 引き" : "手数料 " + feeText.TrimStart('-') + "% 上乗せ");
      string row2Text = have ? (toForeign ? cur.Code + " " : "") + after + (toForeign ? "" : " 円") : "—";
      DrawRow(g, row2, hover == 1 && have, feeMark, row2Text, left, right, true);
      // 「手数料 3% 引き」の手数料部分に点線（＝設定（クリック）できる箇所）
      Size fm = TextRenderer.MeasureText(feeMark, Theme.SmallFont);
      // The clickable fee area spans the measured label plus 8 px. The underline sits at the row
      // centre plus half the text height, near the text baseline.
      feeRect = new Rectangle(row2.X + 4, row2.Y, fm.Width + 8, row2.Height);
      int uy = row2.Y + row2.Height / 2 + fm.Height / 2 - 1;
      using (Pen dot = new Pen(hover == 3 ? Theme.Accent : Theme.SubText)) {
        // Solid while hovered, dotted otherwise.
        if (hover != 3) dot.DashStyle = DashStyle.Dot;
        g.DrawLine(dot, row2.X + 10, uy, row2.X + 4 + fm.Width, uy);
      }

      // ── 下段：逆レートと更新時刻 ──
      string inv = RateService.Round(Fraction.FromInt(1) / perYen, 2, true);
      // UpdatedUtc stays at MinValue when the feed had no timestamp, which leaves the time blank.
      string upd = RateService.UpdatedUtc > DateTime.MinValue
        ? RateService.UpdatedUtc.ToLocalTime().ToString("M/d HH:mm") : "";
      // Inverse is 1 / perYen rounded to 2 places: 0.0067 per yen gives 149.25 yen per unit. The
      // suffix marks the figures as an earlier fetch whenever the last fetch failed.
      string line3 = "1 " + cur.Code + " = " + inv + "円" + "  " + upd + "時点  ExchangeRate-API"
        + (RateService.LastError != null ? "（前回分）" : "");
      TextRenderer.DrawText(g, line3, Theme.SmallFont, row3,
        hover == 2 ? Theme.Text : Theme.SubText, left);
    }

    void DrawRow(Graphics g, Rectangle r, bool hot, string label, string value,
        TextFormatFlags left, TextFormatFlags right, bool strong) {
      // Corner radius is 3 under the pixel theme and 6 otherwise.
      using (GraphicsPath path = FlatBtn.Round(r, Theme.P.Pixel ? 3 : 6))
      using (SolidBrush br = new SolidBrush(hot ? Theme.RowHover : Theme.RowA))
        g.FillPath(br, path);
      Rectangle ir = new Rectangle(r.X + 8, r.Y, r.Width - 16, r.Height);
      TextRenderer.DrawText(g, label, Theme.SmallFont, ir, Theme.SubText, left);
      // The hint starts 12 px past the label's measured width so it never overlaps the label.
      if (value == null) {
        int w = TextRenderer.MeasureText(label, Theme.SmallFont).Width + 12;
        TextRenderer.DrawText(g, "金額を入力かコピーで換算", Theme.SmallFont,
          new Rectangle(ir.X + w, ir.Y, ir.Width - w, ir.Height), Theme.SubText,
          right | TextFormatFlags.EndEllipsis);
      } else {
        // strong selects the bold font, which the after-fee row uses.
        TextRenderer.DrawText(g, value, strong ? Theme.BoldFont : Theme.UiFont, ir,
          Theme.Text, right);
      }
    }
  }
}
}
