/*
 * Handles mouse and keyboard input for the borderless main window, and loads text files into the
 * reader. Moving and resizing work by sending WM_NCLBUTTONDOWN or by answering WM_NCHITTEST with
 * the HT* codes, so Windows runs its own move and size loops. Wheel input arrives through the
 * message filter, and keys arrive through ProcessCmdKey. OpenBook reads the file, may import it,
 * and restores the saved position from the matching library record. It splits large texts into
 * segments, loads one segment into the reader at a time, and then scrolls. The helpers at the end
 * convert between a global index into bookText and a local reader index by adding or subtracting
 * viewStart, and they keep lastPos and stableIndex in step.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace EldaBex
{
    public partial class MainForm : Form, IMessageFilter
    {
        // ---------------------------------------------------- 摸鱼式拖动（无边框窗口）
        private void TitleMouseDown(object sender, MouseEventArgs e)
        {
            // Only the left button starts a drag. Capture is released first because the control
            // that got the mouse-down still holds it, and the caption message would not start a
            // move while it does.
            if (e.Button != MouseButtons.Left) return;
            Native.ReleaseCapture();
            // Sending the HTCAPTION hit code makes the window manager run its normal move loop for
            // a window that has no title bar.
            Native.SendMessage(Handle, Win.WM_NCLBUTTONDOWN, new IntPtr(Win.HTCAPTION), IntPtr.Zero);
        }

        /// <summary>
        /// Any state other than Maximized, Minimized included, becomes Maximized.
        /// </summary>
        private void ToggleMaximize()
        {
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        // ---------------------------------------------------- 滚轮转发：阅读区域内滚轮直接滚动文字
        public bool PreFilterMessage(ref Message m)
        {
            // Returning false lets the message go on to normal dispatch. The filter acts only on
            // wheel messages, and only while a book is shown in a visible reader and disguise mode
            // is off.
            if (m.Msg != Win.WM_MOUSEWHEEL || !hasBook || disguiseMode || reader == null || !reader.Visible) return false;
            long lp = m.LParam.ToInt64();
            // LParam holds screen coordinates as signed 16-bit halves. The short casts keep
            // negative values, such as 0xFFF6 becoming -10 on a monitor left of the primary one.
            Point sp = new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF));
            // The point is tested in textHost client coordinates against reader.Bounds, so the
            // wheel is taken only over the reader's area.
            Point cp = textHost.PointToClient(sp);
            if (!reader.Bounds.Contains(cp)) return false;
            if (!S.ReadOnly && reader.Focused) return false;     // 编辑模式下让 richtextbox 自行处理滚轮
            // The high word of WParam is the signed wheel delta. It is positive when the wheel
            // turns away from the user.
            int delta = (short)((long)m.WParam >> 16);
            // Ctrl+wheel changes the font by one point per message, whatever the size of the
            // delta. Returning true swallows the message so the reader does not scroll as well.
            if ((ModifierKeys & Keys.Control) == Keys.Control) { ZoomFont(delta > 0 ? 1 : -1); return true; }
            ScrollByWheel(delta);
            return true;
        }

        private void ReaderMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            Point cp = PointToClient(Cursor.Position);
            // The test uses the form's client coordinates, because the reader can reach the window
            // edges and would otherwise take clicks meant for resizing. This band is 7 px, while
            // HitTestEdge uses 6 px outside compact mode.
            int edge = 7;
            bool left = cp.X <= edge, right = cp.X >= ClientSize.Width - edge;
            bool top = cp.Y <= edge, bottom = cp.Y >= ClientSize.Height - edge;
            // Zero means the click is in no edge band. Corners are tested before sides, so a point
            // near two edges resizes diagonally.
            int ht = 0;
            if (left && top) ht = Win.HTTOPLEFT;
            else if (right && top) ht = Win.HTTOPRIGHT;
            else if (left && bottom) ht = Win.HTBOTTOMLEFT;
            else if (right && bottom) ht = Win.HTBOTTOMRIGHT;
            else if (left) ht = Win.HTLEFT;
            else if (right) ht = Win.HTRIGHT;
            else if (top) ht = Win.HTTOP;
            else if (bottom) ht = Win.HTBOTTOM;
            // Starts the system size loop for that edge, in the same way the title drag starts a
            // move.
            if (ht != 0)
            {
                Native.ReleaseCapture();
                Native.SendMessage(Handle, Win.WM_NCLBUTTONDOWN, new IntPtr(ht), IntPtr.Zero);
                return;
            }
            // In edit mode the click is left to the reader so that dragging selects text.
            if (!S.ReadOnly) return;
            bool alt = (ModifierKeys & Keys.Alt) == Keys.Alt;
            // Alt+drag, or any drag in compact mode when S.CompactDrag is set, moves the window.
            if (alt || (compactMode && S.CompactDrag))
            {
                // Focus is cleared in both branches so keys reach the form. Space paging in
                // ProcessCmdKey depends on ActiveControl being null or the read-only reader.
                ActiveControl = null;
                Native.ReleaseCapture();
                Native.SendMessage(Handle, Win.WM_NCLBUTTONDOWN, new IntPtr(Win.HTCAPTION), IntPtr.Zero);
            }
            else
            {
                ActiveControl = null;
            }
        }

        // ---------------------------------------------------- 四边 / 四角热区缩放
        private bool HandleEdgeMessage(ref Message m)
        {
            // Returning a sizing hit code, and skipping base.WndProc, makes the borderless edges
            // act like a sizing frame.
            if (m.Msg == Win.WM_NCHITTEST)
            {
                int ht = HitTestEdge(m.LParam.ToInt64());
                if (ht != 0) { m.Result = new IntPtr(ht); return true; }
            }
            else if (m.Msg == Win.WM_SETCURSOR)
            {
                // For WM_SETCURSOR, the low word of LParam is the hit-test code that was returned
                // earlier, so the edge bands get the matching sizing cursor.
                int hc = (int)(m.LParam.ToInt64() & 0xFFFF);
                Cursor cur = CursorForHit(hc);
                if (cur != null) { Cursor.Current = cur; return true; }
            }
            return false;
        }

        private int HitTestEdge(long lParam)
        {
            // Edge resizing applies only to a visible, borderless window in the Normal state. A
            // return of 0 leaves the message to default handling.
            if (FormBorderStyle != FormBorderStyle.None || WindowState != FormWindowState.Normal || !Visible) return 0;
            // LParam is unpacked the same way as in PreFilterMessage so negative multi-monitor
            // coordinates survive.
            int sx = (short)(lParam & 0xFFFF), sy = (short)((lParam >> 16) & 0xFFFF);
            return HitTestEdge(PointToClient(new Point(sx, sy)));
        }

        private int HitTestEdge(Point c)
        {
            // Compact mode widens the grab band by one pixel.
            int band = compactMode ? 7 : 6;
            bool left = c.X <= band, right = c.X >= ClientSize.Width - band;
            bool top = c.Y <= band, bottom = c.Y >= ClientSize.Height - band;
            if (left && top) return Win.HTTOPLEFT;
            if (right && top) return Win.HTTOPRIGHT;
            if (left && bottom) return Win.HTBOTTOMLEFT;
            if (right && bottom) return Win.HTBOTTOMRIGHT;
            if (left) return Win.HTLEFT;
            if (right) return Win.HTRIGHT;
            if (top) return Win.HTTOP;
            if (bottom) return Win.HTBOTTOM;
            return 0;
        }

        /// <summary>
        /// Returns null for every other code, 0 included, which tells the callers to leave the
        /// cursor alone.
        /// </summary>
        private static Cursor CursorForHit(int ht)
        {
            if (ht == Win.HTLEFT || ht == Win.HTRIGHT) return Cursors.SizeWE;
            if (ht == Win.HTTOP || ht == Win.HTBOTTOM) return Cursors.SizeNS;
            if (ht == Win.HTTOPLEFT || ht == Win.HTBOTTOMRIGHT) return Cursors.SizeNWSE;
            if (ht == Win.HTTOPRIGHT || ht == Win.HTBOTTOMLEFT) return Cursors.SizeNESW;
            return null;
        }

        /// <summary>
        /// Used from child controls' mouse events, so the sizing cursor also shows over controls
        /// that cover the edge bands.
        /// </summary>
        private void UpdateResizeCursor()
        {
            int ht = HitTestEdge(PointToClient(Cursor.Position));
            Cursor cur = CursorForHit(ht);
            // Assigns only when the cursor differs, which avoids resetting it on every mouse move.
            if (cur != null) { if (Cursor.Current != cur) Cursor.Current = cur; return; }
            Cursor current = Cursor.Current;
            // Outside the bands, only the four sizing cursors are reset. Other cursors, such as
            // the wait cursor or an I-beam, are left as they are.
            if (current == Cursors.SizeWE || current == Cursors.SizeNS || current == Cursors.SizeNWSE || current == Cursors.SizeNESW)
                Cursor.Current = Cursors.Default;
        }

        private void WireResizeCursor(Control c)
        {
            if (c == null) return;
            // The handlers are anonymous delegates and are never removed, so each call adds one
            // more pair.
            c.MouseMove += delegate { UpdateResizeCursor(); };
            c.MouseLeave += delegate { UpdateResizeCursor(); };
        }

        // ---------------------------------------------------- 消息分发
        protected override void WndProc(ref Message m)
        {
            // Closing the window hides it instead, unless allowExit has been set. The IsDisposed
            // check lets close messages pass once teardown has begun.
            if (m.Msg == Win.WM_CLOSE && !allowExit && !IsDisposed)
            {
                HideMainOnly();
                return;
            }
            // This application-defined message number brings the window back from the tray.
            if (m.Msg == 0x8001) { ShowFromTray(); return; }
            // WParam carries the id of the registered global hotkey.
            if (m.Msg == Win.WM_HOTKEY) { HandleHotkey(m.WParam.ToInt32()); return; }
            // Edge messages are answered before base.WndProc so that the sizing codes are not
            // overwritten.
            if (HandleEdgeMessage(ref m)) return;
            base.WndProc(ref m);
        }

        // ---------------------------------------------------- 拖放打开 TXT
        private void FormDragEnter(object sender, DragEventArgs e)
        {
            try
            {
                // Only the first dropped file decides the effect, and the drop is accepted only if
                // that file passes IsTextFile. Any exception while reading the drag data leaves
                // the effect at None.
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                    if (files != null && files.Length > 0 && IsTextFile(files[0]))
                    {
                        e.Effect = DragDropEffects.Copy;
                        return;
                    }
                }
            }
            catch { }
            e.Effect = DragDropEffects.None;
        }

        private void FormDragDrop(object sender, DragEventArgs e)
        {
            try
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    string f = files[0];
                    // OpenBook is queued with BeginInvoke, so the drop handler returns before the
                    // possibly slow load begins. The wait cursor is reset in finally even if the
                    // load throws.
                    BeginInvoke((Action)delegate
                    {
                        try { Cursor = Cursors.WaitCursor; OpenBook(f, null); }
                        finally { Cursor = Cursors.Default; }
                    });
                }
            }
            catch { }
        }

        internal static bool IsTextFile(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // Files with no extension also count as text.
            return ext == ".txt" || ext == ".log" || ext == ".md" || ext == ".text" || ext == "";
        }

        // ---------------------------------------------------- 键盘快捷键
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            bool ctrl = (keyData & Keys.Control) == Keys.Control;
            bool alt = (keyData & Keys.Alt) == Keys.Alt;
            bool shift = (keyData & Keys.Shift) == Keys.Shift;

            // User-configured hotkeys are checked before the built-in keys, so they win on
            // conflicts. For example, an exit hotkey set to Ctrl+O exits instead of opening a
            // file.
            if (MatchesHotkey(keyData, S.ExitHotkey)) { ExitApp(); return true; }
            if (MatchesHotkey(keyData, S.BossHotkey)) { ToggleBoss(); return true; }
            if (MatchesHotkey(keyData, S.DisguiseHotkey)) { SetDisguise(!disguiseMode); return true; }

            // Leaving resize mode with a bare Esc reapplies the stealth state and confirms that
            // the size was kept.
            if (resizeMode && !ctrl && !alt && key == Keys.Escape) { resizeMode = false; ApplyStealth(); ShowToast("窗口大小已保存"); return true; }
            // Esc：依次退出伪装、极简，或关闭侧栏
            if (!menuOpen && !ctrl && !alt && key == Keys.Escape)
            {
                if (disguiseMode) { SetDisguise(false); return true; }
                // The auto-scroll toast tells the reader that Esc stops it.
                if (autoTimer.Enabled) { ToggleAutoScroll(); return true; }
                if (minimalMode) { SetMinimal(false); return true; }
                if (sidePanel != null && sidePanel.Visible) { CloseSide(); return true; }
            }
            // Checks that do not test shift also fire with Shift held. Ctrl+Shift+O, for example,
            // still opens a file.
            if (ctrl && shift && !alt && key == Keys.M) { ToggleCompact(); return true; }
            if (ctrl && alt && !shift && key == Keys.R) { ToggleResizeMode(); return true; }
            if (ctrl && alt && !shift && key == Keys.T) { ShowWebConvert(); return true; }
            if (ctrl && alt && !shift && key == Keys.V) { ShowStudy(); return true; }
            if (alt && !ctrl && !shift && key == Keys.S) { ToggleStudyOverlay(); return true; }
            if (ctrl && !alt && key == Keys.O) { OpenFileDialog(); return true; }
            if (ctrl && !alt && key == Keys.F) { ExpandForPanel(2); return true; }
            if (ctrl && !alt && key == Keys.B) { AddBookmark(); return true; }
            if (ctrl && !alt && key == Keys.D) { ExpandForPanel(0); return true; }
            // Ctrl+F1 is caught here. Plain F1 and Shift+F1 reach the later check.
            if (ctrl && !alt && key == Keys.F1) { ShowHelp(); return true; }
            if (ctrl && !alt && key == Keys.S) { ExportCsv(); return true; }
            if (ctrl && !alt && (key == Keys.Oemcomma || key == Keys.OemPeriod)) { ShowSettings(); return true; }
            if (ctrl && !alt && (key == Keys.Add || key == Keys.Oemplus)) { ZoomFont(1); return true; }
            if (ctrl && !alt && (key == Keys.Subtract || key == Keys.OemMinus)) { ZoomFont(-1); return true; }
            // Ctrl+0 resets the size to 15 pt in compact mode and to 17 pt otherwise. SetFontSize
            // applies its own limits.
            if (ctrl && !alt && key == Keys.D0) { SetFontSize(compactMode ? 15f : 17f); return true; }
            if (ctrl && !alt && key == Keys.G) { GoToPercent(); return true; }
            if (ctrl && !alt && key == Keys.L) { ShowLibrary(); return true; }
            if (ctrl && !alt && key == Keys.I) { ImportBooks(); return true; }
            if (ctrl && !alt && key == Keys.E) { ToggleReadOnly(); return true; }
            if (!alt && key == Keys.F1) { ShowHelp(); return true; }

            // F11：紧凑模式下退出紧凑，否则切换极简
            if (key == Keys.F11)
            {
                // F11 acts with any modifiers held.
                if (compactMode) ToggleCompact(); else SetMinimal(!minimalMode);
                return true;
            }

            // 阅读键（仅未按修饰键、有书时）
            if (!ctrl && !alt && hasBook)
            {
                if (key == Keys.PageDown) { PageNext(); return true; }
                if (key == Keys.PageUp) { PagePrev(); return true; }
                // Space pages only when the read-only reader or nothing has focus, so typing in
                // edit mode and in other controls still works.
                if (key == Keys.Space && (ActiveControl == null || (ActiveControl == reader && reader.ReadOnly))) { PageNext(); return true; }
            }
            if (ctrl && !alt && !shift && hasBook)
            {
                if (key == Keys.Home) { ScrollToIndex(0); return true; }
                // Ctrl+End targets the last character, not bookText.Length. ScrollToIndex clamps
                // to that as well.
                if (key == Keys.End) { ScrollToIndex(Math.Max(0, bookText.Length - 1)); return true; }
            }
            // Alt+方向键：切换章节 / 滚动三行
            if (alt && hasBook)
            {
                if (key == Keys.Left) { GoPrevChapter(); return true; }
                if (key == Keys.Right) { GoNextChapter(); return true; }
                if (key == Keys.Up)
                {
                    // In paged view, Alt+Up at the top of a segment loads the previous segment
                    // instead of scrolling. If LoadPrevSegment returns false, the code falls
                    // through to the normal three-line scroll.
                    if (pagedView && AtViewTop() && LoadPrevSegment()) return true;
                    Native.ScrollLines(reader.Handle, -3);
                    UpdateStatus();
                    // After a manual scroll, the stable position becomes the start of the line now
                    // at the top.
                    stableIndex = LineStartOf(CurrentIndex());
                    return true;
                }
                if (key == Keys.Down)
                {
                    if (pagedView && AtViewBottom() && LoadNextSegment()) return true;
                    Native.ScrollLines(reader.Handle, 3);
                    UpdateStatus();
                    stableIndex = LineStartOf(CurrentIndex());
                    return true;
                }
            }
            // Catches Esc combinations that the earlier Esc block skips, such as Shift+Esc or Esc
            // while a menu is open, so minimal mode can still be left.
            if (key == Keys.Escape && minimalMode) { SetMinimal(false); return true; }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// The spec is parsed on every call, and a spec that does not parse matches nothing. The
        /// modifier set must match exactly, so Ctrl+Shift+X does not match a Ctrl+X spec. For
        /// example, with mods = MOD_CONTROL|MOD_ALT and vk = Q, pressing Ctrl+Alt+Q gives cur =
        /// MOD_ALT|MOD_CONTROL and matches.
        /// </summary>
        private static bool MatchesHotkey(Keys keyData, string spec)
        {
            int mods; Keys vk;
            if (!Hotkeys.TryParse(spec, out mods, out vk)) return false;
            if ((keyData & Keys.KeyCode) != vk) return false;
            int cur = 0;
            if ((keyData & Keys.Alt) != 0) cur |= Win.MOD_ALT;
            if ((keyData & Keys.Control) != 0) cur |= Win.MOD_CONTROL;
            if ((keyData & Keys.Shift) != 0) cur |= Win.MOD_SHIFT;
            return (cur & (Win.MOD_ALT | Win.MOD_CONTROL | Win.MOD_SHIFT)) == mods;
        }

        private void ToggleReadOnly()
        {
            // The new mode is stored in S, mirrored to the reader, and saved. The reader is a tab
            // stop only in edit mode.
            S.ReadOnly = !S.ReadOnly;
            reader.ReadOnly = S.ReadOnly;
            reader.TabStop = !S.ReadOnly;
            if (S.ReadOnly)
            {
                // SyncEditedText runs before focus is cleared and ApplyReaderStyle restyles the
                // reader.
                SyncEditedText();
                ActiveControl = null;
                ApplyReaderStyle();
            }
            else { reader.Focus(); }
            Store.SaveSettings(S);
            ShowToast(S.ReadOnly ? "已切换为只读浏览" : "已切换为编辑/选择模式（Ctrl+E 切回，拖动会选中文字）");
        }

        private void SetFontSize(float size)
        {
            // The current position is read before restyling, because a font change reflows the
            // text. It is restored with ScrollToIndex afterwards.
            int idx = hasBook ? CurrentIndex() : 0;
            // Sizes are clamped to 10–60 pt, and compact mode is further capped at 40. For
            // example, a request of 65 gives 60 in normal mode and 40 in compact mode.
            size = Math.Max(10, Math.Min(60, size));
            if (compactMode) S.CompactFontSize = Math.Min(40f, size);
            else S.FontSize = size;
            ApplyReaderStyle();
            if (hasBook) ScrollToIndex(idx);
            Store.SaveSettings(S);
            ShowToast("字号 " + (compactMode ? S.CompactFontSize : S.FontSize).ToString("0") + " pt");
        }

        internal void ZoomFont(int delta)
        {
            if (delta == 0) return;
            // Adds delta points to the size of the active mode. A zero delta returns early, so
            // nothing is saved and no toast appears.
            SetFontSize((compactMode ? S.CompactFontSize : S.FontSize) + delta);
        }

        // ---------------------------------------------------- 打开文件 / 拖放
        internal void OpenFileDialog()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "文本文件|*.txt;*.log;*.md|所有文件|*.*";
                dlg.Title = "打开 TXT 文件";
                dlg.CheckFileExists = true;
                // A cancelled dialog does nothing. Only the chosen file is opened, with automatic
                // encoding detection.
                if (dlg.ShowDialog(this) == DialogResult.OK) OpenBook(dlg.FileName, null);
            }
        }

        // 查书架记录：优先精确路径；书被迁移/重命名后，按「文件名 + 大小」
        // （再退而按「文件名去扩展名 = 书架标题」）找回老记录，否则阅读位置、进度、
        // 书签会全部因为换了个绝对路径而丢失
        private BookRecord FindLibraryRecord(string path)
        {
            // Among several records found by the fallbacks, the one with the largest Index, the
            // furthest saved position, is chosen. Any exception, such as the file having vanished
            // before its size is read, gives null.
            BookRecord rec = Library.Find(path);
            if (rec != null) return rec;
            try
            {
                string name = Path.GetFileName(path);
                long size = new FileInfo(path).Length;
                BookRecord best = null;
                foreach (BookRecord r in Library.Books)
                {
                    // The first fallback needs the same file name, ignoring case, and the same
                    // byte size.
                    if (r.Size == size && string.Equals(Path.GetFileName(r.Path), name, StringComparison.OrdinalIgnoreCase))
                    {
                        if (best == null || r.Index > best.Index) best = r;
                    }
                }
                if (best != null) return best;
                // The second fallback ignores size and matches the bare file name against either
                // the record's Title or its own path's file name without extension.
                string title = Path.GetFileNameWithoutExtension(path);
                foreach (BookRecord r in Library.Books)
                {
                    bool match = string.Equals(r.Title, title, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(Path.GetFileNameWithoutExtension(r.Path), title, StringComparison.OrdinalIgnoreCase);
                    if (match) { if (best == null || r.Index > best.Index) best = r; }
                }
                return best;
            }
            catch { }
            return null;
        }

        // ---------------------------------------------------- 分段视图（大文件性能）
        private void BuildSegments()
        {
            // The view state is reset first, so texts at or under PageThreshold are shown whole.
            // Paging stays off unless splitting gives more than one segment.
            segments.Clear();
            pagedView = false;
            viewSegment = -1;
            viewStart = 0;
            viewEnd = 0;
            if (bookText.Length <= PageThreshold) return;
            AddSplit(0, bookText.Length, "正文");
            pagedView = segments.Count > 1;
        }

        /// <summary>
        /// Cuts [start, end) into consecutive segments of about PageSegmentSize characters,
        /// appended to segments in order, with the remainder as the last segment.
        /// </summary>
        private void AddSplit(int start, int end, string title)
        {
            if (end <= start) return;
            int segStart = start;
            while (end - segStart > PageSegmentSize)
            {
                int cut = segStart + PageSegmentSize;
                // The cut is kept inside bookText so the LastIndexOf start index is valid.
                if (cut >= bookText.Length) cut = bookText.Length - 1;
                int search = Math.Min(cut, bookText.Length - 1);
                int window = Math.Min(2000, Math.Max(1, search - segStart));
                // The search window looks back at most 2000 characters from the cut, and at least
                // 1, so LastIndexOf never scans before the segment start. For example, segStart = 0 and
                // cut = 300000 scans 298001..300000.
                int nl = bookText.LastIndexOf('\n', search, window);
                // A cut moves to just after the last newline in the search window, so the next
                // segment starts on a fresh line. This happens only when that newline lies more
                // than 50000 characters into the segment. If no newline is found, LastIndexOf
                // returns -1 and the raw cut stands.
                if (nl > segStart + 50000) cut = nl + 1;
                // This guarantees that segStart advances, so the loop always ends.
                if (cut <= segStart) cut = segStart + PageSegmentSize;
                TextSegment sg = new TextSegment();
                sg.Start = segStart;
                sg.Length = cut - segStart;
                sg.Title = title == null ? "" : title;
                segments.Add(sg);
                segStart = cut;
            }
            if (end > segStart)
            {
                TextSegment sg = new TextSegment();
                sg.Start = segStart;
                sg.Length = end - segStart;
                sg.Title = title == null ? "" : title;
                segments.Add(sg);
            }
        }

        /// <summary>
        /// Binary search over segments, which are contiguous and sorted by Start. An empty list
        /// gives -1. An index past the last End ends with lo = Count and clamps to the last
        /// segment, and a negative index clamps to 0.
        /// </summary>
        private int FindSegmentIndex(int global)
        {
            if (segments.Count == 0) return -1;
            int lo = 0, hi = segments.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                TextSegment sg = segments[mid];
                if (global < sg.Start) hi = mid - 1;
                else if (global >= sg.End) lo = mid + 1;
                else return mid;
            }
            return Math.Max(0, Math.Min(segments.Count - 1, lo));
        }

        private void ApplyViewColors()
        {
            try
            {
                // In transparent mode the reader uses the transparent text and key colours.
                // Otherwise it uses the current palette. Exceptions from setting colours are
                // ignored.
                if (transparentActive)
                {
                    reader.ForeColor = transparentTextColor;
                    reader.BackColor = transparentKeyColor;
                }
                else
                {
                    Palette p = Palette.Current;
                    reader.ForeColor = p.Fg;
                    reader.BackColor = p.Bg;
                }
            }
            catch { }
        }

        private void LoadSegment(int index)
        {
            // Out-of-range indexes are ignored and leave the current view unchanged.
            if (index < 0 || index >= segments.Count) return;
            TextSegment sg = segments[index];
            viewSegment = index;
            viewStart = sg.Start;
            viewEnd = sg.End;
            // viewText is the segment's slice of bookText, so a local reader index i is global
            // index viewStart + i.
            viewText = bookText.Substring(viewStart, Math.Max(0, viewEnd - viewStart));

            bool oldRO = reader.ReadOnly;
            try { reader.ReadOnly = false; } catch { }
            // Painting is turned off while the text is replaced and reformatted. The finally block
            // turns it back on and invalidates the reader, so the reader cannot stay frozen if
            // formatting throws.
            try { Native.SendMessage(reader.Handle, Win.WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero); } catch { }
            try
            {
                reader.Text = viewText;
                TextFormat.Apply(reader, S, compactMode ? S.CompactFontSize : S.FontSize, compactMode);
                ApplyViewColors();
            }
            finally
            {
                try { Native.SendMessage(reader.Handle, Win.WM_SETREDRAW, new IntPtr(1), IntPtr.Zero); } catch { }
                try { reader.Invalidate(); } catch { }
            }
            // The read-only state saved at the start is restored after the swap.
            try { reader.ReadOnly = oldRO; } catch { }
            // Any highlight is dropped because local offsets now refer to another segment.
            hlStart = -1;
        }

        // ---------------------------------------------------- 打开 TXT
        internal void OpenBook(string path, Encoding forced)
        {
            // An empty path returns silently, and a missing file only shows a toast. Neither
            // changes the current book.
            if (string.IsNullOrEmpty(path)) return;
            if (!File.Exists(path)) { ShowToast("文件不存在：" + path); return; }

            // 书架「导入」= 复制进 Books 文件夹；导入后原地的打开会自动转向导入后的那份，
            // 这样「双击文件直接阅读」也能用上导入后的路径
            if (S.AutoImportBooks && !BookStore.IsInsideBooks(path) && !BookStore.IsInsideData(path))
            {
                try
                {
                    bool isNew;
                    string oldPath = path;
                    string imported = BookStore.Import(path, out isNew);
                    // When the import gives a different path, the library record and matching
                    // bookmarks are moved to the new path, so the position and bookmarks follow
                    // the copy. A failed import is swallowed, and the original path is opened.
                    if (!string.IsNullOrEmpty(imported) && !string.Equals(imported, path, StringComparison.OrdinalIgnoreCase))
                    {
                        BookRecord old = FindLibraryRecord(oldPath);
                        if (old != null) { old.Path = imported; Store.SaveLibrary(Library); }
                        string oldTitle = Path.GetFileNameWithoutExtension(oldPath);
                        bool bmChanged = false;
                        foreach (Bookmark b in Bookmarks.Items)
                        {
                            string bookName = string.IsNullOrEmpty(b.BookPath) ? "" : Path.GetFileNameWithoutExtension(b.BookPath);
                            // A bookmark matches by exact old path or by the same file name
                            // without extension, so bookmarks of any same-named book are moved as
                            // well.
                            if (string.Equals(b.BookPath, oldPath, StringComparison.OrdinalIgnoreCase)
                                || (bookName.Length > 0 && string.Equals(bookName, oldTitle, StringComparison.OrdinalIgnoreCase)))
                            {
                                b.BookPath = imported; bmChanged = true;
                            }
                        }
                        if (bmChanged) Store.SaveBookmarks(Bookmarks);
                        path = imported;
                    }
                }
                catch { }
            }

            try
            {
                Cursor = Cursors.WaitCursor;
                string error;
                Encoding used;
                // A null forced encoding asks ReadText to detect the encoding. An error or empty
                // text returns before any book state changes, and the finally block still resets
                // the cursor and focus.
                string data = TextTools.ReadText(path, forced, out used, out error);
                if (!string.IsNullOrEmpty(error) || data.Length == 0)
                {
                    ShowToast("打开失败：" + (error ?? "文件为空"));
                    return;
                }

                // Book state is replaced only after a successful read. Search hits and results
                // from the previous book are cleared.
                bookPath = path;
                bookText = data;
                bookEncodingName = EncodingName(used);
                hasBook = true;
                hlStart = -1;
                searchHits.Clear();
                if (searchResults != null) searchResults.Items.Clear();
                if (searchInfo != null) searchInfo.Text = "";

                // 装载文本期间先隐藏阅读区
                reader.Visible = false;

                // 先算目录
                chapters = TextTools.ParseChapters(data);
                totalWords = TextTools.CountWords(data, 0, data.Length);
                totalChars = TextTools.CountVisibleChars(data);

                int idx = 0;
                BookRecord rec = FindLibraryRecord(path);
                // The saved position comes from the library record, or is 0 for a book that has
                // not been seen before.
                if (rec != null) idx = rec.Index;
                BuildSegments();
                if (pagedView)
                {
                    // In paged view, only the segment holding the saved position is loaded into
                    // the reader.
                    int seg = FindSegmentIndex(idx);
                    LoadSegment(seg < 0 ? 0 : seg);
                }
                else
                {
                    reader.Text = data;
                }
                ApplyReaderStyle();
                reader.Visible = true;
                // The scroll is repeated after pending messages are processed. The check skips it
                // if the form is disposed or another book has been opened since.
                ScrollToIndex(idx);
                string openPath = path;
                BeginInvoke((Action)delegate
                {
                    if (!IsDisposed && hasBook && bookText.Length > 0 && string.Equals(bookPath, openPath, StringComparison.OrdinalIgnoreCase))
                        ScrollToIndex(idx);
                });

                welcomePanel.Visible = false;
                lblBook.Text = Path.GetFileNameWithoutExtension(path);
                this.Text = Path.GetFileName(path);
                // Chapter tracking and the reading session counters start fresh, and lastPos takes
                // the position actually at the top.
                currentChapterIndex = -1;
                sessionStart = DateTime.Now;
                sessionChars = 0;
                lastPos = CurrentIndex();

                RefreshChapters();
                RefreshBookmarks();
                UpdateStatus();
                RememberBook();

                // 按设置：自动进入紧凑模式
                if (S.Compact && !disguiseMode && !compactMode)
                {
                    // Entering compact mode changes the font and layout, so the saved position is
                    // scrolled to again.
                    SetCompact(true);
                    ScrollToIndex(rec != null ? rec.Index : idx);
                }

                ApplyStealth();
                ShowToast("已打开 " + Path.GetFileName(path) + " · " + bookEncodingName
                    + " · " + chapters.Count + " 章" + (compactMode ? " · 右键菜单" : ""));
            }
            catch (Exception ex)
            {
                try
                {
                    // Failures are appended with the time, the path and the full exception text to
                    // a log file in the temp folder. Logging errors are ignored.
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "EldaBex-open.log"),
                        DateTime.Now.ToString("HH:mm:ss") + " " + path + Environment.NewLine + ex + Environment.NewLine);
                }
                catch { }
                ShowToast("打开失败：" + ex.Message);
            }
            finally { Cursor = Cursors.Default; ActiveControl = null; }
        }

        /// <summary>
        /// Labels the encoding for display. Code page 65001 counts as "UTF-8 BOM" when its preamble
        /// is not empty, and unknown code pages show their upper-cased WebName.
        /// </summary>
        private string EncodingName(Encoding e)
        {
            if (e == null) return "自动";
            if (e.CodePage == 65001) return e.GetPreamble().Length > 0 ? "UTF-8 BOM" : "UTF-8";
            if (e.CodePage == 936) return "GBK";
            if (e.CodePage == 54936) return "GB18030";
            if (e.CodePage == 1200) return "UTF-16 LE";
            if (e.CodePage == 1201) return "UTF-16 BE";
            return e.WebName.ToUpperInvariant();
        }

        internal void ReloadEncoding(string name)
        {
            if (!hasBook) return;
            // Names other than the four listed leave enc null, which makes OpenBook detect the
            // encoding again. A failed GetEncoding also leaves it null.
            Encoding enc = null;
            if (name == "utf-8") enc = new UTF8Encoding(false);
            else if (name == "gbk") try { enc = Encoding.GetEncoding(936); } catch { }
            else if (name == "gb18030") try { enc = Encoding.GetEncoding(54936); } catch { }
            else if (name == "utf-16") enc = new UnicodeEncoding(false, false);
            OpenBook(bookPath, enc);
            ShowToast("已按 " + (name == null ? "自动识别" : name.ToUpperInvariant()) + " 重新打开");
        }

        internal void OpenSample()
        {
            try
            {
                string p = Paths.Of("示例·山间小札.txt");
                // The sample is written again, as UTF-8 with a BOM, when it is missing or shorter
                // than 100 bytes. Otherwise the existing file is opened.
                if (!File.Exists(p) || new FileInfo(p).Length < 100)
                    File.WriteAllText(p, SampleText.Body, new UTF8Encoding(true));
                OpenBook(p, null);
            }
            catch (Exception ex) { ShowToast("示例创建失败：" + ex.Message); }
        }

        // ---------------------------------------------------- 位置 / 滚动工具
        internal int CurrentIndex()
        {
            if (!hasBook || reader == null) return 0;
            try
            {
                // The character at (3,3) is the first visible character at the reader's top-left.
                // In paged view viewStart is added: a local 1200 with viewStart 600000 gives
                // 601200. The result is clamped to the text length, and any failure returns 0.
                int idx = reader.GetCharIndexFromPosition(new Point(3, 3));
                if (idx < 0) idx = 0;
                if (pagedView) idx += viewStart;
                if (idx > bookText.Length) idx = bookText.Length;
                return idx;
            }
            catch { return 0; }
        }

        internal double Percent()
        {
            if (!hasBook || bookText.Length == 0) return 0;
            // The position as a percentage of the whole book, capped at 100. For example, index
            // 2500 of 10000 gives 25.
            return Math.Min(100, CurrentIndex() * 100.0 / bookText.Length);
        }

        internal void ScrollToIndex(int index)
        {
            HideAnchorButton();
            if (!hasBook) return;
            StopSmoothScroll();
            // The target is clamped to [0, Length-1]. In paged view, a target outside the loaded
            // segment loads its segment first and is then made local.
            index = Math.Max(0, Math.Min(index, Math.Max(0, bookText.Length - 1)));
            if (pagedView)
            {
                if (index < viewStart || index >= viewEnd)
                {
                    int seg = FindSegmentIndex(index);
                    LoadSegment(seg);
                }
                index -= viewStart;
            }
            index = Math.Max(0, Math.Min(index, Math.Max(0, reader.TextLength - 1)));
            try
            {
                reader.SelectionStart = index;
                reader.SelectionLength = 0;
                reader.ScrollToCaret();
                int headIdx = reader.GetCharIndexFromPosition(new Point(3, 3));
                int want = reader.GetLineFromCharIndex(index) - reader.GetLineFromCharIndex(headIdx);
                if (want != 0) Native.ScrollLines(reader.Handle, want);
                reader.SelectionStart = index; reader.SelectionLength = 0;
            }
            catch { }
            // lastPos and stableIndex are read after scrolling, from the top actually reached.
            lastPos = CurrentIndex();
            int globalIdx = Math.Max(0, Math.Min(index + (pagedView ? viewStart : 0), bookText.Length));
            int topIndex = CurrentIndex();
            // 页首仍停在视图起点而目标明显更靠后时，以目标位置为稳定位置；
            // 否则取页首所在行的行首
            if (globalIdx > 0 && topIndex <= (pagedView ? viewStart : 0) && globalIdx > topIndex + 2)
                stableIndex = globalIdx;
            else
                stableIndex = LineStartOf(topIndex);
            UpdateStatus();
        }

        /// <summary>
        /// Returns the global index of the first character on the reader line holding index. An
        /// index outside the loaded segment, or any failure, returns index unchanged.
        /// </summary>
        private int LineStartOf(int index)
        {
            try
            {
                int pos = index;
                if (pagedView)
                {
                    if (index < viewStart || index >= viewEnd) return index;
                    pos = index - viewStart;
                }
                int line = reader.GetLineFromCharIndex(pos);
                int firstLocal = reader.GetFirstCharIndexFromLine(line);
                if (firstLocal < 0) return index;
                return pagedView ? viewStart + firstLocal : firstLocal;
            }
            catch { return index; }
        }

        internal int VisibleLines()
        {
            try
            {
                using (Graphics g = reader.CreateGraphics())
                {
                    // Line height is the font height scaled by the spacing percentage, plus the
                    // paragraph spacing, with a floor of 6 px. A spacing of 0 or less counts as
                    // 100%.
                    int ls = compactMode ? S.CompactLineSpacing : S.LineSpacing;
                    if (ls <= 0) ls = 100;
                    int ps = compactMode ? S.CompactParagraphSpacing : S.ParagraphSpacing;
                    float lineHeight = reader.Font.GetHeight(g) * (ls / 100f) + ps;
                    if (lineHeight < 6) lineHeight = 6;
                    // For example, a client height of 404, a 20 px font, 150% spacing and 0
                    // paragraph spacing give 400 / 30, which is 13 lines. The result is at least
                    // 1, and 12 is returned if measuring fails.
                    int n = (int)((reader.ClientSize.Height - 4) / lineHeight);
                    return Math.Max(1, n);
                }
            }
            catch { return 12; }
        }

        private bool AtViewBottom()
        {
            if (!pagedView) return false;
            try
            {
                // The sample point is 6 px above the reader's bottom edge, at least y = 4. The
                // view counts as at the bottom when that character is within the last 4 of the
                // loaded text.
                int idx = reader.GetCharIndexFromPosition(new Point(3, Math.Max(4, reader.ClientSize.Height - 6)));
                return idx >= reader.TextLength - 4;
            }
            catch { return false; }
        }

        private bool AtViewTop()
        {
            if (!pagedView) return false;
            int idx = CurrentIndex();
            // The view counts as at the top when the first visible character is within 2
            // characters of the segment start.
            return idx <= viewStart + 2;
        }
    }
}
