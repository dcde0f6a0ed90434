/*
 * A radio-button style selector, drawn by hand, that lays its items out in a grid of Columns
 * columns, each row ItemHeight pixels tall. Items and Values are parallel lists, and the selection
 * is an index into both. A mouse click goes through Hit and ItemRect to set SelectedIndex, while
 * arrow keys move the index by one item or by one row. Each assignment to SelectedIndex clamps the
 * value, repaints and raises Changed. OnPaint uses the same ItemRect geometry, so the drawn items
 * and the clickable areas line up.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ClipStock
{
    // 1行の選択肢（◎）。クリックまたはカーソルキーで選ぶ
    public class DqChoice : Control
    {
        /// <summary>
        /// The selection starts at 0 even when there are no items yet, so SelectedValue checks the
        /// range and returns null in that case.
        /// </summary>
        int selected;
        public event EventHandler Changed;
        /// <summary>
        /// Items and Values must stay the same length and order; Add keeps them paired, and
        /// FitHeight must be called after editing these public lists directly.
        /// </summary>
        public List<string> Items = new List<string>();
        public List<string> Values = new List<string>();
        /// <summary>
        /// A value of -1 means no item is under the pointer; it only changes the outline colour of
        /// unselected circles.
        /// </summary>
        int hover = -1;
        public int Columns = 1;
        public int ItemHeight = 26;

        public DqChoice()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Dq.Font;
            TabStop = true;
            Cursor = Cursors.Hand;
        }

        public void Add(string text, string value)
        {
            Items.Add(text);
            Values.Add(value);
            FitHeight();
        }

        public void FitHeight()
        {
            // The row count is rounded up: 5 items in 2 columns gives (5+1)/2 = 3 rows, so 3*26+4
            // = 82 px. The extra 4 px leaves a 2 px margin above and below, matching the +2 offset
            // in ItemRect.
            Height = ((Items.Count + Columns - 1) / Columns) * ItemHeight + 4;
            Invalidate();
        }

        public int SelectedIndex
        {
            get { return selected; }
            set
            {
                // The value is clamped to 0..Count-1; with no items Min gives -1 and Max lifts it
                // back to 0. Changed fires on every set, even when the index is unchanged.
                selected = Math.Max(0, Math.Min(Items.Count - 1, value));
                Invalidate();
                if (Changed != null) Changed(this, EventArgs.Empty);
            }
        }

        public string SelectedValue
        {
            get { return selected >= 0 && selected < Values.Count ? Values[selected] : null; }
            set
            {
                int i = Values.IndexOf(value);
                // A value not found in Values selects the first item instead of keeping the
                // current one.
                SelectedIndex = i < 0 ? 0 : i;
            }
        }

        Rectangle ItemRect(int i)
        {
            // Columns share the width by integer division, so any leftover pixels at the right
            // edge belong to no item.
            int cw = Width / Columns;
            // Item i sits in column i % Columns and row i / Columns; with 3 columns, item 4 is in
            // column 1, row 1.
            return new Rectangle((i % Columns) * cw, (i / Columns) * ItemHeight + 2, cw, ItemHeight);
        }

        int Hit(Point p)
        {
            for (int i = 0; i < Items.Count; i++)
                if (ItemRect(i).Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = Hit(e.Location);
            if (h != hover) { hover = h; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Focus is taken even when the click misses every item, so arrow keys work afterwards.
            Focus();
            int h = Hit(e.Location);
            if (h >= 0) SelectedIndex = h;
        }

        protected override bool IsInputKey(Keys k)
        {
            switch (k)
            {
                // Without this, the form would use arrow keys for focus navigation and OnKeyDown
                // would never see them.
                case Keys.Up: case Keys.Down: case Keys.Left: case Keys.Right:
                    return true;
            }
            return base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Up and Down move by one row, clamped to the ends: with 5 items in 2 columns, Down
            // from index 3 gives Min(4, 5) = 4. Left and Right step by one and wrap across rows,
            // relying on the clamp in SelectedIndex at either end.
            if (e.KeyCode == Keys.Down) SelectedIndex = Math.Min(Items.Count - 1, selected + Columns);
            else if (e.KeyCode == Keys.Up) SelectedIndex = Math.Max(0, selected - Columns);
            else if (e.KeyCode == Keys.Right) SelectedIndex = selected + 1;
            else if (e.KeyCode == Keys.Left) SelectedIndex = selected - 1;
        }

        protected override void OnGotFocus(EventArgs e) { Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Dq.Card);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            for (int i = 0; i < Items.Count; i++)
            {
                Rectangle r = ItemRect(i);
                bool on = (i == selected);
                // The 16 px circle sits 3 px in from the item's left edge and is centred
                // vertically: with ItemHeight 26 it starts (26-16)/2 = 5 px below the item's top.
                Rectangle c = new Rectangle(r.X + 3, r.Y + (r.Height - 16) / 2, 16, 16);
                if (on)
                {
                    using (var b = new SolidBrush(Theme.Accent)) g.FillEllipse(b, c);
                    // The 6 px inner dot is offset 5 px, which centres it inside the 16 px circle
                    // (5+6+5).
                    using (var b = new SolidBrush(Theme.P.AccentText)) g.FillEllipse(b, c.X + 5, c.Y + 5, 6, 6);
                }
                else
                {
                    using (var b = new SolidBrush(Dq.InputBg)) g.FillEllipse(b, c);
                    using (var p = new Pen(i == hover ? Theme.Accent : Theme.Line, 1.5f)) g.DrawEllipse(p, c);
                }
                // The text starts 26 px in, clear of the 3 px inset and the 16 px circle.
                Dq.Text(g, Items[i], Font, Dq.Fg, new Rectangle(r.X + 26, r.Y, r.Width - 28, r.Height), false);
            }
        }
    }
}
