/*
 * Shows a borderless, always-on-top message with one button per option, sized to fit its wrapped
 * text. The default option's button is placed rightmost and gets focus when shown. Clicking any
 * button stores that option's index in Choice and closes with OK. Escape or losing activation
 * closes with Cancel and leaves Choice at -1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ClipStock {
	// 枠付きメッセージ。押されたボタンの番号を Choice に入れて DialogResult.OK を返す。
	public class DqDialog : Form {
		public int Choice = -1;
		private readonly List<DqButton> buttons = new List<DqButton>();
		private readonly int def;

		public DqDialog(string text, string[] options, int def) {
			this.def = def;
			Dq.StyleForm(this);
			BackColor = Dq.Card;
			FormBorderStyle = FormBorderStyle.None;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			KeyPreview = true;
			TopMost = true;

			// Text wraps at 380 pixels; the dialog is at least 320 wide, plus 64 pixels for the
			// icon column and margins.
			Size sz = TextRenderer.MeasureText(text, Dq.Font, new Size(380, 1000), TextFormatFlags.WordBreak);
			int cw = Math.Max(320, sz.Width + 64);

			var icon = new PictureBox { Image = Icons.Draw(40), SizeMode = PictureBoxSizeMode.Zoom,
				Bounds = new Rectangle(20, 20, 40, 40) };
			var msg = new Label { Text = text, Font = Dq.Font, ForeColor = Dq.Fg, BackColor = Color.Transparent,
				Bounds = new Rectangle(74, 22, cw - 94, Math.Max(40, sz.Height + 6)) };
			Controls.Add(icon); Controls.Add(msg);

			int by = Math.Max(icon.Bottom, msg.Bottom) + 18;
			int x = cw - 20;
			// 既定のボタンを一番右に置き、残りを右から左へ並べる
			var order = new List<int>();
			order.Add(def);
			// With three options and def 0 the order is 0, 2, 1: option 0 sits at the far right
			// and option 1 at the far left. The buttons list keeps this same order.
			for (int i = options.Length - 1; i >= 0; i--) if (i != def) order.Add(i);
			foreach (int i in order) {
				DqButton b = new DqButton(options[i]);
				b.Width = Math.Max(90, b.Width);
				b.Primary = i == def;
				x -= b.Width;
				b.Location = new Point(x, by);
				x -= 10;
				// Copies the loop variable so each handler keeps its own index.
				int idx = i;
				b.Click += delegate { Done(idx); };
				Controls.Add(b);
				buttons.Add(b);
			}
			ClientSize = new Size(cw, by + 30 + 18);

			Paint += delegate(object s, PaintEventArgs e) {
				using (Pen p = new Pen(Theme.Line)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
			};
			Deactivate += delegate { if (Choice < 0 && Visible) DialogResult = DialogResult.Cancel; };
			Shown += delegate { if (buttons.Count > 0) buttons[0].Focus(); };
		}
		private void Done(int i) { Choice = i; DialogResult = DialogResult.OK; }
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
			if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; return true; }
			if (keyData == Keys.Left || keyData == Keys.Right || keyData == Keys.Tab) {
				int cur = buttons.FindIndex(delegate(DqButton b) { return b.Focused; });
				// Left moves to the next entry in buttons, which sits further left on screen.
				// Right and Tab move back one entry. Both wrap around.
				int next = (cur + (keyData == Keys.Left ? 1 : buttons.Count - 1)) % Math.Max(1, buttons.Count);
				if (buttons.Count > 0) buttons[Math.Max(0, next)].Focus();
				return true;
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}
	}
}
