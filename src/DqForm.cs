/*
 * Base class for fixed-size, always-on-top modal dialogs. Its helpers add a titled frame, place
 * any control at given coordinates, and add buttons to a parent container.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ClipStock {
	// 枠・ラベル・ボタンを置くための共通ダイアログ
	public class DqForm : Form {
		public DqForm(string title, int w, int h) {
			Dq.StyleForm(this);
			Text = title;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(w, h);
			KeyPreview = true;
			TopMost = true;
		}
		// Esc ＝ キャンセルして閉じる
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
			if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
			return base.ProcessCmdKey(ref msg, keyData);
		}

		// 見出し付き枠
		public DqWindow Win(string title, int x, int y, int w, int h) {
			DqWindow g = new DqWindow(title);
			g.Bounds = new Rectangle(x, y, w, h);
			Controls.Add(g);
			return g;
		}
		// 座標を決めて置く
		public static T At<T>(Control parent, T c, int x, int y) where T : Control {
			c.Location = new Point(x, y);
			parent.Controls.Add(c);
			return c;
		}
		public DqButton Btn(Control parent, string text, int x, int y, EventHandler click) {
			DqButton b = new DqButton(text);
			b.Location = new Point(x, y);
			b.Click += click;
			parent.Controls.Add(b);
			// Primary styling is chosen by comparing the caption with the translated forms of
			// three labels and a literal OK.
			if (text == Lang.T("保存") || text == "OK" || text == Lang.T("この設定ではじめる")
				|| text == Lang.T("この時点に戻す")) b.Primary = true;
			return b;
		}
	}
}
