/*
 * Two themed dialogs: a read-only help page and a bookshelf of books read before. The help dialog
 * builds its text by appending headings and paragraphs to one RichTextBox, styling each piece
 * through the empty selection at the end of the text. The bookshelf filters the LibraryData passed
 * in into an owner-drawn list and enables Open, Remove and Folder only while a book is selected.
 * It hands the chosen path back through SelectedPath with DialogResult.OK. Removing a book changes
 * that shared library and saves it at once, and importing goes through BookStore and then rebuilds
 * the list.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace EldaBex {
    public class HelpForm : ThemedDialog {
        public HelpForm() : base("快捷键与使用说明", 780, 700) {
            Palette p = Palette.Current;

            RichTextBox rtb = new RichTextBox();
            rtb.BorderStyle = BorderStyle.None; rtb.ReadOnly = true; rtb.DetectUrls = false;
            rtb.BackColor = p.Bg; rtb.ForeColor = p.Fg;
            rtb.Font = new Font("微软雅黑", 9.5f);
            rtb.SetBounds(30, 12, 720, 566);
            rtb.WordWrap = true;

            // Order matters here: each Head or Body call appends after the text already there, so
            // the sections appear in exactly this sequence.
            Head(rtb, "打开文件");
            Body(rtb, "· 把 .txt 文件拖进窗口，或按 Ctrl+O 选择文件\n" +
                       "· 书架（Ctrl+L）可以回到任何一本读过的书，并自动恢复上次进度\n" +
                       "· 自动识别 UTF-8 / UTF-8 BOM / GBK / GB18030 / UTF-16；如果仍乱码，可在「⋯」菜单里按指定编码重新打开\n");

            Head(rtb, "阅读与排版");
            Body(rtb, "  PageDown / PageUp / 空格        翻页\n" +
                       "  Alt + ← / →                    上一章 / 下一章\n" +
                       "  Ctrl + 鼠标滚轮                调整字号\n" +
                       "  Ctrl + = / Ctrl + -            调整字号\n" +
                       "  Ctrl + 0                       恢复 17 pt\n" +
                       "  Ctrl + G                       跳到指定百分比\n" +
                       "  Ctrl + E                       只读 / 编辑切换\n" +
                       "  F11                             极简模式（Esc 退出）\n" +
                       "  双击标题栏                      最大化 / 还原，拖动可移动窗口\n" +
                       "  右键正文                        复制、搜索、书签、朗读、设置\n");

            Head(rtb, "搜索与书签");
            Body(rtb, "  Ctrl + F      全书搜索（支持正则、上一处 / 下一处、点击结果跳转）\n" +
                       "  Ctrl + B      把当前进度或选中的文字存为书签\n" +
                       "  Ctrl + D      打开目录（显示每章字数和进度）\n");

            Head(rtb, "摸鱼模式");
            Body(rtb, "  Alt + W       老板键：窗口和任务栏图标瞬间消失，再按恢复\n" +
                       "  Alt + Z       伪装成一张「统计表.xlsx」，按 Esc 或 Alt+Z 回来\n" +
                       "  Alt + Q       退出程序（以上三项都可以在设置里改成别的键）\n" +
                       "  设置里还可以开启「鼠标离开后自动隐藏」\n");

            Head(rtb, "阅读统计");
            Body(rtb, "  状态栏实时显示本章 / 全书字数、今日时长、阅读速度；\n" +
                       "  点右上角「统计」查看最近 7 天柱状图、连续阅读天数和每日目标完成度。\n" +
                       "  只有窗口在前台并正在阅读时才计时，不会虚增。\n");

            Head(rtb, "数据与备份");
            Body(rtb, "  设置、书架、书签、阅读统计保存在程序目录的 data 文件夹；\n" +
                       "  如果程序目录不可写，会自动改用 %AppData%\\EldaBex。\n" +
                       "  所有文件都是普通 XML，可以直接备份或迁移。\n");

            Head(rtb, "联系我们");
            Body(rtb, "  邮箱（可复制）：feedback@reader.example\n" +
                       "  遇到问题、想定制功能，或者只是想反馈一句，都可以发邮件。\n");

            Head(rtb, "制作");
            Body(rtb, "  示例科技有限公司 · 制作组\n");

            // Select(0, 0) moves the caret back to the start after the appends left it at the end,
            // and TabStop false keeps Tab focus off the text.
            Content.Controls.Add(rtb); rtb.Select(0, 0); rtb.TabStop = false;
            rtb.ScrollBars = RichTextBoxScrollBars.ForcedVertical;
            // If applying the dark scrollbar theme throws, the error is swallowed and the box
            // keeps its default look.
            try { Native.SetWindowTheme(rtb.Handle, "DarkMode_Explorer", null); } catch { }

            PillButton close = new PillButton("关闭", 36); close.Accent = true; close.AutoWidth = false;
            close.SetBounds(664, 590, 86, 36);
            close.Click += delegate { Close(); };
            Content.Controls.Add(close);
        }

        /// <summary>
        /// Puts an empty selection at the end so the font and colour apply to the text AppendText
        /// adds next. Headings get bold 10.5 pt in the accent colour, two leading spaces and a
        /// CRLF.
        /// </summary>
        void Head(RichTextBox rtb, string text) {
            rtb.SelectionStart = rtb.TextLength; rtb.SelectionLength = 0;
            rtb.SelectionFont = new Font("微软雅黑", 10.5f, FontStyle.Bold);
            rtb.SelectionColor = Palette.Current.Accent;
            rtb.AppendText("  " + text + "\r\n");
        }
        /// <summary>
        /// Uses the same end-of-text selection trick in regular 9.5 pt foreground colour. The text
        /// is appended as given, so any indentation comes from the caller's strings.
        /// </summary>
        void Body(RichTextBox rtb, string text) {
            rtb.SelectionStart = rtb.TextLength; rtb.SelectionLength = 0;
            rtb.SelectionFont = new Font("微软雅黑", 9.5f, FontStyle.Regular);
            rtb.SelectionColor = Palette.Current.Fg;
            rtb.AppendText(text + "\r\n");
        }
    }
    public class LibraryForm : ThemedDialog {
        /// <summary>
        /// Set only by OpenSelected, right before DialogResult becomes OK. It stays null when the
        /// dialog is closed any other way.
        /// </summary>
        public string SelectedPath;
        /// <summary>
        /// Shared with the caller, not copied: RemoveSelected and ImportBooks change its Books list
        /// directly.
        /// </summary>
        LibraryData lib;
        ListBox list;
        TextBox search;
        Label info;
        PillButton btnOpen, btnRemove, btnFolder, btnImport;
        /// <summary>
        /// Owned by the form and reused on every row paint; they are disposed in Dispose.
        /// </summary>
        readonly Font fTitle = new Font("微软雅黑", 10.5f, FontStyle.Bold);
        readonly Font fSub = new Font("微软雅黑", 9f);
        readonly Font fPercent = new Font("微软雅黑", 10f, FontStyle.Bold);

        public LibraryForm(LibraryData l) : base("书架", 820, 580) {
            lib = l;
            Palette p = Palette.Current;

            Label tip = UI.Text("最近阅读 · 打开后会自动回到上次的进度", 9f, p.Muted, false);
            tip.Location = new Point(26, 8); Content.Controls.Add(tip);

            list = new ListBox();
            // Every row is painted by ListDrawItem at a fixed 72 px height, with a title line and
            // a subtitle line.
            list.DrawMode = DrawMode.OwnerDrawFixed; list.ItemHeight = 72;
            list.BorderStyle = BorderStyle.None; list.BackColor = p.Panel; list.ForeColor = p.Fg;
            // Keeps the list at its exact bounds instead of shrinking it to a whole number of
            // rows.
            list.IntegralHeight = false;

            search = new TextBox(); search.BorderStyle = BorderStyle.FixedSingle;
            search.BackColor = p.Panel; search.ForeColor = p.Fg; search.Font = new Font("微软雅黑", 10f);
            search.SetBounds(24, 34, 520, 30);
            // Every keystroke rebuilds the filtered list, which also resets the selection to the
            // first match.
            search.TextChanged += delegate { RefreshList(); };
            Content.Controls.Add(search);
            // Passes the hint string to the search box's native handle through a window message.
            Native.SendMessageString(search.Handle, 0x1501, new IntPtr(1), "搜索书名 / 文件名…");

            list.SetBounds(24, 74, 772, 342);
            list.DrawItem += ListDrawItem;
            list.SelectedIndexChanged += delegate { UpdateButtons(); };
            list.DoubleClick += delegate { OpenSelected(); };
            // Enter opens and Delete removes the selected book; Handled stops the key from being
            // processed further.
            list.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Return) { OpenSelected(); e.Handled = true; }
                else if (e.KeyCode == Keys.Delete) { RemoveSelected(); e.Handled = true; }
            };
            Content.Controls.Add(list);

            info = UI.Text("", 8.5f, p.Muted, false);
            info.AutoSize = false;
            info.SetBounds(26, 422, 560, 22);
            Content.Controls.Add(info);

            btnOpen = new PillButton("打开", 36); btnOpen.Accent = true; btnOpen.AutoWidth = false;
            btnOpen.SetBounds(510, 466, 90, 36); btnOpen.Click += delegate { OpenSelected(); };
            Content.Controls.Add(btnOpen);
            btnRemove = new PillButton("从列表移除", 36); btnRemove.Subtle = true; btnRemove.DrawBorder = true; btnRemove.AutoWidth = false;
            btnRemove.SetBounds(608, 466, 104, 36); btnRemove.Click += delegate { RemoveSelected(); };
            Content.Controls.Add(btnRemove);
            btnImport = new PillButton("导入 TXT", 36); btnImport.Accent = true; btnImport.AutoWidth = false;
            btnImport.SetBounds(24, 466, 96, 36);
            btnImport.Click += delegate { ImportBooks(); };
            Content.Controls.Add(btnImport);
            btnFolder = new PillButton("所在文件夹", 36); btnFolder.Subtle = true; btnFolder.DrawBorder = true; btnFolder.AutoWidth = false;
            btnFolder.SetBounds(132, 466, 104, 36); btnFolder.Click += delegate { OpenFolder(); };
            Content.Controls.Add(btnFolder);
            PillButton close = new PillButton("关闭", 36); close.Subtle = true; close.AutoWidth = false;
            close.SetBounds(712, 466, 84, 36); close.Click += delegate { Close(); };
            Content.Controls.Add(close);

            // The first fill also sets the info line and the button states.
            RefreshList();
        }

        protected override void Dispose(bool disposing) {
            // Each font is disposed in its own try, so a failure on one does not skip the others.
            if (disposing) { try { fTitle.Dispose(); } catch { } try { fSub.Dispose(); } catch { } try { fPercent.Dispose(); } catch { } }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Rebuilds the list from lib.Books in stored order. An empty query shows every book;
        /// otherwise a book stays if the query is a case-insensitive substring of its title or of
        /// its full path. For example, "sword" keeps a book at D:\books\Sword.txt whatever its
        /// title.
        /// </summary>
        void RefreshList() {
            list.BeginUpdate();
            try {
                list.Items.Clear();
                // Guards against a call made before the search box exists.
                string q = search == null ? "" : search.Text.Trim();
                foreach (BookRecord b in lib.Books) {
                    if (q.Length > 0) {
                        // Uses the same title fallback as the row painter: the file name without
                        // extension when Title is empty.
                        string t = string.IsNullOrEmpty(b.Title) ? Path.GetFileNameWithoutExtension(b.Path) : b.Title;
                        if (t.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0 && b.Path.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    }
                    list.Items.Add(b);
                }
            } finally { list.EndUpdate(); }
            // Setting the index raises SelectedIndexChanged. Callers that want a different row
            // selected must set it after this method returns.
            if (list.Items.Count > 0) list.SelectedIndex = 0;
            string q2 = search == null ? "" : search.Text.Trim();
            // There are three cases. With no books a hint is shown; with a query both counts
            // appear, such as 12 books with 3 matches giving "共 12 本 · 匹配 3 本"; otherwise only the
            // total is shown.
            if (lib.Books.Count == 0) info.Text = "还没有阅读记录 —— 打开一本 TXT，它就会出现在这里。";
            else if (q2.Length > 0) info.Text = "共 " + lib.Books.Count + " 本 · 匹配 " + list.Items.Count + " 本";
            else info.Text = "共 " + lib.Books.Count + " 本书";
            UpdateButtons();
        }

        void UpdateButtons() {
            // Import and Close stay enabled either way; only the three buttons that need a book
            // follow the selection.
            bool has = list.SelectedItem is BookRecord;
            btnOpen.Enabled = has; btnRemove.Enabled = has; btnFolder.Enabled = has;
        }

        void ListDrawItem(object sender, DrawItemEventArgs e) {
            // An owner-drawn list can ask to paint index -1, for example when it is empty, so
            // out-of-range indexes are ignored.
            if (e.Index < 0 || e.Index >= list.Items.Count) return;
            Palette p = Palette.Current;
            BookRecord b = (BookRecord)list.Items[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush br = new SolidBrush(selected ? p.Hover : p.Panel)) e.Graphics.FillRectangle(br, e.Bounds);
            // Read once per paint. It decides the dot colour, which subtitle is shown and whether
            // the percentage is drawn.
            bool exists = b.FileExists;
            using (SolidBrush ab = new SolidBrush(exists ? p.Accent : Color.FromArgb(170, 90, 90)))
                e.Graphics.FillEllipse(ab, e.Bounds.X + 14, e.Bounds.Y + 22, 8, 8);
            string title = string.IsNullOrEmpty(b.Title) ? Path.GetFileNameWithoutExtension(b.Path) : b.Title;
            // The title is cut to 40 characters and then ellipsised to the width minus 200 px,
            // leaving room on the right for the percentage.
            TextRenderer.DrawText(e.Graphics, TextTools.Truncate(title, 40), fTitle,
                new Rectangle(e.Bounds.X + 34, e.Bounds.Y + 9, e.Bounds.Width - 200, 24),
                p.Fg, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // For a book whose file is missing, the subtitle shows the stored path instead of
            // progress, word count and last-read time.
            string sub = exists
                ? "进度 " + b.Percent.ToString("0.0") + "% · " + TextTools.FormatWords(b.Words) + " 字 · " + Ago(b.LastRead)
                : "文件不存在或已移动 · " + b.Path;
            TextRenderer.DrawText(e.Graphics, TextTools.Truncate(sub, 74), fSub,
                new Rectangle(e.Bounds.X + 34, e.Bounds.Y + 36, e.Bounds.Width - 60, 18),
                exists ? p.Muted : Color.FromArgb(200, 110, 96), TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (exists) {
                // Right-aligned in a 72 px box that starts 90 px from the row's right edge; it is
                // brighter when the row is selected.
                TextRenderer.DrawText(e.Graphics, b.Percent.ToString("0.0") + "%", fPercent,
                    new Rectangle(e.Bounds.Right - 90, e.Bounds.Y + 20, 72, 24),
                    selected ? p.Fg : p.Muted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Buckets the elapsed time, truncating toward zero. For example, 2.9 hours gives "2 小时前",
        /// 45 days gives the yyyy-MM-dd date, and a future time gives a negative span and "刚刚".
        /// </summary>
        static string Ago(DateTime t) {
            TimeSpan d = DateTime.Now - t;
            if (d.TotalMinutes < 1) return "刚刚";
            if (d.TotalHours < 1) return (int)d.TotalMinutes + " 分钟前";
            if (d.TotalDays < 1) return (int)d.TotalHours + " 小时前";
            if (d.TotalDays < 30) return (int)d.TotalDays + " 天前";
            return t.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Lets the user pick several files, and returns early on cancel. Any exception from the
        /// import is shown in a message box, and the finally block restores the cursor.
        /// </summary>
        void ImportBooks() {
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Title = "导入小说到书库";
                dlg.Filter = "TXT 文本|*.txt|所有文件|*.*";
                dlg.Multiselect = true;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try {
                    Cursor = Cursors.WaitCursor;
                    int imported = BookStore.ImportMany(lib, dlg.FileNames);
                    RefreshList();
                    if (list.Items.Count > 0) list.SelectedIndex = 0;
                    // This is written after RefreshList, because that call replaces the info text
                    // with the plain total.
                    info.Text = "已导入 " + imported + " 本 · 共 " + lib.Books.Count + " 本书";
                } catch (Exception ex) {
                    MessageBox.Show(this, "导入失败：" + ex.Message, "墨月", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } finally { Cursor = Cursors.Default; }
            }
        }

        void OpenSelected() {
            BookRecord b = list.SelectedItem as BookRecord;
            if (b == null) return;
            // Checks the disk now rather than the cached FileExists. If the file is missing, the
            // dialog stays open and SelectedPath is left unset.
            if (!File.Exists(b.Path)) { MessageBox.Show(this, "文件已经不在原来的位置：\n" + b.Path + "\n\n可以先用「打开文件」重新选择它。", "墨月", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            SelectedPath = b.Path;
            DialogResult = DialogResult.OK;
            Close();
        }

        void RemoveSelected() {
            BookRecord b = list.SelectedItem as BookRecord;
            if (b == null) return;
            // The old index is remembered so the selection lands on the row that moved up. If the
            // last row was removed, it lands on the new last row: removing index 4 of 5 rows gives
            // Math.Min(4, 3) = 3.
            int idx = list.SelectedIndex;
            // Only the library record is removed; the file on disk is not touched.
            lib.Books.Remove(b); RefreshList();
            if (list.Items.Count > 0) list.SelectedIndex = Math.Min(idx, list.Items.Count - 1);
            // Saves right away, so the removal persists even if the dialog is later cancelled.
            Store.SaveLibrary(lib);
        }

        void OpenFolder() {
            BookRecord b = list.SelectedItem as BookRecord;
            if (b == null) return;
            try {
                // Opens the folder only when it still exists. Any error is swallowed, so the click
                // then does nothing.
                if (Directory.Exists(Path.GetDirectoryName(b.Path))) Shell.OpenFolder(Path.GetDirectoryName(b.Path));
            } catch { }
        }
    }
}
