/*
 * A scrollable, owner-drawn list of RowItem entries with selection, hover, optional thumbnails and
 * drag reordering. Scrolling counts rows, not pixels: scroll is the first visible row, and
 * HitTest, SlotAt, RowBounds and painting all find positions by summing HeightOf from that row, so
 * thumbnail rows can be taller. Mouse down selects and arms a drag. Moving more than 6 px turns it
 * into a drag that tracks a drop slot, and mouse up reports either RowMoved or a click. Owners
 * replace the data through SetRows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace ClipStock {
  // 一覧の 1 行
  public class RowItem {
    /// <summary>
    /// A non-null Thumb makes the row ImageRowHeight tall and is drawn scaled before the text. Key
    /// is drawn right-aligned with a colon.
    /// </summary>
    public string Key, Text; public object Tag; public Image Thumb; public bool Pinned;
  }

  // 一覧。ドラッグで並べ替えができる
  public class ClipList : Control {
    public List<RowItem> Rows = new List<RowItem>();
    /// <summary>
    /// selected and hover are row indexes, with -1 meaning none; scroll is the index of the row
    /// drawn at the top.
    /// </summary>
    int selected = -1, hover = -1, scroll;
    public int RowHeight = Theme.Px(20);
    public string EmptyText = "（なし）";
    public bool AllowDrag;
    public int ImageRowHeight = Theme.Px(58);
    /// <summary>
    /// dragFrom is the row pressed while AllowDrag is set, and dropSlot is the insertion gap under
    /// the pointer, from 0 to Rows.Count.
    /// </summary>
    int dragFrom = -1, dropSlot = -1; bool dragging; Point dragStart;
    public event Action<int, int> RowMoved;
    public event EventHandler<RowEventArgs> RowClicked;
    public event EventHandler<RowEventArgs> RowRightClicked;
    public event EventHandler SelectionChanged;
    public event EventHandler HoverChanged;
    public ClipList() {
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
        ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      Font = Theme.UiFont;
      TabStop = true;
    }
    public int SelectedIndex {
      get {
        return selected;
      }
      set {
        // Out-of-range values are clamped rather than rejected: with 5 rows, 9 selects row 4 and
        // -1 selects row 0. Only an empty list gives -1.
        int i = Rows.Count == 0 ? -1 : (Math.Max(0, Math.Min(Rows.Count - 1, value)));
        if (i == selected) return;
        selected = i;
        EnsureVisible(i);
        Invalidate();
        if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
      }
    }
    public int HoverIndex { get { return hover; } }
    public RowItem SelectedRow { get { return selected >= 0 && selected < Rows.Count ? Rows[selected] : null; } }

    public void SetRows(List<RowItem> rows, int select) {
      Rows = rows;
      // The fields are reset directly, selected to -2, which no list gives, so that the setter
      // below sees a change and raises SelectionChanged even when the index stays the same or
      // an emptied list leaves no selection.
      selected = -2; hover = -1; scroll = 0;
      SelectedIndex = select;
      Invalidate();
    }

    // 行の高さ
    int HeightOf(int i) { if (Rows[i].Thumb != null) return ImageRowHeight; return RowHeight; }

    /// <summary>
    /// Returns the largest useful scroll value. It adds row heights from the last row upward, and
    /// once they exceed the height, the row below the overflowing one is the limit. Example: height
    /// 50 and five 20 px rows reach 60 at i = 2, so the limit is 3. If all rows fit, it returns 0.
    /// </summary>
    int MaxScroll() {
      int total = 0;
      for (int i = Rows.Count - 1; i >= 0; i--) {
        total += HeightOf(i);
        if (total > Height) return Math.Min(Rows.Count - 1, i + 1);
      }
      return 0;
    }
    /// <summary>
    /// Moves scroll only as far as needed: up to the row when it lies above, or down one row at a
    /// time until rows scroll..i fit.
    /// </summary>
    void EnsureVisible(int i) {
      if (i < 0) return;
      if (i < scroll) { scroll = i; return; }
      while (scroll < i) {
        int total = 0;
        for (int k = scroll; k <= i; k++) total += HeightOf(k);
        if (total <= Height) return;
        scroll++;
      }
    }
    /// <summary>
    /// Rows above scroll get a negative y, and an index outside the list still gets a
    /// RowHeight-tall rectangle.
    /// </summary>
    public Rectangle RowBounds(int i) {
      int y = 0;
      if (i >= scroll)
        for (int k = scroll; k < i; k++) y += HeightOf(k);
      else
        for (int k = i; k < scroll; k++) y -= HeightOf(k);
      return new Rectangle(0, y, Width, i >= 0 && i < Rows.Count ? HeightOf(i) : RowHeight);
    }
    /// <summary>
    /// Arrows, Tab and Return reach this control's key events instead of being taken for dialog
    /// navigation.
    /// </summary>
    protected override bool IsInputKey(Keys k) {
      switch (k & Keys.KeyCode) {
        case Keys.Up: case Keys.Down: case Keys.Left: case Keys.Right:
        case Keys.Tab: case Keys.Return: return true;
      }
      return base.IsInputKey(k);
    }
    protected override void OnMouseWheel(MouseEventArgs e) {
      // Each wheel event moves three rows, clamped to 0..MaxScroll. Only the sign of Delta counts.
      scroll = Math.Max(0, Math.Min(MaxScroll(), scroll - Math.Sign(e.Delta) * 3));
      Invalidate();
    }
    int HitTest(Point p) {
      int y = 0;
      for (int i = scroll; i < Rows.Count; i++) {
        int h = HeightOf(i);
        if (p.Y >= y && p.Y < y + h) return i;
        y += h; if (y > Height) break;
      }
      return -1;
    }
    protected override void OnMouseMove(MouseEventArgs e) {
      if (dragFrom >= 0 && (e.Button & MouseButtons.Left) != 0) {
        // A drag starts only after 6 px of vertical movement, so a plain click is not read as a
        // drag.
        if (!dragging && Math.Abs(e.Y - dragStart.Y) > 6) { dragging = true; Cursor = Cursors.SizeNS; }
        if (dragging) { int s = SlotAt(e.Y); if (s != dropSlot) { dropSlot = s; Invalidate(); } return; }
      }
      int h = HitTest(e.Location);
      if (h != hover) { hover = h; Invalidate(); if (HoverChanged != null) HoverChanged(this, EventArgs.Empty); }
    }
    protected override void OnMouseLeave(EventArgs e) {
      // Hover is kept when the leave event fires while the cursor is still inside the client area.
      if (RectangleToScreen(ClientRectangle).Contains(Cursor.Position)) return;
      if (hover != -1) { hover = -1; Invalidate(); if (HoverChanged != null) HoverChanged(this, EventArgs.Empty); }
    }
    protected override void OnMouseDown(MouseEventArgs e) {
      Focus();
      base.OnMouseDown(e);
      int h = HitTest(e.Location);
      if (h >= 0) SelectedIndex = h;
      if (e.Button == MouseButtons.Left && AllowDrag && h >= 0) { dragFrom = h; dragStart = e.Location; dragging = false; }
    }
    /// <summary>
    /// Slot i is the gap before row i, chosen while the pointer is above the middle of row i. Below
    /// the middle of the last row, the slot is Rows.Count.
    /// </summary>
    int SlotAt(int y) {
      int top = 0;
      for (int i = scroll; i < Rows.Count; i++) { int h = HeightOf(i); if (y < top + h / 2) return i; top += h; }
      return Rows.Count;
    }
    protected override void OnMouseUp(MouseEventArgs e) {
      if (dragging) {
        int from = dragFrom, slot = dropSlot;
        dragging = false; dragFrom = -1; dropSlot = -1; Cursor = Cursors.Default;
        Invalidate();
        if (slot >= 0) {
          // Slots count gaps before removal, so a slot below the source is one less once the row
          // is taken out. Moving row 1 to slot 4 gives 3, while slot 1 or 2 gives 1, which is no
          // move.
          int to = slot > from ? slot - 1 : slot;
          if (to != from && RowMoved != null) RowMoved(from, to);
        }
        return;
      }
      dragFrom = -1;
      int h = HitTest(e.Location);
      // A right click is reported even outside any row, with index -1.
      if (e.Button == MouseButtons.Right && RowRightClicked != null) { RowRightClicked(this, new RowEventArgs(h, e.Location)); return; }
      // Mouse down already selected the pressed row, so this fires only when press and release
      // land on the same row.
      if (h >= 0 && h == selected && e.Button == MouseButtons.Left && RowClicked != null)
        RowClicked(this, new RowEventArgs(h, e.Location));
    }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.Clear(Theme.Back);
      g.InterpolationMode = InterpolationMode.HighQualityBicubic;
      int kw = Theme.Px(22);
      int y = 0;
      for (int i = scroll; i < Rows.Count && y < Height; i++) {
        var row = Rows[i];
        Rectangle rc = new Rectangle(0, y, Width, HeightOf(i));
        y += rc.Height;
        if (i == selected || i == hover) {
          g.SmoothingMode = SmoothingMode.AntiAlias;
          using (GraphicsPath path = FlatBtn.Round(new Rectangle(rc.X + 4, rc.Y + 1, rc.Width - 9, rc.Height - 2), 5))
          using (var br = new SolidBrush(i == selected ? Theme.Selected : Theme.RowHover))
            g.FillPath(br, path);
          g.SmoothingMode = SmoothingMode.Default;
        }
        Color fg = i == selected ? Theme.SelectedText : Theme.Text;
        Color kfg = i == selected ? Theme.SelectedText : Theme.KeyText;
        TextRenderer.DrawText(g, (row.Key ?? "") + ":", Font, new Rectangle(rc.X + 2, rc.Y, kw, rc.Height),
          kfg, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        int tx = rc.X + kw + 6;
        if (row.Pinned) {
          TextRenderer.DrawText(g, "★", Theme.SmallFont, new Rectangle(tx, rc.Y, 14, rc.Height),
            i == selected ? Theme.SelectedText : Theme.Accent,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
          tx += 13;
        }
        if (row.Thumb != null) {
          int maxW = Theme.Px(96), maxH = rc.Height - 10;
          // The thumbnail keeps its aspect ratio within 96 scaled px by the row height less 10. At
          // Scale 1 with a 58 px row, a 200×100 image gets s = 0.48 and is drawn 96×48.
          double s = Math.Min((double)maxW / Math.Max(1, row.Thumb.Width), (double)maxH / Math.Max(1, row.Thumb.Height));
          int iw = Math.Max(1, (int)(row.Thumb.Width * s)), ih = Math.Max(1, (int)(row.Thumb.Height * s));
          Rectangle tr = new Rectangle(tx, rc.Y + (rc.Height - ih) / 2, iw, ih);
          using (var br = new SolidBrush(Theme.Dark ? Color.FromArgb(44, 44, 46) : Color.FromArgb(242, 242, 247)))
            g.FillRectangle(br, Rectangle.Inflate(tr, 1, 1));
          g.DrawImage(row.Thumb, tr);
          using (var pen = new Pen(i == selected ? Theme.SelectedText : Theme.Line))
            g.DrawRectangle(pen, tr.X - 1, tr.Y - 1, tr.Width + 1, tr.Height + 1);
          tx += iw + 8;
        }
        TextRenderer.DrawText(g, row.Text ?? "", Font, new Rectangle(tx, rc.Y, rc.Right - tx - 2, rc.Height), fg,
          TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
          TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
      }
      // The drop line sits at the top of the slot's row, summed as SlotAt counts, and is kept at
      // least 1 px below the top edge.
      if (dragging && dropSlot >= 0) {
        int top = 0;
        for (int i = scroll; i < dropSlot && i < Rows.Count; i++) top += HeightOf(i);
        using (var pen = new Pen(Theme.Accent, 2.5f)) g.DrawLine(pen, 8, Math.Max(1, top), Width - 8, Math.Max(1, top));
        using (var br = new SolidBrush(Theme.Accent)) g.FillEllipse(br, 4, Math.Max(1, top) - 4, 8, 8);
      }
      if (Rows.Count == 0)
        TextRenderer.DrawText(g, EmptyText, Font, new Rectangle(0, 16, Width, 44), Theme.SubText,
          TextFormatFlags.HorizontalCenter);
    }
  }
}
