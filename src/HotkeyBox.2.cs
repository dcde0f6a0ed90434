/*
 * A read-only text box that records the next key combination pressed in it. Value holds the string
 * from HotkeyManager, and an empty string means no hotkey. ProcessCmdKey intercepts every key
 * except Tab, so typing never edits the text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ClipStock
{
    // ホットキー入力欄。クリックして押したキーを記録する
    public class HotkeyBox : TextBox
    {
        public string Value = "";

        public HotkeyBox()
        {
            BackColor = Dq.InputBg;
            ForeColor = Dq.Fg;
            BorderStyle = BorderStyle.FixedSingle;
            Font = Dq.Font;
            ReadOnly = true;
            Cursor = Cursors.Hand;
            ShortcutsEnabled = false;
            Width = 200;
            UpdateText();
        }

        public void SetValue(string v) { Value = v ?? ""; UpdateText(); }

        void UpdateText()
        {
            Text = Value == "" ? "（なし）ここをクリックしてキーを押す" : Value;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            // Tab passes through so that focus can still leave the box.
            if (key == Keys.Tab) return base.ProcessCmdKey(ref msg, keyData);
            // Only Backspace or Delete pressed without modifiers clears the value; with modifiers
            // they are treated as a hotkey.
            if ((key == Keys.Back || key == Keys.Delete) && (keyData & Keys.Modifiers) == 0)
            { SetValue(""); return true; }
            string h = HotkeyManager.FromKeyEvent(new KeyEventArgs(keyData));
            // When FromKeyEvent returns null the previous value is kept, but the key is still
            // consumed.
            if (h != null) SetValue(h);
            return true;
        }
    }
}
