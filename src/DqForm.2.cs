/*
 * A base for settings-style windows: fixed size, centred on screen, topmost, and closed with
 * Escape as Cancel. Its helpers add child controls at absolute positions and return them, so
 * subclasses can build each control in one expression.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ClipStock
{
    // 設定画面などの土台。タイトルつきの窓と、Escで閉じる動き
    public class DqForm : Form
    {
        public DqForm(string title, int w, int h)
        {
            Dq.StyleForm(this);
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(w, h);
            KeyPreview = true;
            TopMost = true;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Close is called as well as setting Cancel, so the form also closes when it was shown
            // without ShowDialog.
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        public DqWindow Win(string title, int x, int y, int w, int h)
        {
            var w2 = new DqWindow(title);
            w2.Bounds = new Rectangle(x, y, w, h);
            Controls.Add(w2);
            return w2;
        }

        /// <summary>
        /// The generic return keeps the concrete type, so a caller can assign the result straight
        /// to a TextBox or ComboBox field.
        /// </summary>
        public static T At<T>(Control parent, T c, int x, int y) where T : Control
        {
            c.Location = new Point(x, y);
            parent.Controls.Add(c);
            return c;
        }

        public DqButton Btn(Control parent, string text, int x, int y, EventHandler click)
        {
            var b = new DqButton(text);
            b.Location = new Point(x, y);
            b.Click += click;
            parent.Controls.Add(b);
            // The primary style is chosen by matching the caption text; any other caption,
            // including a reworded save button, gets the plain style.
            if (text == "保存" || text == "OK" || text == "この設定ではじめる" || text == "この時点に戻す")
                b.Primary = true;
            return b;
        }
    }
}
