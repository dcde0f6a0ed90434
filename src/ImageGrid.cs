using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ClipStock
{
    // 画像タブの一覧。縮小絵をタイル状に並べ、左上の丸でチェックを付ける。
    // クリック＝CellClicked、Enter＝CellActivated、Delete＝DeletePressed、Space＝チェックの切り替え、矢印＝選択の移動
    public class ImageGrid : ScrollableControl
    {
        public class Cell
        {
            public Image Thumb;
            public object Tag;
            public string Label;
            public bool Checked;
        }

        public List<Cell> Cells = new List<Cell>();
        int selected = -1, hover = -1, downIndex = -1;
        bool downOnCheck;

        public event Action CheckChanged;
        /// <summary>セル・押したボタン・画面座標。</summary>
        public event Action<Cell, MouseButtons, Point> CellClicked;
        public event Action<Cell> CellActivated;
        /// <summary>マウスの下のセル（またはキーで選んだセル）と、その画面上の位置。外れたら null。</summary>
        public event Action<Cell, Rectangle> CellHover;
        public event Action DeletePressed;

        public ImageGrid()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AutoScroll = true;
            TabStop = true;
            Font = Theme.SmallFont;
        }

        public Cell SelectedCell { get { return selected >= 0 && selected < Cells.Count ? Cells[selected] : null; } }

        public List<Cell> CheckedCells() { return Cells.FindAll(c => c.Checked); }

        public void SetCells(List<Cell> cells)
        {
            // The list is kept by reference. The selection stays on the same position, clamped to
            // the new count.
            Cells = cells ?? new List<Cell>();
            if (selected >= Cells.Count) selected = Cells.Count - 1;
            hover = -1; downIndex = -1;
            UpdateScrollSize();
            Invalidate();
        }

        // ---- 並べ方 ----
        static int Gap { get { return Theme.Px(6); } }
        int Columns { get { return Math.Max(1, (ClientSize.Width - Gap) / (Theme.Px(100) + Gap)); } }
        int CellWidth { get { return Math.Max(1, (ClientSize.Width - Gap) / Columns - Gap); } }
        static int CellHeight { get { return Theme.Px(90); } }
        static int LabelHeight { get { return Theme.Px(16); } }

        // 中身の座標（スクロール前）
        Rectangle CellRect(int i)
        {
            int cols = Columns, cw = CellWidth;
            return new Rectangle(Gap + (i % cols) * (cw + Gap), Gap + (i / cols) * (CellHeight + Gap), cw, CellHeight);
        }
        // 画面に出ている位置（コントロールの座標）
        Rectangle ViewRect(int i)
        {
            Rectangle r = CellRect(i);
            r.Offset(0, AutoScrollPosition.Y);
            return r;
        }
        Rectangle CheckRect(Rectangle cell)
        {
            int s = Theme.Px(18);
            return new Rectangle(cell.X + 5, cell.Y + 5, s, s);
        }

        void UpdateScrollSize()
        {
            int rows = (Cells.Count + Columns - 1) / Columns;
            AutoScrollMinSize = new Size(0, Gap + rows * (CellHeight + Gap));
        }

        void EnsureVisible(int i)
        {
            if (i < 0) return;
            Rectangle r = CellRect(i);
            int top = -AutoScrollPosition.Y;
            if (r.Top - Gap < top) AutoScrollPosition = new Point(0, r.Top - Gap);
            else if (r.Bottom + Gap > top + ClientSize.Height) AutoScrollPosition = new Point(0, r.Bottom + Gap - ClientSize.Height);
            Invalidate();
        }

        int Hit(Point p)
        {
            for (int i = 0; i < Cells.Count; i++)
            {
                Rectangle r = ViewRect(i);
                if (r.Top > ClientSize.Height) break;
                if (r.Contains(p)) return i;
            }
            return -1;
        }

        void RaiseHover(int i)
        {
            if (CellHover == null) return;
            if (i < 0 || i >= Cells.Count) CellHover(null, Rectangle.Empty);
            else CellHover(Cells[i], RectangleToScreen(ViewRect(i)));
        }

        void ToggleCheck(int i)
        {
            Cells[i].Checked = !Cells[i].Checked;
            Invalidate();
            if (CheckChanged != null) CheckChanged();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateScrollSize();
            Invalidate();
        }
        protected override void OnScroll(ScrollEventArgs se)
        {
            base.OnScroll(se);
            Invalidate();
        }

        // ---- マウス ----
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Invalidate();
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int h = Hit(e.Location);
            if (h != hover) { hover = h; Invalidate(); RaiseHover(h); }
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // A leave raised while the pointer is still over the grid keeps the hover.
            if (RectangleToScreen(ClientRectangle).Contains(Cursor.Position)) return;
            if (hover != -1) { hover = -1; Invalidate(); RaiseHover(-1); }
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
            int h = Hit(e.Location);
            downIndex = h;
            downOnCheck = false;
            if (h < 0) return;
            selected = h;
            Invalidate();
            // 左上の丸（少し広めに取る）はチェックの切り替えだけで、貼り付けはしない
            if (e.Button == MouseButtons.Left && Rectangle.Inflate(CheckRect(ViewRect(h)), 4, 4).Contains(e.Location))
            {
                downOnCheck = true;
                ToggleCheck(h);
            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            int h = Hit(e.Location);
            int down = downIndex;
            downIndex = -1;
            // A click counts only when the button goes up on the cell where it went down.
            if (h < 0 || h != down || downOnCheck) return;
            if (CellClicked != null) CellClicked(Cells[h], e.Button, PointToScreen(e.Location));
        }

        // ---- キー ----
        protected override bool IsInputKey(Keys k)
        {
            switch (k & Keys.KeyCode)
            {
                case Keys.Up: case Keys.Down: case Keys.Left: case Keys.Right:
                case Keys.Return: case Keys.Space: return true;
            }
            return base.IsInputKey(k);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            int n = Cells.Count, cols = Columns;
            switch (e.KeyCode)
            {
                case Keys.Left: MoveTo(selected - 1); break;
                case Keys.Right: MoveTo(selected + 1); break;
                case Keys.Up: MoveTo(Math.Max(0, selected - cols)); break;
                case Keys.Down: MoveTo(selected < 0 ? 0 : Math.Min(n - 1, selected + cols)); break;
                case Keys.Return:
                    if (SelectedCell != null && CellActivated != null) CellActivated(SelectedCell);
                    break;
                case Keys.Space:
                    if (SelectedCell != null) ToggleCheck(selected);
                    break;
                case Keys.Delete:
                    if (DeletePressed != null) DeletePressed();
                    break;
                default: return;
            }
            e.Handled = true;
        }
        void MoveTo(int i)
        {
            if (Cells.Count == 0) return;
            selected = Math.Max(0, Math.Min(Cells.Count - 1, i));
            EnsureVisible(selected);
            RaiseHover(selected);
        }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        // ---- 描画 ----
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (Cells.Count == 0)
            {
                TextRenderer.DrawText(g, Lang.T("（なし）"), Theme.UiFont, new Rectangle(0, 16, ClientSize.Width, 44), Theme.SubText,
                    TextFormatFlags.HorizontalCenter);
                return;
            }
            bool px = Theme.P.Pixel;
            for (int i = 0; i < Cells.Count; i++)
            {
                Rectangle r = ViewRect(i);
                if (r.Bottom < 0) continue;
                if (r.Top > ClientSize.Height) break;
                Cell c = Cells[i];
                bool sel = i == selected && Focused;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Color bg = sel ? Theme.Selected : (i == hover ? Theme.RowHover : Theme.Header);
                using (GraphicsPath path = FlatBtn.Round(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), px ? 3 : 6))
                {
                    using (var b = new SolidBrush(bg)) g.FillPath(b, path);
                    // チェックしたものはアクセント色の枠
                    if (c.Checked) using (var p = new Pen(sel ? Theme.SelectedText : Theme.Accent, 2f)) g.DrawPath(p, path);
                    else if (px || i == selected) using (var p = new Pen(Theme.Line, 1f)) g.DrawPath(p, path);
                }

                // 縮小絵（大きくはしない。読めなかったものは空の枠）
                Rectangle area = new Rectangle(r.X + 6, r.Y + 6, r.Width - 12, r.Height - LabelHeight - 8);
                g.SmoothingMode = SmoothingMode.Default;
                if (c.Thumb != null && area.Width > 0 && area.Height > 0)
                {
                    double s = Math.Min(1.0, Math.Min((double)area.Width / Math.Max(1, c.Thumb.Width), (double)area.Height / Math.Max(1, c.Thumb.Height)));
                    int iw = Math.Max(1, (int)(c.Thumb.Width * s)), ih = Math.Max(1, (int)(c.Thumb.Height * s));
                    Rectangle tr = new Rectangle(area.X + (area.Width - iw) / 2, area.Y + (area.Height - ih) / 2, iw, ih);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(c.Thumb, tr);
                    using (var p = new Pen(Theme.Line)) g.DrawRectangle(p, tr.X - 1, tr.Y - 1, tr.Width + 1, tr.Height + 1);
                }
                else
                {
                    using (var p = new Pen(Theme.Line)) g.DrawRectangle(p, area.X, area.Y, area.Width - 1, area.Height - 1);
                }

                TextRenderer.DrawText(g, c.Label ?? "", Font, new Rectangle(r.X + 2, r.Bottom - LabelHeight - 2, r.Width - 4, LabelHeight),
                    sel ? Theme.SelectedText : Theme.SubText,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

                // 左上の丸
                Rectangle cr = CheckRect(r);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (c.Checked)
                {
                    using (var b = new SolidBrush(Theme.Accent)) g.FillEllipse(b, cr);
                    using (var p = new Pen(Theme.P.AccentText, 2f))
                        g.DrawLines(p, new[]
                        {
                            new PointF(cr.X + cr.Width * 0.27f, cr.Y + cr.Height * 0.52f),
                            new PointF(cr.X + cr.Width * 0.44f, cr.Y + cr.Height * 0.70f),
                            new PointF(cr.X + cr.Width * 0.75f, cr.Y + cr.Height * 0.32f),
                        });
                    if (sel) using (var p = new Pen(Theme.SelectedText, 1.5f)) g.DrawEllipse(p, cr);
                }
                else
                {
                    using (var b = new SolidBrush(Dq.InputBg)) g.FillEllipse(b, cr);
                    using (var p = new Pen(i == hover ? Theme.Accent : Theme.Line, 1.5f)) g.DrawEllipse(p, cr);
                }
            }
        }
    }
}
