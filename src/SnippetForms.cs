/*
 * Four WinForms dialogs over the snippet data reached through MainForm. The first manages tabs
 * (groups) and their snippets in main.Snips.Db: each action reads the current selection, changes
 * the model objects, then calls Commit, which saves and rebuilds both ListBoxes from LiveGroups
 * and LiveSnippets. Deletions only set Deleted and Updated, so nothing is removed from the lists.
 * The backup form lists backup files, previews one on selection and restores from json, a file
 * FromClipLauncher can read, or a full-data zip. The other two forms are a clipboard preview
 * window that hides instead of closing and a first-run form that writes the chosen folder, hotkey
 * and startup flag into AppSettings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ClipStock
{
    // ------------------------------------------------------------
    // 定型文の管理（タブの編集・定型文の編集）
    // ------------------------------------------------------------
    public class SnippetManagerForm : DqForm
    {
        /// <summary>
        /// Every read, write and save goes through this form's Snips and SaveSnippets, so this
        /// dialog holds no data of its own beyond the two row lists.
        /// </summary>
        readonly MainForm main;
        ListBox groups;
        ListBox items;
        /// <summary>
        /// gList mirrors the groups ListBox row for row, so groups.SelectedIndex indexes straight
        /// into it; LoadGroups rebuilds both together.
        /// </summary>
        List<SnippetGroup> gList = new List<SnippetGroup>();
        /// <summary>
        /// sList mirrors the items ListBox the same way, and LoadItems rebuilds both together.
        /// </summary>
        List<Snippet> sList = new List<Snippet>();

        public SnippetManagerForm(MainForm main) : base(Lang.T("定型文の編集"), 760, 520)
        {
            this.main = main;

            DqWindow left = Win(Lang.T("タブ"), 10, 8, 240, 460);
            groups = At(left, Dq.List(), 12, 26);
            groups.Size = new Size(214, 300);
            // Picking another tab reloads its snippets with the first one selected.
            groups.SelectedIndexChanged += delegate { LoadItems(); };
            Btn(left, Lang.T("追加"), 12, 334, delegate { AddGroup(); });
            Btn(left, Lang.T("名前を変更"), 118, 334, delegate { RenameGroup(); });
            Btn(left, Lang.T("上へ"), 12, 370, delegate { MoveGroup(-1); });
            Btn(left, Lang.T("下へ"), 118, 370, delegate { MoveGroup(1); });
            Btn(left, Lang.T("削除"), 12, 406, delegate { DeleteGroup(); });

            DqWindow right = Win(Lang.T("定型文"), 260, 8, 490, 460);
            items = At(right, Dq.List(), 12, 26);
            items.Size = new Size(464, 336);
            items.DoubleClick += delegate { EditItem(); };
            items.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter or F2 opens the editor; Delete asks before soft-deleting.
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.F2) EditItem();
                if (e.KeyCode == Keys.Delete) DeleteItem();
            };
            Btn(right, Lang.T("追加"), 12, 370, delegate { AddItem(); });
            Btn(right, Lang.T("編集"), 106, 370, delegate { EditItem(); });
            Btn(right, Lang.T("上へ"), 228, 370, delegate { MoveItem(-1); });
            Btn(right, Lang.T("下へ"), 322, 370, delegate { MoveItem(1); });
            Btn(right, Lang.T("削除"), 12, 406, delegate { DeleteItem(); });
            Btn(right, Lang.T("すべて削除"), 106, 406, delegate { ClearGroup(); });

            At(this, Dq.Label(Lang.T("変更はすぐに保存されます（世代バックアップも自動）。"), true), 14, 484);
            Btn(this, Lang.T("閉じる"), 650, 478, delegate { Close(); });

            // Selecting the first tab raises SelectedIndexChanged, which fills the snippet list,
            // so the form opens with both lists populated.
            LoadGroups(0);
        }

        SnippetGroup CurGroup
        {
            // Returns null when nothing is selected or the index is past gList, so callers only
            // need a null check.
            get { return groups.SelectedIndex < 0 || groups.SelectedIndex >= gList.Count ? null : gList[groups.SelectedIndex]; }
        }
        Snippet CurItem
        {
            get { return items.SelectedIndex < 0 || items.SelectedIndex >= sList.Count ? null : sList[items.SelectedIndex]; }
        }

        void LoadGroups(int sel)
        {
            gList = main.Snips.Db.LiveGroups();
            groups.Items.Clear();
            foreach (SnippetGroup g in gList)
                groups.Items.Add(g.Name + "  (" + main.Snips.Db.LiveSnippets(g.Id).Count + ")");
            // The wanted index is clamped into range: sel 5 with three tabs selects index 2.
            // AddGroup relies on this by passing the old count.
            if (gList.Count > 0)
                groups.SelectedIndex = Math.Max(0, Math.Min(sel, gList.Count - 1));
        }
        void LoadItems() { LoadItems(0); }
        void LoadItems(int sel)
        {
            items.Items.Clear();
            // With no tab selected the list is simply empty rather than null.
            sList = CurGroup == null ? new List<Snippet>() : main.Snips.Db.LiveSnippets(CurGroup.Id);
            foreach (Snippet s in sList)
                items.Items.Add((s.Pinned ? "★" : "") + s.DisplayText);
            if (sList.Count > 0)
                items.SelectedIndex = Math.Max(0, Math.Min(sel, sList.Count - 1));
        }

        // 変更を保存して表示を更新する
        void Commit(int gsel, int isel)
        {
            // Saves first, then rebuilds. LoadGroups may already trigger LoadItems(0) via the
            // selection event, so the explicit LoadItems call afterwards is what restores the
            // requested snippet row.
            main.SaveSnippets();
            LoadGroups(gsel);
            LoadItems(isel);
        }

        // --- タブ ---
        void AddGroup()
        {
            string name = Dq.Input(this, Lang.T("新しいタブ"), Lang.T("タブの名前"), "");
            // A null, empty or whitespace-only answer cancels without creating anything.
            if (string.IsNullOrEmpty(name) || name.Trim() == "") return;
            SnippetGroup g = new SnippetGroup();
            g.Id = Util.NewId();
            g.Name = name.Trim();
            g.Updated = Util.Now();
            // The new tab goes after the current largest Order: orders 1, 2, 5 give 6, and with no
            // tabs max stays 0 so the first tab gets 1.
            double max = 0;
            foreach (SnippetGroup x in gList) max = Math.Max(max, x.Order);
            g.Order = max + 1;
            main.Snips.Db.Groups.Add(g);
            // gList is still the list from before the add here, so its count is the index the new
            // tab gets when it is listed last.
            Commit(gList.Count, 0);
        }

        void RenameGroup()
        {
            SnippetGroup g = CurGroup;
            if (g == null) return;
            string name = Dq.Input(this, Lang.T("名前を変更"), Lang.T("タブの名前"), g.Name);
            if (string.IsNullOrEmpty(name) || name.Trim() == "") return;
            g.Name = name.Trim();
            g.Updated = Util.Now();
            // Both selections are kept so the user stays on the same tab and snippet.
            Commit(groups.SelectedIndex, items.SelectedIndex);
        }

        void MoveGroup(int d)
        {
            int i = groups.SelectedIndex;
            int j = i + d;
            // Does nothing when no tab is selected or the move would go past the top or bottom.
            if (i < 0 || j < 0 || j >= gList.Count) return;
            // Util.Reorder receives a getter and setter for Order; each group it returns has its
            // Updated time refreshed.
            foreach (SnippetGroup x in Util.Reorder(gList, i, j, delegate(SnippetGroup g) { return g.Order; }, delegate(SnippetGroup g, double v) { g.Order = v; }))
                x.Updated = Util.Now();
            // The selection follows the moved tab to its new index j.
            Commit(j, 0);
        }

        void DeleteGroup()
        {
            SnippetGroup g = CurGroup;
            if (g == null) return;
            // The last remaining tab cannot be deleted.
            if (gList.Count <= 1) { Dq.Message(this, Lang.T("タブは最低1つ必要です。")); return; }
            // The count is taken only to show in the confirmation text.
            int n = main.Snips.Db.LiveSnippets(g.Id).Count;
            if (!Dq.Confirm(this, Lang.T("タブ「") + g.Name + Lang.T("」を削除しますか？\n中の定型文 ") + n + Lang.T(" 件も削除されます（バックアップからは戻せます）。")))
                return;
            // One timestamp is shared by the tab and every snippet deleted with it.
            long now = Util.Now();
            g.Deleted = true; g.Updated = now;
            // Deleting a tab also flags every live snippet in it as deleted.
            foreach (Snippet s in main.Snips.Db.LiveSnippets(g.Id)) { s.Deleted = true; s.Updated = now; }
            Commit(0, 0);
        }

        // --- 定型文 ---
        void AddItem()
        {
            SnippetGroup g = CurGroup;
            if (g == null) return;
            Snippet s = new Snippet();
            s.Id = Util.NewId();
            s.GroupId = g.Id;
            // The new snippet is only handed to the editor; it is added to Db just when the dialog
            // returns OK, otherwise it is dropped.
            s.Body = "";
            using (SnippetEditForm f = new SnippetEditForm(main, s, null))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // Order is assigned only after confirmation, via main.NextOrder for that group.
                s.Order = main.NextOrder(s.GroupId);
                s.Updated = Util.Now();
                main.Snips.Db.Snippets.Add(s);
            }
            // int.MaxValue is clamped by LoadItems to the last row.
            Commit(groups.SelectedIndex, int.MaxValue);
        }

        void EditItem()
        {
            Snippet s = CurItem;
            if (s == null) return;
            using (SnippetEditForm f = new SnippetEditForm(main, s, null))
            {
                // Cancel leaves the list untouched with no save.
                if (f.ShowDialog(this) == DialogResult.OK)
                    Commit(groups.SelectedIndex, items.SelectedIndex);
            }
        }

        void MoveItem(int d)
        {
            int i = items.SelectedIndex;
            int j = i + d;
            // Same bounds rule as MoveGroup: no selection or a move past either end is ignored.
            if (i < 0 || j < 0 || j >= sList.Count) return;
            // 画面上は固定が常に新着の前に出るので、並び替えも同じグループ内でだけ行う
            if (sList[i].Pinned != sList[j].Pinned) return;
            // Order values are rewritten through Reorder and each snippet it returns gets a new
            // Updated time.
            foreach (Snippet s in Util.Reorder(sList, i, j, delegate(Snippet x) { return x.Order; }, delegate(Snippet x, double v) { x.Order = v; }))
                s.Updated = Util.Now();
            // The selection follows the moved snippet to j.
            Commit(groups.SelectedIndex, j);
        }

        void DeleteItem()
        {
            Snippet s = CurItem;
            if (s == null) return;
            // Long texts are cut for the prompt: a 30-character text shows its first 24 characters
            // plus an ellipsis.
            string t = s.DisplayText.Length > 24 ? s.DisplayText.Substring(0, 24) + Lang.T("…") : s.DisplayText;
            if (!Dq.Confirm(this, Lang.T("「") + t + Lang.T("」を削除しますか？\n削除した定型文はバックアップからのみ戻せます。")))
                return;
            s.Deleted = true; s.Updated = Util.Now();
            // The same index is reselected, so the next snippet moves into focus after the deleted
            // one disappears.
            Commit(groups.SelectedIndex, items.SelectedIndex);
        }

        void ClearGroup()
        {
            SnippetGroup g = CurGroup;
            // Nothing to do without a tab or when it has no snippets.
            if (g == null || sList.Count == 0) return;
            if (!Dq.Confirm(this, Lang.T("タブ「") + g.Name + Lang.T("」の定型文 ") + sList.Count + Lang.T(" 件を全て削除しますか？\n削除した定型文はバックアップからのみ戻せます。")))
                return;
            long now = Util.Now();
            // Flags exactly the rows currently shown, all with one timestamp.
            foreach (Snippet s in sList) { s.Deleted = true; s.Updated = now; }
            Commit(groups.SelectedIndex, 0);
        }
    }

    // ------------------------------------------------------------
    // バックアップと復元
    // ------------------------------------------------------------
    public class BackupForm : DqForm
    {
        /// <summary>
        /// Restores and backups go through main.Snips, and the main view is refreshed after each
        /// restore.
        /// </summary>
        readonly MainForm main;
        ListBox list;
        Label detail;
        /// <summary>
        /// files mirrors the list rows, so list.SelectedIndex indexes straight into it.
        /// </summary>
        List<string> files = new List<string>();

        public BackupForm(MainForm main) : base(Lang.T("バックアップ・復元"), 640, 520)
        {
            this.main = main;

            DqWindow win = Win(Lang.T("バックアップ"), 10, 8, 620, 460);
            At(win, Dq.Label(Lang.T("定型文は変更のたびに自動で保存され、10分ごとに世代が残ります（最大300世代）。\n保存先の backup フォルダと、このPC（予備）の2か所に残ります。"), false), 16, 24);
            list = At(win, Dq.List(), 16, 72);
            list.Size = new Size(586, 250);
            list.SelectedIndexChanged += delegate { ShowDetail(); };
            detail = At(win, Dq.Label("", true), 16, 328);
            detail.AutoSize = false; detail.Size = new Size(586, 40);

            Btn(win, Lang.T("この時点に戻す"), 16, 372, delegate { Restore(); });
            // Takes a backup, reloads the list so it appears, and shows the returned path.
            Btn(win, Lang.T("今すぐバックアップ"), 230, 372, delegate { string p = main.Snips.ManualBackup(); Reload(); Dq.Message(this, Lang.T("バックアップしました。\n") + p); });
            Btn(win, Lang.T("ファイルから戻す"), 400, 372, delegate { RestoreFromFile(); });
            Btn(win, Lang.T("フォルダを開く"), 16, 410, delegate { MainForm.OpenFolder(main.Snips.BackupDir); });
            Btn(win, Lang.T("全データをzipで保存"), 200, 410, delegate { main.FullBackup(); });

            Btn(this, Lang.T("閉じる"), 530, 478, delegate { Close(); });
            Reload();
        }

        void Reload()
        {
            files = main.Snips.ListBackups();
            list.Items.Clear();
            foreach (string f in files)
            {
                // Files whose path starts with BackupDir (case-insensitive) are labeled as the
                // save location; all others as this PC.
                string where = f.StartsWith(main.Snips.BackupDir, StringComparison.OrdinalIgnoreCase) ? Lang.T("保存先") : Lang.T("このPC");
                // The kind comes only from the file name: "manual", else "unsaved", else
                // automatic.
                string kind = Path.GetFileName(f).Contains("manual") ? Lang.T("手動") : Path.GetFileName(f).Contains("unsaved") ? Lang.T("未保存分") : Lang.T("自動");
                // The shown time is the file's last write time, not a time stored inside it.
                list.Items.Add(File.GetLastWriteTime(f).ToString("yyyy/MM/dd HH:mm") + "   " + kind + "   " + where);
            }
            // Selecting the first row triggers ShowDetail for it.
            if (files.Count > 0) list.SelectedIndex = 0;
        }

        void ShowDetail()
        {
            if (list.SelectedIndex < 0) return;
            // The file is parsed on every selection; a null result means it could not be read.
            SnippetDb db = SnippetStore.ReadFile(files[list.SelectedIndex]);
            if (db == null)
            {
                detail.Text = Lang.T("このファイルは読み込めません（壊れている可能性があります）");
                return;
            }
            // Shows tab and live snippet counts, the saving PC when recorded, and the full path on
            // a second line.
            detail.Text = Lang.T("タブ ") + db.LiveGroups().Count + Lang.T(" 個 / 定型文 ") + db.LiveSnippetCount() + Lang.T(" 件") + (string.IsNullOrEmpty(db.SavedBy) ? "" : Lang.T("  （保存したPC：") + db.SavedBy + Lang.T("）")) + "\r\n" + files[list.SelectedIndex];
        }

        void Restore()
        {
            if (list.SelectedIndex < 0) return;
            DoRestore(files[list.SelectedIndex]);
        }

        // 全データバックアップ（zip）から定型文と画像を戻す
        void RestoreZip(string file)
        {
            // A unique temp name per restore; the finally block deletes it on every exit,
            // including the early returns.
            string tmp = Path.Combine(Path.GetTempPath(), "ClipStock_restore_" + Util.NewId() + ".json");
            SnippetDb db = null;
            int imgs = 0;
            try
            {
                using (System.IO.Compression.ZipArchive z = System.IO.Compression.ZipFile.OpenRead(file))
                {
                    // The entry path goes through Lang.T, so it must match the name the zip was
                    // written with.
                    System.IO.Compression.ZipArchiveEntry json = z.GetEntry(Lang.T("定型文/snippets.json"));
                    if (json == null) { Dq.Message(this, Lang.T("このzipには定型文が入っていません。")); return; }
                    using (Stream s = json.Open())
                    using (FileStream o = File.Create(tmp))
                        s.CopyTo(o);
                    // ReadFile takes a path, so the json entry is copied out to the temp file
                    // first.
                    db = SnippetStore.ReadFile(tmp);
                    if (db == null) { Dq.Message(this, Lang.T("zipの中の定型文を読み込めませんでした。")); return; }
                    // Confirmation comes only after the json has parsed, so a bad zip never asks.
                    if (!Dq.Confirm(this, Lang.T("定型文を「") + Path.GetFileName(file) + Lang.T("」の状態に戻しますか？\n今の定型文は置き換わります（今の状態もバックアップに残します）。"))) return;
                    Directory.CreateDirectory(main.Snips.ImageDir);
                    foreach (System.IO.Compression.ZipArchiveEntry e in z.Entries)
                    {
                        // Only entries under the images folder of the zip are restored.
                        if (!e.FullName.StartsWith(Lang.T("定型文/images/"))) continue;
                        string n = e.Name;
                        // e.Name is the last path segment; names failing IsSafeFileName are
                        // skipped.
                        if (!Util.IsSafeFileName(n)) continue;
                        string dst = Path.Combine(main.Snips.ImageDir, n);
                        // Existing images are never overwritten, so imgs counts only newly written
                        // files.
                        if (File.Exists(dst)) continue;
                        using (Stream s = e.Open())
                        using (FileStream o = File.Create(dst))
                            s.CopyTo(o);
                        imgs++;
                    }
                }
            }
            catch (Exception ex) { Dq.Message(this, Lang.T("zipを読み込めませんでした。\n") + ex.Message); return; }
            finally { try { File.Delete(tmp); } catch { } }

            // Runs after the zip is closed and the temp file removed; db is non-null here because
            // every failure path has already returned.
            main.Snips.RestoreFrom(db);
            Reload();
            main.RefreshView(0);
            // The image count is mentioned only when at least one image was written.
            Dq.Message(this, Lang.T("復元しました。定型文 ") + main.Snips.Db.LiveSnippetCount() + Lang.T(" 件") + (imgs > 0 ? Lang.T("、画像 ") + imgs + Lang.T(" 枚") : ""));
        }

        void RestoreFromFile()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                // Both single-file json backups and full-data zips can be picked.
                d.Filter = Lang.T("バックアップ (*.json, 全データzip)|*.json;*.zip");
                d.InitialDirectory = main.Snips.BackupDir;
                if (d.ShowDialog(this) != DialogResult.OK) return;
                DoRestore(d.FileName);
            }
        }

        void DoRestore(string file)
        {
            // Zips are recognized only by extension, case-insensitively.
            if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) { RestoreZip(file); return; }
            SnippetDb db = SnippetStore.ReadFile(file);
            // Falls back to FromClipLauncher; any exception from it is swallowed and leaves db
            // null.
            if (db == null) { try { db = SnippetStore.FromClipLauncher(file); } catch { } }
            if (db == null) { Dq.Message(this, Lang.T("このファイルは読み込めませんでした。")); return; }
            // The prompt names the file by its last write time.
            if (!Dq.Confirm(this, Lang.T("定型文を「") + File.GetLastWriteTime(file).ToString("yyyy/MM/dd HH:mm") + Lang.T("」の状態に戻しますか？\n今の定型文は置き換わります（今の状態もバックアップに残します）。")))
                return;
            main.Snips.RestoreFrom(db);
            Reload();
            main.RefreshView(0);
            Dq.Message(this, Lang.T("復元しました。定型文 ") + main.Snips.Db.LiveSnippetCount() + Lang.T(" 件"));
        }
    }

    // ------------------------------------------------------------
    // 監視のぞき窓（クリップボードの中身を右下に出し続ける）
    // ------------------------------------------------------------
    public class MonitorForm : DqForm
    {
        TextBox text;
        PictureBox pic;

        public MonitorForm() : base(Lang.T("クリップボード監視"), 420, 300)
        {
            // A resizable tool window.
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            StartPosition = FormStartPosition.Manual;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Placed near the bottom-right of the primary screen's working area: 440 and 330
            // pixels in from its right and bottom edges.
            Location = new Point(wa.Right - 440, wa.Bottom - 330);

            text = Dq.TextBox(400);
            text.Multiline = true;
            text.ReadOnly = true;
            text.ScrollBars = ScrollBars.Vertical;
            text.Dock = DockStyle.Fill;

            pic = new PictureBox();
            pic.Dock = DockStyle.Fill;
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            pic.Visible = false;
            pic.BackColor = Dq.InputBg;

            // Both controls fill the form; toggling Visible decides whether text or image is
            // shown.
            Controls.Add(text);
            Controls.Add(pic);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close only hides the window so it can be shown again; other close reasons go
            // through.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Showing the window does not take focus from the active app.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        public void ShowText(string s)
        {
            pic.Visible = false; text.Visible = true;
            // Null becomes empty; CRLF is first folded to LF, then every LF becomes CRLF, so mixed
            // endings end as CRLF without doubling.
            text.Text = (s ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        public void ShowImage(Image img)
        {
            // The previous image is disposed first; a new Bitmap copy is kept so the caller's
            // image is not held by the box.
            if (pic.Image != null) pic.Image.Dispose();
            pic.Image = new Bitmap(img);
            text.Visible = false; pic.Visible = true;
        }
    }

    // ------------------------------------------------------------
    // 初回だけ：定型文の保存先の確認
    // ------------------------------------------------------------
    public class SetupForm : DqForm
    {
        readonly AppSettings s;
        DqChoice where;
        DqChoice key;
        TextBox path;
        CheckBox startup;
        /// <summary>
        /// Null when FindGoogleDrive finds nothing; the Google Drive option is then not offered and
        /// a note is shown.
        /// </summary>
        readonly string gdrive;

        public SetupForm(AppSettings s) : base(Lang.T("▶こぴぺ はじめての設定"), 600, 520)
        {
            this.s = s;
            gdrive = Util.FindGoogleDrive();

            DqWindow w1 = Win(Lang.T("定型文の保存先"), 10, 8, 580, 228);
            At(w1, Dq.Label(Lang.T("定型文の保存先を選んでください。Googleドライブに置くと、PCが壊れても消えず、\n別のPCでも同じ定型文が使えます（すでにデータがあればそのまま使います）。"), false), 16, 24);
            where = At(w1, new DqChoice(), 16, 70);
            where.Width = 540;
            if (gdrive != null)
                where.Add(Lang.T("Googleドライブ（おすすめ）  ") + Path.Combine(gdrive, "ClipStock"), "gdrive");
            // OneDrive is offered only when its environment variable names an existing folder.
            string od = Environment.GetEnvironmentVariable("OneDrive");
            if (!string.IsNullOrEmpty(od) && Directory.Exists(od))
                where.Add("OneDrive  " + Path.Combine(od, "ClipStock"), "cloud:" + Path.Combine(od, "ClipStock"));
            // Dropbox is offered only when a Dropbox folder exists under the user profile.
            string dbx = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Dropbox");
            if (Directory.Exists(dbx))
                where.Add("Dropbox  " + Path.Combine(dbx, "ClipStock"), "cloud:" + Path.Combine(dbx, "ClipStock"));
            where.Add(Lang.T("このexeと同じフォルダ  ") + Path.Combine(Util.ExeDir, "data"), "exe");
            where.Add(Lang.T("自分で選ぶ"), "custom");
            // The path box sits just below the choice list, whose height depends on how many
            // options were added.
            path = At(w1, Dq.TextBox(420), 16, 70 + where.Height + 6);
            Btn(w1, Lang.T("参照..."), 446, 66 + where.Height + 6, delegate
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog())
                {
                    d.Description = Lang.T("定型文を保存するフォルダ");
                    // Browsing switches the choice to custom so the picked folder is not
                    // overwritten.
                    if (d.ShowDialog(this) == DialogResult.OK) { path.Text = d.SelectedPath; where.SelectedValue = "custom"; }
                }
            });
            where.Changed += delegate
            {
                // Fills the path for the preset options; cloud values carry the folder after the
                // 6-character "cloud:" prefix, and custom leaves the typed text alone.
                if (where.SelectedValue == "gdrive") path.Text = Path.Combine(gdrive, "ClipStock");
                else if (where.SelectedValue == "exe") path.Text = Path.Combine(Util.ExeDir, "data");
                else if (where.SelectedValue.StartsWith("cloud:")) path.Text = where.SelectedValue.Substring(6);
            };
            where.SelectedIndex = 0;
            if (gdrive == null)
                At(w1, Dq.Label(Lang.T("※ Googleドライブ（パソコン版）が見つかりませんでした。入れた後に設定の「データ」から\n　 保存先を変更できます（今の定型文はそのまま引き継がれます）。"), true), 16, path.Bottom + 10);
            // The first panel is shrunk to its lowest child plus 16 pixels, since its contents
            // vary with the options found.
            int bottom = 0;
            foreach (Control c in w1.Controls) bottom = Math.Max(bottom, c.Bottom);
            w1.Height = bottom + 16;

            // Placed below the first panel's final height.
            DqWindow w2 = Win(Lang.T("呼び出しキー"), 10, w1.Bottom + 8, 580, 160);
            At(w2, Dq.Label(Lang.T("▶こぴぺ を呼び出すキーを選んでください（あとで設定から変えられます）。"), false), 16, 24);
            key = At(w2, new DqChoice(), 16, 52);
            key.Columns = 2;
            key.Width = 540;
            // The stored values use the form "double:Key" for a double press, or a plain key name.
            key.Add(Lang.T("Ctrlキーを2回"), "double:Ctrl");
            key.Add(Lang.T("Shiftキーを2回"), "double:Shift");
            key.Add(Lang.T("Altキーを2回"), "double:Alt");
            key.Add(Lang.T("Insertキー"), "Insert");
            key.SelectedIndex = 0;
            startup = At(w2, Dq.Check(Lang.T("Windowsの起動時に自動で起動する（タスクトレイに常駐）")), 16, 120);
            startup.Checked = true;

            Btn(this, Lang.T("この設定ではじめる"), 240, w2.Bottom + 14, delegate { Done(); });
            Btn(this, Lang.T("やめる"), 480, w2.Bottom + 14, delegate { DialogResult = DialogResult.Cancel; });
            // The form height follows the second panel, which moves with the first.
            ClientSize = new Size(600, w2.Bottom + 58);
        }

        void Done()
        {
            // Only a non-blank path is accepted; nothing is written to the settings until the
            // folder exists.
            string dir = path.Text.Trim();
            if (dir == "") { Dq.Message(this, Lang.T("保存先のフォルダを指定してください。")); return; }
            // On failure the message is shown and the dialog stays open.
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex) { Dq.Message(this, Lang.T("フォルダを作れませんでした。\n") + ex.Message); return; }
            s.DataDir = dir;
            // Any existing hotkeys are replaced by the single chosen one.
            s.Hotkeys = new List<string>();
            s.Hotkeys.Add(key.SelectedValue);
            s.StartWithWindows = startup.Checked;
            // Setting DialogResult closes the modal form with OK.
            DialogResult = DialogResult.OK;
        }
    }
}
