/*
 * Shows a strip docked at the top of its parent that displays one ad at a time, either as a
 * full-width image banner or as a rounded card with a thumbnail, title, text, optional label and
 * action button. The constructor loads the JSON cached on disk, or the built-in default if that
 * fails. Start then fetches fresh JSON on a thread-pool thread, downloads its images there, and
 * hands the result back through BeginInvoke to Set, which also rewrites the cache; this repeats
 * hourly. Parse validates and clips every field, so painting sees only https links and bounded
 * strings. For card ads pointing at one fixed host, OnPaint puts the attached SaleTicker inside
 * the card in place of the text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace ClipStock
{
    /// <summary>
    /// Painted entirely in OnPaint; Height follows heightPx scaled through Theme.Px, and a left
    /// click opens the current ad's URL.
    /// </summary>
    public class AdBar : Control
    {
        /// <summary>
        /// Base endpoint for ad JSON; Reload appends the slot and version query parameters to it.
        /// </summary>
        public const string ApiUrl = "";
        public const string Slot = "copipe_top";
        /// <summary>
        /// Fallback when there is no cache or the cache fails to parse: a single card whose image
        /// is an embedded resource.
        /// </summary>
        private const string DefaultJson = "{\"height\":52,\"rotateSec\":0,\"ads\":[" +
            "{\"id\":\"torvovik\",\"kind\":\"card\",\"title\":\"セール便り\",\"text\":\"楽天・Yahoo!・Amazonのセール日程とお得情報\"," +
            "\"url\":\"https://torvovik.com/?from=kopipe\",\"image\":\"builtin:ad-torvovik.png\",\"label\":\"\",\"cta\":\"見る\"}]}";

        /// <summary>
        /// One parsed ad; after Parse its string fields are never null, and Thumb is the decoded
        /// image or null.
        /// </summary>
        public class Ad
        {
            public string Id, Kind, Title, Text, Url, Image, Pixel, Label, Cta;
            public Color Brand;
            public Image Thumb;
        }

        /// <summary>
        /// Holds the last fetched JSON; it is written only from Reload, after Parse has accepted
        /// that JSON.
        /// </summary>
        private static readonly string CacheFile = Path.Combine(Util.LocalAppDir, "ads-cache.json");
        /// <summary>
        /// Downloaded images are stored here, named by the SHA-1 of their URL.
        /// </summary>
        private static readonly string ImageDir = Path.Combine(Util.LocalAppDir, "ads");
        private List<Ad> ads = new List<Ad>();
        /// <summary>
        /// Position in ads; Current reads it modulo the count.
        /// </summary>
        private int index;
        private int rotateSec;
        private int heightPx = 52;
        /// <summary>
        /// Index whose Pixel was last requested, or -1; resetting it lets the pixel fire again.
        /// </summary>
        private int pixelShown = -1;
        private bool hover;
        /// <summary>
        /// Advances index every rotateSec seconds while there is more than one ad.
        /// </summary>
        private readonly System.Windows.Forms.Timer rotate = new System.Windows.Forms.Timer();
        /// <summary>
        /// Triggers Reload once an hour after Start.
        /// </summary>
        private readonly System.Windows.Forms.Timer recheck = new System.Windows.Forms.Timer();
        private readonly ToolTip tip = new ToolTip();
        private SaleTicker ticker;
        private bool showTicker = true;

        /// <summary>
        /// The setter adds the ticker as a hidden child; OnPaint decides through PlaceTicker when
        /// it is shown.
        /// </summary>
        public SaleTicker Ticker
        {
            get { return ticker; }
            set
            {
                ticker = value;
                if (ticker != null)
                {
                    ticker.Visible = false;
                    Controls.Add(ticker);
                }
            }
        }

        /// <summary>
        /// Invalidating makes the next paint recompute the height and the ticker's visibility.
        /// </summary>
        public bool ShowTicker
        {
            get { return showTicker; }
            set { showTicker = value; Invalidate(); }
        }

        /// <summary>
        /// Height cap in unscaled pixels while the ticker is shown.
        /// </summary>
        private const int TickerHeightPx = 40;
        /// <summary>
        /// True only for a card whose URL host is exactly the fixed host, with a ticker present,
        /// enabled and holding items; a malformed URL gives false.
        /// </summary>
        private bool TickerFor(Ad a)
        {
            if (ticker == null || !showTicker || !ticker.HasItems || a == null || a.Kind != "card") return false;
            try { return new Uri(a.Url).Host == "torvovik.com"; }
            catch { return false; }
        }
        /// <summary>
        /// Hides the ticker when the space is under 60×14, and sets Bounds and Visible only when
        /// they differ, so repeated paints do not reassign them.
        /// </summary>
        private void PlaceTicker(Rectangle r, Color fill)
        {
            if (ticker == null) return;
            if (r.Width < 60 || r.Height < 14) { if (ticker.Visible) ticker.Visible = false; return; }
            ticker.Fill = fill;
            if (ticker.Bounds != r) ticker.Bounds = r;
            if (!ticker.Visible) ticker.Visible = true;
            ticker.Invalidate();
        }

        public AdBar()
        {
            // Double-buffered user painting; ResizeRedraw repaints after the height changes in
            // OnPaint.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Top;
            Cursor = Cursors.Hand;
            // Wraps around: with 3 ads, index 2 goes to 0.
            rotate.Tick += delegate { if (ads.Count > 1) { index = (index + 1) % ads.Count; Invalidate(); UpdateTip(); } };
            // Hiding the bar forgets the fired pixel, so it fires again once the bar is shown.
            VisibleChanged += delegate { if (!Visible) pixelShown = -1; };
            recheck.Interval = 60 * 60 * 1000;
            recheck.Tick += delegate { Reload(); };
            string cached = null;
            try { if (File.Exists(CacheFile)) cached = File.ReadAllText(CacheFile, Encoding.UTF8); } catch { }
            // Passing download false means only built-in or already cached images load, so the
            // constructor makes no network request.
            if (cached == null || !Apply(cached, false)) Apply(DefaultJson, false);
        }

        /// <summary>
        /// Fetches once immediately, then every hour.
        /// </summary>
        public void Start()
        {
            Reload();
            recheck.Start();
        }

        private void Reload()
        {
            if (ApiUrl == "") return;
            string url = ApiUrl + (ApiUrl.Contains("?") ? "&" : "?") + "slot=" + Slot + "&v=1.5.3";
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Adds TLS 1.2 to the protocols already enabled so https downloads can
                    // negotiate it.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    string json;
                    using (WebClient wc = new WebClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        json = wc.DownloadString(url);
                    }
                    List<Ad> parsed;
                    int h, r;
                    // Throwing sends bad JSON to the log path, so neither the ads nor the cache
                    // change.
                    if (!Parse(json, out parsed, out h, out r)) throw new Exception("形式がちがう");
                    // Images load on the worker thread, so the UI thread never waits on the
                    // network.
                    foreach (Ad a in parsed) a.Thumb = LoadImage(a.Image, true);
                    // If the handle does not exist yet, the result is dropped and the cache is not
                    // written.
                    if (IsHandleCreated)
                        BeginInvoke((Action)delegate
                        {
                            Set(parsed, h, r);
                            // Caching after Set means the file only ever holds JSON that parsed.
                            try { File.WriteAllText(CacheFile, json, Encoding.UTF8); } catch { }
                        });
                }
                catch (Exception ex) { Util.Log("広告を取得できませんでした: " + ex.Message); }
            });
        }

        /// <summary>
        /// Synchronous parse, image load and Set; returning false leaves the current ads untouched.
        /// </summary>
        private bool Apply(string json, bool download)
        {
            List<Ad> parsed;
            int h, r;
            if (!Parse(json, out parsed, out h, out r)) return false;
            foreach (Ad a in parsed) a.Thumb = LoadImage(a.Image, download);
            Set(parsed, h, r);
            return true;
        }

        /// <summary>
        /// Resets index and pixelShown and hides the bar for an empty list. Rotation restarts only
        /// for a positive rotateSec with two or more ads, e.g. 15 gives a 15000 ms interval.
        /// </summary>
        private void Set(List<Ad> list, int h, int r)
        {
            ads = list; index = 0; rotateSec = r; heightPx = h; pixelShown = -1;
            Height = Theme.Px(heightPx);
            Visible = ads.Count > 0;
            rotate.Stop();
            if (rotateSec > 0 && ads.Count > 1) { rotate.Interval = rotateSec * 1000; rotate.Start(); }
            UpdateTip();
            Invalidate();
        }

        /// <summary>
        /// A null value becomes "". Whitespace runs, including newlines, collapse to one space,
        /// then the text is trimmed and cut to max chars, e.g. " a\n b " gives "a b".
        /// </summary>
        private static string Str(object v, int max)
        {
            string s = Regex.Replace(Convert.ToString(v) ?? "", @"\s+", " ").Trim();
            return s.Length > max ? s.Substring(0, max) : s;
        }
        private static bool IsHttps(string u) { return Regex.IsMatch(u ?? "", @"^https://[^\s""'<>]+$"); }
        /// <summary>
        /// Values outside the range are pinned to it, e.g. height 200 gives 96; non-numeric or
        /// overflowing input gives def.
        /// </summary>
        private static int Clamp(object v, int min, int max, int def)
        {
            try { return Math.Max(min, Math.Min(max, Convert.ToInt32(v))); } catch { return def; }
        }
        /// <summary>
        /// Returns false only when the root is not an object with an enumerable "ads", or when
        /// something throws. Bad entries are skipped, so an empty list still returns true and Set
        /// then hides the bar.
        /// </summary>
        private static bool Parse(string json, out List<Ad> list, out int height, out int rotateSec)
        {
            list = new List<Ad>(); height = 52; rotateSec = 0;
            try
            {
                Dictionary<string, object> root = Json.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null || !root.ContainsKey("ads") || !(root["ads"] is System.Collections.IEnumerable)) return false;
                if (root.ContainsKey("height")) height = Clamp(root["height"], 18, 96, 52);
                if (root.ContainsKey("rotateSec")) rotateSec = Clamp(root["rotateSec"], 0, 3600, 0);
                foreach (object o in (System.Collections.IEnumerable)root["ads"])
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    Func<string, int, string> s = delegate(string k, int max) { return d.ContainsKey(k) ? Str(d[k], max) : ""; };
                    Ad a = new Ad
                    {
                        Id = s("id", 64),
                        Kind = s("kind", 10) == "banner" ? "banner" : "card",
                        Title = s("title", 40), Text = s("text", 80), Url = s("url", 2000),
                        Image = s("image", 2000), Pixel = s("pixel", 2000),
                        Label = s("label", 8), Cta = s("cta", 8),
                    };
                    // The colour must be exactly #RRGGBB; otherwise Brand is empty and painting
                    // uses Theme.Accent.
                    string c = s("color", 7);
                    a.Brand = Regex.IsMatch(c, @"^#[0-9A-Fa-f]{6}$") ? ColorTranslator.FromHtml(c) : Color.Empty;
                    // Images may be https URLs or "builtin:" resource names; anything else is
                    // blanked.
                    if (!IsHttps(a.Image) && !a.Image.StartsWith("builtin:")) a.Image = "";
                    if (!IsHttps(a.Pixel)) a.Pixel = "";
                    // Entries without an https URL are dropped, since a click opens it.
                    if (!IsHttps(a.Url)) continue;
                    // A banner needs an image; a card needs a title or text.
                    if ((a.Kind == "banner" ? a.Image == "" : a.Title == "" && a.Text == "")) continue;
                    list.Add(a);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns a standalone Bitmap copy, so the stream can be disposed. If the image is not yet
        /// cached and download is false, it returns null. Every failure is logged and returns null.
        /// </summary>
        private static Image LoadImage(string src, bool download)
        {
            try
            {
                if (string.IsNullOrEmpty(src)) return null;
                // Strips the 8-character "builtin:" prefix to get the manifest resource name.
                if (src.StartsWith("builtin:"))
                    using (Stream s = typeof(AdBar).Assembly.GetManifestResourceStream(src.Substring(8)))
                    using (Image i = s == null ? null : Image.FromStream(s))
                        return i == null ? null : new Bitmap(i);
                string file = Path.Combine(ImageDir, Hash(src) + ".img");
                if (!File.Exists(file))
                {
                    if (!download) return null;
                    Directory.CreateDirectory(ImageDir);
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    using (WebClient wc = new WebClient())
                    {
                        byte[] b = wc.DownloadData(src);
                        // Anything over 2,097,152 bytes is rejected without being written, so it
                        // is tried again on the next load.
                        if (b.Length > 2 * 1024 * 1024) return null;
                        File.WriteAllBytes(file, b);
                    }
                }
                using (FileStream fs = File.OpenRead(file))
                using (Image i = Image.FromStream(fs)) return new Bitmap(i);
            }
            catch (Exception ex) { Util.Log("広告の画像を読めませんでした: " + ex.Message); return null; }
        }

        /// <summary>
        /// Lower-case 40-character hex SHA-1 of the UTF-8 text, used as a file name.
        /// </summary>
        private static string Hash(string s)
        {
            using (SHA1 sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
        }

        private Ad Current { get { return ads.Count == 0 ? null : ads[index % ads.Count]; } }

        private void UpdateTip()
        {
            Ad a = Current;
            // Tooltip holds the title, the text on its own line if present, then the URL.
            tip.SetToolTip(this, a == null ? "" : a.Title + (a.Text != "" ? "\n" + a.Text : "") + "\n" + a.Url);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Header);
            Ad ad = Current;
            bool withTicker = TickerFor(ad);
            if (!withTicker && ticker != null && ticker.Visible) ticker.Visible = false;
            // For example heightPx 52 with the ticker shown gives Theme.Px(40).
            int want = Theme.Px(withTicker ? Math.Min(heightPx, TickerHeightPx) : heightPx);
            // Changing Height triggers a resize repaint, so this pass stops and the next one
            // draws.
            if (Height != want) { Height = want; return; }
            if (ad == null) return;
            // Fired from paint, so the request only goes out for an ad that is actually drawn.
            FirePixel(ad);
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Banner layout: a bottom rule, a centred image and an optional corner label.
            if (ad.Kind == "banner")
            {
                using (Pen p = new Pen(hover ? Theme.Text : Theme.Line)) g.DrawLine(p, 0, Height - 1, Width, Height - 1);
                Font f = Theme.SmallFont;
                TextFormatFlags flg = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
                if (ad.Thumb != null)
                {
                    int h = Height - 5;
                    // Scales the image to Height-5 tall, or fits it to the width, e.g. a 300×50
                    // image at Height 52 gives 47 tall and 282 wide; at Width 200 it becomes
                    // 196×33.
                    int w = (int)Math.Round(ad.Thumb.Width * (double)h / Math.Max(1, ad.Thumb.Height));
                    if (w > Width - 4) { w = Width - 4; h = (int)Math.Round(ad.Thumb.Height * (double)w / Math.Max(1, ad.Thumb.Width)); }
                    g.DrawImage(ad.Thumb, new Rectangle((Width - w) / 2, (Height - 1 - h) / 2, w, h));
                }
                if (ad.Label != "")
                {
                    Size sz = TextRenderer.MeasureText(g, ad.Label, f, Size.Empty, flg);
                    // Label badge sits in the bottom-right corner on translucent black.
                    Rectangle r = new Rectangle(Width - sz.Width - 10, Height - sz.Height - 6, sz.Width + 6, sz.Height + 2);
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(180, 0, 0, 0))) g.FillRectangle(b, r);
                    TextRenderer.DrawText(g, ad.Label, f, r, Color.FromArgb(220, 220, 220), flg | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                return;
            }
            Color brand = ad.Brand.IsEmpty ? Theme.Accent : ad.Brand;
            Rectangle body = new Rectangle(4, 3, Width - 9, Height - 7);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath gp = FlatBtn.Round(body, Theme.P.Pixel ? 4 : 9))
            {
                // Brand tint alpha: 12 or 26 on hover in light themes, 26 or 44 in dark.
                int wash = Theme.Dark ? (hover ? 44 : 26) : (hover ? 26 : 12);
                using (SolidBrush b = new SolidBrush(Theme.RowA)) g.FillPath(b, gp);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(wash, brand))) g.FillPath(b, gp);
                using (Pen p = new Pen(hover ? Color.FromArgb(150, brand) : Theme.Line, Theme.P.Pixel ? 2 : 1)) g.DrawPath(p, gp);
            }
            g.SmoothingMode = SmoothingMode.Default;
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            Font font = Theme.SmallFont;
            int cta = 0;
            // Pill-shaped button at the right of the card, left out while the ticker is shown.
            if (ad.Cta != "" && !withTicker)
            {
                string s = ad.Cta + " ›";
                Size sz = TextRenderer.MeasureText(g, s, font, Size.Empty, flags);
                cta = sz.Width + 16;
                Rectangle r = new Rectangle(body.Right - cta - 6, body.Y + (body.Height - (sz.Height + 8)) / 2, cta, sz.Height + 8);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath gp = FlatBtn.Round(r, Theme.P.Pixel ? 3 : r.Height / 2 - 1))
                using (SolidBrush b = new SolidBrush(hover ? ControlPaint.Dark(brand, 0.05f) : brand)) g.FillPath(b, gp);
                g.SmoothingMode = SmoothingMode.Default;
                TextRenderer.DrawText(g, s, font, r, ad.Brand.IsEmpty ? Theme.P.AccentText : Color.White, flags | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // The extra 10 leaves a gap before the text; a non-zero cta also suppresses the
                // host name.
                cta += 10;
            }
            int x = body.X + 5;
            // Inner padding is at least 4, e.g. Height 52 gives 52/9 = 5.
            int pad = Math.Max(4, Height / 9);
            if (ad.Thumb != null)
            {
                // Square thumbnail fills the height between the two paddings.
                int s = Height - pad * 2 - 1;
                g.DrawImage(ad.Thumb, new Rectangle(x, pad, s, s));
                x += s + 7;
            }
            if (withTicker)
            {
                // Same alpha as the card tint, so Blend gives the ticker an opaque fill matching
                // the card behind it.
                int shadeA = Theme.Dark ? (hover ? 44 : 26) : (hover ? 26 : 12);
                int th = Math.Min(body.Height - 6, Theme.Px(28));
                PlaceTicker(new Rectangle(x, body.Y + (body.Height - th) / 2, body.Right - 6 - x, th), Blend(Theme.RowA, brand, shadeA));
                return;
            }
            // Line height is measured from a full-width character plus 1.
            int lineH = TextRenderer.MeasureText(g, "あ", font, Size.Empty, flags).Height + 1;
            // Below 40 unscaled pixels only one line fits, so the text follows the title on the
            // same line.
            bool onlyTitle = Height < Theme.Px(40);
            // Otherwise three lines (title plus two of text) are centred vertically, starting no
            // higher than y 1.
            int y0 = onlyTitle ? (Height - 1 - lineH) / 2 : Math.Max(1, (Height - 1 - lineH * 3) / 2);
            int right = body.Right - 6 - cta;
            if (ad.Label != "")
            {
                Size sz = TextRenderer.MeasureText(g, ad.Label, font, Size.Empty, flags);
                Rectangle r = new Rectangle(x, y0 + (lineH - sz.Height - 2) / 2, sz.Width + 6, sz.Height + 2);
                using (Pen p = new Pen(Theme.SubText)) g.DrawRectangle(p, r);
                TextRenderer.DrawText(g, ad.Label, font, r, Theme.SubText, flags | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                x = r.Right + 5;
            }
            string host = "";
            try { host = new Uri(ad.Url).Host; if (host.StartsWith("www.")) host = host.Substring(4); } catch { }
            Size hs = TextRenderer.MeasureText(g, host, font, Size.Empty, flags);
            // Host appears only without a button and when more than 90 px would remain for the
            // title.
            bool showHost = cta == 0 && right - x > hs.Width + 90;
            int rightEdge = showHost ? right - hs.Width - 8 : right;
            Size ts = TextRenderer.MeasureText(g, ad.Title, font, Size.Empty, flags);
            int tw = Math.Min(ts.Width + 2, rightEdge - x);
            TextRenderer.DrawText(g, ad.Title, Theme.BoldFont, new Rectangle(x, y0, tw + 8, lineH), Theme.Text, flags | TextFormatFlags.EndEllipsis);
            if (showHost) TextRenderer.DrawText(g, host, font, new Rectangle(right - hs.Width, y0, hs.Width + 2, lineH), Theme.SubText, flags);
            if (ad.Text == "") return;
            if (onlyTitle)
            {
                // Inline text starts 8 px past the title and is drawn only if more than 20 px
                // remain.
                int tx = x + tw + 8;
                if (rightEdge - tx > 20)
                    TextRenderer.DrawText(g, ad.Text, font, new Rectangle(tx, y0, rightEdge - tx, lineH), Theme.SubText, flags | TextFormatFlags.EndEllipsis);
            }
            else
            {
                // Wrapped text starts at the thumbnail size plus 12, or at 5 without a thumbnail,
                // and spans two lines below the title.
                int left = ad.Thumb != null ? Height - pad * 2 - 1 + 12 : 5;
                Rectangle r = new Rectangle(left, y0 + lineH, right - left, lineH * 2);
                TextRenderer.DrawText(g, ad.Text, font, r, Theme.SubText,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Integer alpha blend per channel, e.g. back 255, over 0 and alpha 26 give 255·229/255 =
        /// 229.
        /// </summary>
        private static Color Blend(Color back, Color over, int alpha)
        {
            Func<int, int, int> mix = delegate(int b, int o) { return (b * (255 - alpha) + o * alpha) / 255; };
            return Color.FromArgb(mix(back.R, over.R), mix(back.G, over.G), mix(back.B, over.B));
        }

        /// <summary>
        /// Requests the pixel URL at most once per shown index while visible; the response is
        /// discarded and errors are swallowed.
        /// </summary>
        private void FirePixel(Ad ad)
        {
            if (ad.Pixel == "" || pixelShown == index || !Visible) return;
            pixelShown = index;
            string url = ad.Pixel;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    using (WebClient wc = new WebClient()) wc.DownloadData(url);
                }
                catch { }
            });
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Left button only, and the URL is checked for https again before the shell opens it.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            Ad ad = Current;
            if (e.Button != MouseButtons.Left || ad == null || !IsHttps(ad.Url)) return;
            try { Process.Start(new ProcessStartInfo(ad.Url) { UseShellExecute = true }); }
            catch (Exception ex) { Util.Log("広告のリンクを開けませんでした: " + ex.Message); }
        }
        /// <summary>
        /// Reapplies the scaled height after a theme or scale change.
        /// </summary>
        public void ApplyTheme()
        {
            Height = Theme.Px(heightPx);
            Invalidate();
        }
    }
}
