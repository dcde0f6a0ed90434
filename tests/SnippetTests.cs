/*
 * Exercises SnippetStore, SnippetDb, Csv and the import helpers on a real file system. Each test
 * opens stores on folders under one temp root, edits their Db the way the window does, saves, and
 * then reopens the store or reads the files back to check what persisted. The environment variable
 * set in the constructor is process-wide, so Dispose restores it. Store and Open differ only in
 * whether Load is called, which matters where Load has to fail first. Merge, CSV parsing and the
 * JSON and text importers are also checked directly on in-memory data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ClipStock;
using Xunit;

namespace ClipStock.Tests
{
    /// <summary>
    /// Snippets, their import and export, and the snippet store's saving, syncing and backups.
    /// Each test gets a fresh CLIPSTOCK_HOME and data folders under its own temp folder; every
    /// store is given its own mirror folder.
    /// </summary>
    public class SnippetTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own unique root and no
        /// two tests share folders.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "clipstock-snip-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read before the constructor overwrites the variable, so that Dispose can put it back. It
        /// is null when unset, and setting null removes the variable again.
        /// </summary>
        readonly string oldHome = Environment.GetEnvironmentVariable("CLIPSTOCK_HOME");

        public SnippetTests()
        {
            Directory.CreateDirectory(root);
            // Anything the code under test resolves from CLIPSTOCK_HOME lands inside root, which
            // Dispose deletes.
            Environment.SetEnvironmentVariable("CLIPSTOCK_HOME", Path.Combine(root, "home"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("CLIPSTOCK_HOME", oldHome);
            // A failed cleanup is ignored rather than turned into a test failure.
            try { Directory.Delete(root, true); } catch { }
        }

        /// <summary>
        /// Two stores on the same dir but with different mirror names act like two PCs sharing one
        /// synced data folder.
        /// </summary>
        SnippetStore Store(string dir, string mirror = "mirror")
        {
            return new SnippetStore(Path.Combine(root, dir), Path.Combine(root, mirror));
        }

        /// <summary>
        /// Store followed by Load. Use it only where the data folder exists, because Load throws
        /// when it is missing.
        /// </summary>
        SnippetStore Open(string dir, string mirror = "mirror")
        {
            SnippetStore s = Store(dir, mirror);
            s.Load();
            return s;
        }

        // As MainForm adds a snippet: at the end of its tab, stamped now.
        static Snippet Add(SnippetStore st, SnippetGroup g, string title, string body)
        {
            // The new Order is one more than the highest Order among the tab's live snippets, so
            // the snippet sorts last. For example, live orders 1 and 3 give 4, and an empty tab
            // gives 1.
            double max = 0;
            foreach (Snippet x in st.Db.Snippets) if (x.GroupId == g.Id && !x.Deleted) max = Math.Max(max, x.Order);
            Snippet s = new Snippet { Id = Util.NewId(), GroupId = g.Id, Title = title, Body = body, Order = max + 1, Updated = Util.Now() };
            st.Db.Snippets.Add(s);
            return s;
        }

        static List<string> LiveIds(SnippetDb db)
        {
            // Ids of the snippets not marked Deleted, in list order. The tests use these to see
            // what survived a save, merge or restore.
            return db.Snippets.FindAll(s => !s.Deleted).ConvertAll(s => s.Id);
        }

        [Fact]
        public void TabsAndSnippetsEditedAsTheWindowDoesSurviveARestart()
        {
            // A fresh data folder starts with the default tabs and their snippets.
            SnippetStore st = Open("data");
            List<SnippetGroup> groups = st.Db.LiveGroups();
            // The new tab's Order is one past the last live tab, so it is added at the end.
            SnippetGroup work = new SnippetGroup { Id = Util.NewId(), Name = "新しいタブ", Order = groups[groups.Count - 1].Order + 1, Updated = Util.Now() };
            st.Db.Groups.Add(work);
            Add(st, work, "", "一つ目");
            Add(st, work, "挨拶", "{date:yyyy}年もよろしく");
            // Moves the second snippet to the front. Every item Reorder yields gets a fresh
            // Updated, so the new order beats older copies in a merge.
            foreach (Snippet s in Util.Reorder(st.Db.LiveSnippets(work.Id), 1, 0, x => x.Order, (x, v) => x.Order = v)) s.Updated = Util.Now();
            // Moves the new tab from index 3 to the front, which is why "仕事" is listed first after
            // the reload.
            foreach (SnippetGroup g in Util.Reorder(st.Db.LiveGroups(), 3, 0, x => x.Order, (x, v) => x.Order = v)) g.Updated = Util.Now();
            work.Name = "仕事"; work.Updated = Util.Now();
            // A deleted tab is kept as a tombstone with Deleted set and a new stamp. Its snippets
            // are marked the same way in the next line, so the deletion can win a later merge.
            groups[0].Deleted = true; groups[0].Updated = Util.Now();
            foreach (Snippet s in st.Db.LiveSnippets(groups[0].Id)) { s.Deleted = true; s.Updated = Util.Now(); }
            Assert.True(st.Save());

            SnippetDb again = Open("data").Db;
            Assert.Equal(new[] { "仕事", "メール", "その他" }, again.LiveGroups().ConvertAll(g => g.Name));
            List<Snippet> live = again.LiveSnippets(work.Id);
            // The untitled snippet shows its body, so DisplayText falls back to Body when Title is
            // empty.
            Assert.Equal(new[] { "挨拶", "一つ目" }, live.ConvertAll(s => s.DisplayText));
            // Only the two added snippets remain, so every default snippet sat in the deleted
            // first tab.
            Assert.Equal(2, again.LiveSnippetCount());
            // Expand replaces {date:yyyy} with the current year.
            Assert.Equal(DateTime.Now.Year + "年もよろしく", MainForm.Expand(live[0].Body));
        }

        [Fact]
        public void CsvExportedFromOnePcImportsIntoTheSameNamedTabsWithoutDoubles()
        {
            SnippetStore from = Open("a", "ma");
            SnippetGroup mail = from.Db.LiveGroups()[1];
            // The title starts with "=" and the body holds quotes, a comma and a line feed. The
            // next body starts with "-". All of these must survive quoting and any guard the
            // export adds.
            Add(from, mail, "=SUM(A1)", "件名: \"見積\", 改行\nあり");
            Add(from, mail, "", "-先頭がマイナス");
            string file = Path.Combine(root, "export.csv");
            // Written with a UTF-8 byte order mark; ReadAuto has to detect it when reading.
            File.WriteAllText(file, Csv.Export(from.Db), new UTF8Encoding(true));

            SnippetStore to = Open("b", "mb");
            SnippetDb incoming = Csv.Import(Csv.ReadAuto(file));
            // The count is the one snippet a fresh store already holds plus the two added.
            Assert.Equal(3, incoming.Snippets.Count);
            // The receiving store already has the same default tabs and sample. Keeping three tabs
            // and three snippets shows that tabs are matched by name and the sample is not added
            // twice.
            to.ImportMerge(incoming);
            Assert.Equal(3, to.Db.LiveGroups().Count);
            Assert.Equal(3, to.Db.LiveSnippetCount());
            List<Snippet> got = to.Db.LiveSnippets(to.Db.LiveGroups()[1].Id);
            Assert.Equal(new[] { "=SUM(A1)", "" }, got.ConvertAll(s => s.Title));
            // The imported line feed comes back as CRLF.
            Assert.Equal(new[] { "件名: \"見積\", 改行\r\nあり", "-先頭がマイナス" }, got.ConvertAll(s => s.Body));
        }

        [Fact]
        public void RestoringABackupUndoesLaterEditsAndKeepsThemInThePreRestoreBackup()
        {
            SnippetStore st = Open("data");
            // ManualBackup returns the path of the backup file it wrote.
            string before = st.ManualBackup();
            Snippet later = Add(st, st.Db.LiveGroups()[0], "", "あとで追加");
            Assert.True(st.Save());

            st.RestoreFrom(SnippetStore.ReadFile(before));
            // Reopening from disk shows that the restore was written to the data folder, not only
            // applied in memory.
            Assert.DoesNotContain(later.Id, LiveIds(Open("data").Db));
            // The first backup whose name contains "manual" must still hold the later snippet, so
            // it is the copy taken at restore time, not the one from ManualBackup.
            string pre = st.ListBackups().Find(f => Path.GetFileName(f).Contains("manual"));
            Assert.Contains(later.Id, LiveIds(SnippetStore.ReadFile(pre)));
        }

        [Fact]
        public void AnotherPcsSaveIsPickedUpAndNeverOverwritten()
        {
            // Both stores use the same data folder but keep separate mirrors, like two PCs.
            SnippetStore here = Open("shared", "m1"), there = Open("shared", "m2");
            Snippet fromThere = Add(there, there.Db.LiveGroups()[1], "", "向こうのPC");
            Assert.True(there.Save());
            // CheckExternalChange returns true after it has picked up the other store's save into
            // Db.
            Assert.True(here.CheckExternalChange());
            Assert.Contains(fromThere.Id, LiveIds(here.Db));

            Snippet sample = there.Db.LiveSnippets(there.Db.LiveGroups()[0].Id)[0];
            sample.Deleted = true; sample.Updated = Util.Now();
            Assert.True(there.Save());
            // This store still has the sample live in memory. Its save must merge with the file on
            // disk, keeping the other side's deletion and not writing the sample back.
            Snippet fromHere = Add(here, here.Db.LiveGroups()[2], "", "こちらのPC");
            Assert.True(here.Save());
            SnippetDb onDisk = SnippetStore.ReadFile(here.MainPath);
            Assert.Equal(new[] { fromThere.Id, fromHere.Id }, LiveIds(onDisk));

            SnippetDb copy = SnippetStore.ReadFile(here.MainPath);
            Snippet fromCopy = new Snippet { Id = Util.NewId(), GroupId = copy.LiveGroups()[0].Id, Body = "競合コピー", Updated = Util.Now() };
            copy.Snippets.Add(fromCopy);
            // The name follows the pattern of a sync conflict copy placed beside the main file.
            File.WriteAllText(Path.Combine(here.Dir, "snippets (1).json"), Json.Serialize(copy));
            Assert.True(here.CheckExternalChange());
            Assert.Contains(fromCopy.Id, LiveIds(SnippetStore.ReadFile(here.MainPath)));
            // Once its contents are merged into the main file, the conflict copy is removed.
            Assert.False(File.Exists(Path.Combine(here.Dir, "snippets (1).json")));
        }

        [Fact]
        public void EditsMadeWhileTheFolderIsGoneStayOnThisPcAndMergeBack()
        {
            string dir = Open("data").Dir, away = dir + "-away";
            Directory.Move(dir, away);
            SnippetStore off = Store("data");
            // With the data folder gone, Load throws, and LoadOffline is the fallback.
            Assert.Throws<DirectoryNotFoundException>(() => off.Load());
            off.LoadOffline();
            Snippet x = Add(off, off.Db.LiveGroups()[0], "", "オフライン中");
            // Save returns false while offline. The edits go to snippets_unsaved.json in the
            // mirror instead.
            Assert.False(off.Save());
            Assert.True(File.Exists(Path.Combine(root, "mirror", "snippets_unsaved.json")));
            // TryGoOnline fails as long as the folder is missing.
            Assert.False(off.TryGoOnline());

            // This store gets its own mirror, so it cannot see the offline store's unsaved file.
            SnippetStore other = Open("data-away", "m2");
            Snippet y = Add(other, other.Db.LiveGroups()[0], "", "その間に別のPC");
            Assert.True(other.Save());
            Directory.Move(away, dir);
            // Once the folder is back, TryGoOnline merges the unsaved edits with the other PC's
            // save and writes both. It then deletes the unsaved file.
            Assert.True(off.TryGoOnline());
            List<string> saved = LiveIds(SnippetStore.ReadFile(off.MainPath));
            Assert.Contains(x.Id, saved);
            Assert.Contains(y.Id, saved);
            Assert.False(File.Exists(Path.Combine(root, "mirror", "snippets_unsaved.json")));
        }

        [Fact]
        public void ADamagedSnippetsFileIsSetAsideAndTheNewestSnapshotLoaded()
        {
            SnippetStore st = Open("data");
            Snippet x = Add(st, st.Db.LiveGroups()[0], "", "保存済み");
            Assert.True(st.Save());
            File.WriteAllText(st.MainPath, "{ こわれた");
            // With the .bak file gone, recovery has to come from a snapshot.
            File.Delete(st.MainPath + ".bak");

            Assert.Contains(x.Id, LiveIds(Open("data").Db));
            // The damaged file is kept once, renamed with a corrupt_ suffix.
            Assert.Single(Directory.GetFiles(st.Dir, "snippets.json.corrupt_*"));
            // The main file is rewritten from the snapshot that was loaded.
            Assert.Contains(x.Id, LiveIds(SnippetStore.ReadFile(st.MainPath)));
        }

        [Theory]
        [InlineData(2, 1, "a")]
        [InlineData(1, 2, "b")]
        [InlineData(1, 1, "a")]
        public void MergeKeepsTheNewerCopyOfEachIdAndTheFirstOnATie(long a, long b, string winner)
        {
            // Trace for (1, 1, "a"): the stamps tie, so the first database's group and snippet
            // win. The group is not deleted, and the bodies are "a" then "only b".
            SnippetDb da = new SnippetDb(), db = new SnippetDb();
            da.Groups.Add(new SnippetGroup { Id = "g", Name = "a", Updated = a });
            db.Groups.Add(new SnippetGroup { Id = "g", Name = "b", Updated = b, Deleted = true });
            da.Snippets.Add(new Snippet { Id = "s", Body = "a", Updated = a });
            // A snippet with an empty Id is dropped from the merge.
            db.Snippets.Add(new Snippet { Id = "", Body = "no id" });
            db.Snippets.Add(new Snippet { Id = "t", Body = "only b" });
            db.Snippets.Add(new Snippet { Id = "s", Body = "b", Updated = b });
            SnippetDb m = SnippetDb.Merge(da, db);
            Assert.Equal(winner, m.Groups[0].Name);
            Assert.Equal(winner == "b", m.Groups[0].Deleted);
            // Result order puts the first database's ids first, then ids that only the second
            // database has.
            Assert.Equal(new[] { winner, "only b" }, m.Snippets.ConvertAll(s => s.Body));
        }

        [Theory]
        [InlineData("a,b\r\nc,d", "a|b/c|d")]
        [InlineData("\"x,y\",\"say \"\"hi\"\"\"\n", "x,y|say \"hi\"")]
        [InlineData("\"two\r\nlines\",z\n\n  \n", "two\r\nlines|z")]
        public void ParseSplitsQuotedFieldsAndDropsBlankLines(string text, string rows)
        {
            // Rows end at CRLF or LF, and quoted fields keep commas, doubled quotes and line
            // breaks. Lines that are empty or hold only whitespace produce no row.
            Assert.Equal(rows, string.Join("/", Csv.Parse(text).ConvertAll(r => string.Join("|", r))));
        }

        [Theory]
        [InlineData("本文だけ\n二つ目", "取り込み||本文だけ/取り込み||二つ目")]
        [InlineData("メール,よろしく\n,\n仕事,了解", "メール||よろしく/仕事||了解")]
        [InlineData("A,短い,ずっと長い本文です\nA,題だけ,", "A|短い|ずっと長い本文です/A|題だけ|")]
        [InlineData("本文,タイトル\nこんにちは,'=1\n,", "取り込み|=1|こんにちは")]
        public void ImportReadsTheHeaderOrGuessesTheColumns(string csv, string expected)
        {
            SnippetDb db = Csv.Import(csv);
            // Each snippet is printed as "tab|title|body", and rows are joined with "/".
            Assert.Equal(expected, string.Join("/", db.Snippets.ConvertAll(s => db.FindGroup(s.GroupId).Name + "|" + s.Title + "|" + s.Body)));
        }

        [Fact]
        public void ClipLauncherAndTextFilesBecomeTabsOfSnippets()
        {
            string file = Path.Combine(root, "snippets.json");
            // The top level is an object mapping tab names to arrays. The bare string "x" in the
            // array gives no snippet, and "空" gives an empty tab.
            File.WriteAllText(file, "{\"メール\":[{\"name\":\"お礼\",\"body\":\"ありがとうございました\",\"pinned\":true},"
                + "\"x\",{\"name\":\"いつも お世話\",\"body\":\"いつもお世話に\\nなっております\"}],\"空\":[]}");
            SnippetDb cl = SnippetStore.FromClipLauncher(file);
            Assert.Equal(new[] { "メール", "空" }, cl.Groups.ConvertAll(g => g.Name));
            // The second entry's title comes out empty, and a missing pinned flag reads as false.
            Assert.Equal(new[] { "お礼|True", "|False" }, cl.Snippets.ConvertAll(s => s.Title + "|" + s.Pinned));
            File.WriteAllText(file, "[1,2]");
            // A top-level array is not accepted, and FromClipLauncher returns null.
            Assert.Null(SnippetStore.FromClipLauncher(file));

            // Each non-blank line becomes a snippet in the named tab. A literal backslash-n inside
            // a line becomes CRLF.
            SnippetDb text = SnippetStore.FromText("一行目\r\n\r\n   \r\n二行\\n三行\n", "挨拶");
            Assert.Equal("挨拶", text.Groups[0].Name);
            Assert.Equal(new[] { "一行目", "二行\r\n三行" }, text.Snippets.ConvertAll(s => s.Body));
        }
    }
}
