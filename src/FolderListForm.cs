/*
 * Shows the .txt files of one folder in a dialog, newest first, and passes the chosen file on. The
 * constructor cleans the folder path, builds the controls, and fills the list once through
 * RefreshList; the refresh button can repeat that. Double-click, Enter and the open button all go
 * through OpenSelected. With a main form, OpenSelected closes the dialog and gives that form the
 * full path; without one, the path goes to Shell.OpenFile. The status label under the list shows
 * counts and error text from every action.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EldaBex
{
    // 列出保存文件夹里的 TXT，双击或「用墨月打开」。
    public class FolderListForm : ThemedDialog
    {
        /// <summary>
        /// When this is null, OpenSelected sends the path to Shell.OpenFile instead of the main
        /// form.
        /// </summary>
        internal MainForm Main;
        private readonly TextBox pathBox;
        private readonly ListBox list;
        private readonly Label info;
        private readonly PillButton open;
        private readonly PillButton copy;
        private readonly PillButton refresh;
        /// <summary>
        /// Cleaned folder path, set once in the constructor and read by both RefreshList and
        /// CopyPath.
        /// </summary>
        private string dir;

        public FolderListForm(string folder, MainForm main)
            : base("保存文件夹", 720, 540)
        {
            Main = main;
            // Null becomes empty, then surrounding whitespace and quote marks are stripped, so a
            // pasted "D:\books" with quotes becomes D:\books. An empty result is later reported by
            // RefreshList as a missing folder.
            dir = (folder ?? "").Trim().Trim(new char[] { '"', '\'' });
            Palette P = Palette.Current;

            Content.BackColor = P.Bg;

            Label hint = UI.Text("这个文件夹里的 TXT", 8.8f, P.Muted, false);
            hint.Location = new Point(24, 8);
            Content.Controls.Add(hint);

            pathBox = new TextBox();
            pathBox.ReadOnly = true;
            pathBox.BorderStyle = BorderStyle.FixedSingle;
            pathBox.BackColor = P.Panel;
            pathBox.ForeColor = P.Fg;
            pathBox.Font = new Font("Consolas", 9f);
            pathBox.SetBounds(24, 30, 560, 28);
            pathBox.Text = dir;
            pathBox.SelectionStart = 0;
            pathBox.SelectionLength = 0;
            Content.Controls.Add(pathBox);

            copy = new PillButton("复制路径", 30);
            copy.AutoWidth = false;
            copy.Subtle = true;
            copy.DrawBorder = true;
            copy.SetBounds(594, 29, 102, 30);
            copy.Click += (s, e) => CopyPath();
            Content.Controls.Add(copy);

            list = new ListBox();
            list.BorderStyle = BorderStyle.FixedSingle;
            list.BackColor = P.Panel;
            list.ForeColor = P.Fg;
            list.Font = new Font("微软雅黑", 10f);
            list.IntegralHeight = false;
            list.SetBounds(24, 72, 672, 332);
            list.DoubleClick += (s, e) => OpenSelected();
            // Enter uses the same open path as double-click, and the key is marked handled.
            list.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { OpenSelected(); e.Handled = true; }
            };
            Content.Controls.Add(list);

            open = new PillButton("用墨月打开", 36);
            open.Accent = true;
            open.AutoWidth = false;
            open.SetBounds(24, 416, 120, 36);
            open.Click += (s, e) => OpenSelected();
            Content.Controls.Add(open);

            refresh = new PillButton("刷新", 36);
            refresh.AutoWidth = false;
            refresh.Subtle = true;
            refresh.DrawBorder = true;
            refresh.SetBounds(156, 416, 82, 36);
            refresh.Click += (s, e) => RefreshList();
            Content.Controls.Add(refresh);

            PillButton close = new PillButton("关闭", 36);
            close.AutoWidth = false;
            close.Subtle = true;
            close.DrawBorder = true;
            close.SetBounds(614, 416, 82, 36);
            close.Click += (s, e) => Close();
            Content.Controls.Add(close);

            info = UI.Text("", 8.8f, P.Muted, false);
            info.AutoSize = false;
            info.SetBounds(24, 464, 672, 26);
            Content.Controls.Add(info);

            // The list is filled before the form is shown, so the first row is already selected
            // when focus reaches the list.
            RefreshList();
            Shown += (s, e) =>
            {
                // Clears any selection in the read-only path box once the dialog is visible, then
                // gives the list keyboard focus so Enter opens the selected top row.
                try { pathBox.SelectionStart = 0; pathBox.SelectionLength = 0; } catch { }
                list.Focus();
            };
        }

        private void RefreshList()
        {
            // BeginUpdate pairs with EndUpdate in the finally block, which also runs on the early
            // return for a missing folder.
            list.BeginUpdate();
            try
            {
                list.Items.Clear();
                // For a null, empty or nonexistent path, the list stays cleared and the open
                // button is disabled.
                if (String.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    info.Text = "文件夹不存在：" + dir;
                    open.Enabled = false;
                    return;
                }
                string[] files = Directory.GetFiles(dir, "*.txt");

                List<FileInfo> infos = new List<FileInfo>();
                foreach (string f in files)
                {
                    // A file whose FileInfo cannot be built is skipped, so it does not fail the
                    // whole listing.
                    try { infos.Add(new FileInfo(f)); }
                    catch { }
                }
                // Comparing b to a sorts descending by last write time, so the most recently
                // written TXT comes first and is the row selected below.
                infos.Sort(delegate(FileInfo a, FileInfo b) { return b.LastWriteTime.CompareTo(a.LastWriteTime); });

                foreach (FileInfo fi in infos)
                    list.Items.Add(new FileRow(fi));

                open.Enabled = list.Items.Count > 0;
                info.Text = infos.Count == 0
                    ? "这个文件夹还没有 TXT。转换完成后会出现在这里。"
                    : "共 " + infos.Count + " 个 TXT · 双击打开，或点「用墨月打开」";
                if (list.Items.Count > 0) list.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // Any failure while listing lands here, and the list keeps whatever was cleared or
                // added before the exception.
                info.Text = "读取文件夹失败：" + ex.Message;
            }
            finally
            {
                list.EndUpdate();
            }
        }

        private void OpenSelected()
        {
            // With no selected row there is nothing to open.
            FileRow row = list.SelectedItem as FileRow;
            if (row == null) return;
            string path = row.Info.FullName;
            if (Main != null)
            {
                // The dialog closes before the main form is asked to open the file.
                Close();
                Main.OpenConvertedBook(path);
            }
            else
            {
                Shell.OpenFile(path);
            }
        }

        private void CopyPath()
        {
            try
            {
                Clipboard.SetText(dir);
                info.Text = "路径已复制：" + dir;
            }
            catch (Exception ex)
            {
                info.Text = "复制失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Wraps a FileInfo so the list can show a formatted line while OpenSelected reads the full
        /// path back from the selected item.
        /// </summary>
        private class FileRow
        {
            public readonly FileInfo Info;
            public FileRow(FileInfo info) { Info = info; }
            public override string ToString()
            {
                string size;
                // Below 1 MiB the size is whole kilobytes, floored but never below 1: 300 bytes
                // shows 1 KB and 5000 bytes shows 4 KB. From 1 MiB up it is megabytes with one
                // decimal, so 1572864 bytes shows 1.5 MB.
                if (Info.Length < 1024L * 1024L)
                    size = (Math.Max(1L, Info.Length / 1024L)).ToString() + " KB";
                else
                    size = (Info.Length / 1024.0 / 1024.0).ToString("0.0") + " MB";
                // The ListBox displays this string for each row, and the time part leaves out the
                // year.
                return Info.Name + "    " + size + "    " + Info.LastWriteTime.ToString("MM-dd HH:mm");
            }
        }
    }
}
