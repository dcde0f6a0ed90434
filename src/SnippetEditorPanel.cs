/*
 * Shows one snippet's group, title, body and image for editing. Begin fills the controls from a
 * Snippet and a group list and shows the panel. The Save and Cancel buttons only raise
 * SaveRequested and CancelRequested, while GroupId, TitleText, BodyText, HasImage, NewImage and
 * ImageRemoved expose the edits. NewImage holds an image the panel created, either a copy or a
 * clipboard paste, and SetImage disposes a replaced picture unless it is NewImage; End hides the
 * panel and frees the displayed image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ClipStock
{
    /// <summary>定型文の新規作成・編集パネル</summary>
    public class SnippetEditorPanel : Panel
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr wp, string lp);
        static void Cue(TextBox t, string text)
        {
            // Sent on HandleCreated because the message needs a window handle, and again if the
            // handle is recreated; wParam 1 keeps the cue visible while the box has focus.
            t.HandleCreated += (s, e) => SendMessage(t.Handle, Native.EM_SETCUEBANNER, (IntPtr)1, text);
        }

        public event Action SaveRequested;
        public event Action CancelRequested;
        readonly Label head;
        readonly ComboBox group;
        readonly TextBox title, body;
        readonly PictureBox pic;
        readonly FlatBtn bPasteImg, bRemoveImg, bSave, bCancel;
        readonly Label hint, groupLabel;

        public Snippet Target;
        public bool IsNew;
        public Image NewImage;
        public bool ImageRemoved;
        List<SnippetGroup> groups = new List<SnippetGroup>();

        public SnippetEditorPanel()
        {
            Padding = new Padding(10, 6, 10, 8);
            head = new Label { Font = Theme.BoldFont, AutoSize = false, Height = Theme.Px(22) };
            groupLabel = new Label { Text = Lang.T("入れるタブ"), Font = Theme.SmallFont, AutoSize = true };
            group = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Font = Theme.UiFont };
            title = new TextBox { Font = Theme.UiFont, BorderStyle = BorderStyle.FixedSingle };
            Cue(title, Lang.T("タイトル（空なら本文の1行目を表示）"));
            body = new TextBox { Font = Theme.UiFont, BorderStyle = BorderStyle.FixedSingle, Multiline = true, AcceptsReturn = true, AcceptsTab = true, ScrollBars = ScrollBars.Vertical };
            Cue(body, Lang.T("本文"));
            hint = new Label { Font = Theme.SmallFont, AutoSize = false, Height = Theme.Px(30),
                Text = Lang.T("差し込み：[クリップボード自動挿入]  {date}  {time}\nCtrl+Enter で保存 ／ Esc で取り消し") };
            pic = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(Theme.Px(64), Theme.Px(44)), BorderStyle = BorderStyle.FixedSingle };
            bPasteImg = new FlatBtn(Lang.T("画像を貼る")); bPasteImg.Click += (s, e) => PasteImage();
            // The picture box is cleared before NewImage is disposed so it never holds a disposed
            // image, and ImageRemoved records the removal.
            bRemoveImg = new FlatBtn(Lang.T("画像を外す")); bRemoveImg.Click += (s, e) => { SetImage(null); if (NewImage != null) { NewImage.Dispose(); NewImage = null; } ImageRemoved = true; };
            bSave = new FlatBtn(Lang.T("保存")) { Checked = true, Width = Theme.Px(70) }; bSave.Click += (s, e) => { if (SaveRequested != null) SaveRequested(); };
            bCancel = new FlatBtn(Lang.T("キャンセル")); bCancel.Click += (s, e) => { if (CancelRequested != null) CancelRequested(); };
            Controls.AddRange(new Control[] { head, groupLabel, group, title, body, hint, pic, bPasteImg, bRemoveImg, bSave, bCancel });
            Resize += (s, e) => DoLayout();
        }

        void DoLayout()
        {
            // Top rows stack downward from Padding.Top, while the buttons, image row and hint
            // stack upward from the bottom. The body fills the gap between, never less than 40
            // pixels tall, and all widths derive from w, which is at least 120.
            int x = Padding.Left, w = Math.Max(120, ClientSize.Width - Padding.Horizontal);
            int y = Padding.Top;
            head.SetBounds(x, y, w, Theme.Px(22)); y += Theme.Px(24);
            groupLabel.Location = new Point(x, y + 4);
            group.SetBounds(x + groupLabel.Width + 6, y, Math.Max(80, w - groupLabel.Width - 6), Theme.Px(22));
            y += Theme.Px(28);
            title.SetBounds(x, y, w, Theme.Px(24));
            y += Theme.Px(30);
            int bottom = ClientSize.Height - Padding.Bottom;
            bSave.Location = new Point(x + w - bSave.Width, bottom - bSave.Height);
            bCancel.Location = new Point(bSave.Left - bCancel.Width - 6, bottom - bCancel.Height);
            int imgTop = bottom - bSave.Height - 8 - pic.Height - 2;
            pic.Location = new Point(x, imgTop);
            bPasteImg.Location = new Point(x + pic.Width + 8, imgTop + 1);
            bRemoveImg.Location = new Point(x + pic.Width + 8, imgTop + bPasteImg.Height + 3);
            hint.SetBounds(x, imgTop - hint.Height - 4, w, hint.Height);
            body.SetBounds(x, y, w, Math.Max(40, imgTop - hint.Height - 8 - y));
        }

        public void ApplyTheme()
        {
            BackColor = Theme.Back;
            head.ForeColor = Theme.Text;
            groupLabel.ForeColor = Theme.SubText;
            hint.ForeColor = Theme.SubText;
            foreach (var t in new Control[] { title, body, group })
            {
                // Input boxes use a fixed dark gray in the dark theme and white otherwise.
                t.BackColor = Theme.Dark ? Color.FromArgb(44, 44, 46) : Color.White;
                t.ForeColor = Theme.Text;
            }
            pic.BackColor = Theme.Header;
            foreach (Control c in Controls) c.Invalidate();
        }

        public void Begin(Snippet s, bool isNew, Image initialImage, List<SnippetGroup> gs, string imagePath)
        {
            Target = s; IsNew = isNew; ImageRemoved = false;
            groups = gs;
            head.Text = isNew ? Lang.T("新しい定型文") : Lang.T("定型文を編集");
            group.Items.Clear();
            int sel = 0;
            for (int i = 0; i < gs.Count; i++)
            {
                group.Items.Add(gs[i].Name);
                // Selects the group matching the snippet's GroupId, else the first one; -1 leaves
                // nothing selected when the list is empty.
                if (gs[i].Id == s.GroupId) sel = i;
            }
            group.SelectedIndex = gs.Count > 0 ? sel : -1;
            title.Text = s.Title ?? "";
            // A multiline TextBox breaks lines only at CRLF, so bare LF is converted first.
            body.Text = (s.Body ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            if (NewImage != null) { NewImage.Dispose(); NewImage = null; }
            // initialImage wins over imagePath and is copied into a new Bitmap the panel owns,
            // leaving the caller's image untouched; a file that fails to load shows no image.
            if (initialImage != null) { NewImage = new Bitmap(initialImage); SetImage(NewImage); }
            else if (imagePath != null)
            {
                try { SetImage(MainForm.LoadImage(imagePath)); }
                catch { SetImage(null); }
            }
            else SetImage(null);
            ApplyTheme();
            DoLayout();
            Visible = true;
            // Deferred with BeginInvoke so the focus and the caret at the end apply after the
            // panel is shown and laid out.
            BeginInvoke((Action)(() => { body.Focus(); body.SelectionStart = body.TextLength; }));
        }

        void SetImage(Image img)
        {
            // NewImage is spared because that field still refers to it; any other displayed image
            // is freed when replaced.
            if (pic.Image != null && pic.Image != NewImage) pic.Image.Dispose();
            pic.Image = img;
        }

        void PasteImage()
        {
            try
            {
                if (!Clipboard.ContainsImage()) { hint.Text = Lang.T("クリップボードに画像がありません"); return; }
                // If the old NewImage is displayed, SetImage below disposes it, so it is disposed
                // here only when not shown; either way it is freed once.
                if (NewImage != null && pic.Image != NewImage) NewImage.Dispose();
                NewImage = Clipboard.GetImage();
                SetImage(NewImage);
                // A pasted image undoes an earlier removal.
                ImageRemoved = false;
            }
            catch { }
        }

        /// <summary>
        /// Null when nothing is selected or the index is past the stored group list.
        /// </summary>
        public string GroupId => group.SelectedIndex >= 0 && group.SelectedIndex < groups.Count ? groups[group.SelectedIndex].Id : null;
        public string TitleText => title.Text.Trim();
        public string BodyText => body.Text;
        public bool HasImage => pic.Image != null;

        public void End()
        {
            Visible = false;
            // The image is detached before disposal. NewImage is only cleared, and when it was the
            // displayed image it is the one just disposed.
            if (pic.Image != null) { var im = pic.Image; pic.Image = null; im.Dispose(); }
            NewImage = null;
            Target = null;
        }
    }
}
