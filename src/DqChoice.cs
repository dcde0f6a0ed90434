/*
 * Draws its own radio-style list, laid out in a grid when Columns is above one, with each display
 * text in Items paired with a value at the same index in Values. Add appends to both lists and
 * resizes the control through FitHeight. Clicks and arrow keys both go through SelectedIndex,
 * which clamps the index, repaints and raises Changed. ItemRect is the one layout rule, used by
 * both hit testing and painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ClipStock {
	// フォーム部品（ラジオボタン）を使わず縦に並べる。点が真ん中にあることで「どれが選ばれているか」が一目で分かる
	public class DqChoice : Control {
		public List<string> Items = new List<string>();
		public List<string> Values = new List<string>();
		private int selected;
		private int hover = -1;
		public int Columns = 1; // 2 を渡すと2列
		public int ItemHeight = 26;

		public DqChoice() {
			SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable
				| ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			Font = Dq.Font;
			TabStop = true;
			Cursor = Cursors.Hand;
		}
		public void Add(string text, string value) { Items.Add(text); Values.Add(value); FitHeight(); }
		public void FitHeight() {
			// Rounds the row count up: 5 items in 2 columns give (5+1)/2 = 3 rows, so the height
			// is 3*26+4 = 82, which leaves 2 pixels above and below.
			Height = (Items.Count + Columns - 1) / Columns * ItemHeight + 4;
			Invalidate();
		}
		public int SelectedIndex {
			get { return selected; }
			set {
				// Clamps into range, so arrow keys may pass one past either end; with no items the
				// bounds give 0. Changed is raised on every set, even when the index does not
				// change.
				selected = Math.Max(0, Math.Min(Items.Count - 1, value));
				Invalidate();
				if (Changed != null) Changed(this, EventArgs.Empty);
			}
		}
		public string SelectedValue {
			get { return selected >= 0 && selected < Values.Count ? Values[selected] : null; }
			set {
				int i = Values.IndexOf(value);
				// A value not found in Values falls back to the first item.
				SelectedIndex = i < 0 ? 0 : i;
			}
		}
		public event EventHandler Changed;

		private Rectangle ItemRect(int i) {
			int cw = Width / Columns;
			// Items are placed row by row: with 2 columns, item 3 lands in column 1, row 1, at y =
			// 26 + 2 = 28.
			return new Rectangle((i % Columns) * cw, (i / Columns) * ItemHeight + 2, cw, ItemHeight);
		}
		private int Hit(Point p) {
			for (int i = 0; i < Items.Count; i++) if (ItemRect(i).Contains(p)) return i;
			return -1;
		}
		protected override void OnMouseMove(MouseEventArgs e) {
			int h = Hit(e.Location);
			if (h != hover) { hover = h; Invalidate(); }
		}
		protected override void OnMouseLeave(EventArgs e) { hover = -1; Invalidate(); }
		protected override void OnMouseDown(MouseEventArgs e) {
			Focus();
			int h = Hit(e.Location);
			if (h >= 0) SelectedIndex = h;
		}
		protected override bool IsInputKey(Keys k) {
			// Claiming the arrow keys keeps them from moving focus away, so they reach OnKeyDown.
			if (k == Keys.Up || k == Keys.Down || k == Keys.Left || k == Keys.Right) return true;
			return base.IsInputKey(k);
		}
		protected override void OnKeyDown(KeyEventArgs e) {
			// Up and Down jump a whole row of Columns items. Left and Right step by one and rely
			// on SelectedIndex to clamp.
			if (e.KeyCode == Keys.Down) SelectedIndex = Math.Min(Items.Count - 1, selected + Columns);
			else if (e.KeyCode == Keys.Up) SelectedIndex = Math.Max(0, selected - Columns);
			else if (e.KeyCode == Keys.Right) SelectedIndex = selected + 1;
			else if (e.KeyCode == Keys.Left) SelectedIndex = selected - 1;
		}
		protected override void OnGotFocus(EventArgs e) { Invalidate(); }
		protected override void OnLostFocus(EventArgs e) { Invalidate(); }

		protected override void OnPaint(PaintEventArgs e) {
			Graphics g = e.Graphics;
			g.Clear(Parent != null ? Parent.BackColor : Dq.Card);
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			for (int i = 0; i < Items.Count; i++) {
				Rectangle r = ItemRect(i);
				bool sel = i == selected;
				// The 16-pixel dot is centred vertically in its row; the selected state adds a
				// 6-pixel inner dot inset by 5, which centres it.
				Rectangle dot = new Rectangle(r.X + 3, r.Y + (r.Height - 16) / 2, 16, 16);
				if (sel) {
					using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillEllipse(b, dot);
					using (SolidBrush b = new SolidBrush(Theme.P.AccentText)) g.FillEllipse(b, dot.X + 5, dot.Y + 5, 6, 6);
				} else {
					using (SolidBrush b = new SolidBrush(Dq.InputBg)) g.FillEllipse(b, dot);
					using (Pen p = new Pen(i == hover ? Theme.Accent : Theme.Line, 1.5f)) g.DrawEllipse(p, dot);
				}
				Dq.Text(g, Items[i], Font, Dq.Fg, new Rectangle(r.X + 26, r.Y, r.Width - 28, r.Height), false);
			}
		}
	}
}
