/*
 * Moves reusable text snippets and clipboard history between memory, dialogs and files, and keeps
 * that data consistent. DataTools drives file pickers and hands each chosen file to a reader
 * delegate; the resulting SnippetDb is merged into the running data after a backup call and the
 * user's confirmation. SnippetDb holds groups and snippets as soft-deleted records with ordering
 * numbers and UTC tick timestamps; Merge, Normalize and PurgeTombstones combine, repair and trim
 * those records. AppSettings and FormatRule carry user options and text-cleanup steps, Util
 * supplies ids, paths, ordering and logging, and Json writes indented text through
 * JavaScriptSerializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Forms;

namespace ClipStock
{
    // =====================================================================
    // データ入れ出し
    // =====================================================================
    // CSV出し入れと取り込み。ほかのアプリからの定型文の移し替え。
    // =====================================================================
    public static class DataTools
    {
        public static void ExportCsv(IWin32Window owner, MainForm main)
        {
            main.RunModal(delegate()
            {
                using (SaveFileDialog sd = new SaveFileDialog())
                {
                    sd.Filter = "CSV|*.csv";
                    // The suggested name carries today's local date as eight digits, for example
                    // 定型文_20240105.csv; the user may still change it in the dialog.
                    sd.FileName = "定型文_" + DateTime.Now.ToString("yyyyMMdd") + ".csv";
                    sd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    // Cancelling the dialog ends the export before anything is written or
                    // announced.
                    if (sd.ShowDialog(owner) != DialogResult.OK) return;
                    // The UTF8Encoding(true) argument writes a byte order mark before the CSV
                    // text, and WriteAllText replaces any file already at that path.
                    File.WriteAllText(sd.FileName, Csv.Export(main.Snips.Db), new UTF8Encoding(true));
                    Dq.Message(owner, "書き出しました。\n" + sd.FileName);
                }
            });
        }

        public static void ImportCsv(IWin32Window owner, MainForm main)
        {
            // The CSV reader's output goes through Csv.Import, so the shared Pick flow only ever
            // receives a SnippetDb.
            Pick(owner, main, "CSV / テキスト|*.csv;*.txt|すべて|*.*",
                delegate(string f) { return Csv.Import(Csv.ReadAuto(f)); });
        }

        public static void ImportClipLauncher(IWin32Window owner, MainForm main)
        {
            Pick(owner, main, "ClipLauncher の snippets.json / 定型文バックアップ.json|*.json",
                delegate(string f) { return SnippetStore.FromClipLauncher(f); });
        }

        public static void ImportText(IWin32Window owner, MainForm main)
        {
            // The file name without its extension is passed along with the text, so the reader has
            // the file's name as well as its contents.
            Pick(owner, main, "テキスト|*.txt|すべて|*.*",
                delegate(string f) { return SnippetStore.FromText(Csv.ReadAuto(f), Path.GetFileNameWithoutExtension(f)); });
        }

        // 開いて、読んで、入れて、案内する、という流れを一つここに集めた。
        private static void Pick(IWin32Window owner, MainForm main, string filter, Func<string, SnippetDb> read)
        {
            main.RunModal(delegate()
            {
                using (OpenFileDialog od = new OpenFileDialog())
                {
                    // The filter string follows the WinForms format of alternating label and
                    // pattern separated by '|', and each caller supplies its own.
                    od.Filter = filter;
                    if (od.ShowDialog(owner) != DialogResult.OK) return;
                    SnippetDb db;
                    // Any exception from the reader becomes a message to the user, and the import
                    // stops there without touching the current data.
                    try { db = read(od.FileName); }
                    catch (Exception ex) { Dq.Message(owner, "読み込めませんでした。\n" + ex.Message); return; }
                    // A null result and a result with zero snippets both end here with the same
                    // message, so nothing is merged and no backup is taken.
                    if (db == null || db.Snippets.Count == 0) { Dq.Message(owner, "取り込める定型文がありませんでした。"); return; }
                    // The count shown is every entry in the read list, deleted ones included,
                    // because Snippets.Count is used rather than LiveSnippetCount.
                    if (!Dq.Confirm(owner, "「" + Path.GetFileName(od.FileName) + "」から定型文 " + db.Snippets.Count + " 件を取り込みますか？\n今の定型文はそのまま残り、後ろに追加されます。"))
                        return;
                    // The backup call comes before the merge, so whatever it saves is the data as
                    // it stood before this import.
                    main.Snips.ManualBackup();
                    main.Snips.ImportMerge(db);
                    // The view is refreshed only after the merge, and the closing message counts
                    // live snippets over the whole merged data.
                    main.RefreshView(0);
                    Dq.Message(owner, "取り込みました。定型文は全部で " + main.Snips.Db.LiveSnippetCount() + " 件です。");
                }
            });
        }
    }

    // =====================================================================
    // 定型文
    // =====================================================================
    public class SnippetGroup
    {
        public SnippetGroup() { }
        public string Id { get; set; }
        public string Name { get; set; }
        public double Order { get; set; }
        public long Updated { get; set; }
        public bool Deleted { get; set; }
    }

    public class Snippet
    {
        public Snippet() { }
        public string Id { get; set; }
        public string GroupId { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Normalize clears this name to null when Util.IsSafeFileName rejects it, so any value
        /// kept after loading is a short .png file name.
        /// </summary>
        public string ImageFile { get; set; }   // pictures/ 内のファイル名。絵の定型文のとき入る
        public bool Pinned { get; set; }
        public int Count { get; set; }
        public double Order { get; set; }
        public long Updated { get; set; }
        /// <summary>
        /// Deleted records stay in the lists as tombstones; LiveGroups, LiveSnippets and FindSame
        /// skip them, and PurgeTombstones drops them after 180 days.
        /// </summary>
        public bool Deleted { get; set; }

        /// <summary>
        /// The list label prefers the title; a snippet with an image and no body shows "[画像]", and
        /// anything else shows its body folded onto one line.
        /// </summary>
        public string DisplayText
        {
            get
            {
                if (!string.IsNullOrEmpty(Title)) return Title;
                if (!string.IsNullOrEmpty(ImageFile) && string.IsNullOrEmpty(Body)) return "[画像]";
                return Util.OneLine(Body);
            }
        }
    }

    public class SnippetDb
    {
        public int Version { get; set; }
        public string SavedBy { get; set; }
        /// <summary>
        /// Like the Updated fields, this is a tick count, and the other times in this file come
        /// from Util.Now, which is DateTime.UtcNow.Ticks.
        /// </summary>
        public long SavedAt { get; set; }
        public List<SnippetGroup> Groups { get; set; }
        public List<Snippet> Snippets { get; set; }

        /// <summary>
        /// The lists start empty instead of null, so callers can add to a new db at once; Normalize
        /// restores them if a loaded file sets them to null.
        /// </summary>
        public SnippetDb()
        {
            Version = 1;
            Groups = new List<SnippetGroup>();
            Snippets = new List<Snippet>();
        }

        public List<SnippetGroup> LiveGroups()
        {
            List<SnippetGroup> r = Groups.FindAll(delegate(SnippetGroup g) { return !g.Deleted; });
            // Groups come back ordered by Order ascending, so index 0 is the group with the
            // smallest Order, which Normalize relies on.
            r.Sort(delegate(SnippetGroup a, SnippetGroup b) { return a.Order.CompareTo(b.Order); });
            return r;
        }

        public List<Snippet> LiveSnippets(string groupId)
        {
            List<Snippet> r = Snippets.FindAll(delegate(Snippet s) { return !s.Deleted && s.GroupId == groupId; });
            r.Sort(delegate(Snippet a, Snippet b)
            {
                // Pinned snippets sort ahead of unpinned ones, and Order decides only within each
                // of those two bands.
                if (a.Pinned != b.Pinned) return a.Pinned ? -1 : 1;
                return a.Order.CompareTo(b.Order);
            });
            return r;
        }

        public int LiveSnippetCount()
        {
            int n = 0;
            foreach (Snippet s in Snippets) if (!s.Deleted) n++;
            return n;
        }

        private static string Key(Snippet s)
        {
            // The key ignores surrounding whitespace and treats CRLF and LF line ends alike, so "
            // Hi " with body "a\r\nb" matches "Hi" with body "a\nb"; \x01 separates title from
            // body so their text cannot run together.
            return (s.Title ?? "").Trim() + "\x01" + (s.Body ?? "").Replace("\r\n", "\n").Trim();
        }

        public Snippet FindSame(string groupId, string title, string body, string exceptId)
        {
            string k = Key(new Snippet { Title = title, Body = body });
            // A blank title and a blank body produce a key of just the separator; such a snippet
            // never counts as a duplicate of anything.
            if (k == "\x01") return null;
            // Only live text snippets in the same group are compared, and exceptId keeps the
            // snippet being edited from matching itself.
            foreach (Snippet s in Snippets)
                if (!s.Deleted && s.GroupId == groupId && s.Id != exceptId
                    && String.IsNullOrEmpty(s.ImageFile) && Key(s) == k) return s;
            return null;
        }

        public bool RemoveDuplicates()
        {
            // Image snippets are left out, so two snippets with the same empty text but different
            // pictures are never merged away.
            List<Snippet> live = Snippets.FindAll(delegate(Snippet s) { return !s.Deleted && String.IsNullOrEmpty(s.ImageFile); });
            live.Sort(delegate(Snippet a, Snippet b)
            {
                // Sorting by Order and then by Id fixes which copy survives: the first in display
                // order stays and every later copy in the same group is marked deleted.
                int c = a.Order.CompareTo(b.Order);
                return c != 0 ? c : String.CompareOrdinal(a.Id, b.Id);
            });
            HashSet<string> seen = new HashSet<string>();
            bool changed = false;
            foreach (Snippet s in live)
            {
                // The group id is part of the key, so equal text in two different groups is kept
                // in both.
                string k = s.GroupId + "\x02" + Key(s);
                if (Key(s) == "\x01") continue;
                // Duplicates are soft-deleted with a fresh Updated time rather than removed, so a
                // later Merge sees the deletion as the newer change.
                if (!seen.Add(k)) { s.Deleted = true; s.Updated = Util.Now(); changed = true; }
            }
            // The result tells the caller whether anything was marked, so it can skip saving when
            // nothing changed.
            return changed;
        }

        public SnippetGroup FindGroup(string id)
        {
            foreach (SnippetGroup g in Groups) if (g.Id == id) return g;
            return null;
        }

        // 2つをつき合わせて1つにする。
        // IDが同じものは、更新時刻が新しい方を残す。
        public static SnippetDb Merge(SnippetDb a, SnippetDb b)
        {
            SnippetDb r = new SnippetDb();
            Dictionary<string, SnippetGroup> gm = new Dictionary<string, SnippetGroup>();
            List<string> gk = new List<string>();
            // Groups from a are read before groups from b, and the order ids are first seen in
            // becomes the order of the result list.
            foreach (SnippetDb db in new[] { a, b })
            {
                if (db == null) continue;
                foreach (SnippetGroup g in db.Groups)
                {
                    if (g == null || String.IsNullOrEmpty(g.Id)) continue;
                    SnippetGroup cur;
                    // On an id seen before, the later record replaces the kept one only when its
                    // Updated is strictly greater, so on a tie the record from a stays.
                    if (!gm.TryGetValue(g.Id, out cur)) { gm[g.Id] = g; gk.Add(g.Id); }
                    else if (g.Updated > cur.Updated) gm[g.Id] = g;
                }
            }
            // The result list holds the same objects as the inputs, so later changes to r's
            // records also show in a and b.
            foreach (string id in gk) r.Groups.Add(gm[id]);

            Dictionary<string, Snippet> sm = new Dictionary<string, Snippet>();
            List<string> sk = new List<string>();
            // Snippets use the same rule as groups: records without an id are dropped, first-seen
            // order is kept, and the newest Updated wins.
            foreach (SnippetDb db in new[] { a, b })
            {
                if (db == null) continue;
                foreach (Snippet s in db.Snippets)
                {
                    if (s == null || String.IsNullOrEmpty(s.Id)) continue;
                    Snippet cur;
                    if (!sm.TryGetValue(s.Id, out cur)) { sm[s.Id] = s; sk.Add(s.Id); }
                    else if (s.Updated > cur.Updated) sm[s.Id] = s;
                }
            }
            foreach (string id in sk) r.Snippets.Add(sm[id]);
            return r;
        }

        // 手で直したファイルが来ても壊れないように、ここで形を整える。
        public void Normalize()
        {
            if (Groups == null) Groups = new List<SnippetGroup>();
            if (Snippets == null) Snippets = new List<Snippet>();
            // Records without an id are removed first, because FindGroup, Merge and the orphan
            // step below all key on Id.
            Groups.RemoveAll(delegate(SnippetGroup g) { return g == null || string.IsNullOrEmpty(g.Id); });
            Snippets.RemoveAll(delegate(Snippet s) { return s == null || string.IsNullOrEmpty(s.Id); });

            // A fresh group is added when none is live, which also guarantees that LiveGroups()[0]
            // further down has an element.
            if (LiveGroups().Count == 0)
            {
                SnippetGroup g = new SnippetGroup();
                g.Id = Util.NewId(); g.Name = "よく使う"; g.Order = 1; g.Updated = Util.Now();
                Groups.Add(g);
            }
            // 今より 10 分を超えて先の時刻は、今の時刻に直す。
            long limit = DateTime.UtcNow.AddMinutes(10).Ticks;
            // Times more than ten minutes ahead become the current time, so a record from a clock
            // set far ahead cannot keep winning every Merge by its Updated value.
            foreach (SnippetGroup g in Groups) if (g.Updated > limit) g.Updated = Util.Now();
            foreach (Snippet s in Snippets)
            {
                if (s.Updated > limit) s.Updated = Util.Now();
                // A bad image name is cleared rather than the snippet removed, so its text
                // survives.
                if (s.ImageFile != null && !Util.IsSafeFileName(s.ImageFile)) s.ImageFile = null;
            }
            // 居場所のないものは、最初のグループへ。
            string first = LiveGroups()[0].Id;
            // Live snippets whose group is missing or deleted move to the live group with the
            // smallest Order; deleted snippets keep their old group id.
            foreach (Snippet s in Snippets)
            {
                if (s.Deleted) continue;
                SnippetGroup g = FindGroup(s.GroupId);
                if (g == null || g.Deleted) s.GroupId = first;
            }
        }

        // 180 日より前に消したものは持たない。
        public void PurgeTombstones()
        {
            // A tombstone is dropped only when it is both deleted and last updated more than 180
            // days ago, counted from the current UTC time.
            long limit = DateTime.UtcNow.AddDays(-180).Ticks;
            Groups.RemoveAll(delegate(SnippetGroup g) { return g.Deleted && g.Updated < limit; });
            Snippets.RemoveAll(delegate(Snippet s) { return s.Deleted && s.Updated < limit; });
        }

        /// <summary>
        /// Builds the starting data: three groups with Order 1 to 3 and one sample snippet placed
        /// in the first group.
        /// </summary>
        public static SnippetDb CreateDefault()
        {
            SnippetDb db = new SnippetDb();
            string[] gn = { "よく使う", "メール", "その他" };
            for (int i = 0; i < gn.Length; i++)
            {
                SnippetGroup g = new SnippetGroup();
                g.Id = Util.NewId(); g.Name = gn[i]; g.Order = i + 1; g.Updated = Util.Now();
                db.Groups.Add(g);
            }
            Snippet s = new Snippet();
            s.Id = Util.NewId(); s.GroupId = db.Groups[0].Id; s.Order = 1; s.Updated = Util.Now();
            s.Title = "要約依頼（サンプル）";
            // The sample body is stored with CRLF line ends; FindSame and RemoveDuplicates treat
            // it the same as LF when comparing.
            s.Body = "以下の文章を要約して：\r\n\r\n[クリップボード自動挿入]";
            db.Snippets.Add(s);
            return db;
        }
    }

    // =====================================================================
    // 履歴リスト
    // =====================================================================
    public class HistoryItem
    {
        public HistoryItem() { }
        public string Id { get; set; }
        public string Kind { get; set; }     // "text" | "image"
        public string Text { get; set; }
        public string ImageFile { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Hash { get; set; }
        public long Time { get; set; }
        public string Source { get; set; }

        /// <summary>
        /// ScriptIgnore keeps this computed value out of serialized JSON, so only Kind is stored.
        /// </summary>
        [ScriptIgnore]
        public bool IsImage { get { return Kind == "image"; } }

        [ScriptIgnore]
        public string DisplayText
        {
            get
            {
                if (IsImage)
                {
                    // Source is shown only when it has a dot after its first character, such as
                    // "photo.png", giving "[画像] photo.png 640×480"; otherwise it reads "[画像]
                    // 640×480".
                    bool named = !string.IsNullOrEmpty(Source) && Source.IndexOf('.') > 0;
                    return "[画像] " + (named ? Source + " " : "") + Width + "×" + Height;
                }
                return Util.OneLine(Text);
            }
        }
    }

    public class HistoryDb
    {
        public int Version { get; set; }
        public List<HistoryItem> Items { get; set; }
        public HistoryDb() { Version = 1; Items = new List<HistoryItem>(); }
    }

    // =====================================================================
    // 設定
    // =====================================================================
    public class AppSettings
    {
        /// <summary>
        /// JavaScriptSerializer builds objects through the parameterless constructor and then sets
        /// the properties present in the JSON, so a setting missing from a saved file keeps the
        /// value set here.
        /// </summary>
        public AppSettings()
        {
            DataDir = "";
            HistoryDir = "";
            MirrorBackupDir = "";
            Hotkeys = new List<string>();
            // Hotkeys begins with one entry, "double:Ctrl".
            Hotkeys.Add("double:Ctrl");
            AutoPaste = true;
            HideAfterPaste = true;
            HideOnDeactivate = true;
            MaxHistory = 1000;
            MaxImages = 100;
            RecordImages = true;
            WindowMode = "topmost";
            ShowPosition = "cursor";
            ExcludeApps = "KeePass, 1Password, Bitwarden";
            StartWithWindows = true;
            ConcatNewline = true;
            QueueMode = "normal";
            ImagesNewestFirst = true;
            ThemeName = "light-blue";
            WindowOpacity = 90;
            TextScale = 100;
            RateCurrency = "SGD";
            RateToForeign = true;
            RateFees = "";
            ShowSaleTicker = true;
            RateSelection = true;
            AutoUpdate = true;
            AllowMeteredUpdate = false;
            ShowTooltip = true;
            PasteWaitMs = 60;
            DoubleTapMs = 400;
            Opacity = 85;
            FifoHotkey = "";
            LifoHotkey = "";
            ConcatHotkey = "";
            ExcludeWords = "";
            AutoFormat = "";
            // The formatting rules start as a new copy of FormatRule.Defaults, so each settings
            // object gets its own rule objects.
            FormatRules = FormatRule.Defaults();
            WindowWidth = 270;
            WindowHeight = 640;
            // The saved window position starts at -1 on both axes rather than 0.
            LastX = -1;
            LastY = -1;
        }

        public string DataDir { get; set; }
        public string HistoryDir { get; set; }
        public string MirrorBackupDir { get; set; }
        public List<string> Hotkeys { get; set; }
        public bool AutoPaste { get; set; }
        public bool HideAfterPaste { get; set; }
        public bool HideOnDeactivate { get; set; }
        public int MaxHistory { get; set; }
        public int MaxImages { get; set; }
        public bool RecordImages { get; set; }
        public string WindowMode { get; set; }
        public string ShowPosition { get; set; }
        public bool DarkMode { get; set; }
        public bool StartWithWindows { get; set; }
        public string ExcludeApps { get; set; }
        public bool ConcatMode { get; set; }
        public bool ConcatNewline { get; set; }
        public string QueueMode { get; set; }
        public bool ImagesNewestFirst { get; set; }
        public int WindowWidth { get; set; }
        public int WindowHeight { get; set; }
        public int LastX { get; set; }
        public int LastY { get; set; }
        public string LastGroupId { get; set; }
        public bool FirstRunDone { get; set; }
        public bool ShowTooltip { get; set; }
        public int PasteWaitMs { get; set; }
        public int DoubleTapMs { get; set; }
        public string FifoHotkey { get; set; }
        public string LifoHotkey { get; set; }
        public string ConcatHotkey { get; set; }
        public int Opacity { get; set; }
        public string ExcludeWords { get; set; }
        public string AutoFormat { get; set; }
        public List<FormatRule> FormatRules { get; set; }
        public bool PauseOnStart { get; set; }
        public string ThemeName { get; set; }
        public int WindowOpacity { get; set; }
        public int TextScale { get; set; }
        public bool RateEnabled { get; set; }
        public bool ShowSaleTicker { get; set; }
        public bool RateSelection { get; set; }
        public bool AutoUpdate { get; set; }
        public bool AllowMeteredUpdate { get; set; }
        public string RateCurrency { get; set; }
        public bool RateToForeign { get; set; }
        /// <summary>
        /// Each entry is code=value, and entries are separated by semicolons.
        /// </summary>
        public string RateFees { get; set; }      // 両替の手数料（国の記号ごとに。「SGD=1.2;USD=2」の形）

        // 手数料の読み書き。
        public string GetFee(string code)
        {
            // A null RateFees reads as empty, and entries with no '=' or nothing before it are
            // skipped; with "SGD=1.2;USD=2", GetFee("USD") returns "2" and GetFee("EUR") returns
            // "0".
            string[] ps = (RateFees ?? "").Split(';');
            for (int i = 0; i < ps.Length; i++)
            {
                string s = ps[i]; int j = s.IndexOf('=');
                if (j <= 0 || s.Substring(0, j).Trim() != code) continue;
                return s.Substring(j + 1).Trim();
            }
            return "0";
        }
        /// <summary>
        /// Rewrites the list without the given code and without entries that have no key, then
        /// appends the new value at the end.
        /// </summary>
        public void SetFee(string code, string percent)
        {
            List<string> keep = new List<string>();
            string[] ps = (RateFees ?? "").Split(';');
            for (int i = 0; i < ps.Length; i++)
            {
                string s = ps[i]; int j = s.IndexOf('=');
                if (j > 0 && s.Substring(0, j).Trim() != code) keep.Add(s.Trim());
            }
            // A value of "0" or "" only removes the entry, so SetFee("SGD","0") on "SGD=1.2;USD=2"
            // leaves "USD=2", and GetFee then reports "0" for SGD.
            if (percent != "0" && percent != "") keep.Add(code + "=" + percent);
            RateFees = string.Join(";", keep.ToArray());
        }
    }

    // =====================================================================
    // 文字の直し
    // ---------------------------------------------------------------------
    // 前後の空白・改行・空行・半角・正規表現の置き換え。
    // =====================================================================
    public class FormatRule
    {
        public FormatRule() { }
        public string Name { get; set; }
        public bool Trim { get; set; }
        public bool RemoveNewlines { get; set; }
        public bool RemoveBlankLines { get; set; }
        public bool ToHankaku { get; set; }
        public string Find { get; set; }
        public string Replace { get; set; }

        /// <summary>
        /// The steps run in a fixed order: regex replace, newline removal, blank-line removal,
        /// half-width conversion, then trimming, so trimming sees the text the other steps
        /// produced.
        /// </summary>
        public string Apply(string s)
        {
            // A null input comes back as null untouched.
            if (s == null) return s;
            // 長すぎる文には置き換えをかけない。時間切れや不正な式は無視する。
            if (!string.IsNullOrEmpty(Find)) try { if (s.Length <= 1000000) s = System.Text.RegularExpressions.Regex.Replace(
                s, Find, (Replace ?? "").Replace("\\n", "\r\n").Replace("\\t", "\t"),
                System.Text.RegularExpressions.RegexOptions.None,
                TimeSpan.FromMilliseconds(200)); } catch { }
            // All three line-end forms are removed; the default "改行を削除" rule also trims, so the
            // joined text has no leading or trailing spaces.
            if (RemoveNewlines) s = s.Replace("\r\n", "").Replace("\n", "").Replace("\r", "");
            // 空白だけの行も空行として消す。
            if (RemoveBlankLines) s = System.Text.RegularExpressions.Regex.Replace(s, @"(\r?\n)[ \t　]*(?=\r?\n)", "").TrimStart('\r', '\n');
            // Full-width ASCII-range characters from U+FF01 to U+FF5E move down by 0xFEE0 to their
            // ASCII forms, so 'Ａ' becomes 'A' and '１' becomes '1', and the ideographic space
            // becomes an ordinary space.
            if (ToHankaku)
            {
                StringBuilder sb = new StringBuilder(s.Length);
                foreach (char c in s)
                {
                    if (c >= '！' && c <= '～') sb.Append((char)(c - 0xFEE0));
                    else if (c == '　') sb.Append(' ');
                    else sb.Append(c);
                }
                s = sb.ToString();
            }
            // Trimming also removes the ideographic space U+3000 along with ASCII spaces, tabs and
            // line ends.
            if (Trim) s = s.Trim(' ', '\t', '\r', '\n', '　');
            return s;
        }

        /// <summary>
        /// Returns new rule objects on every call, so changing one settings object's rules never
        /// touches another's.
        /// </summary>
        public static List<FormatRule> Defaults()
        {
            List<FormatRule> l = new List<FormatRule>();
            FormatRule a = new FormatRule(); a.Name = "前後の空白を削除"; a.Trim = true; l.Add(a);
            a = new FormatRule(); a.Name = "改行を削除"; a.RemoveNewlines = true; a.Trim = true; l.Add(a);
            a = new FormatRule(); a.Name = "空行を削除"; a.RemoveBlankLines = true; l.Add(a);
            a = new FormatRule(); a.Name = "英数字・記号を半角に"; a.ToHankaku = true; l.Add(a);
            // With multiline mode, "^" matches at every line start, so "a\nb" becomes "> a\n> b".
            a = new FormatRule(); a.Name = "引用（> を付ける）"; a.Find = @"(?m)^"; a.Replace = "> "; l.Add(a);
            return l;
        }
    }

    // =====================================================================
    // ユーティリティ
    // =====================================================================
    public static class Util
    {
        public static string NewId()
        {
            // The "N" format gives 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }

        // 画像のファイル名として安全か。フォルダの外を指す名前を通さない。
        public static bool IsSafeFileName(string name)
        {
            // Names over 80 characters are refused, as are empty names.
            if (string.IsNullOrEmpty(name) || name.Length > 80) return false;
            // The invalid-character set includes the path separators, so a name can never point
            // into another folder.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            if (name.Contains("..")) return false;
            // Only .png names pass, in any letter case.
            return name.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
        }

        public static long Now()
        {
            return DateTime.UtcNow.Ticks;
        }

        // 並び替え。値の変わったものだけを返す
        // （間に挿めるなら動かした1つだけ。つまっていれば全部を1から振り直す）。
        public static List<T> Reorder<T>(List<T> sorted, int from, int to,
            Func<T, double> get, Action<T, double> set)
        {
            // Works on a copy, and `to` is an index in the list after the moved item is taken out.
            // Orders A=1, B=2, C=3, moving C to 1: the neighbours are 1 and 2, so C gets 1.5 and
            // only C is returned. With A=1 and B=1, no value fits strictly between them, so the
            // whole list is renumbered 1, 2, 3.
            List<T> l = new List<T>(sorted);
            T m = l[from]; l.RemoveAt(from);
            // An out-of-range target is clamped, so a negative index puts the item first and a
            // large one puts it last.
            to = Math.Max(0, Math.Min(to, l.Count));
            bool prev = (to - 1 >= 0), next = (to < l.Count);
            double a = prev ? get(l[to - 1]) : 0, b = next ? get(l[to]) : 0;
            // At the start the value is one less than the first item's Order, at the end one more
            // than the last, between two items their midpoint, and in an empty list 1.
            double v = !prev && !next ? 1 : (!prev ? b - 1 : (!next ? a + 1 : (a + b) / 2));
            List<T> changed = new List<T>();
            // The strict comparisons reject a value equal to a neighbour, which happens when two
            // neighbours share an Order.
            if ((!prev || v > a) && (!next || v < b)) { set(m, v); changed.Add(m); return changed; }
            l.Insert(to, m);
            for (int i = 0; i < l.Count; i++) { set(l[i], i + 1); changed.Add(l[i]); }
            return changed;
        }

        public static string OneLine(string s)
        {
            if (s == null) return "";
            // Each line end becomes " ⏎ " and each tab a space, so a list row shows line breaks
            // without taking more height.
            s = s.Replace("\r\n", " ⏎ ").Replace("\n", " ⏎ ").Replace("\r", " ⏎ ").Replace("\t", " ");
            s = s.Trim();
            // The cut happens after trimming, so the result is at most 300 characters.
            if (s.Length > 300) s = s.Substring(0, 300);
            return s;
        }

        public static string LocalAppDir
        {
            get
            {
                // テスト用に置き場を変えられるようにしておく
                string env = Environment.GetEnvironmentVariable("CLIPSTOCK_HOME");
                // When CLIPSTOCK_HOME is set, local and roaming data both sit under that one
                // folder, in its "local" and "roaming" subfolders.
                if (!string.IsNullOrEmpty(env)) return Path.Combine(env, "local");
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClipStock");
            }
        }

        public static string RoamingAppDir
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("CLIPSTOCK_HOME");
                if (!string.IsNullOrEmpty(env)) return Path.Combine(env, "roaming");
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClipStock");
            }
        }

        public static string ExeDir
        {
            get { return Path.GetDirectoryName(Application.ExecutablePath); }
        }

        public static string FindGoogleDrive()
        {
            string off = Environment.GetEnvironmentVariable("CLIPSTOCK_NO_GDRIVE");
            // Setting CLIPSTOCK_NO_GDRIVE to exactly "1" turns the search off; any other value is
            // ignored.
            if (off == "1") return null;

            List<string> candidates = new List<string>();
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                // A drive that throws while being checked is skipped, and the search goes on with
                // the rest.
                try
                {
                    if (!d.IsReady) continue;
                    candidates.Add(Path.Combine(d.RootDirectory.FullName, "マイドライブ"));
                    candidates.Add(Path.Combine(d.RootDirectory.FullName, "My Drive"));
                }
                catch { }
            }
            string prof = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            candidates.Add(Path.Combine(prof, "Google Drive"));
            candidates.Add(Path.Combine(prof, "Google ドライブ"));
            candidates.Add(Path.Combine(prof, "GoogleDrive"));
            // Candidates are tried in the order added, drive roots first and the user profile
            // folders last, and the first folder that exists is returned.
            foreach (string c in candidates)
                if (Directory.Exists(c)) return c;
            return null;
        }

        public static void Log(string msg)
        {
            try
            {
                Directory.CreateDirectory(LocalAppDir);
                string p = Path.Combine(LocalAppDir, "error.log");
                // When the log passes 512 KB it is deleted and started again, so it never grows
                // much past that size.
                if (File.Exists(p) && new FileInfo(p).Length > 512 * 1024) File.Delete(p);
                File.AppendAllText(p, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " " + msg + "\r\n", Encoding.UTF8);
            }
            catch { }
        }
    }

    public static class Json
    {
        // 呼ぶたびに新しく作る。
        private static JavaScriptSerializer Ser()
        {
            // MaxJsonLength is raised to int.MaxValue so large data is not refused by the
            // serializer's default length limit.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
        }

        public static string Serialize(object o)
        {
            // Output is passed through Indent; Deserialize and DeserializeObject read the same
            // text back, since the added whitespace falls only between tokens.
            return Indent(Ser().Serialize(o));
        }

        public static T Deserialize<T>(string s)
        {
            return Ser().Deserialize<T>(s);
        }

        public static object DeserializeObject(string s)
        {
            return Ser().DeserializeObject(s);
        }

        // 手で直すので見やすくしておく。文字列の中は触らない。
        private static string Indent(string json)
        {
            // Tracks whether the scanner is inside a string, and after a backslash it copies the
            // next character as well, so an escaped quote never ends the string. For example
            // {"a":[1,2]} comes out with "a": on its own line and 1 and 2 each on a line below it.
            StringBuilder sb = new StringBuilder(json.Length + json.Length / 4);
            int depth = 0;
            bool inStr = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inStr)
                {
                    sb.Append(c);
                    if (c == '\\' && i + 1 < json.Length) { sb.Append(json[++i]); continue; }
                    if (c == '"') inStr = false;
                    continue;
                }
                switch (c)
                {
                    case '"':
                        inStr = true; sb.Append(c); break;
                    case '[': case '{':
                        sb.Append(c);
                        // An empty {} or [] stays on one line and the depth is not raised.
                        if (i + 1 < json.Length && (json[i + 1] == '}' || json[i + 1] == ']')) { sb.Append(json[++i]); break; }
                        depth++; sb.Append("\r\n").Append(' ', depth * 2); break;
                    case ']': case '}':
                        // The closing bracket goes on a new line at the outer depth, under the
                        // line that opened it.
                        depth--; sb.Append("\r\n").Append(' ', depth * 2).Append(c); break;
                    case ',':
                        sb.Append(c).Append("\r\n").Append(' ', depth * 2); break;
                    case ':':
                        sb.Append(": "); break;
                    default:
                        sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
