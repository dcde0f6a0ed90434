/*
 * Persists three JSON stores and builds the signing text for update descriptors. SnippetStore
 * holds a snippet database in a save folder that may be shared or networked, and routes every
 * public operation through one lock. It reads snippets.json with fallbacks, merges external edits
 * and conflict copies through SnippetDb.Merge before writing, and then writes generational
 * snapshots. While the save folder is unreachable it works from a local mirror folder and merges
 * back on TryGoOnline. HistoryStore keeps a newest-first clipboard history with PNG files.
 * SettingsStore loads and saves AppSettings with a .bak fallback.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Globalization;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Windows.Automation;

namespace ClipStock
{
    // =================================================================
    // 定型文ストア（snippets.json）
    // =================================================================
    public class SnippetStore
    {
        /// <summary>
        /// Snapshot applies this limit separately to each snapshot directory and deletes the oldest
        /// timestamped files by name order.
        /// </summary>
        const int KeepSnapshots = 300; // 世代バックアップの保持数（直近。それより古いバックアップは自動で削除）

        public string Dir { get; private set; }
        public string MainPath { get { return Path.Combine(Dir, "snippets.json"); } }
        public string ImageDir { get { return Path.Combine(Dir, "images"); } }
        public string BackupDir { get { return Path.Combine(Dir, "backup"); } }              // 保存先
        /// <summary>
        /// Falls back to "backup" under Util.LocalAppDir when the constructor gets null or empty.
        /// It receives snapshots and offline or failed saves (snippets_unsaved.json), and Load and
        /// LoadOffline search it for recovery.
        /// </summary>
        public string MirrorDir { get; private set; }                                        // このPCのローカルフォルダ（既定: ローカルアプリフォルダの backup）
        public SnippetDb Db { get; private set; }
        /// <summary>
        /// User-facing status text. It is set by LoadOffline, by a fail-safe Load and by a failed
        /// save, and is cleared by a successful SaveInternal or by CheckExternalChange after a
        /// merge.
        /// </summary>
        public string LastError { get; private set; }

        readonly object sync = new object();
        /// <summary>
        /// FileUtil.Stamp of MainPath after the last successful read or write, or 0 if the main
        /// file was not read. SaveInternal and CheckExternalChange compare against it; a match
        /// means nobody else wrote the file, so it can be overwritten without merging.
        /// </summary>
        long diskStamp; // 最後に確認した snippets.json の状態

        public SnippetStore(string dir, string mirrorDir)
        {
            Dir = dir;
            MirrorDir = string.IsNullOrEmpty(mirrorDir) ? Path.Combine(Util.LocalAppDir, "backup") : mirrorDir;
            Db = new SnippetDb();
        }

        // ---------- 読み込み ----------
        static SnippetDb TryRead(string path)
        {
            // Discards the flag that separates I/O failures from corruption, for callers that only
            // need a usable result.
            bool ioErr;
            return TryRead(path, out ioErr);
        }

        // 一時的なI/O失敗（共有違反・一瞬見えない）か、本当に壊れているかを分けて返す
        static SnippetDb TryRead(string path, out bool ioError)
        {
            // Returns null for a missing file, a file over 64 MiB, blank text, unparseable JSON or
            // a null Groups list. ioError is true only when an IOException or
            // UnauthorizedAccessException was caught, so the oversize case counts as not-I/O and
            // Load treats it like corruption.
            ioError = false;
            try
            {
                if (!File.Exists(path)) return null;
                if (new FileInfo(path).Length > 64L * 1024 * 1024) // 異常ファイルでメモリを食い尽くさない上限
                { Util.Log("大きすぎるため読み込みません: " + path); return null; }
                string t = FileUtil.ReadText(path);
                if (string.IsNullOrWhiteSpace(t)) return null;
                var db = Json.Deserialize<SnippetDb>(t);
                if (db == null || db.Groups == null) return null;
                db.Normalize();
                return db;
            }
            catch (Exception ex)
            {
                ioError = ex is IOException || ex is UnauthorizedAccessException;
                Util.Log("読込失敗 " + path + ": " + ex.Message);
                return null;
            }
        }

        // フォルダ内のJSONから、読める最新のものを返す（壊れていれば次を試す）
        static string NewestSnapshot(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return null;
                // The pattern also matches manual backups and snippets_unsaved.json, so offline
                // edits can be found here.
                var files = new List<string>(Directory.GetFiles(dir, "snippets_*.json"));
                // Newest write time comes first, and each candidate is fully parsed, so a corrupt
                // newest file is skipped in favour of the next one.
                files.Sort((a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
                foreach (var f in files)
                    if (TryRead(f) != null) return f;
            }
            catch { }
            return null;
        }

        static string NewerOf(string a, string b)
        {
            // Either argument may be null; on equal write times the first argument wins.
            if (a == null) return b;
            if (b == null) return a;
            return File.GetLastWriteTimeUtc(a) >= File.GetLastWriteTimeUtc(b) ? a : b;
        }

        // 保存先がネットワークで切れている間の待機状態（起動してもLoadできる）
        public bool Offline { get; private set; }

        public void LoadOffline()
        {
            // Never touches Dir. Db comes from the newest readable mirror file, possibly the
            // unsaved file of an earlier offline session, or else from a default database; later
            // saves go to the mirror while Offline stays true.
            lock (sync)
            {
                Offline = true;
                var snap = NewestSnapshot(MirrorDir);
                var db = snap == null ? null : TryRead(snap);
                Db = db ?? SnippetDb.CreateDefault();
                LastError = Lang.T("保存先に接続できません（このPCに一時保存中）");
            }
        }

        // 保存先がつながったら本データを読んで統合し、切り替える
        public bool TryGoOnline()
        {
            lock (sync)
            {
                // The offline Db is kept in local because Load replaces Db with the save folder's
                // data. Merging local into that data afterwards carries edits made offline onto
                // the online copy, and SaveInternal writes the result.
                if (!Offline) return true;
                var local = Db;
                try { Load(); }
                catch { Db = local; return false; } // まだ読めない（Loadは Offline=false を立てる前に例外終了するので安全）
                Offline = false;
                Db = SnippetDb.Merge(Db, local);
                Db.Normalize();
                SaveInternal();
                return true;
            }
        }

        void EnsureReachable(string dir)
        {
            // Throws when the drive root is missing, for example a disconnected network share. It
            // also throws when Dir is gone but the mirror holds a snapshot, which means the folder
            // was used before. A missing Dir with no mirror snapshot counts as a first run, and
            // Load creates the folder.
            string root = Path.GetPathRoot(Path.GetFullPath(dir));
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                throw new DirectoryNotFoundException(Lang.T("保存先のドライブが見つかりません: ") + root);
            if (Directory.Exists(dir)) return;
            // 保存先だったフォルダが消えている（以前使っていた形跡がある場合のみ待つ）
            if (NewestSnapshot(MirrorDir) != null)
                throw new DirectoryNotFoundException(Lang.T("以前の保存先が見つかりません（つながるまで待ちます）: ") + dir);
        }

        public void Load()
        {
            lock (sync)
            {
                EnsureReachable(Dir); // ここで止まれば既存の保存先を絶対に空データで上書きしない
                Directory.CreateDirectory(Dir);

                bool ioErr;
                // Recovery order: main file, its .bak, then the newer of the newest readable
                // snapshots in BackupDir and MirrorDir, then a default database.
                var loaded = TryRead(MainPath, out ioErr);
                bool existed = loaded != null;               // 元ファイルが読めていた
                // The file exists but hit an I/O error such as a sharing violation. Db may then
                // come from a fallback, but nothing is written over the original.
                bool failSafe = loaded == null && File.Exists(MainPath) && ioErr; // 一時的な読込失敗（共有違反）
                // Existing but unreadable without an I/O error counts as corrupt; a timestamped
                // .corrupt_ copy is kept before recovery.
                if (loaded == null && File.Exists(MainPath) && !ioErr)
                {
                    try { File.Copy(MainPath, MainPath + ".corrupt_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"), true); }
                    catch { }
                    Util.Log("snippets.json が壊れていたため復旧を試みます");
                }
                if (loaded == null)
                    loaded = TryRead(MainPath + ".bak"); // 直前に書いて失敗したファイルは消さない（削除→読込の瞬間に同期ソフトが触ると消失するため）
                if (loaded == null)
                {
                    // 本体が壊れ/空の場合はバックアップから復旧（ローカルと保存先の新しい方）
                    string snap = NewerOf(NewestSnapshot(BackupDir), NewestSnapshot(MirrorDir));
                    if (snap != null)
                    {
                        loaded = TryRead(snap);
                        Util.Log("バックアップから復旧: " + snap);
                    }
                }
                bool fresh = false;
                if (loaded == null)
                {
                    loaded = SnippetDb.CreateDefault();
                    fresh = true;
                }
                Db = loaded;
                // A zero stamp makes the next CheckExternalChange merge the main file as soon as
                // it becomes readable, since any nonzero stamp differs from 0.
                diskStamp = existed ? FileUtil.Stamp(MainPath) : 0;
                Offline = false;

                // Dropbox等が作った競合コピー（名前(1).json 等）を統合して回収
                bool merged = MergeConflictCopies();
                if (Db.RemoveDuplicates()) merged = true;

                if (failSafe)
                {
                    // 読めない状態で保存すると元ファイルを上書きしてしまう → 何も書かない
                    LastError = Lang.T("定型文ファイルを今は読み込めません（あとで自動で統合します）");
                }
                else if (fresh || merged || !File.Exists(MainPath) || !existed)
                    SaveInternal();
                else
                {
                    try { Snapshot(Json.Serialize(Db)); } // 起動時に必ず直近の状態を保存（常に復旧可能に）
                    catch (Exception ex) { Util.Log("起動時バックアップ失敗: " + ex.Message); }
                }
            }
        }

        bool MergeConflictCopies()
        {
            bool any = false;
            try
            {
                // The pattern catches copies such as "snippets (1).json" next to the main file;
                // only the exact name snippets.json is skipped.
                foreach (string f in Directory.GetFiles(Dir, "snippets*.json"))
                {
                    if (string.Equals(Path.GetFileName(f), "snippets.json", StringComparison.OrdinalIgnoreCase)) continue;
                    var other = TryRead(f);
                    if (other != null)
                    {
                        Db = SnippetDb.Merge(Db, other);
                        Db.Normalize();
                        any = true;
                    }
                    // Every matched file, readable or not, is moved into backup/merged under a
                    // timestamp prefix so it is not merged twice. If the move fails, the file
                    // stays and is read again on the next call.
                    string done = Path.Combine(BackupDir, "merged");
                    Directory.CreateDirectory(done);
                    string dest = Path.Combine(done, DateTime.Now.ToString("yyyyMMdd_HHmmss_") + Path.GetFileName(f));
                    try { File.Move(f, dest); }
                    catch { }
                    Util.Log("競合コピーを統合: " + f);
                }
            }
            catch (Exception ex) { Util.Log("競合コピー統合失敗: " + ex.Message); }
            // True only if at least one copy parsed and was merged.
            return any;
        }

        // ---------- 外部変更（他PCでの更新）を検知して取り込む ----------
        public bool CheckExternalChange()
        {
            lock (sync)
            {
                bool changed = false;
                // Intended for polling. Returns true when Db changed, so the caller can refresh.
                if (Offline) return false; // オフライン中は本データがなく復旧側が走る → 空データをマージして汚染しない
                if (!Directory.Exists(Dir)) return false; // 保存先が消えている/切れている間は何もしない
                long stamp = FileUtil.Stamp(MainPath);
                // diskStamp advances only after a successful read, so a file that is temporarily
                // unreadable is retried on the next poll.
                if (stamp != 0 && stamp != diskStamp)
                {
                    var fromDisk = TryRead(MainPath);
                    if (fromDisk != null)
                    {
                        Db = SnippetDb.Merge(Db, fromDisk);
                        Db.Normalize();
                        changed = true;
                        diskStamp = stamp;
                        // A pending error, such as the one left by a fail-safe Load, is cleared by
                        // writing the merged result at once.
                        if (LastError != null) { LastError = null; SaveInternal(); }
                    }
                }
                if (MergeConflictCopies()) { changed = true; SaveInternal(); }
                return changed;
            }
        }

        // ---------- 保存 ----------
        public bool Save() { lock (sync) { return SaveInternal(); } }

        /// <summary>
        /// Callers must hold sync.
        /// </summary>
        bool SaveInternal()
        {
            try
            {
                if (Offline)
                {
                    // 保存先なし：このPCのローカルに一時保存（つながったら取り込む）
                    Directory.CreateDirectory(MirrorDir);
                    FileUtil.WriteAtomic(Path.Combine(MirrorDir, "snippets_unsaved.json"), Json.Serialize(Db));
                    return false;
                }
                long stamp = FileUtil.Stamp(MainPath);
                // Another writer changed the file since diskStamp, so its content is merged into
                // Db before writing. Saving therefore never drops edits made on another PC.
                if (stamp != 0 && stamp != diskStamp)
                {
                    bool ioErr;
                    var fromDisk = TryRead(MainPath, out ioErr);
                    if (fromDisk != null) Db = SnippetDb.Merge(Db, fromDisk);
                    else if (ioErr) throw new IOException(Lang.T("保存先の定型文ファイルを今は読み込めないため、上書きせずに保留しました"));
                    // 壊れて読めないファイル（誰かが中身を書き換えた等）は上書きで復旧する
                }
                // Normalize and PurgeTombstones run on every save; SavedBy and SavedAt record
                // which machine wrote the file and when.
                Db.Normalize();
                Db.PurgeTombstones();
                Db.SavedBy = Environment.MachineName;
                Db.SavedAt = Util.Now();
                string json = Json.Serialize(Db);
                FileUtil.WriteAtomic(MainPath, json);
                // The new stamp is taken right after the write, so this process's own write is not
                // later detected as an external change.
                diskStamp = FileUtil.Stamp(MainPath);
                Snapshot(json);
                LastError = null;
                // A successful online save makes the offline or failed-save copy obsolete.
                try { File.Delete(Path.Combine(MirrorDir, "snippets_unsaved.json")); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Util.Log("定型文の保存失敗: " + ex);
                // Last-resort copy in the mirror, written as UTF-8 without a BOM; failures here
                // are ignored.
                try
                {
                    Directory.CreateDirectory(MirrorDir);
                    File.WriteAllText(Path.Combine(MirrorDir, "snippets_unsaved.json"), Json.Serialize(Db), new UTF8Encoding(false));
                }
                catch { }
                return false;
            }
        }

        void Snapshot(string json)
        {
            // 世代バックアップ（直近N個）を保存先とこのPCのローカルに残す。古いものは削除（ローカル容量も一定に保つ）
            // 10分以内に書いた分は同じファイルを上書き
            string[] dirs = { BackupDir, MirrorDir };
            // Each directory is handled independently; a failure is logged and the other directory
            // is still written.
            foreach (string dir in dirs)
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    // "snippets_2*" matches only timestamp-named generations (yyyyMMdd_HHmmss
                    // starting with the year), so manual backups and snippets_unsaved.json are
                    // never reused or pruned here. The format also makes name order chronological.
                    var existing = Directory.GetFiles(dir, "snippets_2*.json");
                    Array.Sort(existing, StringComparer.OrdinalIgnoreCase);
                    string target = null;
                    if (existing.Length > 0)
                    {
                        string newest = existing[existing.Length - 1];
                        // The window is measured from the newest file's last write, so saves at
                        // 10:00, 10:05 and 10:12 all land in one file, since each gap is under 10
                        // minutes.
                        if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(newest)).TotalMinutes < 10
                            && Path.GetFileName(newest).StartsWith("snippets_2"))
                            target = newest;
                    }
                    if (target == null)
                        target = Path.Combine(dir, "snippets_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json");
                    FileUtil.WriteAtomic(target, json);
                    try { File.Delete(target + ".bak"); } catch { } // WriteAtomicの残骸を残さない
                    existing = Directory.GetFiles(dir, "snippets_2*.json");
                    Array.Sort(existing, StringComparer.OrdinalIgnoreCase);
                    // With 302 generations, i runs 0 to 1 and deletes the two oldest, leaving 300.
                    for (int i = 0; i < existing.Length - KeepSnapshots; i++)
                    {
                        try { File.Delete(existing[i]); } catch { }
                    }
                }
                catch (Exception ex) { Util.Log("世代バックアップ失敗 " + dir + ": " + ex.Message); }
            }
        }

        // 手動バックアップ（保存先とローカルの両方にスナップショット）
        public string ManualBackup()
        {
            // Manual names are outside Snapshot's pruning pattern, so they are kept, but
            // NewestSnapshot and ListBackups still see them. A failed write to BackupDir throws to
            // the caller; a failed mirror copy is ignored.
            lock (sync)
            {
                string name = "snippets_manual_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json";
                string json = Json.Serialize(Db);
                string path = Path.Combine(BackupDir, name);
                FileUtil.WriteAtomic(path, json);
                try { Directory.CreateDirectory(MirrorDir); FileUtil.WriteAtomic(Path.Combine(MirrorDir, name), json); } catch { }
                return path;
            }
        }

        public List<string> ListBackups()
        {
            // Merges both folders, newest write time first, and includes timestamped, manual and
            // unsaved files.
            var list = new List<string>();
            foreach (string dir in new[] { BackupDir, MirrorDir })
            {
                try { if (Directory.Exists(dir)) list.AddRange(Directory.GetFiles(dir, "snippets_*.json")); } catch { }
            }
            list.Sort((a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
            return list;
        }

        /// <summary>
        /// Null on any read or parse failure, as with TryRead.
        /// </summary>
        public static SnippetDb ReadFile(string path) { return TryRead(path); }

        public void RestoreFrom(SnippetDb backup)
        {
            // バックアップの内容を最新として扱い、バックアップ時点で無かった項目は削除する
            lock (sync)
            {
                // Modifies the passed backup in place. Every backup item gets the single time t.
                // Current items missing from the backup are appended as Deleted with the same t,
                // so the restore carries those removals instead of leaving the items live.
                long t = Util.Now();
                var bg = new HashSet<string>();
                var bs = new HashSet<string>();
                foreach (var g in backup.Groups) { g.Updated = t; bg.Add(g.Id); }
                foreach (var s in backup.Snippets) { s.Updated = t; bs.Add(s.Id); }
                // Runs before Db is replaced, so the pre-restore state is kept as a manual backup.
                ManualBackup(); // 戻す前の状態も保管（復旧手段を必ず残す）
                foreach (var g in Db.Groups) if (!bg.Contains(g.Id)) { g.Deleted = true; g.Updated = t; backup.Groups.Add(g); }
                foreach (var s in Db.Snippets) if (!bs.Contains(s.Id)) { s.Deleted = true; s.Updated = t; backup.Snippets.Add(s); }
                Db = backup;
                Db.Normalize();
                // Aligning diskStamp with the file on disk stops SaveInternal from merging the old
                // disk content back into the restored data.
                diskStamp = FileUtil.Stamp(MainPath);
                SaveInternal();
            }
        }

        // ---------- 移行・エクスポート・インポート ----------
        public void ImportMerge(SnippetDb other)
        {
            lock (sync)
            {
                // Mutates other. An imported group whose name matches a live local group is folded
                // into it, and the import's copy of that group is dropped. Its snippets follow the
                // local group's highest live Order: local orders 1 and 3 give imported snippets 4,
                // 5 and so on. Unmatched groups are numbered after the last live group's Order.
                var myGroups = Db.LiveGroups();
                double nextOrder = myGroups.Count > 0 ? myGroups[myGroups.Count - 1].Order : 0;
                // Iterates over a copy because matched groups are removed from other.Groups inside
                // the loop.
                foreach (var og in new List<SnippetGroup>(other.Groups))
                {
                    var match = myGroups.Find(x => x.Name == og.Name);
                    if (match != null)
                    {
                        double i = 0;
                        foreach (var s in Db.Snippets) if (s.GroupId == match.Id && !s.Deleted) i = Math.Max(i, s.Order);
                        foreach (var s in other.Snippets) if (s.GroupId == og.Id) { s.GroupId = match.Id; s.Order = ++i; }
                        other.Groups.Remove(og);
                    }
                    else og.Order = ++nextOrder;
                }
                Db = SnippetDb.Merge(Db, other);
                Db.Normalize();
                // 結合により重複した短文を除去
                Db.RemoveDuplicates();
                SaveInternal();
            }
        }

        // JSONバックアップ取り込み（グループ名での統合を行わない）
        public void ImportMergeRaw(SnippetDb other)
        {
            lock (sync)
            {
                // Relies entirely on SnippetDb.Merge, without name matching or duplicate removal.
                Db = SnippetDb.Merge(Db, other);
                Db.Normalize();
                SaveInternal();
            }
        }

        public string SaveSnippetImage(Image img)
        {
            // Runs outside the lock and returns only the generated file name, which the caller
            // stores; ImagePath rebuilds the full path.
            Directory.CreateDirectory(ImageDir);
            string file = Util.NewId() + ".png";
            img.Save(Path.Combine(ImageDir, file), ImageFormat.Png);
            return file;
        }

        public string ImagePath(string file)
        {
            // Returns null for names rejected by Util.IsSafeFileName, instead of combining them
            // into a path.
            return Util.IsSafeFileName(file) ? Path.Combine(ImageDir, file) : null;
        }

        // ClipLauncher互換の短文ファイル読み込み
        public static SnippetDb FromClipLauncher(string path)
        {
            // Expects a JSON object mapping group names to arrays of objects with body, name and
            // pinned keys. Groups are numbered from 100 in key order. Non-array values give empty
            // groups, and entries that are not objects are skipped.
            object o = Json.DeserializeObject(FileUtil.ReadText(path));
            var root = o as Dictionary<string, object>;
            if (root == null) return null;
            var db = new SnippetDb();
            double order = 100;
            foreach (var kv in root)
            {
                var g = new SnippetGroup { Id = Util.NewId(), Name = kv.Key, Order = order++, Updated = Util.Now() };
                db.Groups.Add(g);
                var list = kv.Value as object[];
                if (list == null) continue;
                int i = 1;
                foreach (object item in list)
                {
                    var d = item as Dictionary<string, object>;
                    if (d == null) continue;
                    var s = new Snippet { Id = Util.NewId(), GroupId = g.Id, Order = i++, Updated = Util.Now() };
                    s.Body = d.ContainsKey("body") ? Convert.ToString(d["body"]) : "";
                    string nm = d.ContainsKey("name") ? Convert.ToString(d["name"]) : "";
                    // The name becomes a Title only if it is not a prefix of the body once CR, LF
                    // and ASCII and full-width spaces are removed. Name "Hello world" with body
                    // "Hello world, thanks" compares "Helloworld" with "Helloworld,thanks", so no
                    // title is set.
                    string bodyCompact = s.Body.Replace("\r", "").Replace("\n", "").Replace(" ", "").Replace("　", "");
                    if (nm != "" && !bodyCompact.StartsWith(nm.Replace(" ", "").Replace("　", ""))) s.Title = nm;
                    s.Pinned = d.ContainsKey("pinned") && Convert.ToBoolean(d["pinned"]);
                    db.Snippets.Add(s);
                }
            }
            return db;
        }

        // テキストファイル（1行1文）から新しいグループを作る
        public static SnippetDb FromText(string text, string groupName)
        {
            // All lines go into one new group with Order 500. Blank lines are skipped, and the two
            // characters backslash-n inside a line become CRLF, so one line can hold a multi-line
            // snippet.
            var db = new SnippetDb();
            var g = new SnippetGroup { Id = Util.NewId(), Name = groupName, Order = 500, Updated = Util.Now() };
            db.Groups.Add(g);
            int i = 1;
            foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
            {
                if (line.Trim() == "") continue;
                var s = new Snippet { Id = Util.NewId(), GroupId = g.Id, Order = i++, Updated = Util.Now() };
                s.Body = line.Replace("\\n", "\r\n");
                db.Snippets.Add(s);
            }
            return db;
        }
    }

    // =================================================================
    // 履歴ストア
    // =================================================================
    public class HistoryStore
    {
        public string Dir { get; private set; }
        public string MainPath { get { return Path.Combine(Dir, "history.json"); } }
        public string ImageDir { get { return Path.Combine(Dir, "images"); } }
        public HistoryDb Db { get; private set; }

        public HistoryStore(string dir)
        {
            Dir = dir;
            Db = new HistoryDb();
        }

        public void Load()
        {
            // The first of history.json or its .bak that parses with a non-null Items list wins;
            // if neither does, Db stays the empty database made by the constructor.
            Directory.CreateDirectory(Dir);
            foreach (string path in new[] { MainPath, MainPath + ".bak" })
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    var db = Json.Deserialize<HistoryDb>(FileUtil.ReadText(path));
                    if (db != null && db.Items != null)
                    {
                        // 画像ファイルが消えた履歴・異常な項目を除去（破損データで例外やパス暴走を起こさない）
                        db.Items.RemoveAll(h => h == null || (h.IsImage && (!Util.IsSafeFileName(h.ImageFile) || !File.Exists(ImagePath(h)))));
                        Db = db;
                        break;
                    }
                }
                catch (Exception ex) { Util.Log("履歴読込失敗 " + path + ": " + ex.Message); }
            }
        }

        public void Save()
        {
            // Failures are only logged; the in-memory history is unchanged.
            try { FileUtil.WriteAtomic(MainPath, Json.Serialize(Db)); }
            catch (Exception ex) { Util.Log("履歴保存失敗: " + ex.Message); }
        }

        public string ImagePath(HistoryItem h)
        {
            // Unsafe names map to a fixed placeholder inside ImageDir, so the result is never
            // null.
            return Path.Combine(ImageDir, Util.IsSafeFileName(h.ImageFile) ? h.ImageFile : "_invalid_.png");
        }

        public HistoryItem AddText(string text, string source, int max)
        {
            // Deduplication is by exact text. A repeated text moves the existing item, keeping its
            // Id, to the top with a fresh Time and Source. int.MaxValue turns off the image limit
            // for this trim.
            var existing = Db.Items.Find(h => !h.IsImage && h.Text == text);
            if (existing != null) Db.Items.Remove(existing);
            var it = existing ?? new HistoryItem { Id = Util.NewId(), Kind = "text", Text = text };
            it.Time = Util.Now();
            it.Source = source;
            Db.Items.Insert(0, it);
            Trim(max, int.MaxValue);
            return it;
        }

        public HistoryItem AddImage(Image img, string source, int max, int maxImages)
        {
            byte[] png;
            // Encodes to PNG in memory and uses the MD5 hex of those bytes as the content key. A
            // duplicate image only moves to the top: no file is written, Source stays and no trim
            // runs.
            using (var ms = new MemoryStream()) { img.Save(ms, ImageFormat.Png); png = ms.ToArray(); }
            string hash;
            using (var md5 = MD5.Create()) hash = BitConverter.ToString(md5.ComputeHash(png)).Replace("-", "");
            var existing = Db.Items.Find(h => h.IsImage && h.Hash == hash);
            if (existing != null)
            {
                Db.Items.Remove(existing);
                existing.Time = Util.Now();
                Db.Items.Insert(0, existing);
                return existing;
            }
            Directory.CreateDirectory(ImageDir);
            var it = new HistoryItem
            {
                Id = Util.NewId(),
                Kind = "image",
                Width = img.Width,
                Height = img.Height,
                Hash = hash,
                Time = Util.Now(),
                Source = source
            };
            it.ImageFile = it.Id + ".png";
            // The file is named after the item Id, which DeleteImage later removes through
            // ImagePath.
            File.WriteAllBytes(Path.Combine(ImageDir, it.ImageFile), png);
            Db.Items.Insert(0, it);
            Trim(max, maxImages);
            return it;
        }

        public void MoveToTop(HistoryItem it)
        {
            // Does nothing if the item is no longer in the list.
            if (Db.Items.Remove(it))
            {
                it.Time = Util.Now();
                Db.Items.Insert(0, it);
            }
        }

        public void Remove(HistoryItem it)
        {
            // Also deletes the image file, so callers removing items should use this rather than
            // editing Items directly.
            Db.Items.Remove(it);
            DeleteImage(it);
        }

        public void SaveAndPurge()
        {
            // Removes the .bak that Load would otherwise fall back to, since it may still hold
            // items that were just removed.
            Save();
            try { File.Delete(MainPath + ".bak"); } catch { }
        }

        public void Clear(bool textOnly)
        {
            // textOnly true removes text items only; false removes everything and deletes every
            // image file through Remove.
            var removed = Db.Items.FindAll(h => !textOnly || !h.IsImage);
            foreach (var h in removed) Remove(h);
        }

        void DeleteImage(HistoryItem it)
        {
            if (it.IsImage && Util.IsSafeFileName(it.ImageFile))
            {
                try { File.Delete(ImagePath(it)); } catch { }
            }
        }

        public void Trim(int max, int maxImages)
        {
            // One pass over the newest-first list. Images beyond maxImages are removed wherever
            // they are, and any item at index max or later is removed. Positions count removed
            // items too: with max 3, maxImages 1 and [img, img, txt, txt], both the second image
            // and index 3 are removed, leaving 2 items.
            int images = 0;
            var remove = new List<HistoryItem>();
            for (int i = 0; i < Db.Items.Count; i++)
            {
                var it = Db.Items[i];
                if (it.IsImage)
                {
                    images++;
                    if (images > maxImages) { remove.Add(it); continue; }
                }
                if (i >= max) remove.Add(it);
            }
            foreach (var it in remove) Remove(it);
        }
    }

    // =================================================================
    // 設定ストア
    // =================================================================
    public static class SettingsStore
    {
        /// <summary>
        /// Stored per user under Util.RoamingAppDir, separate from the snippet save folder.
        /// </summary>
        public static string PathOf { get { return Path.Combine(Util.RoamingAppDir, "settings.json"); } }

        public static AppSettings Load()
        {
            // The first of settings.json or its .bak that deserializes wins, and a null Hotkeys
            // list becomes empty. If both fail, default AppSettings are returned.
            foreach (string path in new[] { PathOf, PathOf + ".bak" })
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    var s = Json.Deserialize<AppSettings>(FileUtil.ReadText(path));
                    if (s != null)
                    {
                        if (s.Hotkeys == null) s.Hotkeys = new List<string>();
                        return s;
                    }
                }
                catch (Exception ex) { Util.Log("設定読込失敗: " + ex.Message); }
            }
            return new AppSettings();
        }

        public static void Save(AppSettings s)
        {
            // Failures are only logged and are not reported to the caller.
            try { FileUtil.WriteAtomic(PathOf, Json.Serialize(s)); }
            catch (Exception ex) { Util.Log("設定保存失敗: " + ex.Message); }
        }
    }

    // =================================================================
    // 更新情報（署名付き）
    // =================================================================
    public class UpdateInfo
    {
        /// <summary>
        /// SignedText joins a fixed prefix, Version, Url, the lowercased Sha256 and Size in
        /// invariant culture with "|". The signed string therefore does not depend on hash letter
        /// case or on locale number formatting: Size 1234567 is always "1234567".
        /// </summary>
        public string Version, Url, Sha256, Notes, Signature;
        public long Size;
        // 署名対象の正規文
        public string SignedText { get { return "kopipe-update|" + Version + "|" + Url + "|" + Sha256.ToLowerInvariant() + "|" + Size.ToString(System.Globalization.CultureInfo.InvariantCulture); } }
    }
}
