/*
 * Draws a row of group tabs that wraps onto extra lines, followed by an add button, and resizes
 * its own height to fit. Relayout computes one rectangle per name, and hit-testing and painting
 * both read those rectangles, so SetTabs or a resize must run before clicks map to the right tab.
 * Selecting, adding, renaming, reordering and menu requests are only reported through events. The
 * control never edits Names itself, so the owner must call SetTabs to show any change. A single
 * TextBox, created on first use, is laid over a tab for in-place renaming.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ClipStock
{
    /// <summary>
    /// 画面内グループタブ。アクティブと非アクティブの濃淡で現在地を示す。
    /// クリック切替 / ダブルクリック名前変更 / ドラッグで順序変更 / 右クリックはMainForm側が管理メニューを出す。
    /// </summary>
    public class GroupTabs : Control
    {
        /// <summary>
        /// SetTabs replaces this list by reference, and rects match it only after Relayout.
        /// </summary>
        public List<string> Names = new List<string>();
        /// <summary>
        /// Only used for highlighting, so an out-of-range value highlights no tab.
        /// </summary>
        public int Current;

        /// <summary>
        /// rects[i] is the box for Names[i].
        /// </summary>
        private readonly List<Rectangle> rects = new List<Rectangle>();
        private Rectangle addRect;
        /// <summary>
        /// Holds a tab index, -2 for the add button, or -1 for none.
        /// </summary>
        private int hover = -1;
        /// <summary>
        /// Set to the target after each Moved, which matches the tab's real position only if the
        /// handler applies the move.
        /// </summary>
        private int dragIndex = -1;
        private bool dragged;
        private Point downPt;
        /// <summary>
        /// Index of the tab being edited, or -1.
        /// </summary>
        private int renaming = -1;
        private TextBox editor;

        public event Action<int> TabSelected;
        public event Action AddClicked;
        /// <summary>リネームの確定。</summary>
        public event Action<int, string> Renamed;
        /// <summary>タブ位置(screen)・idx(-1 はタブ外)。右クリックメニュー要求。</summary>
        public event Action<int, Point> MenuRequested;
        /// <summary>ドラッグによる並び替え (from → to)。</summary>
        public event Action<int, int> Moved;
        /// <summary>ドラッグ終了時（最終位置の永続化要求）。</summary>
        public event Action DragFinished;

        static int TabH { get { return Theme.Px(20); } }

        public GroupTabs()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.SmallFont;
            // Fits one row at first, and Relayout corrects it.
            Height = TabH + 6;
        }

        public bool IsRenaming { get { return editor != null && editor.Visible; } }

        public void SetTabs(List<string> names, int current)
        {
            Names = names;
            Current = current;
            Relayout();
            Invalidate();
        }

        void Relayout()
        {
            rects.Clear();
            int x = 4, y = 4;
            for (int i = 0; i < Names.Count; i++)
            {
                // Capped at 130 px, so a name measuring 150 px gets a 130 px tab and is cut with
                // an ellipsis when painted.
                int w = Math.Min(130, TextRenderer.MeasureText(Names[i], Font).Width + 14);
                // Wraps at the right margin, but a tab that starts a row stays there even if it is
                // wider than the control.
                if (x + w > Width - 4 && x > 4) { x = 4; y += TabH + 3; }
                rects.Add(new Rectangle(x, y, w, TabH));
                x += w + 3;
            }
            // The 24 px add button follows the same wrapping rule.
            if (x + 24 > Width - 4 && x > 4) { x = 4; y += TabH + 3; }
            addRect = new Rectangle(x, y, 24, TabH);
            // With two rows, y is 4 + TabH + 3, so needH is 2·TabH + 11.
            int needH = y + TabH + 4;
            // Changing Height raises OnResize, which runs Relayout again, and this check stops a
            // loop once the height matches.
            if (Height != needH) Height = needH;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Relayout();
        }

        /// <summary>タブidx (-1=なし / -2=＋ボタン) を返す。</summary>
        int Hit(Point p)
        {
            // Tabs are tested before the add button.
            for (int i = 0; i < rects.Count; i++)
                if (rects[i].Contains(p)) return i;
            if (addRect.Contains(p)) return -2;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = Hit(e.Location);
            if (h != hover) { hover = h; Invalidate(); }
            if (dragIndex >= 0 && e.Button == MouseButtons.Left)
            {
                // Movement of more than 4 px on either axis turns the press into a drag.
                if (Math.Abs(e.X - downPt.X) > 4 || Math.Abs(e.Y - downPt.Y) > 4)
                {
                    dragged = true;
                    Cursor = Cursors.SizeWE;
                    // Gaps and the add button never count as drop targets, and without a Moved
                    // handler a drag only marks dragged.
                    if (h >= 0 && h != dragIndex && Moved != null)
                    {
                        Moved(dragIndex, h);
                        dragIndex = h;
                    }
                }
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hover = -1;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Pressing anywhere on the strip first commits an open rename.
            if (IsRenaming) CommitRename();
            int h = Hit(e.Location);
            // Only a left press on a tab can start a drag.
            if (e.Button == MouseButtons.Left && h >= 0) { dragIndex = h; dragged = false; downPt = e.Location; }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            int h = Hit(e.Location);
            Cursor = Cursors.Default;
            if (e.Button == MouseButtons.Right)
            {
                // Both gaps (-1) and the add button (-2) are reported as -1, together with the
                // point in screen coordinates.
                if (MenuRequested != null) MenuRequested(h < 0 ? -1 : h, PointToScreen(e.Location));
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            // A finished drag ends here, so releasing the button does not also select a tab.
            if (dragged)
            {
                dragged = false;
                dragIndex = -1;
                if (DragFinished != null) DragFinished();
                return;
            }
            dragIndex = -1;
            // No tab is selected while the editor is still visible.
            if (h == -2) { if (AddClicked != null) AddClicked(); }
            else if (h >= 0 && !IsRenaming) { if (TabSelected != null) TabSelected(h); }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            int h = Hit(e.Location);
            if (h >= 0) BeginRename(h);
        }

        public void BeginRename(int i)
        {
            // The index is checked against rects, not Names.
            if (i < 0 || i >= rects.Count) return;
            if (editor == null)
            {
                editor = new TextBox();
                editor.BorderStyle = BorderStyle.FixedSingle;
                editor.Font = Theme.UiFont;
                editor.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; CommitRename(); }
                    else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; CancelRename(); }
                };
                // Losing focus keeps the edit instead of discarding it.
                editor.LostFocus += delegate { if (IsRenaming) CommitRename(); };
                Controls.Add(editor);
            }
            renaming = i;
            Rectangle r = rects[i];
            editor.BackColor = Theme.RowA;
            editor.ForeColor = Theme.Text;
            // At least 110 px wide, or 30 px wider than the tab, so a 60 px tab gets a 110 px
            // editor.
            editor.Bounds = new Rectangle(r.X, r.Y - 1, Math.Max(110, r.Width + 30), r.Height + 2);
            // Moved left to stay inside the control, but never left of x = 2.
            if (editor.Right > Width - 2) editor.Left = Math.Max(2, Width - 2 - editor.Width);
            editor.Text = Names[i];
            editor.Visible = true;
            editor.Focus();
            editor.SelectAll();
        }

        void CommitRename()
        {
            if (!IsRenaming) return;
            int i = renaming;
            // Blank or unchanged names raise no event.
            string name = editor.Text.Trim();
            // Hidden before the focus moves, so the LostFocus handler sees IsRenaming as false and
            // does not commit twice.
            editor.Visible = false;
            renaming = -1;
            if (name != "" && i >= 0 && i < Names.Count && name != Names[i])
                if (Renamed != null) Renamed(i, name);
            if (Parent != null) Parent.Focus();
        }

        void CancelRename()
        {
            // Escape closes the editor without raising any event.
            editor.Visible = false;
            renaming = -1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Header);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            for (int i = 0; i < rects.Count; i++)
            {
                Rectangle r = rects[i];
                bool cur = i == Current;
                // The current tab uses Accent, a hovered tab uses RowHover under Pixel or Line
                // otherwise, and any other tab uses TabOff.
                Color bg = cur ? Theme.Accent : (i == hover ? (Theme.P.Pixel ? Theme.RowHover : Theme.Line) : Theme.TabOff);
                // Pixel style uses a 4 px corner radius and an outline, and other styles draw a
                // pill. Subtracting 1 from the size keeps the edge inside the box.
                using (GraphicsPath path = FlatBtn.Round(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), Theme.P.Pixel ? 4 : r.Height / 2 - 1))
                {
                    using (SolidBrush b = new SolidBrush(bg)) g.FillPath(b, path);
                    if (Theme.P.Pixel) using (Pen p = new Pen(Theme.Line, 1.5f)) g.DrawPath(p, path);
                }
                TextRenderer.DrawText(g, Names[i], Font,
                    new Rectangle(r.X + 4, r.Y, r.Width - 8, r.Height),
                    cur ? Theme.P.AccentText : Theme.Text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
            using (GraphicsPath path = FlatBtn.Round(new Rectangle(addRect.X, addRect.Y, addRect.Width - 1, addRect.Height - 1), addRect.Height / 2 - 1))
            {
                // The add button is filled only while hovered, and its dashed outline is always
                // drawn.
                using (SolidBrush b = new SolidBrush(hover == -2 ? Theme.TabOff : Theme.Header)) g.FillPath(b, path);
                using (Pen p = new Pen(Theme.Line) { DashStyle = DashStyle.Dash }) g.DrawPath(p, path);
            }
            TextRenderer.DrawText(g, "＋", Font, addRect, Theme.SubText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
