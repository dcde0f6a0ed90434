/*
 * Defines the colour themes as a fixed table of Palette objects, each holding named colours plus a
 * dark flag and a pixel-font flag. Make, Kusumi and Famicom build light or dark bases. Tint, Ink
 * and KeyColor change an existing palette in place and return it, so they can be nested inside the
 * table. Find looks a theme up by Id and falls back to the first entry.
 */
using System.Drawing;

namespace ClipStock {
  // 配色テーマ。色は 6 桁の RGB で書く（= FromArgb(255, r, g, b)）。
  public class Palette {
    public string Id;
    public string Name;
    public bool Dark;
    // 外側（画面の下地・一覧・タブ・ボタン・枠）
    public Color Back, RowA, RowB, Hover, Selected, SelectedText;
    public Color Text, SubText, KeyText, Header, Button, Line;
    // テーマのアクセント（選択行・電卓の＝）
    public Color Accent, AccentText;
    public Color Frame, Segment;
    public bool Pixel; // ドット絵用フォント（DotGothic16）を使う
    /// <summary>
    /// Splits a 0xRRGGBB integer into its bytes with full alpha, ignoring bits above 24. Example:
    /// 0x007aff gives R 0, G 122, B 255.
    /// </summary>
    static Color C(int rgb) { return Color.FromArgb(255, (rgb >> 16) & 0xff, (rgb >> 8) & 0xff, rgb & 0xff); }
    static Palette Make(string id, string name, bool dark, int accent) {
      var p = new Palette { Id = id, Name = name, Dark = dark };
      if (!dark) {
        p.Back = C(0xffffff); p.RowA = p.RowB = C(0xffffff); p.Hover = C(0xf2f2f7);
        p.Text = C(0x1d1d1f); p.SubText = C(0x86868b); p.KeyText = C(0xaeaeb2);
        p.Header = C(0xf5f5f7); p.Button = C(0xe5e5ea); p.Line = C(0xd1d1d6);
        p.Frame = C(0xc7c7cc); p.Segment = C(0xffffff);
      } else {
        p.Back = C(0x1c1c1e); p.RowA = p.RowB = C(0x1c1c1e); p.Hover = C(0x2c2c2e);
        p.Text = C(0xf5f5f7); p.SubText = C(0x98989d); p.KeyText = C(0x636366);
        p.Header = C(0x252527); p.Button = C(0x3a3a3c); p.Line = C(0x3a3a3c);
        p.Frame = C(0x48484a); p.Segment = C(0x636366);
      }
      // Make gives Accent and Selected the same colour, and likewise AccentText and SelectedText.
      p.Accent = p.Selected = C(accent); p.AccentText = p.SelectedText = C(0xffffff);
      return p;
    }
    /// <summary>
    /// Changes only the colour of row keys and leaves the rest of the palette as built.
    /// </summary>
    static Palette KeyColor(Palette p, int key) { p.KeyText = C(key); return p; }
    static Palette Kusumi(string id, string name, bool dark, int accent, bool whiteText) {
      var p = new Palette { Id = id, Name = name, Dark = dark };
      if (!dark) {
        p.Back = p.RowA = p.RowB = C(0xfafafa); p.Hover = C(0xededed);
        p.Text = C(0x2b2b2b); p.SubText = C(0x8a8a8a); p.KeyText = C(0xadadad);
        p.Header = C(0xf0f0f0); p.Button = C(0xe4e4e4); p.Line = C(0xd2d2d2);
        p.Frame = C(0xbdbdbd); p.Segment = C(0xffffff);
      } else {
        p.Back = C(0x2b2b2b); p.RowA = p.RowB = C(0x2b2b2b); p.Hover = C(0x383838);
        p.Text = C(0xe6e6e6); p.SubText = C(0x9a9a9a); p.KeyText = C(0x6e6e6e);
        p.Header = C(0x242424); p.Button = C(0x3a3a3a); p.Line = C(0x454545);
        p.Frame = C(0x1a1a1a); p.Segment = C(0x4a4a4a);
      }
      p.Accent = p.Selected = C(accent);
      // whiteText chooses between white and near-black for text drawn on the accent and on the
      // selected row.
      p.AccentText = p.SelectedText = whiteText ? C(0xffffff) : C(0x1e1e1e);
      return p;
    }
    // ドット絵（ファミコン風）：黒地に白
    static Palette Famicom() {
      var p = new Palette { Id = "famicom", Name = Lang.T("ファミコン風"), Dark = true, Pixel = true };
      p.Back = p.RowA = p.RowB = C(0x000000); p.Hover = C(0x262626);
      p.Text = C(0xffffff); p.SubText = C(0xbdbdbd); p.KeyText = C(0xbdbdbd);
      p.Header = C(0x000000); p.Button = C(0x000000); p.Line = C(0xffffff);
      p.Frame = C(0xffffff); p.Segment = C(0xffffff);
      p.Accent = p.Selected = C(0xffffff); p.AccentText = p.SelectedText = C(0x000000);
      return p;
    }
    /// <summary>
    /// Back and both row colours take bg, while Button, Line and Hover share btn. The accent
    /// colours set by Make are kept.
    /// </summary>
    static Palette Tint(Palette p, int bg, int header, int btn, int frame) {
      p.Back = p.RowA = p.RowB = C(bg);
      p.Header = C(header); p.Button = p.Line = C(btn);
      p.Frame = C(frame); p.Hover = C(btn); return p;
    }
    // 薄いアクセント色のテーマは選択行の文字を暗くする
    static Palette Ink(Palette p) {
      // Both text colours change together, so the selected row and the equals key stay matched.
      p.AccentText = p.SelectedText = C(0x1d1d1f); return p;
    }
    /// <summary>
    /// Names pass through Lang.T once, when this table is built. The first entry is both Theme's
    /// starting palette and Find's fallback.
    /// </summary>
    public static readonly Palette[] All = {
      // 既定
      Make("light-blue", Lang.T("ライト・ブルー"), false, 0x007aff),
      Make("dark-blue", Lang.T("ダーク・ブルー"), true, 0x0a84ff),
      Make("light-graphite", Lang.T("ライト・グラファイト"), false, 0x8e8e93),
      Make("dark-graphite", Lang.T("ダーク・グラファイト"), true, 0x7c7c80),
      Make("light-purple", Lang.T("ライト・パープル"), false, 0xaf52de),
      Make("dark-purple", Lang.T("ダーク・パープル"), true, 0xbf5af2),
      Make("light-pink", Lang.T("ライト・ピンク"), false, 0xff2d55),
      Make("dark-pink", Lang.T("ダーク・ピンク"), true, 0xff375f),
      Make("17pro-orange", "17 ORANGE", false, 0xf26b1f),
      Tint(Make("17pro-blue", "17 DEEP BLUE", true, 0x4a72b8), 0x141b2b, 0x1b2335, 0x26314a, 0x34405e),
      Ink(Make("17pro-silver", "17 SILVER", false, 0xd1d1d6)),
      Make("18pro-burgundy", "18 BURGUNDY", false, 0x8c2b3e),
      Make("18pro-glacier", "18 GLACIER BLUE", false, 0x6a93b8),
      Tint(Make("18pro-black", "18 DEEP BLACK", true, 0x48484a), 0x000000, 0x0e0e10, 0x2c2c2e, 0x3a3a3c),
      Famicom(),
      Kusumi("kusumi-asagi", Lang.T("くすみ(ターコイズ)"), false, 0x3fb8b3, false),
      Kusumi("kusumi-shu", Lang.T("くすみ(バーミリオン)"), false, 0xc8461f, true),
      Kusumi("kusumi-karashi", Lang.T("くすみ(イエロー)"), false, 0xe5b22e, false),
      Kusumi("kusumi-fuji", Lang.T("くすみ(レッド)"), false, 0x9e2b22, true),
      Kusumi("kusumi-sakura", Lang.T("くすみ(ピンク)"), false, 0xe67a90, false),
      Kusumi("kusumi-bluegrey", Lang.T("くすみ(スカイ)"), false, 0x5bbedd, false),
      Kusumi("kusumi-sumi", Lang.T("くすみ(ターコイズ・墨)"), true, 0x3fb8b3, false),
      Kusumi("kusumi-mint", Lang.T("くすみ(ミント)"), false, 0xa8ddd6, false),
      KeyColor(Kusumi("kusumi-mint-sumi", Lang.T("くすみ(ミント・墨)"), true, 0xa8ddd6, false), 0xd0393e),
    };
    /// <summary>
    /// An unknown or null id gives the first theme rather than failing.
    /// </summary>
    public static Palette Find(string id) {
      foreach (Palette p in All) if (p.Id == id) return p;
      return All[0];
    }
  }
}
