/*
 * Edits one Snippet in place: its tab (group), title, multiline body and an optional image. The
 * constructor fills the controls from the snippet and an optional initial image. The image buttons
 * swap the preview and record what Save should do in newImage and imageRemoved. Save writes the
 * fields back to s and sets DialogResult to OK, leaving persistence to the caller. Ctrl+S and
 * Ctrl+Enter also save.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ClipStock
{
    // 定型文の編集窓
    public class SnippetEditForm : DqForm
    {
        readonly MainForm main;
        readonly Snippet s;
        ComboBox group;
        TextBox title, body;
        PictureBox pic;
        /// <summary>
        /// A newly supplied image waiting to be saved; null means the stored file is kept unless
        /// imageRemoved is set.
        /// </summary>
        Image newImage;
        /// <summary>
        /// Set by the remove button and cleared whenever a new image is loaded.
        /// </summary>
        bool imageRemoved;

        public SnippetEditForm(MainForm main, Snippet s, Image initial) : base("定型文の編集", 560, 520)
        {
            this.main = main; this.s = s;
            var w = Win("定型文", 10, 8, 540, 450);

            At(w, Dq.Label("タブ", false), 16, 26);
            group = At(w, Dq.Combo(200), 110, 22);
            var groups = main.Snips.Db.LiveGroups();
            foreach (var g in groups)
            {
                group.Items.Add(g.Name);
                // Selects the tab that matches the snippet's group; if none matches, the first tab
                // is selected below.
                if (g.Id == s.GroupId) group.SelectedIndex = group.Items.Count - 1;
            }
            if (group.SelectedIndex < 0) group.SelectedIndex = 0;

            At(w, Dq.Label("タイトル", false), 16, 60);
            title = At(w, Dq.TextBox(400), 110, 57);
            title.Text = s.Title ?? "";
            At(w, Dq.Label("空欄なら本文の1行目を一覧に表示します", true), 110, 82);

            At(w, Dq.Label("本文", false), 16, 104);
            body = At(w, Dq.TextBox(506), 16, 126);
            body.Multiline = true;
            // 画像欄を置いても折り返されたときに下が見えるよう、行数を固定して縦スクロールにする
            body.ScrollBars = ScrollBars.Vertical;
            body.Height = 170;
            body.AcceptsReturn = true;
            body.AcceptsTab = true;
            // 編集中の表示も入力画面と同じように改行コードをそろえる
            body.Text = (s.Body ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            At(w, Dq.Label("差し込み：[クリップボード自動挿入]  {date}  {time}  {date:yyyy年M月d日}", true), 16, 300);

            At(w, Dq.Label("画像（入れると本文ではなく画像を貼り付けます）", false), 16, 326);
            pic = At(w, new PictureBox(), 16, 350);
            pic.Size = new Size(140, 84);
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            pic.BorderStyle = BorderStyle.FixedSingle;
            pic.BackColor = Dq.InputBg;
            // The initial image is copied so the preview owns its own bitmap, which is disposed
            // when the form closes.
            if (initial != null) { newImage = new Bitmap(initial); pic.Image = newImage; }
            else if (!string.IsNullOrEmpty(s.ImageFile))
            {
                // If the stored file fails to load, the preview is simply left empty.
                try { pic.Image = MainForm.LoadImage(main.Snips.ImagePath(s.ImageFile)); } catch { }
            }
            Btn(w, "クリップボードから", 170, 350, delegate
            {
                try
                {
                    // The old preview image is disposed only after the new one is in place.
                    if (Clipboard.ContainsImage()) { Image old = pic.Image; newImage = Clipboard.GetImage(); pic.Image = newImage; imageRemoved = false; if (old != null) old.Dispose(); }
                    else Dq.Message(this, "クリップボードに画像がありません。");
                }
                catch { }
            });
            Btn(w, "ファイルから", 170, 386, delegate
            {
                using (var dlg = new OpenFileDialog { Filter = "画像|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp" })
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        try { Image old = pic.Image; newImage = MainForm.LoadImage(dlg.FileName); pic.Image = newImage; imageRemoved = false; if (old != null) old.Dispose(); }
                        catch (Exception ex) { Dq.Message(this, "画像を読み込めませんでした。\n" + ex.Message); }
                    }
                }
            });
            Btn(w, "外す", 360, 386, delegate
            {
                // Clears the preview and marks the image as removed, so Save drops the file
                // reference.
                Image old = pic.Image; newImage = null; pic.Image = null; imageRemoved = true; if (old != null) old.Dispose();
            });

            Btn(this, "保存", 300, 474, delegate { Save(); });
            Btn(this, "キャンセル", 440, 474, delegate { DialogResult = DialogResult.Cancel; });

            Shown += delegate { body.Focus(); body.SelectionStart = body.TextLength; };
            // Disposes whatever the preview holds when the form closes, including an unsaved
            // newImage.
            FormClosed += delegate { if (pic.Image != null) { pic.Image.Dispose(); pic.Image = null; } };
        }

        void Save()
        {
            // Saving is refused only when the body and title are both blank and no image would
            // remain, meaning there is no new image and the stored file is missing or removed.
            if (body.Text.Trim() == "" && newImage == null && (string.IsNullOrEmpty(s.ImageFile) || imageRemoved)
                && title.Text.Trim() == "") { Dq.Message(this, "本文か画像を入れてください。"); return; }
            var groups = main.Snips.Db.LiveGroups();
            // The groups are read again and indexed by the combo position, which assumes
            // LiveGroups returns them in the same order as when the combo was filled. Max guards
            // against -1.
            string gid = groups[Math.Max(0, group.SelectedIndex)].Id;
            if (gid != s.GroupId && s.Order > 0) s.Order = main.NextOrder(gid); // 別タブへ移したら、そのタブの末尾へ回る
            s.GroupId = gid;
            s.Title = title.Text.Trim();
            s.Body = body.Text;
            // A new image is written to storage, and the snippet keeps the file name that
            // SaveSnippetImage returns.
            if (newImage != null) s.ImageFile = main.Snips.SaveSnippetImage(newImage);
            else if (imageRemoved) s.ImageFile = null;
            s.Updated = Util.Now();
            DialogResult = DialogResult.OK;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // These shortcuts save even from the multiline body, where Enter on its own inserts a
            // line break.
            if (keyData == (Keys.S | Keys.Control) || keyData == (Keys.Enter | Keys.Control))
            { Save(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
