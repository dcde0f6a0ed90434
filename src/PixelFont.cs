/*
 * Loads the DotGothic16 font from an embedded resource on the first read of Family and caches the
 * result, null included. The bytes are copied into unmanaged memory, registered with GDI through
 * AddFontMemResourceEx, and added to a PrivateFontCollection, whose first family is returned.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace ClipStock {
  // 埋め込みのドット絵フォント（DotGothic16）を一度だけ読み込む
  public static class PixelFont {
    static PrivateFontCollection pfc;
    static FontFamily family;
    static bool tried;
    [DllImport("gdi32.dll", EntryPoint = "AddFontMemResourceEx")]
    static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, ref uint pcFonts);
    public static FontFamily Family {
      get {
        if (tried) return family;
        // tried is set before loading, so a failed load is not retried and Family stays null from
        // then on.
        tried = true;
        try {
          using (Stream s = typeof(PixelFont).Assembly.GetManifestResourceStream("DotGothic16-Regular.ttf")) {
            if (s == null) return null;
            byte[] data = new byte[s.Length];
            s.Read(data, 0, data.Length);
            // The block is passed to GDI and to the font collection and is not freed here.
            IntPtr mem = Marshal.AllocCoTaskMem(data.Length);
            Marshal.Copy(data, 0, mem, data.Length);
            uint count = 0;
            AddFontMemResourceEx(mem, (uint)data.Length, IntPtr.Zero, ref count);
            pfc = new PrivateFontCollection();
            pfc.AddMemoryFont(mem, data.Length);
            family = pfc.Families[0];
            // libgdiplus (Mono) cannot measure a font of a family from memory; the family of the same
            // name, which AddFontMemResourceEx made known, is used there instead.
            try { using (Font f = new Font(family, 9f)) f.GetHeight(); } catch (ArgumentException) { family = new FontFamily(family.Name); }
          }
        } catch {
          family = null;
        }
        return family;
      }
    }
  }
}
