/*
 * Downloads the sale list as JSON, validates each entry into a SaleItem, and keeps the result in
 * memory and in a local cache file. Parse builds a complete new list and swaps it in under a lock,
 * so Active, which copies the reference under the same lock, always sees one whole list. Active
 * picks the entries inside their display window, returns copies flagged Live when started, and
 * sorts them; Status and Remain turn such a copy into label text, and Open launches its page. Both
 * successful and failed fetches stamp FetchedUtc, which NeedsRefresh compares against a three-hour
 * interval.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

namespace ClipStock
{
    // 配信元のセール表を取得し、帯に出す分を選ぶ。
    public class SaleItem
    {
        public string Id;
        public string Mall;         // rakuten / yahoo / amazon
        public string Name;
        public string Kind;         // event / entry
        public string Page;         // 開くページ（配信元で始まるものだけ採る）
        public DateTime Start;
        public DateTime End;
        /// <summary>
        /// Parse fills this with Start when the feed omits it or gives an unreadable time.
        /// </summary>
        public DateTime EntryFrom;  // これより前は入口を出さない
        public bool Live;           // Active が付ける
    }

    public static class SaleFeed
    {
        public const string Url = "https://sale-feed.example/sales.json";
        private const string PagePrefix = "https://sale-feed.example/";

        private static List<SaleItem> items = new List<SaleItem>();
        private static readonly object sync = new object();
        public static DateTime FetchedUtc { get; private set; }   // 最後に取得を試みた時刻
        private static string CachePath { get { return Path.Combine(Util.LocalAppDir, "sales.json"); } }
        /// <summary>
        /// True three hours after FetchedUtc; with FetchedUtc still at its default it is always
        /// true.
        /// </summary>
        public static bool NeedsRefresh { get { return (DateTime.UtcNow - FetchedUtc).TotalHours >= 3; } }

        public static void LoadCache()
        {
            try
            {
                if (File.Exists(CachePath))
                {
                    Parse(FileUtil.ReadText(CachePath));
                    // Using the file's write time makes the three-hour interval count from when
                    // the cached data was downloaded, not from program start.
                    FetchedUtc = File.GetLastWriteTimeUtc(CachePath);
                }
            }
            catch (Exception ex) { Util.Log("セール情報の読み込み失敗: " + ex.Message); }
        }

        public static bool Fetch()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string s;
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = System.Text.Encoding.UTF8;
                    wc.Headers[HttpRequestHeader.UserAgent] = "kopipe-sales/1.0";
                    s = wc.DownloadString(Url);
                }
                // Responses over 500,000 characters are refused before parsing.
                if (s.Length > 500000) throw new Exception("応答が大きすぎます");
                if (!Parse(s)) throw new Exception("形式が正しくありません");
                Directory.CreateDirectory(Util.LocalAppDir);
                // The cache is written only after Parse accepted the text, so a malformed response
                // never replaces a good cache.
                FileUtil.WriteAtomic(CachePath, s);
                FetchedUtc = DateTime.UtcNow;
                return true;
            }
            catch (Exception ex)
            {
                // Stamping the time on failure too makes NeedsRefresh wait another three hours
                // instead of retrying on every check.
                FetchedUtc = DateTime.UtcNow;   // 失敗したらしばらく間を置く
                Util.Log("セール情報の取得失敗: " + ex.Message);
                return false;
            }
        }

        // 検証のうえ一度に差し替える。
        private static bool Parse(string json)
        {
            var js = new JavaScriptSerializer();
            var root = js.DeserializeObject(json) as Dictionary<string, object>;
            // Returning false here leaves the previously loaded list in place.
            if (root == null || !root.ContainsKey("sales")) return false;
            object[] arr = root["sales"] as object[];
            if (arr == null) return false;
            var list = new List<SaleItem>();
            foreach (object o in arr)
            {
                var d = o as Dictionary<string, object>;
                // Entries that are not JSON objects are skipped silently rather than failing the
                // whole feed.
                if (d == null) continue;
                var s = new SaleItem();
                s.Id = Str(d, "id");
                s.Mall = Str(d, "mall");
                s.Name = Str(d, "name");
                s.Kind = Str(d, "kind");
                s.Page = Str(d, "page");
                if (s.Name == null || s.Mall == null || s.Page == null) continue;
                // Only pages under the feed's own prefix are kept; Open checks the same prefix
                // again before launching.
                if (s.Page == null || !s.Page.StartsWith(PagePrefix, StringComparison.Ordinal)) continue;
                if (s.Mall != "rakuten" && s.Mall != "yahoo" && s.Mall != "amazon") continue;
                DateTime st, en, ef;
                // Entries without both a readable start and end are dropped.
                if (!Time(Str(d, "start"), out st) || !Time(Str(d, "end"), out en)) continue;
                s.Start = st; s.End = en;
                s.EntryFrom = Time(Str(d, "entryFrom"), out ef) ? ef : st;
                // Names are cut to 60 characters so a single chip cannot dominate the ticker.
                if (s.Name.Length > 60) s.Name = s.Name.Substring(0, 60);
                list.Add(s);
            }
            lock (sync) items = list;   // 差し替えは、表を読む側から見たときに途中の状態を残さない。
            return true;
        }

        private static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return null;
            // Invariant culture keeps numeric ids such as 12.5 from being formatted with a local
            // decimal comma.
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        // オフセット付きの時刻を読んで UTC に直す。
        private static bool Time(string s, out DateTime utc)
        {
            utc = DateTime.MinValue;
            if (string.IsNullOrEmpty(s)) return false;
            DateTimeOffset dto;
            if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out dto)) return false;
            utc = dto.UtcDateTime;
            return true;
        }

        // いま帯に出すもの。入口の受付開始から終了までのものを選ぶ。
        public static List<SaleItem> Active(DateTime nowUtc)
        {
            List<SaleItem> all;
            // Only the reference is taken under the lock; Parse replaces the list rather than
            // changing it, so iterating outside the lock is fine.
            lock (sync) all = items;
            var list = new List<SaleItem>();
            foreach (SaleItem it in all)
            {
                // An entry is shown from EntryFrom up to, but not including, End.
                if (it.EntryFrom > nowUtc) continue;
                if (it.End <= nowUtc) continue;
                // Copies are returned so setting Live never changes the shared list that other
                // callers read.
                SaleItem c = (SaleItem)it.MemberwiseCloneItem();
                c.Live = it.Start <= nowUtc;
                list.Add(c);
            }
            list.Sort(delegate(SaleItem a, SaleItem b)
            {
                // 開催中を先に並べる。その中でセールを入口より前に置き、あとは開始順。
                int la = a.Live ? 0 : 1, lb = b.Live ? 0 : 1;
                if (la != lb) return la - lb;
                // Any kind other than "entry", including a missing kind, sorts as a sale.
                int ka = a.Kind == "entry" ? 1 : 0, kb = b.Kind == "entry" ? 1 : 0;
                if (ka != kb) return ka - kb;
                return a.Start.CompareTo(b.Start);
            });
            return list;
        }

        /// <summary>
        /// Only a live entry that is not of kind "entry" gets the in-progress label; entries and
        /// sales not yet started get the accepting label.
        /// </summary>
        public static string Status(SaleItem s) { return (s.Live && s.Kind != "entry") ? Lang.T("開催中") : Lang.T("受付中"); }

        // 開催中には残り時間を、入口には締切までの時間を出す。開始まではその日付。
        public static string Remain(SaleItem s, DateTime nowUtc)
        {
            if (s.Live)
            {
                TimeSpan rest = s.End - nowUtc;
                string head = s.Kind == "entry" ? Lang.T("締切まで") : Lang.T("あと");
                // For 30 hours left, hours is 30, so the days branch shows ceiling(1.25) = 2 days;
                // for 20 minutes left, hours is 0 and Math.Max shows 1 hour.
                int hours = (int)Math.Floor(rest.TotalHours);
                if (hours >= 24) return head + (int)Math.Ceiling(rest.TotalDays) + Lang.T("日");
                return head + Math.Max(1, hours) + Lang.T("時間");
            }
            // 日本時間で表示する。
            DateTime t = s.Start.AddHours(9);
            DateTime n = nowUtc.AddHours(9);
            // Days are counted between calendar dates in UTC+9, so a start at 01:00 tomorrow gives
            // 1 even when it is under an hour away.
            int days = (int)(t.Date - n.Date).TotalDays;
            if (days == 0) return Lang.T("今日") + t.Hour + Lang.T("時から");
            if (days == 1) return Lang.T("明日") + t.Hour + Lang.T("時から");
            return t.Month + "/" + t.Day + Lang.T("から");
        }

        public static void Open(SaleItem s)
        {
            if (s == null || s.Page == null || !s.Page.StartsWith(PagePrefix, StringComparison.Ordinal)) return;
            try { Process.Start(s.Page); } catch (Exception ex) { Util.Log("ページを開けません: " + ex.Message); }
        }
    }

    internal static class SaleItemExt
    {
        /// <summary>
        /// Copies every field into a new SaleItem; the string fields are immutable, so sharing them
        /// between the copy and the original is harmless.
        /// </summary>
        public static object MemberwiseCloneItem(this SaleItem s)
        {
            return new SaleItem { Id = s.Id, Mall = s.Mall, Name = s.Name, Kind = s.Kind, Page = s.Page,
                                  Start = s.Start, End = s.End, EntryFrom = s.EntryFrom, Live = s.Live };
        }
    }
}
