/*
 * Custom control that draws each active sale as a rounded chip in a horizontal strip. Measure lays
 * one set of chips out from SaleFeed.Active; when that set is wider than the control, a 33 ms
 * timer advances offset at 40 px per second and painting and hit testing place a second copy right
 * after the first, so the strip wraps seamlessly. Hovering stops the scroll and highlights the
 * chip under the cursor; a left click opens that chip's sale. A one-minute timer and every
 * visibility or size change call Reload, which refreshes the list, the layout, and whether the
 * animation timer runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ClipStock
{
    // セールと入口を、邪魔にならない帯へ流す。止めて見たければ上に乗せる。
    public class SaleTicker : Control
    {
        private const float SpeedPxPerSec = 40f;
        /// <summary>
        /// Width of one full set: the 2 px lead-in plus every chip and the gap after each.
        /// </summary>
        private int setWidth;
        /// <summary>
        /// Kept within 0 to setWidth by the modulo in the tick handler.
        /// </summary>
        private float offset;
        private bool hover;
        private Font badgeFont, smallFont, linkFont;

        private List<SaleItem> sales = new List<SaleItem>();
        /// <summary>
        /// Parallel to sales: chips[i] is the rectangle of sales[i] in the unscrolled set.
        /// </summary>
        private readonly List<Rectangle> chips = new List<Rectangle>();
        private int hoverIndex = -1;

        // 地の色。空なら見出しの色を使う。
        public Color Fill = Color.Empty;

        // 開催中の強調色とリンク色。
        private static readonly Color HotLight = Color.FromArgb(191, 72, 0);
        private static readonly Color HotDark = Color.FromArgb(255, 159, 10);
        private static readonly Color LinkLight = Color.FromArgb(0, 102, 204);
        private static readonly Color LinkDark = Color.FromArgb(41, 151, 255);
        private Color Hot { get { return Theme.Dark ? HotDark : HotLight; } }
        private Color Link { get { return Theme.Dark ? LinkDark : LinkLight; } }

        private readonly Timer anim = new Timer();
        private readonly Timer minute = new Timer();
        private DateTime lastTick = DateTime.UtcNow;

        public SaleTicker()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            anim.Interval = 33;
            anim.Tick += delegate
            {
                DateTime now = DateTime.UtcNow;
                // lastTick is refreshed even while paused, so leaving the hover or reappearing
                // does not count the paused time as movement.
                float dt = (float)(now - lastTick).TotalSeconds;
                lastTick = now;
                if (hover || !Scrolling || !Visible) return;
                // Capping each step at 0.2 s means a one-second stall moves the strip 8 px instead
                // of 40.
                offset += SpeedPxPerSec * Math.Min(dt, 0.2f);
                // Once a whole set has scrolled past, the second copy stands exactly where the
                // first began, so wrapping back is invisible.
                if (setWidth > 0) offset %= setWidth;
                Invalidate();
            };
            minute.Interval = 60000;
            // Reloading every minute lets sales start, end, and update their remaining-time text
            // without a new fetch.
            minute.Tick += delegate { Reload(); };
            minute.Start();
            Height = Theme.Px(30);
        }

        private bool Scrolling { get { return setWidth > Width; } }

        // 帯に出すものがあるか。
        public bool HasItems { get { return sales.Count > 0; } }

        public void Reload()
        {
            bool had = sales.Count > 0;
            sales = SaleFeed.Active(DateTime.UtcNow);
            // The parent repaints only when the strip switches between empty and non-empty.
            if (had != (sales.Count > 0) && Parent != null) Parent.Invalidate();
            Measure();
            // A set that now fits sits still from x = 2 again.
            if (!Scrolling) offset = 0;
            // 見えていて帯からはみ出すときだけタイマーを動かす。
            bool run = Visible && Scrolling;
            // Resetting lastTick before starting keeps the first tick from counting the whole idle
            // interval.
            if (run && !anim.Enabled) { lastTick = DateTime.UtcNow; anim.Start(); }
            else if (!run && anim.Enabled) anim.Stop();
            Invalidate();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Reload both refreshes the list and starts or stops the timer to match the new
            // visibility.
            Reload();    // 隠れている間に開催・終了したものを、戻ってくる前に反映する
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Reload(); }

        private static string MallLabel(string m)
        {
            return m == "rakuten" ? Lang.T("楽天") : (m == "yahoo" ? "Yahoo!" : "amazon");
        }

        // 位置計算と描画で同じ並びを使う。
        private string[] Parts(SaleItem s)
        {
            // Measure and DrawChip index these five strings by position, so their order must match
            // in both.
            return new string[] { MallLabel(s.Mall), SaleFeed.Status(s), s.Name,
                                  SaleFeed.Remain(s, DateTime.UtcNow), Lang.T("エントリー›") };
        }

        private Font BadgeFont { get { return badgeFont ?? (badgeFont = new Font(Theme.Family, 7.5f * Theme.Scale,
            Theme.Family.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular)); } }
        private Font SmallFont { get { return smallFont ?? (smallFont = new Font(Theme.Family, 8f * Theme.Scale)); } }
        private Font LinkFont { get { return linkFont ?? (linkFont = new Font(Theme.Family, 8f * Theme.Scale,
            Theme.Family.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular)); } }

        private void Measure()
        {
            chips.Clear();
            // Chips start 2 px from the left, sit 8 scaled px apart, and keep 1 px top and bottom
            // margins below 24 px height, otherwise 3.
            int x = 2, pad = Theme.Px(8), gap = Height < 24 ? 1 : 3;
            int ch = Height - gap * 2;
            foreach (var it in sales)
            {
                string[] p = Parts(it);
                // The fixed spacings add up to the same offsets DrawChip uses: 8 left plus 8 badge
                // padding plus 6 after the badge equals the 12 and 10 here, then 5, 6, 6, and a 12
                // px trailing margin.
                int w = Theme.Px(12)
                      + TextWidth(p[0], BadgeFont) + Theme.Px(10) + TextWidth(p[1], SmallFont) + Theme.Px(5)
                      + TextWidth(p[2], Theme.SmallFont) + Theme.Px(6) + TextWidth(p[3], SmallFont) + Theme.Px(6) + TextWidth(p[4], LinkFont)
                      + Theme.Px(12);
                chips.Add(new Rectangle(x, gap, w, ch));
                x += w + pad;
            }
            // For chips 100 and 150 wide with an 8 px gap, x runs 2, 110, 268, so setWidth is 268.
            setWidth = x;
        }

        private static int TextWidth(string s, Font f)
        {
            return TextRenderer.MeasureText(s, f, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
        }

        int Hit(Point p)
        {
            // With setWidth 268 and offset 200, the second copy of the first chip sits at 2 + 268
            // - 200 = 70, so it must be tested too.
            int copies = Scrolling ? 2 : 1;
            for (int c = 0; c < copies; c++)
                for (int i = 0; i < chips.Count; i++)
                {
                    Rectangle r = chips[i];
                    r.X += c * setWidth - (int)offset;
                    // The index returned is the same for both copies, which is what lets it
                    // address sales directly.
                    if (r.Contains(p)) return i;
                }
            return -1;
        }

        /// <summary>
        /// Setting hover is enough to pause, since the tick handler returns early while it is true.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { hover = true; }
        protected override void OnMouseLeave(EventArgs e) { hover = false; hoverIndex = -1; Invalidate(); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = Hit(e.Location);
            if (h != hoverIndex) { hoverIndex = h; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            int i = Hit(e.Location);
            // The bounds check guards a click that lands between a Reload of sales and the next
            // Measure.
            if (i >= 0 && i < sales.Count) SaleFeed.Open(sales[i]);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Fill.IsEmpty ? Theme.Header : Fill);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (sales.Count == 0) return;      // 空っぽの棒を描かない
            int copies = Scrolling ? 2 : 1;
            for (int c = 0; c < copies; c++)
                for (int i = 0; i < chips.Count && i < sales.Count; i++)
                {
                    Rectangle r = chips[i];
                    r.X += c * setWidth - (int)offset;
                    // Chips entirely outside the control are skipped.
                    if (r.Right < 0 || r.Left > Width) continue;
                    DrawChip(g, r, sales[i], i == hoverIndex);
                }
        }

        // 一件分の札を描く。
        private void DrawChip(Graphics g, Rectangle r, SaleItem s, bool hot)
        {
            string[] p = Parts(s);
            // A radius of about half the height turns each chip into a pill shape.
            using (GraphicsPath path = FlatBtn.Round(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), Math.Max(2, r.Height / 2 - 1)))
            {
                using (SolidBrush b = new SolidBrush(hot ? Theme.RowHover : Theme.RowA))
                    g.FillPath(b, path);
                // Live sales, but not entries, get the highlight colour and a thicker border.
                using (Pen pn = new Pen(s.Live && s.Kind != "entry" ? Hot : Theme.Line, s.Live && s.Kind != "entry" ? 1.5f : 1f))
                    g.DrawPath(pn, path);
            }

            int x = r.X + Theme.Px(8);
            int cy = r.Y + r.Height / 2;

            int bw = TextWidth(p[0], BadgeFont) + Theme.Px(8);
            // The badge is at most 16 scaled px tall and always leaves 3 px above and below inside
            // the chip.
            int bh = Math.Min(r.Height - 6, Theme.Px(16));
            Rectangle br = new Rectangle(x, cy - bh / 2, bw, bh);
            // Rakuten gets a solid red badge, Yahoo none, and every other mall a dark slate badge
            // in either theme.
            Color fill = s.Mall == "rakuten" ? Color.FromArgb(0xBF, 0x00, 0x00)
                       : (s.Mall == "yahoo" ? Color.Transparent : (Theme.Dark ? Color.FromArgb(0x37, 0x47, 0x5A) : Color.FromArgb(0x23, 0x2F, 0x3E)));
            Color fore = s.Mall == "rakuten" ? Color.White
                       : (s.Mall == "yahoo" ? (Theme.Dark ? Color.FromArgb(0xFF, 0x4D, 0x6D) : Color.FromArgb(0xE6, 0x00, 0x33))
                                            : Color.FromArgb(0xFF, 0x99, 0x00));
            using (GraphicsPath badgePath = FlatBtn.Round(br, 4))
            {
                if (fill != Color.Transparent)
                    using (SolidBrush nf = new SolidBrush(fill)) g.FillPath(nf, badgePath);
                if (s.Mall == "yahoo")    // Yahoo! は塗らずに枠だけ描く
                    using (Pen ring = new Pen(fore, 1.5f)) g.DrawPath(ring, badgePath);
            }
            TextFormatFlags bf = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            TextFormatFlags fl = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            TextRenderer.DrawText(g, p[0], BadgeFont, br, fore, bf);
            x = br.Right + Theme.Px(6);

            x = DrawPart(g, p[1], SmallFont, Hot, x, r, fl) + Theme.Px(5);
            x = DrawPart(g, p[2], Theme.SmallFont, Theme.Text, x, r, fl) + Theme.Px(6);
            x = DrawPart(g, p[3], SmallFont, Theme.SubText, x, r, fl) + Theme.Px(6);
            DrawPart(g, p[4], LinkFont, Link, x, r, fl);
        }

        private static int DrawPart(Graphics g, string t, Font f, Color col, int x, Rectangle r, TextFormatFlags fl)
        {
            int w = TextWidth(t, f);
            // The box is the full chip height, so the vertical-centre flag lines the text up with
            // the badge, and 2 px wider than the measured text.
            TextRenderer.DrawText(g, t, f, new Rectangle(x, r.Y, w + 2, r.Height), col, fl);
            return x + w;
        }

        protected override void Dispose(bool disposing)
        {
            // The lazily created fonts may never have been made, hence the null checks before
            // disposing them.
            if (disposing) { anim.Dispose(); minute.Dispose(); if (badgeFont != null) badgeFont.Dispose(); if (smallFont != null) smallFont.Dispose(); if (linkFont != null) linkFont.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
