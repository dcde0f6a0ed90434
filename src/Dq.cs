using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ClipStock
{
    // ダイアログ用の部品。色はすべて Theme.P から取るので、テーマを変えるとそのまま変わる
    public static class Dq
    {
        // 地（フォーム・設定のページ）
        public static Color Bg { get { return Theme.P.Header; } }
        // 文字
        public static Color Fg { get { return Theme.P.Text; } }
        // 枠（DqWindow）とメッセージの面
        public static Color Card { get { return Theme.P.Back; } }
        // 入力欄。暗いテーマでは面より一段明るくして欄が見えるようにする
        public static Color InputBg { get { return Theme.Dark ? Theme.P.Hover : Theme.P.RowA; } }
        // エラー表示
        public static Color Warn { get { return Theme.Dark ? Color.FromArgb(255, 69, 58) : Color.FromArgb(215, 0, 21); } }
        public static Font Font { get { return Theme.UiFont; } }

        static Font big;
        static Font bigOf;
        // 見出し。Theme.InitFonts で UiFont が作り直されたら合わせて作り直す
        public static Font Big
        {
            get
            {
                if (big == null || bigOf != Theme.UiFont)
                {
                    bigOf = Theme.UiFont;
                    big = new Font(Theme.Family, Theme.UiFont.Size * 1.5f, Theme.P.Pixel ? FontStyle.Regular : FontStyle.Bold);
                }
                return big;
            }
        }

        public static void StyleForm(Form f)
        {
            f.BackColor = Bg;
            f.ForeColor = Fg;
            f.Font = Font;
            f.Icon = Icons.AppIcon();
        }

        // sub = 補足（小さめ・薄い色）
        public static Label Label(string text, bool sub)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                BackColor = Color.Transparent,
                ForeColor = sub ? Theme.SubText : Fg,
                Font = sub ? Theme.SmallFont : Font,
                UseMnemonic = false
            };
        }

        public static TextBox TextBox(int width)
        {
            return new TextBox { Width = width, BackColor = InputBg, ForeColor = Fg, BorderStyle = BorderStyle.FixedSingle, Font = Font };
        }

        public static CheckBox Check(string text)
        {
            return new CheckBox { Text = text, AutoSize = true, BackColor = Color.Transparent, ForeColor = Fg, Font = Font, UseMnemonic = false };
        }

        public static ComboBox Combo(int width)
        {
            return new ComboBox
            {
                Width = width,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = InputBg,
                ForeColor = Fg,
                Font = Font
            };
        }

        public static ListBox List()
        {
            return new ListBox { BackColor = InputBg, ForeColor = Fg, BorderStyle = BorderStyle.FixedSingle, Font = Font, IntegralHeight = false };
        }

        public static NumericUpDown Number(int min, int max, int width)
        {
            var n = new NumericUpDown { Width = width, BackColor = InputBg, ForeColor = Fg, BorderStyle = BorderStyle.FixedSingle, Font = Font };
            // Maximum first, so a minimum above the default maximum of 100 is not clamped.
            n.Maximum = max;
            n.Minimum = min;
            return n;
        }

        // 1行の文字を枠の縦中央に描く。center なら横も中央
        public static void Text(Graphics g, string text, Font font, Color color, Rectangle r, bool center)
        {
            TextRenderer.DrawText(g, text, font, r, color,
                (center ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left) | TextFormatFlags.VerticalCenter
                | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        // お知らせ（OK だけ）
        public static void Message(IWin32Window owner, string text)
        {
            using (var d = new DqDialog(text, new[] { "OK" }, 0)) d.ShowDialog(owner);
        }

        // はい／いいえ。「はい」が既定。Esc や外をクリックしたときは「いいえ」と同じ
        public static bool Confirm(IWin32Window owner, string text)
        {
            using (var d = new DqDialog(text, new[] { Lang.T("はい"), Lang.T("いいえ") }, 0))
                return d.ShowDialog(owner) == DialogResult.OK && d.Choice == 0;
        }

        // 1行の入力。キャンセルなら null
        public static string Input(IWin32Window owner, string title, string prompt, string value)
        {
            using (var f = new DqForm(title, 360, 126))
            {
                string result = null;
                DqForm.At(f, Label(prompt, false), 16, 14);
                TextBox box = DqForm.At(f, TextBox(328), 16, 40);
                box.Text = value ?? "";
                EventHandler ok = delegate { result = box.Text; f.DialogResult = DialogResult.OK; };
                // 既定の OK を右端に、キャンセルをその左に置く（DqDialog と同じ並び）
                DqButton bOk = f.Btn(f, "OK", 0, 80, ok);
                bOk.Left = 344 - bOk.Width;
                DqButton bCancel = f.Btn(f, Lang.T("キャンセル"), 0, 80, delegate { f.DialogResult = DialogResult.Cancel; });
                bCancel.Left = bOk.Left - 10 - bCancel.Width;
                box.KeyDown += delegate (object s, KeyEventArgs e)
                {
                    if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ok(box, EventArgs.Empty); }
                };
                f.Shown += delegate { box.Focus(); box.SelectAll(); };
                return f.ShowDialog(owner) == DialogResult.OK ? result : null;
            }
        }
    }

    // ダイアログのボタン。Primary は決定ボタン、Selected は選ばれている項目（設定の左の一覧）
    public class DqButton : Control
    {
        public bool Primary;
        public bool Selected;
        bool hot, down;

        public DqButton(string text)
        {
            Text = text;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            Cursor = Cursors.Hand;
            Font = Dq.Font;
            Size = new Size(Math.Max(80, TextRenderer.MeasureText(text, Font).Width + 32), 30);
        }

        protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hot = false; down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { down = true; Invalidate(); } base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        // Enter と Space で押せる
        protected override bool IsInputKey(Keys k)
        {
            if (k == Keys.Return || k == Keys.Space) return true;
            return base.IsInputKey(k);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { e.Handled = true; OnClick(EventArgs.Empty); return; }
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(FlatBtn.BackOf(Parent));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool on = Primary || Selected;
            Color fill = on ? Theme.Accent : Theme.TabOff;
            Color fg = on ? Theme.P.AccentText : Theme.Text;
            if (down) fill = on ? ControlPaint.Dark(Theme.Accent, 0.1f) : Theme.Line;
            else if (hot && !on) fill = Theme.P.Pixel ? Theme.RowHover : Theme.Line;
            if (!Enabled) fg = Theme.SubText;
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = FlatBtn.Round(r, Theme.P.Pixel ? 4 : 8))
            {
                using (var b = new SolidBrush(fill)) g.FillPath(b, path);
                if (Theme.P.Pixel) using (var p = new Pen(Theme.Line, 1.5f)) g.DrawPath(p, path);
            }
            // キーで選んでいるボタンは内側に線を引く
            if (Focused)
                using (GraphicsPath path = FlatBtn.Round(Rectangle.Inflate(r, -3, -3), Theme.P.Pixel ? 2 : 6))
                using (var p = new Pen(on ? Theme.P.AccentText : Theme.Accent, 1.5f))
                    g.DrawPath(p, path);
            Dq.Text(g, Text, Font, fg, r, true);
        }
    }

    // 見出し付きの枠。中に部品を置く（座標は枠の左上から。見出しの下は y=22 あたりから）
    public class DqWindow : Panel
    {
        public DqWindow(string title)
        {
            Text = title;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Dq.Card;
            ForeColor = Dq.Fg;
            Font = Dq.Font;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(FlatBtn.BackOf(Parent));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            bool px = Theme.P.Pixel;
            using (GraphicsPath path = FlatBtn.Round(r, px ? 4 : 10))
            {
                using (var b = new SolidBrush(BackColor)) g.FillPath(b, path);
                using (var p = new Pen(Theme.Line, px ? 2f : 1f)) g.DrawPath(p, path);
            }
            TextRenderer.DrawText(g, Text, Theme.BoldFont, new Rectangle(12, 3, Width - 24, 20), px ? Theme.Text : Theme.SubText,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
