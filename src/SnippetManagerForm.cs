/*
 * Provides four dialogs over the snippet data held by MainForm: an editor for tabs and their
 * snippets, a backup list with restore, a window that shows clipboard text or images, and a
 * first-run setup form that fills AppSettings. The editor keeps gList and sList aligned row for
 * row with its two list boxes. It changes model objects in place, then calls Commit, which saves
 * through main.SaveSnippets and rebuilds both lists by index. Deleting only sets Deleted and
 * Updated on objects; nothing is removed from the collections here. Every restore path ends in
 * main.Snips.RestoreFrom, then reloads the backup list and calls main.RefreshView.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Windows.Forms;

namespace ClipStock
{
    // ---------------------------------------------------------------------
    // 定型文・タブ編集
    // ---------------------------------------------------------------------
    public class SnippetManagerForm : DqForm
    {
        private readonly MainForm main;
        private ListBox groups, items;
        /// <summary>
        /// Row i of the groups list box shows gList[i]; CurGroup, MoveGroup and DeleteGroup depend
        /// on this alignment, so the two must only be rebuilt together in LoadGroups.
        /// </summary>
        private List<SnippetGroup> gList = new List<SnippetGroup>();
        /// <summary>
        /// Row i of the items list box shows sList[i]; LoadItems keeps this alignment.
        /// </summary>
        private List<Snippet> sList = new List<Snippet>();

        public SnippetManagerForm(MainForm main) : base("定型文の編集", 760, 520)
        {
            this.main = main;
            var gw = Win("タブ", 10, 8, 240, 460);
            groups = At(gw, Dq.List(), 12, 26);
            groups.Size = new Size(214, 300);
            // Changing the tab selection reloads its snippets with the first one selected.
            groups.SelectedIndexChanged += (s, e) => LoadItems();
            Btn(gw, "追加", 12, 334, (s, e) => AddGroup());
            Btn(gw, "名前を変更", 118, 334, (s, e) => RenameGroup());
            Btn(gw, "上へ", 12, 370, (s, e) => MoveGroup(-1));
            Btn(gw, "下へ", 118, 370, (s, e) => MoveGroup(1));
            Btn(gw, "削除", 12, 406, (s, e) => DeleteGroup());

            var iw = Win("定型文", 260, 8, 490, 460);
            items = At(iw, Dq.List(), 12, 26);
            items.Size = new Size(464, 336);
            items.DoubleClick += (s, e) => EditItem();
            items.KeyDown += (s, e) =>
            {
                // Enter or F2 edits the selected snippet, and Delete asks to delete it.
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.F2) EditItem();
                if (e.KeyCode == Keys.Delete) DeleteItem();
            };
            Btn(iw, "追加", 12, 370, (s, e) => AddItem());
            Btn(iw, "編集", 106, 370, (s, e) => EditItem());
            Btn(iw, "上へ", 228, 370, (s, e) => MoveItem(-1));
            Btn(iw, "下へ", 322, 370, (s, e) => MoveItem(1));
            Btn(iw, "削除", 12, 406, (s, e) => DeleteItem());
            Btn(iw, "すべて削除", 106, 406, (s, e) => ClearGroup());

            At(this, Dq.Label("変更はすぐに保存されます（世代バックアップも自動）。", true), 14, 484);
            Btn(this, "閉じる", 650, 478, (s, e) => Close());

            // Selecting index 0 fires SelectedIndexChanged, which fills the snippet list for the
            // first tab.
            LoadGroups(0);
        }

        /// <summary>
        /// Returns null when nothing is selected or the index is outside the cached list, so every
        /// action that reads it checks for null first.
        /// </summary>
        private SnippetGroup CurGroup { get { return groups.SelectedIndex >= 0 && groups.SelectedIndex < gList.Count ? gList[groups.SelectedIndex] : null; } }
        private Snippet CurItem { get { return items.SelectedIndex >= 0 && items.SelectedIndex < sList.Count ? sList[items.SelectedIndex] : null; } }

        private void LoadGroups(int sel)
        {
            // Each row shows the tab name and its snippet count. sel is clamped into range: for
            // example, 5 with three tabs selects index 2. With no tabs nothing is selected and the
            // snippet list is not refilled.
            gList = main.Snips.Db.LiveGroups();
            groups.Items.Clear();
            foreach (var g in gList)
                groups.Items.Add(g.Name + "  (" + main.Snips.Db.LiveSnippets(g.Id).Count + ")");
            if (gList.Count > 0) groups.SelectedIndex = Math.Max(0, Math.Min(sel, gList.Count - 1));
        }

        private void LoadItems() { LoadItems(0); }
        private void LoadItems(int sel)
        {
            items.Items.Clear();
            // With no tab selected, sList becomes empty, so it still matches the cleared list box.
            // Pinned snippets get a ★ prefix.
            sList = CurGroup == null ? new List<Snippet>() : main.Snips.Db.LiveSnippets(CurGroup.Id);
            foreach (var s in sList)
                items.Items.Add((s.Pinned ? "★" : "") + s.DisplayText);
            // AddItem passes int.MaxValue, which clamps to the last row, e.g. Min(MaxValue, 7 - 1)
            // = 6.
            if (sList.Count > 0) items.SelectedIndex = Math.Max(0, Math.Min(sel, sList.Count - 1));
        }

        private void Commit(int gsel, int isel)
        {
            // The data is saved before the lists are rebuilt. LoadGroups fires LoadItems(0)
            // through the selection event, and the LoadItems(isel) call that follows then restores
            // the intended snippet row.
            main.SaveSnippets();
            LoadGroups(gsel);
            LoadItems(isel);
        }

        private void AddGroup()
        {
            var name = Dq.Input(this, "新しいタブ", "タブの名前", "");
            // A null, empty or whitespace-only answer cancels. The stored name is trimmed.
            if (string.IsNullOrEmpty(name) || name.Trim() == "") return;
            var g = new SnippetGroup { Id = Util.NewId(), Name = name.Trim(), Updated = Util.Now() };
            double o = 0;
            // The new tab's Order is one more than the largest Order among live tabs: orders 1, 2
            // and 5 give 6, and no tabs give 1.
            foreach (var x in gList) o = Math.Max(o, x.Order);
            g.Order = o + 1;
            main.Snips.Db.Groups.Add(g);
            // gList still holds the list from before the add, so its Count is one past the old
            // last row. LoadGroups clamps it if needed.
            Commit(gList.Count, 0);
        }

        private void RenameGroup()
        {
            var g = CurGroup;
            if (g == null) return;
            var name = Dq.Input(this, "名前を変更", "タブの名前", g.Name);
            if (string.IsNullOrEmpty(name) || name.Trim() == "") return;
            g.Name = name.Trim();
            g.Updated = Util.Now();
            Commit(groups.SelectedIndex, items.SelectedIndex);
        }

        // 表示順を動かすときは「タブの中の見え方」どおりに動かして、振り直す
        private void MoveGroup(int d)
        {
            int i = groups.SelectedIndex, j = i + d;
            // No selection, moving the first tab up (j = -1) or moving the last tab down (j =
            // Count) does nothing.
            if (i < 0 || j < 0 || j >= gList.Count) return;
            // Every object yielded by Util.Reorder gets a fresh Updated stamp, and the selection
            // then follows the moved tab to j.
            foreach (var x in Util.Reorder(gList, i, j, v => v.Order, (v, n) => v.Order = n))
                x.Updated = Util.Now();
            Commit(j, 0);
        }

        private void DeleteGroup()
        {
            var g = CurGroup;
            if (g == null) return;
            // The last remaining tab cannot be deleted.
            if (gList.Count <= 1) { Dq.Message(this, "タブは最低1つ必要です。"); return; }
            int n = main.Snips.Db.LiveSnippets(g.Id).Count;
            if (!Dq.Confirm(this, "タブ「" + g.Name + "」を削除しますか？\n中の定型文 " + n + " 件も削除されます（バックアップからは戻せます）。")) return;
            long now = Util.Now();
            g.Deleted = true; g.Updated = now;
            // The tab and all its live snippets share one timestamp. The count shown in the prompt
            // was taken before any of them were flagged.
            foreach (var s in main.Snips.Db.LiveSnippets(g.Id)) { s.Deleted = true; s.Updated = now; }
            Commit(0, 0);
        }

        private void AddItem()
        {
            var g = CurGroup;
            if (g == null) return;
            // The new snippet is added to the store only when the dialog returns OK; on cancel it
            // is dropped.
            var s = new Snippet { Id = Util.NewId(), GroupId = g.Id, Body = "" };
            using (var f = new SnippetEditForm(main, s, null))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // Order comes from s.GroupId as it stands after the dialog returns.
                s.Order = main.NextOrder(s.GroupId);
                s.Updated = Util.Now();
                main.Snips.Db.Snippets.Add(s);
            }
            Commit(groups.SelectedIndex, int.MaxValue);
        }

        private void EditItem()
        {
            var s = CurItem;
            if (s == null) return;
            // Commit, and therefore saving, runs only when the dialog returns OK.
            using (var f = new SnippetEditForm(main, s, null))
                if (f.ShowDialog(this) == DialogResult.OK)
                    Commit(groups.SelectedIndex, items.SelectedIndex);
        }

        private void MoveItem(int d)     // ★（固定）の範囲を超えて動かさない
        {
            // Uses the same bounds rule as MoveGroup. The callers pass d as -1 or 1, so only
            // neighbours swap, and comparing the two rows' Pinned values is enough to keep pinned
            // and unpinned snippets apart.
            int i = items.SelectedIndex, j = i + d;
            if (i < 0 || j < 0 || j >= sList.Count) return;
            if (sList[i].Pinned != sList[j].Pinned) return;
            foreach (var x in Util.Reorder(sList, i, j, v => v.Order, (v, n) => v.Order = n))
                x.Updated = Util.Now();
            Commit(groups.SelectedIndex, j);
        }

        private void DeleteItem()
        {
            var s = CurItem;
            if (s == null) return;
            // Text longer than 24 characters is cut for the prompt: a 30-character text shows its
            // first 24 characters followed by "…".
            var t = s.DisplayText.Length > 24 ? s.DisplayText.Substring(0, 24) + "…" : s.DisplayText;
            if (!Dq.Confirm(this, "「" + t + "」を削除しますか？\n削除した定型文はバックアップからのみ戻せます。")) return;
            s.Deleted = true;
            s.Updated = Util.Now();
            Commit(groups.SelectedIndex, items.SelectedIndex);
        }

        private void ClearGroup()
        {
            var g = CurGroup;
            // An empty tab does nothing. The tab itself is kept; only its snippets are flagged.
            if (g == null || sList.Count == 0) return;
            if (!Dq.Confirm(this, "タブ「" + g.Name + "」の定型文 " + sList.Count + " 件を全て削除しますか？\n削除した定型文はバックアップからのみ戻せます。")) return;
            long now = Util.Now();
            foreach (var s in sList) { s.Deleted = true; s.Updated = now; }
            Commit(groups.SelectedIndex, 0);
        }
    }

    // ---------------------------------------------------------------------
    // バックアップと復元
    // ---------------------------------------------------------------------
    public class BackupForm : DqForm
    {
        private readonly MainForm main;
        private ListBox list;
        private Label detail;
        /// <summary>
        /// Full paths in the same order as the rows of list.
        /// </summary>
        private List<string> files = new List<string>();

        public BackupForm(MainForm main) : base("バックアップ・復元", 640, 520)
        {
            this.main = main;
            var w = Win("バックアップ", 10, 8, 620, 460);
            At(w, Dq.Label("定型文は変更のたびに自動で保存され、10分ごとに世代が残ります（最大300世代）。\n保存先の backup フォルダと、このPC（予備）の2か所に残ります。", false), 16, 24);
            list = At(w, Dq.List(), 16, 72);
            list.Size = new Size(586, 250);
            list.SelectedIndexChanged += (s, e) => ShowDetail();
            detail = At(w, Dq.Label("", true), 16, 328);
            detail.AutoSize = false; detail.Size = new Size(586, 40);

            Btn(w, "この時点に戻す", 16, 372, (s, e) => Restore());
            Btn(w, "今すぐバックアップ", 230, 372, (s, e) => {
                var p = main.Snips.ManualBackup(); Reload(); Dq.Message(this, "バックアップしました。\n" + p);
            });
            Btn(w, "ファイルから戻す", 400, 372, (s, e) => RestoreFromFile());
            Btn(w, "フォルダを開く", 16, 410, (s, e) => MainForm.OpenFolder(main.Snips.BackupDir));
            Btn(w, "全データをzipで保存", 200, 410, (s, e) => main.FullBackup());
            Btn(this, "閉じる", 530, 478, (s, e) => Close());
            Reload();
        }

        private void Reload()
        {
            files = main.Snips.ListBackups();
            list.Items.Clear();
            foreach (var f in files)
            {
                // Paths under BackupDir (prefix compared without regard to case) are labelled as
                // the data folder; all others as this PC.
                var where = f.StartsWith(main.Snips.BackupDir, StringComparison.OrdinalIgnoreCase) ? "保存先" : "このPC";
                // The kind comes from the file name: "manual" is checked before "unsaved", and
                // anything else counts as automatic.
                var kind = Path.GetFileName(f).Contains("manual") ? "手動" : Path.GetFileName(f).Contains("unsaved") ? "未保存分" : "自動";
                list.Items.Add(File.GetLastWriteTime(f).ToString("yyyy/MM/dd HH:mm") + "   " + kind + "   " + where);
            }
            // Selecting the first row fires ShowDetail for the newest entry in list order.
            if (files.Count > 0) list.SelectedIndex = 0;
        }

        private void ShowDetail()
        {
            if (list.SelectedIndex < 0) return;
            // The whole file is read on every selection change; a null result is shown as
            // unreadable. SavedBy is appended only when present.
            var db = SnippetStore.ReadFile(files[list.SelectedIndex]);
            if (db == null) { detail.Text = "このファイルは読み込めません（壊れている可能性があります）"; return; }
            detail.Text = "タブ " + db.LiveGroups().Count + " 個 / 定型文 " + db.LiveSnippetCount() + " 件"
                + (string.IsNullOrEmpty(db.SavedBy) ? "" : "  （保存したPC：" + db.SavedBy + "）") + "\r\n" + files[list.SelectedIndex];
        }

        private void Restore() { if (list.SelectedIndex >= 0) DoRestore(files[list.SelectedIndex]); }

        // 全データのzipから定型文だけを戻す（履歴や設定には触れない）
        private void RestoreZip(string file)
        {
            // A unique temp file per call. The finally block deletes it on every exit, including
            // the early returns inside the try.
            string tmp = Path.Combine(Path.GetTempPath(), "ClipStock_restore_" + Util.NewId() + ".json");
            SnippetDb db = null;
            int imgs = 0;
            try
            {
                using (var za = ZipFile.OpenRead(file))
                {
                    // Only this fixed entry path is read as the snippet data; a zip without it is
                    // rejected before anything is written.
                    var je = za.GetEntry("定型文/snippets.json");
                    if (je == null) { Dq.Message(this, "このzipには定型文が入っていません。"); return; }
                    using (var x = je.Open())
                    using (var o = File.Create(tmp)) x.CopyTo(o);
                    db = SnippetStore.ReadFile(tmp);
                    if (db == null) { Dq.Message(this, "zipの中の定型文を読み込めませんでした。"); return; }

                    // The prompt appears only after the snippet JSON has parsed, and images are
                    // copied only after it is confirmed.
                    if (!Dq.Confirm(this, "定型文を「" + Path.GetFileName(file) + "」の状態に戻しますか？\n今の定型文は置き換わります（今の状態もバックアップに残します）。")) return;

                    Directory.CreateDirectory(main.Snips.ImageDir);
                    foreach (var e in za.Entries)
                    {
                        // Only entries under the images folder are taken. e.Name is the last path
                        // segment, and names that fail IsSafeFileName are skipped.
                        if (!e.FullName.StartsWith("定型文/images/")) continue;
                        string name = e.Name;
                        if (!Util.IsSafeFileName(name)) continue;
                        string dst = Path.Combine(main.Snips.ImageDir, name);
                        // Existing images are never overwritten, so imgs counts only newly written
                        // files.
                        if (File.Exists(dst)) continue;
                        using (var x = e.Open())
                        using (var o = File.Create(dst)) x.CopyTo(o);
                        imgs++;
                    }
                }
            }
            catch (Exception ex) { Dq.Message(this, "zipを読み込めませんでした。\n" + ex.Message); return; }
            finally { try { File.Delete(tmp); } catch { } }

            // Reached only after the data has been read and the prompt confirmed.
            main.Snips.RestoreFrom(db);
            Reload();
            main.RefreshView(0);
            Dq.Message(this, "復元しました。定型文 " + main.Snips.Db.LiveSnippetCount() + " 件" + (imgs > 0 ? "、画像 " + imgs + " 枚" : ""));
        }

        private void RestoreFromFile()
        {
            using (var d = new OpenFileDialog())
            {
                d.Filter = "バックアップ (*.json, 全データzip)|*.json;*.zip";
                d.InitialDirectory = main.Snips.BackupDir;
                if (d.ShowDialog(this) == DialogResult.OK) DoRestore(d.FileName);
            }
        }

        private void DoRestore(string file)
        {
            // A .zip extension, in any case, goes to the zip path; every other file is tried as a
            // plain backup.
            if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) { RestoreZip(file); return; }
            var db = SnippetStore.ReadFile(file);
            if (db == null)
            {
                // ClipLauncher の定型文ファイルそのものなら、そのまま読み込める
                try { db = SnippetStore.FromClipLauncher(file); } catch { }
            }
            if (db == null) { Dq.Message(this, "このファイルは読み込めませんでした。"); return; }
            // The prompt names the file by its last-write time rather than its file name.
            if (!Dq.Confirm(this, "定型文を「" + File.GetLastWriteTime(file).ToString("yyyy/MM/dd HH:mm") + "」の状態に戻しますか？\n今の定型文は置き換わります（今の状態もバックアップに残します）。")) return;
            main.Snips.RestoreFrom(db);
            Reload();
            main.RefreshView(0);
            Dq.Message(this, "復元しました。定型文 " + main.Snips.Db.LiveSnippetCount() + " 件");
        }
    }

    // ---------------------------------------------------------------------
    // クリップボードの中身を見る（診断用）
    // ---------------------------------------------------------------------
    public class MonitorForm : DqForm
    {
        private TextBox text;
        private PictureBox pic;
        public MonitorForm() : base("クリップボード監視", 420, 300)
        {
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            StartPosition = FormStartPosition.Manual;
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Placed 440 px from the right and 330 px from the bottom of the primary screen's work
            // area, which leaves a margin around the 420×300 window.
            Location = new Point(wa.Right - 440, wa.Bottom - 330);
            text = Dq.TextBox(400);
            text.Multiline = true; text.ReadOnly = true; text.ScrollBars = ScrollBars.Vertical; text.Dock = DockStyle.Fill;
            pic = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Visible = false, BackColor = Dq.InputBg };
            Controls.Add(text); Controls.Add(pic);
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close only hides the window, so it can be shown again later. Other close
            // reasons, such as application exit, close it normally.
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }   // 閉じずに隠すだけ
            base.OnFormClosing(e);
        }
        /// <summary>
        /// The window appears without taking focus from the active application.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        public void ShowText(string s)
        {
            pic.Visible = false; text.Visible = true;
            // Null shows as empty. CRLF is first turned into LF and then every LF into CRLF, so
            // "a\nb\r\nc" becomes "a\r\nb\r\nc" and the TextBox breaks every line.
            text.Text = (s ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
        }
        public void ShowImage(Image img)
        {
            // The previous image is disposed and the incoming one is copied into a new Bitmap, so
            // the PictureBox never holds the caller's object.
            if (pic.Image != null) pic.Image.Dispose();
            pic.Image = new Bitmap(img);
            text.Visible = false; pic.Visible = true;
        }
    }

    // ---------------------------------------------------------------------
    // 初回設定
    // ---------------------------------------------------------------------
    public class SetupForm : DqForm
    {
        private readonly AppSettings s;
        private DqChoice where, key;
        private TextBox path;
        private CheckBox startup;
        /// <summary>
        /// Null when no drive folder was found, and then the "gdrive" option is never offered.
        /// </summary>
        private readonly string gdrive;

        public SetupForm(AppSettings s) : base("▶こぴぺ はじめての設定", 600, 520)
        {
            this.s = s;
            gdrive = Util.FindGoogleDrive();

            var w = Win("定型文の保存先", 10, 8, 580, 228);
            At(w, Dq.Label("定型文の保存先を選んでください。Googleドライブに置くと、PCが壊れても消えず、\n別のPCでも同じ定型文が使えます（すでにデータがあればそのまま使います）。", false), 16, 24);
            where = At(w, new DqChoice(), 16, 70);
            where.Width = 540;
            // Choice values are "gdrive", "cloud:" plus a folder, "exe" or "custom". Only "custom"
            // leaves the path box as typed.
            if (gdrive != null)
                where.Add("Googleドライブ（おすすめ）  " + Path.Combine(gdrive, "ClipStock"), "gdrive");
            var od = Environment.GetEnvironmentVariable("OneDrive");
            if (!string.IsNullOrEmpty(od) && Directory.Exists(od))
                where.Add("OneDrive  " + Path.Combine(od, "ClipStock"), "cloud:" + Path.Combine(od, "ClipStock"));
            var dbx = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Dropbox");
            if (Directory.Exists(dbx))
                where.Add("Dropbox  " + Path.Combine(dbx, "ClipStock"), "cloud:" + Path.Combine(dbx, "ClipStock"));
            where.Add("このexeと同じフォルダ  " + Path.Combine(Util.ExeDir, "data"), "exe");
            where.Add("自分で選ぶ", "custom");
            path = At(w, Dq.TextBox(420), 16, 70 + where.Height + 6);
            // Browsing fills the path and switches to "custom". The Changed handler does not touch
            // the path for "custom", so the chosen folder stays.
            Btn(w, "参照...", 446, 66 + where.Height + 6, (o, e) => {
                using (var d = new FolderBrowserDialog()) { d.Description = "定型文を保存するフォルダ"; if (d.ShowDialog(this) == DialogResult.OK) { path.Text = d.SelectedPath; where.SelectedValue = "custom"; } }
            });
            where.Changed += (o, e) => {
                // For cloud choices, Substring(6) removes the six-character "cloud:" prefix and
                // keeps the folder path.
                if (where.SelectedValue == "gdrive") path.Text = Path.Combine(gdrive, "ClipStock");
                else if (where.SelectedValue == "exe") path.Text = Path.Combine(Util.ExeDir, "data");
                else if (where.SelectedValue.StartsWith("cloud:")) path.Text = where.SelectedValue.Substring(6);
            };
            where.SelectedIndex = 0;
            if (gdrive == null)
                At(w, Dq.Label("※ Googleドライブ（パソコン版）が見つかりませんでした。入れた後に設定の「データ」から\n　 保存先を変更できます（今の定型文はそのまま引き継がれます）。", true), 16, path.Bottom + 10);
            int wb = 0;
            // The box is sized to its lowest child plus 16 px, because the optional note changes
            // how tall the content is. The key box and the window size below are laid out from
            // this result.
            foreach (Control c in w.Controls) wb = Math.Max(wb, c.Bottom);
            w.Height = wb + 16;

            var kw = Win("呼び出しキー", 10, w.Bottom + 8, 580, 160);
            At(kw, Dq.Label("▶こぴぺ を呼び出すキーを選んでください（あとで設定から変えられます）。", false), 16, 24);
            key = At(kw, new DqChoice(), 16, 52);
            key.Columns = 2;
            key.Width = 540;
            key.Add("Ctrlキーを2回", "double:Ctrl");
            key.Add("Shiftキーを2回", "double:Shift");
            key.Add("Altキーを2回", "double:Alt");
            key.Add("Insertキー", "Insert");
            key.SelectedIndex = 0;
            startup = At(kw, Dq.Check("Windowsの起動時に自動で起動する（タスクトレイに常駐）"), 16, 120);
            startup.Checked = true;
            Btn(this, "この設定ではじめる", 240, kw.Bottom + 14, (o, e) => Done());
            // Cancel sets only DialogResult; the settings object is left untouched.
            Btn(this, "やめる", 480, kw.Bottom + 14, (o, e) => { DialogResult = DialogResult.Cancel; });
            ClientSize = new Size(600, kw.Bottom + 58);
        }

        private void Done()
        {
            // A blank path is refused, and the folder is created first. If either step fails, Done
            // returns and s is unchanged.
            var p = path.Text.Trim();
            if (p == "") { Dq.Message(this, "保存先のフォルダを指定してください。"); return; }
            try { Directory.CreateDirectory(p); }
            catch (Exception ex) { Dq.Message(this, "フォルダを作れませんでした。\n" + ex.Message); return; }
            s.DataDir = p;
            // Any earlier hotkeys are replaced by a list holding only the chosen key.
            s.Hotkeys = new List<string>();
            s.Hotkeys.Add(key.SelectedValue);
            s.StartWithWindows = startup.Checked;
            DialogResult = DialogResult.OK;
        }
    }
}
