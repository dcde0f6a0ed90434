/*
 * Edits one snippet in place: its tab, title, body and an optional image. Changes are written to
 * the Snippet only on save. An image passed in, pasted from the clipboard or loaded from a file
 * becomes newImage and is saved as a new file. An image already stored is only previewed and stays
 * linked unless removed. Each swap disposes the image shown before, and closing the form disposes
 * whatever is left.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ClipStock {
	public class SnippetEditForm : DqForm {
		private readonly MainForm main;
		private readonly Snippet s;
		private ComboBox group;
		private TextBox title, body;
		private PictureBox pic;
		private Image newImage;     // 新しく入れた画像（外すと null）
		private bool imageRemoved;

		public SnippetEditForm(MainForm main, Snippet s, Image initial) : base(Lang.T("定型文の編集"), 560, 520) {
			this.main = main; this.s = s;
			DqWindow w = Win(Lang.T("定型文"), 10, 8, 540, 450);

			At(w, Dq.Label(Lang.T("タブ"), false), 16, 26);
			group = At(w, Dq.Combo(200), 110, 22);
			List<SnippetGroup> groups = main.Snips.Db.LiveGroups();
			foreach (SnippetGroup g in groups) {
				group.Items.Add(g.Name);
				// Combo entries follow the order of LiveGroups. Save maps the selected index back
				// through a fresh LiveGroups call, so both calls must return the same order.
				if (g.Id == s.GroupId) group.SelectedIndex = group.Items.Count - 1;
			}
			if (group.SelectedIndex < 0) group.SelectedIndex = 0;

			At(w, Dq.Label(Lang.T("タイトル"), false), 16, 60);
			title = At(w, Dq.TextBox(400), 110, 57);
			title.Text = s.Title ?? "";
			At(w, Dq.Label(Lang.T("空欄なら本文の1行目を一覧に表示します"), true), 110, 82);

			At(w, Dq.Label(Lang.T("本文"), false), 16, 104);
			body = At(w, Dq.TextBox(506), 16, 126);
			body.Multiline = true; body.ScrollBars = ScrollBars.Vertical; body.Height = 170;
			body.AcceptsReturn = true; body.AcceptsTab = true;
			// Turns any mix of line endings into CRLF for the text box, so a\nb\r\nc becomes
			// a\r\nb\r\nc.
			body.Text = (s.Body ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");

			At(w, Dq.Label(Lang.T("差し込み：[クリップボード自動挿入]  {date}  {time}  {date:yyyy年M月d日}"), true), 16, 300);

			// 画像
			At(w, Dq.Label(Lang.T("画像（入れると本文ではなく画像を貼り付けます）"), false), 16, 326);
			pic = At(w, new PictureBox(), 16, 350);
			pic.Size = new Size(140, 84);
			pic.SizeMode = PictureBoxSizeMode.Zoom;
			pic.BorderStyle = BorderStyle.FixedSingle;
			pic.BackColor = Dq.InputBg;
			// Copies the passed image so the form owns, and may dispose, its own bitmap.
			if (initial != null) { newImage = new Bitmap(initial); pic.Image = newImage; }
			else if (!string.IsNullOrEmpty(s.ImageFile)) {
				try { pic.Image = MainForm.LoadImage(main.Snips.ImagePath(s.ImageFile)); } catch { }
			}
			Btn(w, Lang.T("クリップボードから"), 170, 350, delegate {
				try {
					if (Clipboard.ContainsImage()) { Image old = pic.Image; newImage = Clipboard.GetImage(); pic.Image = newImage; imageRemoved = false; if (old != null) old.Dispose(); }
					else Dq.Message(this, Lang.T("クリップボードに画像がありません。"));
				} catch { }
			});
			Btn(w, Lang.T("ファイルから"), 170, 386, delegate {
				using (OpenFileDialog dlg = new OpenFileDialog()) {
					dlg.Filter = Lang.T("画像|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp");
					if (dlg.ShowDialog(this) == DialogResult.OK) {
						try { Image old = pic.Image; newImage = MainForm.LoadImage(dlg.FileName); pic.Image = newImage; imageRemoved = false; if (old != null) old.Dispose(); }
						catch (Exception ex) { Dq.Message(this, Lang.T("画像を読み込めませんでした。\n") + ex.Message); }
					}
				}
			});
			Btn(w, Lang.T("外す"), 360, 386, delegate {
				Image old = pic.Image; newImage = null; pic.Image = null; imageRemoved = true; if (old != null) old.Dispose();
			});

			Btn(this, Lang.T("保存"), 300, 474, delegate { Save(); });
			Btn(this, Lang.T("キャンセル"), 440, 474, delegate { DialogResult = DialogResult.Cancel; });

			Shown += delegate { body.Focus(); body.SelectionStart = body.TextLength; };
			FormClosed += delegate { if (pic.Image != null) { pic.Image.Dispose(); pic.Image = null; } };
		}
		private void Save() {
			// Refuses to save only when the body, the image and the title are all empty. A kept
			// stored image counts as content unless it was removed.
			if (body.Text.Trim() == "" && newImage == null && (string.IsNullOrEmpty(s.ImageFile) || imageRemoved)) {
				if (title.Text.Trim() == "") { Dq.Message(this, Lang.T("本文か画像を入れてください。")); return; }
			}
			List<SnippetGroup> groups = main.Snips.Db.LiveGroups();
			string gid = groups[Math.Max(0, group.SelectedIndex)].Id;
			// Only snippets with a positive Order are moved to the end of the new tab.
			if (gid != s.GroupId && s.Order > 0) s.Order = main.NextOrder(gid); // 別のタブに移したら、そのタブの一番下へ
			s.GroupId = gid;
			s.Title = title.Text.Trim();
			s.Body = body.Text;
			// A new image replaces the stored file reference; otherwise the reference is kept
			// unless the image was removed.
			if (newImage != null) s.ImageFile = main.Snips.SaveSnippetImage(newImage);
			else if (imageRemoved) s.ImageFile = null;
			s.Updated = Util.Now();
			DialogResult = DialogResult.OK;
		}
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
			// Handled here, before the multiline body, which accepts Return, can take Ctrl+Enter.
			if (keyData == (Keys.Control | Keys.S) || keyData == (Keys.Control | Keys.Enter)) { Save(); return true; }
			return base.ProcessCmdKey(ref msg, keyData);
		}
	}
}
