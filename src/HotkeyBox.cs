/*
 * A read-only text box that records a key combination instead of typed text. Each key is caught in
 * ProcessCmdKey and turned into a string by HotkeyManager. The string is kept in Value and shown
 * in the box, with a prompt when empty.
 */
using System.Windows.Forms;

namespace ClipStock {
	// キー入力専用の欄。
	// 使い方：クリックして → 使いたいキーを押す → Ctrl／Shift／Alt は修飾キー、それ以外はメインキー
	public class HotkeyBox : TextBox {
		public string Value = "";

		public HotkeyBox() {
			BackColor = Dq.InputBg; ForeColor = Dq.Fg; BorderStyle = BorderStyle.FixedSingle;
			Font = Dq.Font; ReadOnly = true; Cursor = Cursors.Hand;
			ShortcutsEnabled = false; Width = 200;
			UpdateText();
		}
		public void SetValue(string v) { Value = v ?? ""; UpdateText(); }
		private void UpdateText() {
			Text = Value == "" ? Lang.T("（なし）ここをクリックしてキーを押す") : Value;
		}
		// 押されたキーを文字列にして欄に入れる
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
			Keys key = keyData & Keys.KeyCode;
			if (key == Keys.Tab) return base.ProcessCmdKey(ref msg, keyData); // Tab はフォーカスを移る
			if ((key == Keys.Back || key == Keys.Delete) && (keyData & Keys.Modifiers) == 0) {
				SetValue(""); return true; // Backspace・Delete は「なし」
			}
			string v = HotkeyManager.FromKeyEvent(new KeyEventArgs(keyData));
			// A null result leaves the value unchanged, but the key is still consumed.
			if (v != null) SetValue(v);
			return true;
		}
	}
}
