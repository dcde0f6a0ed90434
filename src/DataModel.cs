/*
 * Defines the stored data for snippets, snippet groups, clipboard history and settings, along with
 * helpers for IDs, timestamps, ordering, paths, logging and JSON. Groups and snippets carry an ID,
 * a double sort key, an Updated time in UTC ticks and a Deleted flag, so a removal is kept as a
 * tombstone rather than dropped. Merge relies on those fields to combine two copies record by
 * record, Normalize repairs loaded data, and PurgeTombstones eventually removes old deletions.
 * DataTools is the user-facing entry point: it exports to CSV and imports CSV, JSON or text
 * through file dialogs, then appends the result with ImportMerge on main.Snips.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ClipStock
{
    /// <summary>
    /// Import and export commands; every one runs its dialog work inside main.RunModal and reads or
    /// writes main.Snips.
    /// </summary>
    public static class DataTools
    {
        public static void ExportCsv(IWin32Window owner, MainForm main)
        {
            main.RunModal(delegate
            {
                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Filter = "CSV|*.csv";
                    // The suggested name is the translated prefix, then the local date as eight
                    // digits (year, month, day), then .csv.
                    dlg.FileName = Lang.T("定型文_") + DateTime.Now.ToString("yyyyMMdd") + ".csv";
                    dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    if (dlg.ShowDialog(owner) != DialogResult.OK) return;
                    // new UTF8Encoding(true) writes a byte order mark before the text, and the CSV
                    // covers the whole main.Snips.Db passed to Csv.Export.
                    File.WriteAllText(dlg.FileName, Csv.Export(main.Snips.Db), new UTF8Encoding(true));
                    Dq.Message(owner, Lang.T("書き出しました。\n") + dlg.FileName);
                }
            });
        }

        public static void ImportCsv(IWin32Window owner, MainForm main)
        {
            // Each import command only supplies a filter and a reader that turns the chosen path
            // into a SnippetDb; Pick does the dialog, the checks, the confirmation and the merge.
            Pick(owner, main, Lang.T("CSV / テキスト|*.csv;*.txt|すべて|*.*"), delegate(string f)
            {
                return Csv.Import(Csv.ReadAuto(f));
            });
        }

        public static void ImportClipLauncher(IWin32Window owner, MainForm main)
        {
            Pick(owner, main, Lang.T("ClipLauncher の snippets.json / 定型文バックアップ.json|*.json"), delegate(string f)
            {
                return SnippetStore.FromClipLauncher(f);
            });
        }

        public static void ImportText(IWin32Window owner, MainForm main)
        {
            Pick(owner, main, Lang.T("テキスト|*.txt|すべて|*.*"), delegate(string f)
            {
                return SnippetStore.FromText(Csv.ReadAuto(f), Path.GetFileNameWithoutExtension(f));
            });
        }

        /// <summary>
        /// When read throws, returns null or returns no snippets, the command ends with a message
        /// and main.Snips is left untouched.
        /// </summary>
        private static void Pick(IWin32Window owner, MainForm main, string filter, Func<string, SnippetDb> read)
        {
            main.RunModal(delegate
            {
                using (OpenFileDialog dlg = new OpenFileDialog())
                {
                    dlg.Filter = filter;
                    if (dlg.ShowDialog(owner) != DialogResult.OK) return;
                    SnippetDb incoming;
                    // Any exception from the reader is caught here and only its Message is shown,
                    // so a bad file never leaves the delegate with an exception.
                    try { incoming = read(dlg.FileName); }
                    catch (Exception e) { Dq.Message(owner, Lang.T("読み込めませんでした。\n") + e.Message); return; }
                    // Count is the raw list size, tombstones included, so the number offered in
                    // the confirmation can exceed what ends up visible.
                    if (incoming == null || incoming.Snippets.Count == 0)
                    {
                        Dq.Message(owner, Lang.T("取り込める定型文がありませんでした。"));
                        return;
                    }
                    if (!Dq.Confirm(owner, Lang.T("「") + Path.GetFileName(dlg.FileName) + Lang.T("」から定型文 ") +
                        incoming.Snippets.Count + Lang.T(" 件を取り込みますか？\n今の定型文はそのまま残り、後ろに追加されます。")))
                        return;
                    // ManualBackup runs before ImportMerge, so whatever it captures reflects the
                    // data as it was before this import.
                    main.Snips.ManualBackup();
                    main.Snips.ImportMerge(incoming);
                    main.RefreshView(0);
                    // This total uses LiveSnippetCount, which skips deleted entries in every
                    // group.
                    Dq.Message(owner, Lang.T("取り込みました。定型文は全部で ") + main.Snips.Db.LiveSnippetCount() + Lang.T(" 件です。"));
                }
            });
        }
    }

    /// <summary>
    /// Group record: Order sorts live groups ascending, Updated is set from Util.Now in this file
    /// and decides which copy wins in Merge, and Deleted marks a tombstone kept until
    /// PurgeTombstones.
    /// </summary>
    public class SnippetGroup
    {
        public string Id {get;set;}
        public string Name {get;set;}
        public double Order {get;set;}
        public long Updated {get;set;}
        public bool Deleted {get;set;}
    }

    /// <summary>
    /// Snippet record: GroupId refers to a SnippetGroup.Id, Order is a double so Reorder can place
    /// an item between two neighbours, and Pinned moves it ahead in LiveSnippets.
    /// </summary>
    public class Snippet
    {
        public string Id {get;set;}
        public string GroupId {get;set;}
        public string Title {get;set;}
        public string Body {get;set;}
        public string ImageFile {get;set;}
        public bool Pinned {get;set;}
        public int Count {get;set;}
        public double Order {get;set;}
        public long Updated {get;set;}
        public bool Deleted {get;set;}

        public string DisplayText
        {
            get
            {
                // Precedence example: no title, an image and an empty body gives the image label;
                // an image with body text shows the body on one line instead.
                if (!String.IsNullOrEmpty(Title)) return Title;
                if (!String.IsNullOrEmpty(ImageFile) && String.IsNullOrEmpty(Body)) return Lang.T("[画像]");
                return Util.OneLine(Body);
            }
        }
    }

    public class SnippetDb
    {
        public int Version {get;set;}
        public string SavedBy {get;set;}
        public long SavedAt {get;set;}
        public List<SnippetGroup> Groups {get;set;}
        public List<Snippet> Snippets {get;set;}

        /// <summary>
        /// Lists are never null after construction; Normalize restores them when deserialized data
        /// sets them to null.
        /// </summary>
        public SnippetDb() { Version = 1; Groups = new List<SnippetGroup>(); Snippets = new List<Snippet>(); }

        public List<SnippetGroup> LiveGroups()
        {
            // Returns a new list, so sorting it leaves Groups in its stored order, though the
            // elements are the same objects.
            List<SnippetGroup> l = Groups.FindAll(delegate(SnippetGroup g) { return !g.Deleted; });
            l.Sort(delegate(SnippetGroup a, SnippetGroup b) { return a.Order.CompareTo(b.Order); });
            return l;
        }

        public List<Snippet> LiveSnippets(string groupId)
        {
            List<Snippet> l = Snippets.FindAll(delegate(Snippet s) { return !s.Deleted && s.GroupId == groupId; });
            l.Sort(delegate(Snippet a, Snippet b)
            {
                // Pinned snippets come first, then ascending Order: pinned 5, unpinned 1 and
                // unpinned 2 list as 5, 1, 2.
                if (a.Pinned != b.Pinned) return a.Pinned ? -1 : 1;
                return a.Order.CompareTo(b.Order);
            });
            return l;
        }

        public int LiveSnippetCount()
        {
            int n = 0;
            // Counts live snippets across all groups.
            foreach (Snippet s in Snippets) if (!s.Deleted) n++;
            return n;
        }

        // 同じグループ内で、タイトルと本文が同じものを同じ定型文とみなす。画像定型文は対象外。
        private static string Key(Snippet s)
        {
            return (s.Title ?? "").Trim() + "\u0001" + (s.Body ?? "").Replace("\r\n", "\n").Trim();
        }
        /// <summary>指定グループの定型文で、指定したタイトルと本文が同じもの（なければ null。除外IDは無視）。</summary>
        public Snippet FindSame(string groupId, string title, string body, string exceptId)
        {
            string k = Key(new Snippet { Title = title, Body = body });
            if (k == "\u0001") return null; // 空のものは数えない
            foreach (Snippet s in Snippets)
            {
                if (s.Deleted || s.GroupId != groupId || s.Id == exceptId) continue;
                if (!String.IsNullOrEmpty(s.ImageFile)) continue; // 画像は対象外
                if (Key(s) == k) return s;
            }
            return null;
        }
        /// <summary>重複を消す。並び順が前のものを残す。</summary>
        public bool RemoveDuplicates()
        {
            // Only live text snippets take part; image snippets and tombstones are never marked.
            List<Snippet> live = Snippets.FindAll(delegate(Snippet s) { return !s.Deleted && String.IsNullOrEmpty(s.ImageFile); });
            // 残す方を先に: 並び順→ID
            live.Sort(delegate(Snippet a, Snippet b)
            {
                // Sorting by Order, then ordinal Id, puts the copy to keep first: among Orders 3,
                // 1 and 2 with equal keys, the one with Order 1 survives.
                int o = a.Order.CompareTo(b.Order);
                return o != 0 ? o : String.CompareOrdinal(a.Id, b.Id);
            });
            HashSet<string> seen = new HashSet<string>();
            bool any = false;
            foreach (Snippet s in live)
            {
                string key = s.GroupId + "\u0002" + Key(s);
                if (Key(s) == "\u0001") continue;
                if (seen.Add(key)) continue;
                // A duplicate becomes a tombstone with a fresh Updated, so in Merge it outranks
                // older live copies of the same ID.
                s.Deleted = true; s.Updated = Util.Now();
                any = true;
            }
            return any;
        }

        public SnippetGroup FindGroup(string id)
        {
            // Deleted groups are found too; callers check Deleted themselves, as Normalize does.
            foreach (SnippetGroup g in Groups) if (g.Id == id) return g;
            return null;
        }

        // ID で統合し、更新日時が新しいほうを採る。
        public static SnippetDb Merge(SnippetDb a, SnippetDb b)
        {
            // a is read before b; for a repeated ID only a strictly newer Updated replaces the
            // earlier copy, so ties keep a's. Each ID stays at its first-seen position and the
            // objects are reused. Example: a holds s1 (Updated 5), b holds s1 (Updated 7) and s2,
            // giving b's s1 then s2. Tombstones merge like live records, so a newer deletion wins.
            SnippetDb m = new SnippetDb();
            Dictionary<string, SnippetGroup> gm = new Dictionary<string, SnippetGroup>();
            List<string> gOrder = new List<string>();
            foreach (SnippetDb src in new SnippetDb[] { a, b })
            {
                if (src == null) continue;
                foreach (SnippetGroup g in src.Groups)
                {
                    // Null entries and entries without an ID are skipped, matching what Normalize
                    // removes.
                    if (g == null || String.IsNullOrEmpty(g.Id)) continue;
                    SnippetGroup ex;
                    if (!gm.TryGetValue(g.Id, out ex)) { gm[g.Id] = g; gOrder.Add(g.Id); }
                    else if (g.Updated > ex.Updated) gm[g.Id] = g;
                }
            }
            foreach (string id in gOrder) m.Groups.Add(gm[id]);
            Dictionary<string, Snippet> sm = new Dictionary<string, Snippet>();
            List<string> sOrder = new List<string>();
            foreach (SnippetDb src in new SnippetDb[] { a, b })
            {
                if (src == null) continue;
                foreach (Snippet s in src.Snippets)
                {
                    if (s == null || String.IsNullOrEmpty(s.Id)) continue;
                    Snippet ex;
                    if (!sm.TryGetValue(s.Id, out ex)) { sm[s.Id] = s; sOrder.Add(s.Id); }
                    else if (s.Updated > ex.Updated) sm[s.Id] = s;
                }
            }
            foreach (string id in sOrder) m.Snippets.Add(sm[id]);
            return m;
        }

        public void Normalize()
        {
            // Repairs loaded data: missing lists are recreated and entries lacking an ID are
            // removed before anything looks them up.
            if (Groups == null) Groups = new List<SnippetGroup>();
            if (Snippets == null) Snippets = new List<Snippet>();
            Groups.RemoveAll(delegate(SnippetGroup g) { return g == null || String.IsNullOrEmpty(g.Id); });
            Snippets.RemoveAll(delegate(Snippet s) { return s == null || String.IsNullOrEmpty(s.Id); });
            // Guarantees at least one live group, which the LiveGroups()[0] lookup below depends
            // on.
            if (LiveGroups().Count == 0)
            {
                SnippetGroup g = new SnippetGroup { Id = Util.NewId(), Name = Lang.T("よく使う"), Order = 1, Updated = Util.Now() };
                Groups.Add(g);
            }
            // 10 分以上未来の更新日時は現在時刻に直す（時計ずれ対策）
            long cap = DateTime.UtcNow.AddMinutes(10).Ticks;
            // Util.Now and cap are both UTC ticks, so the comparison uses one time base.
            foreach (SnippetGroup g in Groups) if (g.Updated > cap) g.Updated = Util.Now();
            foreach (Snippet s in Snippets)
            {
                if (s.Updated > cap) s.Updated = Util.Now();
                // Only the image name is cleared when IsSafeFileName rejects it; the rest of the
                // snippet is kept.
                if (s.ImageFile != null && !Util.IsSafeFileName(s.ImageFile)) s.ImageFile = null;
            }
            // The first live group by Order receives every live snippet whose group is missing or
            // deleted; deleted snippets keep their old GroupId.
            string firstGroup = LiveGroups()[0].Id;
            foreach (Snippet s in Snippets)
            {
                if (s.Deleted) continue;
                SnippetGroup g = FindGroup(s.GroupId);
                if (g == null || g.Deleted) s.GroupId = firstGroup;
            }
        }

        public void PurgeTombstones()
        {
            // Only tombstones whose Updated is more than 180 days old are removed; newer ones stay
            // so that Merge can still carry the deletion.
            long limit = DateTime.UtcNow.AddDays(-180).Ticks;
            Groups.RemoveAll(delegate(SnippetGroup g) { return g.Deleted && g.Updated < limit; });
            Snippets.RemoveAll(delegate(Snippet s) { return s.Deleted && s.Updated < limit; });
        }

        public static SnippetDb CreateDefault()
        {
            // Seeds three groups with Order 1 to 3 and one sample snippet in the first group.
            SnippetDb db = new SnippetDb();
            string[] names = { Lang.T("よく使う"), Lang.T("メール"), Lang.T("その他") };
            for (int i = 0; i < names.Length; i++)
            {
                db.Groups.Add(new SnippetGroup { Id = Util.NewId(), Name = names[i], Order = i + 1, Updated = Util.Now() });
            }
            Snippet s = new Snippet
            {
                Id = Util.NewId(), GroupId = db.Groups[0].Id, Order = 1, Updated = Util.Now(),
                Title = Lang.T("要約依頼（サンプル）"),
                Body = Lang.T("以下の文章を要約して：") + "\r\n\r\n[クリップボード自動挿入]"
            };
            db.Snippets.Add(s);
            return db;
        }
    }

    public class HistoryItem
    {
        public string Id {get;set;}
        public string Kind {get;set;}
        public string Text {get;set;}
        public string ImageFile {get;set;}
        public int Width {get;set;}
        public int Height {get;set;}
        public string Hash {get;set;}
        public long Time {get;set;}
        public string Source {get;set;}

        /// <summary>
        /// ScriptIgnore keeps these computed properties out of the serialized JSON.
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
                    // A Source with a dot after its first character counts as a file name, e.g.
                    // "shot.png" gives the label, "shot.png", then width×height; otherwise only
                    // the label and size.
                    bool named = !string.IsNullOrEmpty(Source) && Source.IndexOf('.') > 0;
                    return Lang.T("[画像] ") + (named ? Source + " " : "") + Width + "×" + Height;
                }
                return Util.OneLine(Text);
            }
        }
    }

    public class HistoryDb
    {
        public int Version {get;set;}
        public List<HistoryItem> Items {get;set;}
        /// <summary>
        /// Version starts at 1 and Items is never null after construction.
        /// </summary>
        public HistoryDb() { Version = 1; Items = new List<HistoryItem>(); }
    }

    public class AppSettings
    {
        public string DataDir {get;set;}
        public string HistoryDir {get;set;}
        public string MirrorBackupDir {get;set;}
        public List<string> Hotkeys {get;set;}   // 既定は "double:Ctrl"
        public bool AutoPaste {get;set;}
        public bool HideAfterPaste {get;set;}
        public bool HideOnDeactivate {get;set;}
        public int MaxHistory {get;set;}
        public int MaxImages {get;set;}
        public bool RecordImages {get;set;}
        public string WindowMode {get;set;}   // topmost | normal
        public string ShowPosition {get;set;} // cursor | center | last
        public bool DarkMode {get;set;}
        public bool StartWithWindows {get;set;}
        public string ExcludeApps {get;set;}
        public bool ConcatMode {get;set;}       // 連結モード：クリックで本文を結合バスケットへ
        public bool ConcatNewline {get;set;}    // 結合のとき改行で繋ぐ（空白に変更可）
        public string QueueMode {get;set;}      // normal | fifo | lifo
        public bool ImagesNewestFirst {get;set;}
        public int WindowWidth {get;set;}
        public int WindowHeight {get;set;}
        public int LastX {get;set;}           // -1 は未記録
        public int LastY {get;set;}
        public string LastGroupId {get;set;}
        public bool FirstRunDone {get;set;}
        public bool ShowTooltip {get;set;}
        public int PasteWaitMs {get;set;}
        public int DoubleTapMs {get;set;}
        public string FifoHotkey { get; set; }  // 空=未設定
        public string LifoHotkey { get; set; }
        public string ConcatHotkey { get; set; }
        public int Opacity {get;set;}
        public string ExcludeWords {get;set;}
        public string AutoFormat {get;set;}
        public List<FormatRule> FormatRules {get;set;}
        public bool PauseOnStart {get;set;}
        public string ThemeName {get;set;}
        public int WindowOpacity {get;set;}  // ウィンドウの透過度（%）。Opacity とは別物
        public int TextScale {get;set;}      // 文字の大きさ（%）
        public bool RateEnabled {get;set;}
        public bool ShowSaleTicker {get;set;}
        public bool RateSelection {get;set;}
        public string Language {get;set;}
        public bool AutoUpdate {get;set;}
        public bool AllowMeteredUpdate {get;set;}
        public string RateCurrency {get;set;}
        public bool RateToForeign {get;set;}
        public string RateFees {get;set;}
        /// <summary>通貨別の手数料率(既定0)。「JPY=0.45;USD=0.35」形式。</summary>
        public string GetFee(string code)
        {
            // Looks up one "code=value" part; GetFee("USD") on "JPY=0.45;USD=0.35" gives "0.35",
            // and an absent code or empty RateFees gives "0".
            foreach (string part in (RateFees ?? "").Split(';'))
            {
                int i = part.IndexOf('=');
                if (i > 0 && part.Substring(0, i).Trim() == code) return part.Substring(i + 1).Trim();
            }
            return "0";
        }
        /// <summary>
        /// Rewrites RateFees without the code's old entry; SetFee("USD", "0") on
        /// "JPY=0.45;USD=0.35" leaves "JPY=0.45".
        /// </summary>
        public void SetFee(string code, string percent)
        {
            List<string> parts = new List<string>();
            foreach (string part in (RateFees ?? "").Split(';'))
            {
                int i = part.IndexOf('=');
                // Parts without a key before '=' are dropped here as well, so saving one fee also
                // discards malformed parts.
                if (i > 0 && part.Substring(0, i).Trim() != code) parts.Add(part.Trim());
            }
            // A fee of "0" or "" is stored as no entry, which GetFee reads back as "0".
            if (percent != "0" && percent != "") parts.Add(code + "=" + percent);
            RateFees = String.Join(";", parts.ToArray());
        }

        /// <summary>
        /// When built through JavaScriptSerializer, this parameterless constructor runs first, so
        /// properties missing from the JSON keep these defaults.
        /// </summary>
        public AppSettings()
        {
            DataDir = ""; HistoryDir = ""; MirrorBackupDir = "";
            Hotkeys = new List<string>(); Hotkeys.Add("double:Ctrl");
            AutoPaste = true; HideAfterPaste = true; HideOnDeactivate = true;
            MaxHistory = 1000; MaxImages = 100; RecordImages = true;
            WindowMode = "topmost"; ShowPosition = "cursor";
            ExcludeApps = "KeePass, 1Password, Bitwarden";
            StartWithWindows = true; ConcatNewline = true;
            QueueMode = "normal"; ImagesNewestFirst = true;
            ThemeName = "light-blue"; WindowOpacity = 90; TextScale = 100;
            RateCurrency = "SGD"; RateToForeign = true; RateFees = "";
            ShowSaleTicker = true; RateSelection = true;
            Language = "ja";
            AutoUpdate = true; AllowMeteredUpdate = false;
            ShowTooltip = true; PasteWaitMs = 60; DoubleTapMs = 400;
            Opacity = 85; FifoHotkey = ""; LifoHotkey = ""; ConcatHotkey = ""; ExcludeWords = ""; AutoFormat = ""; FormatRules = FormatRule.Defaults();
            WindowWidth = 270; WindowHeight = 640;
            LastX = -1; LastY = -1;
        }
    }

    /// <summary>「整形」モードの 1 ルール。</summary>
    public class FormatRule
    {
        public string Name {get;set;}
        public bool Trim {get;set;}            // 前後の空白を削除（先頭・末尾のみ）
        public bool RemoveNewlines {get;set;}   // 改行を削除（全部。先頭・末尾も）
        public bool RemoveBlankLines {get;set;} // 空行を削除（改行と次の行のあいだにある空白も消す）
        public bool ToHankaku {get;set;}        // 英数字・記号を半角に（全角スペースも半角に）
        public string Find {get;set;}         // 正規表現（空=なし）
        public string Replace {get;set;}       // 置換文字列。\n は改行、\t はタブになる
        /// <summary>
        /// Steps run in a fixed order: regex replacement, newline removal, blank-line removal,
        /// full-width conversion, then trimming, so Trim also cleans edges the earlier steps leave
        /// behind.
        /// </summary>
        public string Apply(string s)
        {
            if (s == null) return s;
            if (!String.IsNullOrEmpty(Find))
            {
                // Text over one million characters skips the regex; an invalid pattern or the 200
                // ms timeout is swallowed and leaves s as it was. "$" substitutions in Replace
                // still follow Regex.Replace rules.
                try { if (s.Length <= 1000000) s = Regex.Replace(s, Find, (Replace ?? "").Replace("\\n", "\r\n").Replace("\\t", "\t"), RegexOptions.None, TimeSpan.FromMilliseconds(200)); } catch { }
            }
            // Removes every CR and LF anywhere in the text.
            if (RemoveNewlines) s = s.Replace("\r\n", "").Replace("\n", "").Replace("\r", "");
            // Drops each newline that is followed only by spaces, tabs or full-width spaces before
            // the next newline: "a\n\n\nb" becomes "a\nb", and leading newlines are then trimmed.
            if (RemoveBlankLines) s = Regex.Replace(s, @"(\r?\n)[ \t\u3000]*(?=\r?\n)", "").TrimStart('\r', '\n');
            if (ToHankaku)
            {
                StringBuilder b = new StringBuilder(s.Length);
                foreach (char c in s)
                {
                    // U+FF01 to U+FF5E map to U+0021 to U+007E by subtracting 0xFEE0, e.g.
                    // full-width 'Ａ' (U+FF21) becomes 'A' (U+0041).
                    if (c >= '！' && c <= '～') b.Append((char)(c - 0xFEE0));
                    else if (c == '　') b.Append(' ');
                    else b.Append(c);
                }
                s = b.ToString();
            }
            if (Trim) s = s.Trim(' ', '\t', '\r', '\n', '\u3000');
            return s;
        }
        /// <summary>
        /// The quote rule's (?m)^ matches every line start, so "a\r\nb" becomes "&gt; a\r\n&gt; b".
        /// </summary>
        public static List<FormatRule> Defaults()
        {
            List<FormatRule> l = new List<FormatRule>();
            FormatRule r;
            r = new FormatRule(); r.Name = Lang.T("前後の空白を削除"); r.Trim = true; l.Add(r);
            r = new FormatRule(); r.Name = Lang.T("改行を削除"); r.RemoveNewlines = true; r.Trim = true; l.Add(r);
            r = new FormatRule(); r.Name = Lang.T("空行を削除"); r.RemoveBlankLines = true; l.Add(r);
            r = new FormatRule(); r.Name = Lang.T("英数字・記号を半角に"); r.ToHankaku = true; l.Add(r);
            r = new FormatRule(); r.Name = Lang.T("引用（> を付ける）"); r.Find = @"(?m)^"; r.Replace = "> "; l.Add(r);
            return l;
        }
    }

    public static class Util
    {
        public static string NewId()
        {
            // 32 hex digits without hyphens.
            return Guid.NewGuid().ToString("N");
        }

        // 画像ファイル名に使えるかどうか（データは他端末から同期で来ることがあるので、
        // そのまま Combine するとパスを抜けられる恐れがある）
        public static bool IsSafeFileName(string name)
        {
            // Accepts only names of up to 80 characters with no invalid file-name characters
            // (which include path separators), no "..", and a .png ending.
            if (String.IsNullOrEmpty(name) || name.Length > 80) return false;
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            if (name.Contains("..")) return false;
            return name.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
        }

        public static long Now()
        {
            // UTC ticks, the time base used for every Updated value and for the caps in Normalize
            // and PurgeTombstones.
            return DateTime.UtcNow.Ticks;
        }

        /// <summary>並び順（小数）を振り直す。戻り値＝変更した要素。</summary>
        public static List<T> Reorder<T>(List<T> sorted, int from, int to, Func<T, double> get, Action<T, double> set)
        {
            // from indexes sorted; to is the target index in the list without the moved item,
            // clamped below. Only the moved item gets a new key when a key fits between its
            // neighbours; otherwise every item is renumbered. The returned list holds exactly the
            // items whose key was set.
            List<T> all = new List<T>(sorted);
            T moved = all[from];
            all.RemoveAt(from);
            to = Math.Max(0, Math.Min(to, all.Count));
            bool hasPrev = to - 1 >= 0;
            bool hasNext = to < all.Count;
            double prev = hasPrev ? get(all[to - 1]) : 0;
            double next = hasNext ? get(all[to]) : 0;
            // Keys [1,2,3], moving index 2 to 1: the remaining list is [1,2], prev is 1, next is
            // 2, so the candidate is 1.5. Moving to the end gives prev+1, to the front next-1, and
            // an empty list 1.
            double candidate = !hasPrev && !hasNext ? 1 : !hasPrev ? next - 1 : !hasNext ? prev + 1 : (prev + next) / 2;
            List<T> changed = new List<T>();
            // The strict check fails when neighbours have equal keys or no double fits between
            // them, which leads to renumbering.
            if ((!hasPrev || candidate > prev) && (!hasNext || candidate < next))
            {
                set(moved, candidate);
                changed.Add(moved);
            }
            else
            {
                // Renumbering assigns 1, 2, 3 … in the new order; with neighbour keys 2 and 2, for
                // example, every item is renumbered.
                all.Insert(to, moved);
                for (int i = 0; i < all.Count; i++)
                {
                    set(all[i], i + 1);
                    changed.Add(all[i]);
                }
            }
            return changed;
        }

        public static string OneLine(string s)

        {
            if (s == null) return "";
            // Each line break becomes " ⏎ " and each tab a space; the result is trimmed and cut to
            // 300 characters.
            s = s.Replace("\r\n", " ⏎ ").Replace("\n", " ⏎ ").Replace("\r", " ⏎ ").Replace("\t", " ");
            s = s.Trim();
            if (s.Length > 300) s = s.Substring(0, 300);
            return s;
        }

        public static string LocalAppDir
        {
            get
            {
                // When CLIPSTOCK_HOME is set, local and roaming data go to its "local" and
                // "roaming" subfolders instead of the per-user folders.
                string env = Environment.GetEnvironmentVariable("CLIPSTOCK_HOME");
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

        // Google ドライブのフォルダを探す（見つからなければ null）
        public static string FindGoogleDrive()
        {
            // Setting CLIPSTOCK_NO_GDRIVE to "1" disables the search. Drive roots are tried first,
            // then folders in the user profile, and the first existing candidate is returned.
            if (Environment.GetEnvironmentVariable("CLIPSTOCK_NO_GDRIVE") == "1") return null;
            List<string> cands = new List<string>();
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    // An error from one drive skips only that drive.
                    if (!d.IsReady) continue;
                    cands.Add(Path.Combine(d.RootDirectory.FullName, "マイドライブ"));
                    cands.Add(Path.Combine(d.RootDirectory.FullName, "My Drive"));
                }
                catch { }
            }
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            cands.Add(Path.Combine(home, "Google Drive"));
            cands.Add(Path.Combine(home, "Google ドライブ"));
            cands.Add(Path.Combine(home, "GoogleDrive"));
            foreach (string c in cands)
            {
                if (Directory.Exists(c)) return c;
            }
            return null;
        }

        public static void Log(string msg)
        {
            try
            {
                Directory.CreateDirectory(LocalAppDir);
                string p = Path.Combine(LocalAppDir, "error.log");
                // Once the log passes 512 KiB it is deleted and started over; any failure while
                // logging is swallowed, so Log never throws.
                if (File.Exists(p) && new FileInfo(p).Length > 512 * 1024) File.Delete(p);
                File.AppendAllText(p, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " " + msg + "\r\n", Encoding.UTF8);
            }
            catch { }
        }
    }

    public static class Json
    {
        private static JavaScriptSerializer Ser()
        {
            JavaScriptSerializer s = new JavaScriptSerializer();
            // Lifts the serializer's default length limit and sets the nesting depth to 256.
            s.MaxJsonLength = int.MaxValue;
            s.RecursionLimit = 256;
            return s;
        }
        public static string Serialize(object o)
        {
            // Only Serialize indents; Deserialize and DeserializeObject accept compact or indented
            // text.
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

        /// <summary>読める形に整形（2 スペース）。</summary>
        private static string Indent(string json)
        {
            // Assumes the compact output of JavaScriptSerializer and adds line breaks and
            // two-space indents outside strings: {"a":[1,2]} becomes one entry per line, nested
            // two spaces deeper per level.
            StringBuilder sb = new StringBuilder(json.Length + json.Length / 4);
            int depth = 0;
            bool inStr = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inStr)
                {
                    sb.Append(c);
                    // A backslash copies the next character as well, so an escaped quote does not
                    // end the string.
                    if (c == '\\' && i + 1 < json.Length) sb.Append(json[++i]);
                    else if (c == '"') inStr = false;
                    continue;
                }
                switch (c)
                {
                    case '"': inStr = true; sb.Append(c); break;
                    case '[':
                    case '{':
                        sb.Append(c);
                        // Empty {} and [] stay on one line without changing depth.
                        if (i + 1 < json.Length && (json[i + 1] == '}' || json[i + 1] == ']')) sb.Append(json[++i]);
                        else { depth++; sb.Append("\r\n").Append(' ', depth * 2); }
                        break;
                    case ']':
                    case '}':
                        depth--;
                        sb.Append("\r\n").Append(' ', depth * 2).Append(c);
                        break;
                    case ',':
                        sb.Append(c).Append("\r\n").Append(' ', depth * 2);
                        break;
                    // Adds a space after each key's colon; colons inside strings are copied by the
                    // branch above.
                    case ':': sb.Append(": "); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
