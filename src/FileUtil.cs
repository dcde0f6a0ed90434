using System;
using System.IO;
using System.Text;

namespace ClipStock
{
    /// <summary>
    /// File helpers shared by the stores: UTF-8 reads, writes that never leave a half-written file,
    /// and a stamp that tells whether a file changed since it was last seen.
    /// </summary>
    public static class FileUtil
    {
        public static string ReadText(string path)
        {
            return File.ReadAllText(path, Encoding.UTF8);
        }

        /// <summary>
        /// Writes to a temporary file first and then swaps it in. The previous file stays as
        /// path + ".bak", which the stores read when the main file is unreadable.
        /// </summary>
        public static void WriteAtomic(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
            else File.Move(tmp, path);
        }

        /// <summary>The last write time in ticks; 0 when the file is missing or unreadable.</summary>
        public static long Stamp(string path)
        {
            try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0; }
            catch { return 0; }
        }
    }
}
