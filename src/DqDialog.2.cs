/*
 * A borderless, topmost modal question box with an icon, word-wrapped text and a right-aligned row
 * of buttons. The caller reads Choice, which is the index in options of the clicked button, or -1
 * when the box was dismissed by Escape or by losing activation. Buttons are created default first,
 * so the default sits at the right edge and receives focus when the box is shown. Left, Right and
 * Tab cycle focus through the buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ClipStock
{
    // ゲーム風の対話窓（はい／いいえ など）。マウスでもカーソルキーでも選べる
    public class DqDialog : Form
    {
        public int Choice = -1;
        readonly List<DqButton> buttons = new List<DqButton>();
        readonly int def;

        public DqDialog(string text, string[] options, int def)
        {
            this.def = def;
            Dq.StyleForm(this);
            BackColor = Dq.Card;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            KeyPreview = true;
            TopMost = true;

            // The text is measured with wrapping at 380 px; the window is that width plus 64 px of
            // margins, but never narrower than 320 px.
            Size ts = TextRenderer.MeasureText(text, Dq.Font, new Size(380, 1000), TextFormatFlags.WordBreak);
            int w = Math.Max(320, ts.Width + 64);

            var icon = new PictureBox();
            icon.Image = Icons.Draw(40);
            icon.SizeMode = PictureBoxSizeMode.Zoom;
            icon.Bounds = new Rectangle(20, 20, 40, 40);

            var lab = new Label();
            lab.Text = text; lab.Font = Dq.Font; lab.ForeColor = Dq.Fg;
            lab.BackColor = Color.Transparent;
            // The label starts at 74, right of the icon (20 + 40 + 14). Its width of w-94 leaves a
            // 20 px right margin.
            lab.Bounds = new Rectangle(74, 22, w - 94, Math.Max(40, ts.Height + 6));
            Controls.Add(icon); Controls.Add(lab);

            int by = Math.Max(icon.Bottom, lab.Bottom) + 18;
            int x = w - 20;
            // 既定の項目を先に作って右端に置く
            var order = new List<int> { def };
            // Buttons are laid out from right to left in this order. With 3 options and def 0, the
            // order is [0, 2, 1], so the buttons read 1, 2, 0 from left to right.
            for (int i = options.Length - 1; i >= 0; i--) if (i != def) order.Add(i);
            foreach (int i in order)
            {
                var b = new DqButton(options[i]);
                b.Width = Math.Max(90, b.Width);
                b.Primary = (i == def);
                // x moves left by each button's width, then by a further 10 px gap.
                x -= b.Width;
                b.Location = new Point(x, by);
                x -= 10;
                // The index is copied so that each click handler reports its own option.
                int idx = i;
                b.Click += delegate { Done(idx); };
                Controls.Add(b);
                buttons.Add(b);
            }

            // 30 px is reserved for the button row, plus an 18 px bottom margin.
            ClientSize = new Size(w, by + 30 + 18);
            Paint += delegate (object s, PaintEventArgs e)
            {
                using (var p = new Pen(Theme.Line)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            };
            // Clicking outside the box cancels it, but only if no choice has been made yet;
            // checking Choice keeps this from overwriting the OK that Done sets.
            Deactivate += delegate { if (Choice < 0 && Visible) DialogResult = DialogResult.Cancel; };
            Shown += delegate { if (buttons.Count > 0) buttons[0].Focus(); };
        }

        void Done(int i)
        {
            Choice = i;
            DialogResult = DialogResult.OK;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; return true; }
            if (keyData == Keys.Left || keyData == Keys.Right || keyData == Keys.Tab)
            {
                int i = buttons.FindIndex(delegate (DqButton b) { return b.Focused; });
                // The buttons list runs from right to left, so Left moves to index i+1 and Right
                // or Tab moves to i-1 (added as Count-1, modulo Count). When no button has focus,
                // i is -1: with 3 buttons, Left goes to 0 and Right goes to (-1+2)%3 = 1.
                int n = (i + (keyData == Keys.Left ? 1 : buttons.Count - 1)) % Math.Max(1, buttons.Count);
                if (buttons.Count > 0) buttons[Math.Max(0, n)].Focus();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
