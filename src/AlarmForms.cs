/*
 * Builds the borderless dark windows for the alarm feature, plus a static helper that copies text
 * files into a books folder under the data directory. AlarmSetupForm extends ThemedDialog and
 * edits a copy of the settings: it hands back Result with DialogResult.OK, or leaves with Cancel.
 * AlarmPopupForm shows a time and a message, and raises SnoozeRequested just before closing. Both
 * window kinds are dragged the same way: they release mouse capture and send WM_NCLBUTTONDOWN with
 * HTCAPTION, so the system runs the move. BookStore.ImportMany passes each file through Import,
 * which removes content duplicates by SHA-1 and renames on name clashes, then records new books
 * and saves the library once.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EldaBex
{
    // 闹钟提示弹窗：深底、细边框、左侧一根强调色竖线。
    public class AlarmPopupForm : Form
    {
        /// <summary>
        /// Raised only by the snooze button, just before the popup closes; nothing in this class
        /// re-arms the alarm, so that is up to subscribers.
        /// </summary>
        public event EventHandler SnoozeRequested;
        private readonly string alarmTime;

        public AlarmPopupForm(string time, string message)
        {
            // A null or empty time falls back to the current clock time in HH:mm format.
            this.alarmTime = string.IsNullOrEmpty(time) ? DateTime.Now.ToString("HH:mm") : time;
            this.FormBorderStyle = FormBorderStyle.None;
            // Manual start position is needed so the Location computed below is used instead of a
            // default placement.
            this.StartPosition = FormStartPosition.Manual;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.ClientSize = new Size(350, 164);
            this.BackColor = Palette.Current.Bg;
            this.ForeColor = Palette.Current.Fg;
            this.DoubleBuffered = true;
            // KeyPreview lets the form's KeyDown see Esc and Enter even while one of the pill
            // buttons has focus.
            this.KeyPreview = true;
            this.Cursor = Cursors.Default;

            var workArea = Screen.PrimaryScreen.WorkingArea;
            // Anchors the popup to the bottom-right of the primary screen's working area, with a
            // 24px margin. For example, a 1920×1040 working area and a 350×164 borderless window
            // give x = 1920−350−24 = 1546 and y = 1040−164−24 = 852.
            this.Location = new Point(workArea.Right - this.Width - 24, workArea.Bottom - this.Height - 24);

            var kicker = UI.Text("闹钟", 9f, Palette.Current.Accent, true);
            kicker.Location = new Point(22, 16);
            this.Controls.Add(kicker);

            var clock = UI.Text(this.alarmTime, 25f, Palette.Current.Fg, true);
            // Replaces whatever font UI.Text assigned with an explicit 25pt bold face for the
            // large clock digits.
            clock.Font = new Font("微软雅黑", 25f, FontStyle.Bold, GraphicsUnit.Point);
            clock.Location = new Point(20, 36);
            this.Controls.Add(clock);

            var body = UI.Text(string.IsNullOrEmpty(message) ? "时间到了，起来喝口水。" : message, 9f, Palette.Current.Fg, false);
            // With AutoSize off, the message wraps inside the fixed 306×34 box set below rather
            // than growing the label.
            body.AutoSize = false;
            body.SetBounds(22, 78, 306, 34);
            this.Controls.Add(body);

            var close = new PillButton("知道了", 32);
            close.Accent = true;
            close.AutoWidth = false;
            close.SetBounds(22, 118, 100, 32);
            close.Click += (s, e) => this.Close();
            this.Controls.Add(close);

            var snooze = new PillButton("5 分钟后再提醒", 32);
            snooze.Subtle = true;
            snooze.DrawBorder = true;
            snooze.AutoWidth = false;
            snooze.SetBounds(132, 118, 190, 32);
            // The event fires before Close, so subscribers get the popup while it is still open.
            snooze.Click += (s, e) =>
            {
                if (SnoozeRequested != null) SnoozeRequested(this, EventArgs.Empty);
                this.Close();
            };
            this.Controls.Add(snooze);

            this.Paint += (s, e) =>
            {
                // The border is drawn at Width−1/Height−1 so the 1px pen stays inside the client
                // area. The 3px accent strip painted afterwards covers the border's left edge.
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var p = new Pen(Palette.Current.Border))
                    e.Graphics.DrawRectangle(p, 0, 0, this.Width - 1, this.Height - 1);
                using (var accent = new SolidBrush(Palette.Current.Accent))
                    e.Graphics.FillRectangle(accent, 0, 0, 3, this.Height);
            };
            this.MouseDown += (s, e) =>
            {
                // Only left-button presses on the form background start a drag; child labels and
                // buttons receive their own mouse events instead.
                if (e.Button != MouseButtons.Left) return;
                Native.ReleaseCapture();
                Native.SendMessage(this.Handle, Win.WM_NCLBUTTONDOWN, (IntPtr)Win.HTCAPTION, IntPtr.Zero);
            };
            this.KeyDown += (s, e) =>
            {
                // Enter and Esc both dismiss the popup like the 知道了 button; neither raises
                // SnoozeRequested.
                if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return)
                {
                    e.Handled = true;
                    this.Close();
                }
            };
        }
    }

    // 通用深色对话框：自绘标题条 + 药丸按钮
    public class ThemedDialog : Form
    {
        /// <summary>
        /// Header is a fixed 50px strip across the top, and Content fills the rest; subclasses
        /// place their controls inside Content.
        /// </summary>
        protected Panel Header;
        public Panel Content;
        protected Label TitleText;
        protected PillButton CloseButton;
        private bool dragging;
        private Point dragStart;
        /// <summary>
        /// When set, Esc no longer closes the dialog; the ✕ button and code-driven Close still
        /// work.
        /// </summary>
        public bool SuppressEscape;

        public ThemedDialog(string title, int width, int height)
        {
            var pal = Palette.Current;
            this.Text = title;
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ShowInTaskbar = false;
            this.BackColor = pal.Bg;
            this.ForeColor = pal.Fg;
            this.Font = new Font("微软雅黑", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            this.ClientSize = new Size(width, height);
            this.DoubleBuffered = true;
            this.KeyPreview = true;
            this.Padding = new Padding(1);
            // The icon comes from the running executable; any failure is ignored because the
            // dialog works without one.
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            Header = new Panel();
            Header.SetBounds(0, 0, width, 50);
            Header.BackColor = pal.Bg;
            Header.MouseDown += HeaderMouseDown;
            Header.MouseMove += HeaderMouseMove;
            Header.MouseUp += HeaderMouseUp;
            this.Controls.Add(Header);

            TitleText = new Label();
            TitleText.AutoSize = false;
            TitleText.Text = title;
            TitleText.Font = new Font("微软雅黑", 11.5f, FontStyle.Bold);
            TitleText.ForeColor = pal.Fg;
            // Leaves about 90px on the right for the close button, with a floor of 120px; a width
            // of 430 gives a 340px-wide title.
            TitleText.SetBounds(20, 0, Math.Max(120, width - 90), 50);
            TitleText.TextAlign = ContentAlignment.MiddleLeft;
            // The title label covers most of the header, so it needs the same drag handlers or
            // clicks on the title would not move the window.
            TitleText.MouseDown += HeaderMouseDown;
            TitleText.MouseMove += HeaderMouseMove;
            TitleText.MouseUp += HeaderMouseUp;
            Header.Controls.Add(TitleText);

            CloseButton = new PillButton("✕", 28);
            CloseButton.Subtle = true;
            CloseButton.Danger = true;
            CloseButton.AutoWidth = false;
            CloseButton.Width = 30;
            CloseButton.Radius = 14;
            CloseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // For width 430 the button sits at x = 390 and is 30 wide, ending 10px from the edge.
            // The Top|Right anchor and OnResize keep it there when the dialog resizes.
            CloseButton.Location = new Point(width - 40, 11);
            CloseButton.Click += (s, e) => this.Close();
            Header.Controls.Add(CloseButton);

            Content = new Panel();
            Content.SetBounds(0, 50, width, height - 50);
            Content.BackColor = pal.Bg;
            Content.Padding = new Padding(0);
            this.Controls.Add(Content);
            this.Controls.Add(Header);

            this.KeyDown += (s, e) =>
            {
                // Because KeyPreview is on, Esc closes the dialog even while a TextBox in Content
                // has focus.
                if (!SuppressEscape && e.KeyCode == Keys.Escape)
                {
                    e.Handled = true;
                    this.Close();
                }
            };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs only once the window handle exists, because the corner request needs the native
            // handle.
            Native.TryRoundCorners(this.Handle);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Setting ClientSize in the constructor triggers OnResize before Header and Content
            // exist, so this guard prevents a null dereference.
            if (Header == null || Content == null) return;
            Header.SetBounds(0, 0, this.ClientSize.Width, 50);
            // Content height is clamped at 0 so a window shorter than the 50px header does not get
            // a negative height.
            Content.SetBounds(0, 50, this.ClientSize.Width, Math.Max(0, this.ClientSize.Height - 50));
            if (CloseButton != null) CloseButton.Left = this.ClientSize.Width - 40;
        }

        private void HeaderMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            dragging = true;
            dragStart = e.Location;
            // 拖拽时转交给顶层窗口。
            IntPtr handle = this.Handle;
            // When the dialog is embedded as a non-top-level control, the drag message goes to the
            // hosting form, so the whole host window moves.
            if (!this.TopLevel)
            {
                Form owner = this.ParentForm ?? this.FindForm();
                if (owner != null && !owner.IsDisposed) handle = owner.Handle;
            }
            Native.ReleaseCapture();
            Native.SendMessage(handle, Win.WM_NCLBUTTONDOWN, (IntPtr)Win.HTCAPTION, IntPtr.Zero);
        }

        private void HeaderMouseMove(object sender, MouseEventArgs e)
        {
        }

        private void HeaderMouseUp(object sender, MouseEventArgs e)
        {
            dragging = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var p = new Pen(Palette.Current.Border))
                e.Graphics.DrawRectangle(p, 0, 0, this.Width - 1, this.Height - 1);
        }
    }

    // 闹钟设置对话框
    public class AlarmSetupForm : ThemedDialog
    {
        /// <summary>
        /// Edits are made to a Clone of the passed settings, or to fresh defaults when null;
        /// callers read Result after an OK result.
        /// </summary>
        public AppSettings Result;
        private TextBox timeInput, messageInput;
        private CheckBox enabled;
        private Label hint;

        public AlarmSetupForm(AppSettings settings)
            : base("闹钟", 430, 320)
        {
            Result = (settings ?? new AppSettings()).Clone();
            var pal = Palette.Current;
            Content.BackColor = pal.Bg;

            var timeLabel = UI.Text("时间（24 小时制）", 9f, pal.Muted, false);
            timeLabel.Location = new Point(30, 20);
            Content.Controls.Add(timeLabel);
            timeInput = new TextBox();
            timeInput.BorderStyle = BorderStyle.FixedSingle;
            timeInput.BackColor = pal.Panel;
            timeInput.ForeColor = pal.Fg;
            timeInput.Font = new Font("微软雅黑", 11f, FontStyle.Regular, GraphicsUnit.Point);
            // An empty stored time shows 07:30 as a starting value.
            timeInput.Text = string.IsNullOrEmpty(Result.AlarmTime) ? "07:30" : Result.AlarmTime;
            timeInput.SetBounds(30, 44, 120, 30);
            Content.Controls.Add(timeInput);

            var messageLabel = UI.Text("提示文字", 9f, pal.Muted, false);
            messageLabel.Location = new Point(30, 88);
            Content.Controls.Add(messageLabel);
            messageInput = new TextBox();
            messageInput.BorderStyle = BorderStyle.FixedSingle;
            messageInput.BackColor = pal.Panel;
            messageInput.ForeColor = pal.Fg;
            messageInput.Font = new Font("微软雅黑", 9.5f, FontStyle.Regular);
            messageInput.Text = string.IsNullOrEmpty(Result.AlarmMessage) ? "时间到了，起来喝口水。" : Result.AlarmMessage;
            messageInput.SetBounds(30, 112, 370, 30);
            Content.Controls.Add(messageInput);

            enabled = new CheckBox();
            enabled.Text = "启用闹钟";
            enabled.Checked = Result.AlarmEnabled;
            enabled.FlatStyle = FlatStyle.Flat;
            enabled.BackColor = pal.Bg;
            enabled.ForeColor = pal.Fg;
            enabled.Font = new Font("微软雅黑", 9.5f, FontStyle.Regular);
            enabled.SetBounds(30, 158, 160, 26);
            Content.Controls.Add(enabled);

            hint = UI.Text("到点后会在屏幕右下角弹出一个小提示；隐藏到托盘时用托盘气泡提醒。", 8.2f, pal.Muted, false);
            hint.AutoSize = false;
            hint.SetBounds(30, 190, 370, 22);
            Content.Controls.Add(hint);

            var off = new PillButton("关闭闹钟", 34);
            off.Subtle = true;
            off.DrawBorder = true;
            off.AutoWidth = false;
            off.SetBounds(30, 220, 120, 34);
            // Turning the alarm off skips time validation and keeps the cloned time and message.
            // It still returns OK so the caller applies the disabled flag.
            off.Click += delegate { Result.AlarmEnabled = false; this.DialogResult = DialogResult.OK; this.Close(); };
            Content.Controls.Add(off);

            var saveBtn = new PillButton("保存", 34);
            saveBtn.Accent = true;
            saveBtn.AutoWidth = false;
            saveBtn.SetBounds(320, 220, 80, 34);
            // Save may leave the dialog open when the time is invalid; no DialogResult is set in
            // that case.
            saveBtn.Click += delegate { Save(); };
            Content.Controls.Add(saveBtn);

            var cancelBtn = new PillButton("取消", 34);
            cancelBtn.Subtle = true;
            cancelBtn.DrawBorder = true;
            cancelBtn.AutoWidth = false;
            cancelBtn.SetBounds(228, 220, 80, 34);
            cancelBtn.Click += delegate { this.DialogResult = DialogResult.Cancel; this.Close(); };
            Content.Controls.Add(cancelBtn);

            // Focus is given on Shown because controls cannot take focus before the form is
            // visible. Selecting all lets the user type over the old time.
            this.Shown += delegate { timeInput.Focus(); timeInput.SelectAll(); };
        }

        private void Save()
        {
            string normalized;
            if (!TryParseTime(timeInput.Text, out normalized))
            {
                // The hint label is reused as the error line, and its text and red colour stay
                // that way for the rest of the dialog's life.
                hint.Text = "时间格式：07:30（24 小时制）";
                hint.ForeColor = Color.FromArgb(200, 100, 90);
                return;
            }
            Result.AlarmTime = normalized;
            string msg = messageInput.Text == null ? "" : messageInput.Text.Trim();
            // A blank or whitespace-only message is saved as the default reminder text, never as
            // an empty string.
            Result.AlarmMessage = msg.Length == 0 ? "时间到了，起来喝口水。" : msg;
            Result.AlarmEnabled = enabled.Checked;
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Trims the input and turns a full-width colon into ':'. It accepts a 1–2 digit 24-hour
        /// hour and exactly two minute digits under the invariant culture, then returns two-digit
        /// HH:mm. For example, " 7：05 " becomes "7:05", which normalizes to "07:05". Inputs such as
        /// "24:00" or "7:5" return false with normalized left as "".
        /// </summary>
        public static bool TryParseTime(string text, out string normalized)
        {
            normalized = "";
            string t = (text == null ? "" : text.Trim()).Replace('：', ':');
            if (t.Length == 0) return false;
            string[] formats = { "H:mm", "HH:mm" };
            DateTime dt;
            if (!DateTime.TryParseExact(t, formats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out dt)) return false;
            normalized = dt.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }
    }

    /// <summary>
    /// Stores books in a folder recomputed from Paths.DataDir on each access, so it follows any
    /// change to the data directory.
    /// </summary>
    public static class BookStore
    {
        // 书架：完成「导入」操作的书原样复制到这里，避免再到处找文件。
        public static string BooksDir { get { return System.IO.Path.Combine(Paths.DataDir, "books"); } }

        // 文件是否已经住在书架里。
        public static bool IsInsideBooks(string path)
        {
            try
            {
                // Both paths are made absolute, and the root gets a trailing separator so a
                // sibling such as "books2\x.txt" does not count as inside "books". The check
                // ignores case, and any path error returns false.
                string full = System.IO.Path.GetFullPath(path);
                string root = System.IO.Path.GetFullPath(BooksDir);
                if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) root += System.IO.Path.DirectorySeparatorChar;
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // 文件是否位于数据目录内。
        public static bool IsInsideData(string path)
        {
            try
            {
                string full = System.IO.Path.GetFullPath(path);
                string root = System.IO.Path.GetFullPath(Paths.DataDir);
                if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) root += System.IO.Path.DirectorySeparatorChar;
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // 把一本书复制进书架，返回它在书架里的路径。
        // 同名不同内容会自动改名（"书名 (2).txt"），同内容的文件直接指向已有的那份。
        public static string Import(string path, out bool copied)
        {
            copied = false;
            // Missing files, paths already on the shelf and failures below all return a path
            // without copying. In the first and last cases this is the caller's original path.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return path;
            if (IsInsideBooks(path)) return System.IO.Path.GetFullPath(path);
            try
            {
                System.IO.Directory.CreateDirectory(BooksDir);
                string name = SafeName(System.IO.Path.GetFileNameWithoutExtension(path));
                string hash = HashFile(path);
                // An empty hash means the file could not be read, so duplicate detection is
                // skipped and a copy is attempted anyway.
                if (hash.Length > 0)
                {
                    // Every .txt on the shelf is hashed on each import, and the first identical
                    // file is returned with copied left false.
                    foreach (var existing in System.IO.Directory.GetFiles(BooksDir, "*.txt"))
                        if (HashFile(existing) == hash) return existing;
                }
                // The copy always gets a .txt extension, whatever the source extension. If
                // "name.txt" exists the loop tries "name (2).txt", then "(3)", and so on until a
                // free name is found.
                string target = System.IO.Path.Combine(BooksDir, name + ".txt");
                int n = 2;
                while (System.IO.File.Exists(target))
                {
                    target = System.IO.Path.Combine(BooksDir, name + " (" + n + ").txt");
                    n++;
                }
                System.IO.File.Copy(path, target, false);
                copied = true;
                return target;
            }
            catch { return path; }
        }

        // 把新文件记进书架，返回新增条数。
        public static int ImportMany(LibraryData lib, string[] files)
        {
            if (files == null || files.Length == 0) return 0;
            int added = 0;
            foreach (var raw in files)
            {
                // Missing entries are skipped silently and do not count toward the returned
                // number.
                if (string.IsNullOrEmpty(raw) || !System.IO.File.Exists(raw)) continue;
                bool copied;
                string dest = Import(raw, out copied);
                // If Import failed, dest is the original path, which may still be recorded. Files
                // whose resulting path is already in the library are not added again.
                if (lib.Find(dest) != null) continue;
                var rec = BuildRecord(dest);
                lib.Touch(rec);
                added++;
            }
            // The library is saved once after the loop, even when nothing was added.
            Store.SaveLibrary(lib);
            return added;
        }

        public static BookRecord BuildRecord(string path)
        {
            var rec = new BookRecord();
            rec.Path = path;
            rec.Title = System.IO.Path.GetFileNameWithoutExtension(path);
            // Size stays at its default if the file cannot be inspected.
            try { rec.Size = new System.IO.FileInfo(path).Length; } catch { }
            try
            {
                System.Text.Encoding enc;
                string note;
                string text = TextTools.ReadText(path, null, out enc, out note);
                // Counts and the first chapter title are filled in only when ReadText reports no
                // note and returns text; otherwise those fields keep their defaults.
                if (string.IsNullOrEmpty(note) && text.Length > 0)
                {
                    rec.Chars = TextTools.CountVisibleChars(text);
                    rec.Words = TextTools.CountWords(text, 0, text.Length);
                    var chapters = TextTools.ParseChapters(text);
                    rec.ChapterTitle = chapters.Count > 0 ? chapters[0].Title : "";
                }
            }
            catch { }
            // A newly built record starts at position 0 and 0 percent, and is stamped as read now.
            rec.Index = 0;
            rec.Percent = 0;
            rec.LastRead = DateTime.Now;
            return rec;
        }

        private static string SafeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "未命名";
            // Each character that is invalid in file names becomes '_'. Trailing dots are removed,
            // and names are cut to 80 characters. For example, "a:b." gives "a_b", and a name that
            // ends up empty gives "未命名".
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            name = name.Trim().TrimEnd('.');
            if (name.Length > 80) name = name.Substring(0, 80).Trim();
            return name.Length == 0 ? "未命名" : name;
        }

        private static string HashFile(string path)
        {
            try
            {
                using (var fs = System.IO.File.OpenRead(path))
                using (var sha = System.Security.Cryptography.SHA1.Create())
                {
                    // The SHA-1 digest is written as lowercase hex, giving 40 characters. Any read
                    // failure yields "" instead of an exception.
                    byte[] data = sha.ComputeHash(fs);
                    var sb = new System.Text.StringBuilder(data.Length * 2);
                    foreach (byte b in data) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
            catch { return ""; }
        }
    }
}
