/*
 * Draws one calculator key as a rounded, owner-painted control whose fill and text colours come
 * from the current Theme and the mouse state. Mouse enter, leave, down and up set two flags and
 * repaint. OnPaint picks a base fill from the key's text (equals, operator, clear or other), then
 * lets the pressed and hover flags override it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ClipStock {
  // 電卓ボタン
  // ＝はテーマのアクセント
  public class CalcKey : Control {
    public CalcKey(string text) {
      Text = text;
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
        ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Cursor = Cursors.Hand;
    }
    bool IsEquals { get { return Text == "="; } }
    /// <summary>
    /// This is a substring test, so an empty Text also counts as an operator. The minus here is the
    /// minus sign, not the ASCII hyphen, so a key labelled "-" is not an operator.
    /// </summary>
    bool IsOp { get { return "÷×−+%".Contains(Text); } }
    bool IsClear { get { return Text == "C" || Text == "⌫"; } }
    bool hot, down;
    protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { hot = false; down = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e) { down = true; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      // 角は親の地色で抜く
      g.Clear(Parent != null ? Parent.BackColor : Theme.Back);
      g.SmoothingMode = SmoothingMode.AntiAlias;
      Color fill;
      Color fg = Theme.Text;
      if (IsEquals) { fill = Theme.Accent; fg = Theme.P.AccentText; }     // ＝はテーマのアクセント
      else if (IsOp) fill = Theme.Line;
      else if (IsClear) fill = Theme.Header;
      else fill = Theme.TabOff;
      // Pressing wins over hover. A pressed key takes the accent, and the equals key, already the
      // accent, goes slightly darker instead. Hover never changes the equals key.
      if (down) fill = IsEquals ? ControlPaint.Dark(Theme.Accent, 0.1f) : Theme.Accent;
      else if (hot && !IsEquals) fill = Theme.RowHover;
      // 押下時はアクセント上の文字色
      if (down && !IsEquals) fg = Theme.P.AccentText;
      Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
      // The pixel theme uses a fixed 4 px corner; otherwise the radius is a third of the height,
      // capped at 10.
      using (GraphicsPath path = FlatBtn.Round(r, Theme.P.Pixel ? 4 : Math.Min(10, Height / 3)))
      using (var br = new SolidBrush(fill)) {
        g.FillPath(br, path);
        if (Theme.P.Pixel) using (var pen = new Pen(Theme.Line, 1.5f)) g.DrawPath(pen, path);
      }
      // 文字はセルの高さに収める
      float fs = Math.Max(8, Math.Min(15 * Theme.Scale, Height * 0.42f));
      // At Scale 1, a 30 px key gives min(15, 12.6) = 12.6 pt, and a 16 px key gives 6.72, which
      // is raised to the floor of 8.
      using (var f = new Font(Theme.Family, fs))
        TextRenderer.DrawText(g, Text, f, r, fg,
          TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
          TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
  }
}
