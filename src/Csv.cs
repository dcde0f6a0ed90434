/*
 * Converts snippets to and from CSV text. Export writes a header and one fully quoted row per live
 * snippet through Esc. Import splits text with Parse, takes the group, title and body columns from
 * a header or from a guess, and builds a new SnippetDb, with Unescape undoing Esc's guard.
 * ReadAuto decodes a file into the text Import takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ClipStock
{
    /// <summary>定型文のCSV入出力</summary>
    public static class Csv
    {
        /// <summary>RFC4180寄りの最小パーサ（引用符・改行内の改行に対応）</summary>
        public static List<List<string>> Parse(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        // A doubled quote inside quotes is one literal quote, and a single one
                        // ends quoting; later characters still join the same cell, so "a"b reads
                        // as ab.
                        if (i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; }
                        else inQuotes = false;
                    }
                    else sb.Append(c);
                }
                else
                {
                    // CR is dropped outside quotes so CRLF and LF both end a row, while inside
                    // quotes it stays in the cell.
                    if (c == '"') inQuotes = true;
                    else if (c == ',') { row.Add(sb.ToString()); sb.Length = 0; }
                    else if (c == '\r') { /* skip */ }
                    else if (c == '\n') { row.Add(sb.ToString()); sb.Length = 0; rows.Add(row); row = new List<string>(); }
                    else sb.Append(c);
                }
            }
            if (sb.Length > 0 || row.Count > 0) { row.Add(sb.ToString()); rows.Add(row); }
            // Blank lines parse as one empty cell and are dropped here, so "a,b\n\nc" gives two
            // rows, [a,b] and [c].
            rows.RemoveAll(r => r.Count == 0 || (r.Count == 1 && r[0].Trim() == ""));
            return rows;
        }

        /// <summary>先頭の ' を取り除く（書き出し時に付けた数式退避を復元）</summary>
        static string Unescape(string s)
        {
            // Strips the apostrophe only when the next character is one that Esc guards (an
            // apostrophe among them), so a value that really starts with one apostrophe stays
            // whole.
            if (s.Length > 1 && s[0] == '\'' && "=+-@\t\r'".IndexOf(s[1]) >= 0)
                return s.Substring(1);
            return s;
        }

        static string Esc(string s)
        {
            // After this, a value that began with a line break begins with '\r', which is why '\r'
            // is in the guard set.
            s = (s ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            // Excelで開かせても先頭が式に解釈されないよう、安全なら1文字 ' を前置（読込側で除去＝完全往復）
            // A leading apostrophe gets one too, so Unescape gives it back as it was.
            if (s.Length > 0 && "=+-@\t\r'".IndexOf(s[0]) >= 0)
                s = "'" + s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        public static string Export(SnippetDb db)
        {
            var sb = new StringBuilder();
            // Import recognizes these header names, so an exported file is read back by header
            // rather than by guessing.
            sb.Append("グループ,タイトル,本文\r\n");
            foreach (var g in db.LiveGroups())
                foreach (var s in db.LiveSnippets(g.Id))
                    sb.Append(Esc(g.Name)).Append(',').Append(Esc(s.Title)).Append(',').Append(Esc(s.Body)).Append("\r\n");
            return sb.ToString();
        }

        public static string ReadAuto(string path)
        {
            var bytes = File.ReadAllBytes(path);
            try
            {
                // Throwing on invalid bytes is what sends non-UTF-8 files to the code page 932
                // fallback, and a leading BOM is trimmed from UTF-8 text.
                var utf8 = new UTF8Encoding(false, true).GetString(bytes);
                return utf8.TrimStart('\uFEFF');
            }
            catch { return Encoding.GetEncoding(932).GetString(bytes); }
        }

        /// <summary>取り込み。見出し行があれば使用、無ければ列数・文字数から推定（先頭=グループ任意 / 中=タイトル / 最長=本文）</summary>
        public static SnippetDb Import(string text)
        {
            var rows = Parse(text);
            if (rows.Count == 0) return null;
            // Column indexes, with -1 meaning absent. The defaults are group 0, body 1 and no
            // title, and hG holds a header's group column.
            int iG = 0, iT = -1, iB = 1, hG = -1;
            var hdr = rows[0];
            bool hasHeader = false;
            // One recognized name is enough to make row 0 a header. Columns it does not name keep
            // the defaults, so a header without a group column drops grouping, and one without a
            // body column still reads the body from column 1.
            for (int i = 0; i < hdr.Count; i++)
            {
                var h = hdr[i].Trim().ToLowerInvariant();
                if (h == "グループ" || h == "グループ名" || h == "タブ" || h == "タブ名" || h == "group" || h == "tab") { hG = i; hasHeader = true; }
                else if (h == "タイトル" || h == "ラベル" || h == "メモ" || h == "title" || h == "name") { iT = i; hasHeader = true; }
                else if (h == "本文" || h == "定型文" || h == "内容" || h == "body" || h == "text") { iB = i; hasHeader = true; }
            }
            if (hasHeader) { rows.RemoveAt(0); iG = hG; }
            else
            {
                int maxCols = 0;
                foreach (var r in rows) maxCols = Math.Max(maxCols, r.Count);
                // Without a header, one column means body only, and two columns keep group 0 and
                // body 1.
                if (maxCols == 1) { iG = -1; iB = 0; }
                else if (maxCols >= 3)
                {
                    var totals = new double[maxCols];
                    foreach (var r in rows) for (int i = 0; i < r.Count; i++) totals[i] += r[i].Length;
                    iB = 1;
                    // With three or more columns, the longest column from 1 on becomes the body,
                    // with ties going to the lower index; totals of [5, 40, 300] give body 2 and
                    // title 1.
                    for (int i = 1; i < maxCols; i++) if (totals[i] > totals[iB]) iB = i;
                    iT = (iB == 1) ? 2 : 1;
                }
            }
            var db = new SnippetDb();
            var groupMap = new Dictionary<string, SnippetGroup>();
            int ord = 1;
            foreach (var r in rows)
            {
                string bodyRaw = iB < r.Count ? r[iB] : "";
                string titleRaw = (iT >= 0 && iT < r.Count) ? r[iT] : "";
                if (bodyRaw.Trim() == "" && titleRaw.Trim() == "") continue;
                // A blank or missing group cell falls back to the name from Lang.T, and names are
                // matched after trimming.
                string gname = (iG >= 0 && iG < r.Count && r[iG].Trim() != "") ? r[iG].Trim() : Lang.T("取り込み");
                if (!groupMap.TryGetValue(gname, out var grp))
                {
                    grp = new SnippetGroup { Id = Util.NewId(), Name = gname, Order = 1000 + groupMap.Count, Updated = Util.Now() };
                    groupMap[gname] = grp;
                    db.Groups.Add(grp);
                }
                // ord runs across all groups, so snippets keep their file order instead of
                // restarting per group.
                var s = new Snippet { Id = Util.NewId(), GroupId = grp.Id, Order = ord++, Updated = Util.Now() };
                s.Body = Unescape(bodyRaw).Replace("\r\n", "\n").Replace("\n", "\r\n");
                s.Title = Unescape(titleRaw);
                db.Snippets.Add(s);
            }
            return db;
        }
    }
}
