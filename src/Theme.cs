/*
 * Gives the program static access to the current palette P, the UI fonts and a scale factor. The
 * colour properties read P on each access, so assigning P affects the next paint. The fonts are
 * objects built at startup and rebuilt only by InitFonts, which reads Scale and P when it is
 * called.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ClipStock {
  // 配色は Palette.cs のテーマから取る（色はすべて 6 桁の RGB）
  public static class Theme {
    public static bool Dark { get { return P.Dark; } }
    public static Color Accent { get { return P.Accent; } }
    public static Color Back { get { return P.Back; } }
    public static Color RowA { get { return P.RowA; } }
    public static Color RowB { get { return P.RowB; } }
    public static Color RowHover { get { return P.Hover; } }
    public static Color Selected { get { return P.Selected; } }
    public static Color SelectedText { get { return P.SelectedText; } }
    public static Color Text { get { return P.Text; } }
    public static Color SubText { get { return P.SubText; } }
    public static Color KeyText { get { return P.KeyText; } }
    public static Color Header { get { return P.Header; } }
    public static Color TabOff { get { return P.Button; } }
    public static Color Line { get { return P.Line; } }
    public static Color Border { get { return P.Frame; } }
    public static Palette P = Palette.All[0];
    /// <summary>
    /// Yu Gothic UI is used when installed; otherwise Meiryo UI.
    /// </summary>
    static readonly string FontName = FontExists("Yu Gothic UI") ? "Yu Gothic UI" : "Meiryo UI";
    public static Font UiFont = new Font(FontName, 9f);
    public static Font SmallFont = new Font(FontName, 8f);
    public static Font BoldFont = new Font(FontName, 9f, FontStyle.Bold);
    public static FontFamily Family = new FontFamily(FontName);
    // 倍率
    public static float Scale = 1f;
    /// <summary>
    /// Rounds half to even. At Scale 1.25, Px(20) = 25 and Px(58) = 72.5, which becomes 72.
    /// </summary>
    public static int Px(int v) { return (int)System.Math.Round(v * Scale); }
    public static void InitFonts() {
      UiFont = new Font(FontName, 9f * Scale);
      SmallFont = new Font(FontName, 8f * Scale);
      BoldFont = new Font(FontName, 9f * Scale, FontStyle.Bold);
      // Only the pixel theme goes further. If its font cannot be loaded, the scaled fonts set
      // above stay.
      if (!P.Pixel) return;
      // ドット絵（ファミコン風）は DotGothic16 を使う
      FontFamily f = PixelFont.Family;
      if (f == null) return;
      Family = f;
      UiFont = new Font(f, 9.5f * Scale);
      SmallFont = new Font(f, 8.5f * Scale);
      BoldFont = new Font(f, 9.5f * Scale);
    }
    static bool FontExists(string name) {
      // Font construction substitutes another family for a missing name, so comparing Name tells
      // whether the font is installed.
      using (var f = new Font(name, 9)) return f.Name == name;
    }
  }
}
