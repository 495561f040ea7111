/*
 * Controls the main window's appearance and behaviour: colours, the transparent reading mode, the
 * taskbar button, compact versus full bounds, the resume anchor, timers and the welcome page.
 * ApplySettings runs the steps in a fixed order: palette, reader style, theme, layout, stealth,
 * then taskbar. ApplyStealth decides whether transparent mode is active, picks colours from a
 * desktop sample or the palette, and sets the colour key. UpdateTransparentMouseHook then installs
 * or removes a low-level mouse hook, whose callback swallows clicks over the window and replays
 * them on the UI thread through BeginInvoke. All of this shares state in the settings object S,
 * which is persisted through Store.SaveSettings, and in flags such as transparentActive,
 * compactMode and hasBook.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace EldaBex
{
    public partial class MainForm : Form, IMessageFilter
    {
        internal void ApplyTheme()
        {
            var p = Palette.Current;
            BackColor = p.Bg; ForeColor = p.Fg;
            titleBar.BackColor = p.Bg; statusBar.BackColor = p.Bg;
            textHost.BackColor = p.Bg;
            lblBook.ForeColor = p.Fg; lblChapterTop.ForeColor = p.Muted;
            lblStatusLeft.ForeColor = p.Muted; lblStatusRight.ForeColor = p.Muted;
            reader.BackColor = p.Bg; reader.ForeColor = p.Fg;
            if (sidePanel != null) sidePanel.BackColor = p.Panel;
            if (sideContent != null) sideContent.BackColor = p.Panel;
            if (chaptersView != null) chaptersView.BackColor = p.Panel;
            if (bookmarksView != null) bookmarksView.BackColor = p.Panel;
            if (searchView != null) searchView.BackColor = p.Panel;
            if (chaptersList != null) { chaptersList.BackColor = p.Panel; chaptersList.ForeColor = p.Fg; }
            if (bookmarksList != null) { bookmarksList.BackColor = p.Panel; bookmarksList.ForeColor = p.Fg; }
            if (searchResults != null) { searchResults.BackColor = p.Panel; searchResults.ForeColor = p.Fg; }
            if (searchBox != null) { searchBox.BackColor = p.Bg; searchBox.ForeColor = p.Fg; }
            if (searchWrap != null) searchWrap.BackColor = p.Bg;
            if (searchWatermark != null) searchWatermark.ForeColor = p.Muted;
            if (searchInfo != null) searchInfo.ForeColor = p.Muted;
            if (chaptersInfo != null) chaptersInfo.ForeColor = p.Muted;
            if (welcomePanel != null) welcomePanel.BackColor = p.Bg;
            if (welcomeCard != null)
            {
                welcomeCard.BackColor = p.Panel;
                // Only Label children of the card take the panel background. Other child controls
                // keep their own colours.
                foreach (Control ctl in welcomeCard.Controls)
                {
                    var lab = ctl as Label;
                    if (lab != null) lab.BackColor = p.Panel;
                }
            }
            if (rail != null) rail.BackColor = p.Bg;
            lblBook.BackColor = p.Bg;
            lblChapterTop.BackColor = p.Bg;
            lblStatusLeft.BackColor = p.Bg;
            lblStatusRight.BackColor = p.Bg;
            if (chaptersInfo != null) { chaptersInfo.BackColor = p.Panel; chaptersInfo.ForeColor = p.Muted; }
            if (searchInfo != null) { searchInfo.BackColor = p.Panel; searchInfo.ForeColor = p.Muted; }
            if (searchWatermark != null) { searchWatermark.BackColor = p.Bg; searchWatermark.ForeColor = p.Muted; }
            if (welcomeTitle != null) welcomeTitle.ForeColor = p.Fg;
            if (welcomeDot != null) welcomeDot.ForeColor = p.Accent;
            if (welcomeLine != null) welcomeLine.BackColor = p.Border;
            // Invalidates the title bar's children so they repaint with the new palette.
            if (titleBar != null) foreach (Control c in titleBar.Controls) c.Invalidate();
            foreach (var l in welcomeMuted) l.ForeColor = p.Muted;
            // Does nothing until a book is open, because ApplyReaderColors returns early when
            // hasBook is false.
            ApplyReaderColors();
            Invalidate(true);
        }

        // 透明背景 + 点击穿透：用低层鼠标钩子实现。
        private void UpdateTransparentMouseHook()
        {
            // The hook is wanted only when transparent mode is active, click-through is chosen
            // (TransparentClickable false), and the window is visible and not minimized. In every
            // other case an installed hook is removed.
            bool want = transparentActive && !S.TransparentClickable && Visible && WindowState != FormWindowState.Minimized;
            try
            {
                if (want && transparentHook == IntPtr.Zero)
                {
                    // The delegate is kept in a field so that the garbage collector cannot collect
                    // it while native code still holds the callback pointer.
                    transparentHookProc = TransparentMouseProc;
                    // Passing thread id 0 makes this a system-wide low-level hook. Its callbacks
                    // run on the installing thread, which is the UI thread, through that thread's
                    // message loop.
                    transparentHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, transparentHookProc,
                        Native.GetModuleHandle(null), 0);
                    // If the hook cannot be installed, the code switches to a clickable solid
                    // colour, saves that choice, and clears the colour key. Without a key the
                    // window stays opaque to the mouse, so the user can still click it.
                    if (transparentHook == IntPtr.Zero)
                    {
                        // 钩子不可用就退回吸色实底，绝不让窗口变成鼠标黑洞
                        S.TransparentClickable = true;
                        Store.SaveSettings(S);
                        if (TransparencyKey != Color.Empty) TransparencyKey = Color.Empty;
                        ShowToast("透明点击钩子不可用，已自动改用吸色实底；可在设置里切换");
                    }
                }
                else if (!want && transparentHook != IntPtr.Zero)
                {
                    // Clears hookDragging along with the hook, so that a stale drag flag cannot
                    // affect the next time the hook is installed.
                    Native.UnhookWindowsHookEx(transparentHook);
                    transparentHook = IntPtr.Zero;
                    hookDragging = false;
                }
            }
            catch { }
        }

        // 命中点是不是己方窗口前面（不是被其它应用遮住）
        private bool IsOurWindowAbove(IntPtr hit)
        {
            // Walks the z-order from the top. Returns true if this form's handle comes before the
            // root of the window under the point, and false if that root comes first or the list
            // ends. Example: another application's window overlaps ours and its root appears
            // first, so the result is false. If the hit is our own window, its root is Handle and
            // the result is true.
            IntPtr root = Native.GetAncestor(hit, Native.GA_ROOT);
            for (IntPtr w = Native.GetTopWindow(IntPtr.Zero); w != IntPtr.Zero; w = Native.GetWindow(w, Native.GW_HWNDNEXT))
            {
                if (w == Handle) return true;   // 先遇到己方窗口 → 命中点未被遮挡
                if (w == root) return false;    // 先遇到别的窗口 → 被遮挡
            }
            return false;
        }

        /// <summary>
        /// Hook callback for mouse messages. Returning 1 swallows the event; every other path
        /// forwards it with CallNextHookEx.
        /// </summary>
        private IntPtr TransparentMouseProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // A negative nCode must go straight to the next hook without processing.
            if (nCode < 0) return Native.CallNextHookEx(transparentHook, nCode, wParam, lParam);
            try
            {
                // Re-checks the state on each event, because a hook can still be installed between
                // a state change and the next UpdateTransparentMouseHook call.
                if (!transparentActive || S.TransparentClickable || !Visible || WindowState == FormWindowState.Minimized)
                    return Native.CallNextHookEx(transparentHook, nCode, wParam, lParam);
                int msg = wParam.ToInt32();
                // When hookDragging is set, the button-up that ends the drag is forwarded, and the
                // flag is cleared so the system sees the release.
                if (msg == Native.WM_LBUTTONUP && hookDragging)
                {
                    hookDragging = false;
                    return Native.CallNextHookEx(transparentHook, nCode, wParam, lParam);
                }
                // Only left down/up, right down and the wheel are handled. Moves and all other
                // messages pass through.
                if (msg != Native.WM_LBUTTONDOWN && msg != Native.WM_LBUTTONUP && msg != Native.WM_RBUTTONDOWN && msg != Native.WM_MOUSEWHEEL)
                    return Native.CallNextHookEx(transparentHook, nCode, wParam, lParam);

                // The hook struct holds screen coordinates, which is why the point is compared
                // with Bounds, the form's screen rectangle.
                var s = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.MSLLHOOKSTRUCT));
                Point p = new Point(s.pt.x, s.pt.y);
                if (!Bounds.Contains(p)) return Native.CallNextHookEx(transparentHook, nCode, wParam, lParam);

                // Where the colour key makes pixels see-through, WindowFromPoint can return the
                // window underneath. IsOurWindowAbove then tells whether that spot is covered by
                // another window or lies on our transparent area.
                IntPtr hit = Native.WindowFromPoint(s.pt);
                if (!IsOurWindowAbove(hit)) return Native.CallNextHookEx(transparentHook, nCode, wParam, lParam);
                uint hitPid;
                Native.GetWindowThreadProcessId(hit, out hitPid);
                // A hit on a window of this process, such as one of our menus, is forwarded so it
                // gets normal handling.
                if ((int)hitPid == Process.GetCurrentProcess().Id)
                    return Native.CallNextHookEx(transparentHook, nCode, wParam, lParam); // 命中菜单等己方弹窗

                if (msg == Native.WM_MOUSEWHEEL)
                {
                    // The high word of mouseData is the signed wheel delta. Example: 0x00780000
                    // gives 120 and 0xFF880000 gives -120.
                    short d = (short)((s.mouseData >> 16) & 0xFFFF);
                    // The work is deferred with BeginInvoke so the hook returns at once. Returning
                    // 1 keeps the window underneath from also scrolling.
                    BeginInvoke(new Action(() => ScrollByWheel(d)));
                    return (IntPtr)1;
                }
                if (msg == Native.WM_RBUTTONDOWN)
                {
                    BeginInvoke(new Action(() => ShowReaderMenu(p)));
                    return (IntPtr)1;
                }
                if (msg == Native.WM_LBUTTONDOWN)
                {
                    BeginInvoke(new Action(OnHookLeftButtonDown));
                    return (IntPtr)1;
                }
                // 左键抬起也吞掉
                return (IntPtr)1;
            }
            catch { }
            // Reached only after an exception, and forwards the event unchanged.
            return Native.CallNextHookEx(transparentHook, nCode, wParam, lParam);
        }

        // 重新应用任务栏图标的显示状态
        internal void SyncTaskbarState()
        {
            // syncingTaskbar blocks re-entry while a sync is running. Syncing is skipped before
            // the handle exists and after disposal.
            if (syncingTaskbar || IsDisposed || !IsHandleCreated) return;
            syncingTaskbar = true;
            try { ApplyTaskbarVisibility(); }
            catch { }
            finally { syncingTaskbar = false; }
        }

        /// <summary>
        /// Deferred through BeginInvoke so the style change runs after the current message has been
        /// handled. Exceptions from a closing window are ignored.
        /// </summary>
        private void ScheduleTaskbarSync()
        {
            if (!IsHandleCreated || IsDisposed) return;
            try { BeginInvoke(new Action(() => SyncTaskbarState())); } catch { }
        }

        /// <summary>
        /// Showing or hiding the window installs or removes the hook. Each time it becomes visible,
        /// a taskbar sync is scheduled.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            UpdateTransparentMouseHook();
            if (Visible) ScheduleTaskbarSync();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            SyncTaskbarState();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            ScheduleTaskbarSync();
        }

        /// <summary>
        /// Switches the tool-window and app-window extended styles to hide or show the taskbar
        /// button. While minimized the button is kept even if HideTaskbarIcon is set, so the
        /// minimized window still has a taskbar button.
        /// </summary>
        internal void ApplyTaskbarVisibility()
        {
            if (!IsHandleCreated) return;
            try
            {
                int exStyle = Native.GetWindowLong(Handle, Native.GWL_EXSTYLE);
                bool hide = S.HideTaskbarIcon && WindowState != FormWindowState.Minimized;
                if (hide)
                {
                    exStyle = exStyle | Native.WS_EX_TOOLWINDOW;
                    exStyle = exStyle & ~Native.WS_EX_APPWINDOW;
                }
                else
                {
                    // 任务栏按钮必须是「独立窗口」才显示（再配 WS_EX_APPWINDOW 强制显示）
                    exStyle = exStyle & ~Native.WS_EX_TOOLWINDOW;
                    exStyle = exStyle | Native.WS_EX_APPWINDOW;
                }
                Native.SetWindowLong(Handle, Native.GWL_EXSTYLE, exStyle);
                // SWP_FRAMECHANGED with no move, size or z-order change makes the system apply the
                // new extended style without moving the window.
                Native.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                    Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOZORDER | Native.SWP_FRAMECHANGED);
            }
            catch { }
            // The tray icon is made visible in both branches.
            if (tray != null)
            {
                try { tray.Visible = true; } catch { }   // 托盘始终保留
            }
        }

        /// <summary>
        /// Chooses the window title in priority order: disguise title, then the fixed fake title,
        /// then the book's file name, then the app name. It then sets up transparent or normal
        /// colours and opacity.
        /// </summary>
        internal void ApplyStealth()
        {
            if (reader == null) return;
            // Records the reading position before colours and fonts change, so it can scroll back
            // at the end. An index of 0 skips that scroll.
            int idx = hasBook ? CurrentIndex() : 0;
            // 伪装模式：窗口标题换成伪装标题
            if (disguiseMode) { Text = S.DisguiseTitle; }
            else if (hasBook && S.FakeTitle) Text = "新建文本文档.txt";
            else if (hasBook) Text = Path.GetFileName(bookPath); else Text = "墨月 · 沉浸式阅读与学习工具";
            TryApplyCaptureProtect();
            if (tray != null) tray.Text = "墨月";
            // 小巧窗口下开启透明背景时才进入透明模式
            bool want = S.TransparentBg && compactMode && hasBook && !disguiseMode && !resizeMode;
            transparentActive = want;
            if (want)
            {
                Color bg;
                Color fg;
                if (S.AutoTransparentColor)
                {
                    bg = SampleDesktopColor();
                    // A luminance of 150 or more gets near-black text, anything lower gets white.
                    // Example: (200,200,200) gives 200, so the text is dark. (30,60,90) gives
                    // (8970+35220+10260)/1000 = 54, so the text is white.
                    fg = Luminance(bg) >= 150 ? Color.FromArgb(20, 20, 20) : Color.White;
                }
                else
                {
                    // CustomBg and CustomFg are stored as ARGB integers.
                    bg = S.CustomColors ? Color.FromArgb(S.CustomBg) : Palette.Current.Bg;
                    fg = S.CustomColors ? Color.FromArgb(S.CustomFg) : Palette.Current.Fg;
                }
                reader.BackColor = bg;
                textHost.BackColor = bg;
                BackColor = bg;
                // 可点击模式 → 不设色键（吸色实底）
                // 否则 → 以背景色为色键，背景透明
                if (S.TransparentClickable)
                {
                    if (TransparencyKey != Color.Empty) TransparencyKey = Color.Empty;
                }
                else TransparencyKey = bg;
                // 透明模式下不透明度固定为 100%
                Opacity = 1.0;
                // Also stores the pair in fields for ApplyReaderColors to reuse.
                SetReaderTextColor(fg, bg);
            }
            else
            {
                if (TransparencyKey != Color.Empty) TransparencyKey = Color.Empty;
                var p = Palette.Current;
                reader.ForeColor = p.Fg; reader.BackColor = p.Bg; textHost.BackColor = p.Bg; BackColor = p.Bg;
                // Resize mode is always fully opaque. Compact mode is clamped to at least 0.35 and
                // full mode to at least 0.3. Example: CompactOpacity 20 gives 0.2, which is raised
                // to 0.35.
                Opacity = resizeMode ? 1.0 : compactMode ? Math.Max(0.35, S.CompactOpacity / 100d) : Math.Max(0.3, S.OpacityPercent / 100d);
            }
            // Runs after transparentActive has been updated, because the hook decision depends on
            // it.
            UpdateTransparentMouseHook();
            if (hasBook && idx > 0) ScrollToIndex(idx);
            Native.SetWindowFrame(Handle);
            Invalidate();
        }

        /// <summary>
        /// Samples the desktop around the window, not behind it, since the window itself covers the
        /// area behind. There are 12 probes, 24 px outside each edge at the quarter, half and
        /// three-quarter points. Each probe averages an 8×8 block, and a block not fully inside the
        /// virtual screen is skipped. The median by luminance is returned; with 12 samples that is
        /// index 6. With no samples the palette background is used.
        /// </summary>
        private Color SampleDesktopColor()
        {
            var v = SystemInformation.VirtualScreen;
            var samples = new List<Color>();
            int x = Left, y = Top, w = Width, h = Height;
            var probes = new[]
            {
                new Point(x - 24, y + h / 4), new Point(x - 24, y + h / 2), new Point(x - 24, y + h * 3 / 4),
                new Point(x + w + 24, y + h / 4), new Point(x + w + 24, y + h / 2), new Point(x + w + 24, y + h * 3 / 4),
                new Point(x + w / 4, y - 24), new Point(x + w / 2, y - 24), new Point(x + w * 3 / 4, y - 24),
                new Point(x + w / 4, y + h + 24), new Point(x + w / 2, y + h + 24), new Point(x + w * 3 / 4, y + h + 24),
            };
            foreach (var p in probes)
            {
                var r = new Rectangle(p.X - 4, p.Y - 4, 8, 8);
                if (!v.Contains(r)) continue;
                try
                {
                    // A capture failure for one probe is swallowed and only drops that sample.
                    using (var bmp = new Bitmap(8, 8))
                    {
                        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Left, r.Top, 0, 0, new Size(8, 8));
                        int sr = 0, sg = 0, sb = 0;
                        for (int row = 0; row < 8; row++)
                            for (int col = 0; col < 8; col++)
                            {
                                var c = bmp.GetPixel(col, row);
                                sr += c.R; sg += c.G; sb += c.B;
                            }
                        // Each channel sum is at most 64×255 = 16320, and dividing by 64 gives the
                        // block's average.
                        samples.Add(Color.FromArgb(255, sr / 64, sg / 64, sb / 64));
                    }
                }
                catch { }
            }
            if (samples.Count == 0) return Palette.Current.Bg;
            samples.Sort((a, b) => Luminance(a).CompareTo(Luminance(b)));
            return samples[samples.Count / 2];
        }

        /// <summary>
        /// Debounces refreshes. Each call restarts the 350 ms countdown, so several calls within
        /// that time lead to a single RefreshTransparentContrast.
        /// </summary>
        private void ArmTransparentContrast()
        {
            if (!transparentActive || transparentTimer == null) return;
            transparentTimer.Stop();
            transparentTimer.Start();
        }

        /// <summary>
        /// Only used with automatic colours. It resamples the desktop and returns early when the
        /// key and text colour already match the new sample.
        /// </summary>
        private void RefreshTransparentContrast()
        {
            if (!transparentActive || reader == null || !S.AutoTransparentColor) return;
            try
            {
                var bg = SampleDesktopColor();
                var fg = Luminance(bg) >= 150 ? Color.FromArgb(20, 20, 20) : Color.White;
                if (TransparencyKey == bg && reader.ForeColor == fg) return;
                reader.BackColor = bg;
                textHost.BackColor = bg;
                BackColor = bg;
                if (S.TransparentClickable)
                {
                    if (TransparencyKey != Color.Empty) TransparencyKey = Color.Empty;
                }
                else TransparencyKey = bg;
                SetReaderTextColor(fg, bg);
            }
            catch { }
        }

        /// <summary>
        /// Weighted brightness on a 0–255 scale, using integer division. Example: white gives
        /// 255000/1000 = 255, and pure blue gives 114×255/1000 = 29.
        /// </summary>
        private static int Luminance(Color c)
        {
            return (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
        }

        /// <summary>
        /// Stores the pair so that ApplyReaderColors can restore it after a theme change or after a
        /// highlight is cleared.
        /// </summary>
        private void SetReaderTextColor(Color text, Color key)
        {
            try
            {
                transparentTextColor = text;
                transparentKeyColor = key;
                reader.ForeColor = text;
                reader.BackColor = key;
            }
            catch { }
        }

        /// <summary>
        /// Excludes the window from screen capture when CaptureProtect is on, and resets the
        /// affinity to none when it is off. A failure is reported once per run through
        /// captureProtectWarned. Without a handle nothing is applied; OnHandleCreated calls this
        /// again.
        /// </summary>
        private void TryApplyCaptureProtect()
        {
            if (!IsHandleCreated) return;
            try
            {
                uint affinity = S.CaptureProtect ? Native.WDA_EXCLUDEFROMCAPTURE : Native.WDA_NONE;
                bool ok = Native.SetWindowDisplayAffinity(Handle, affinity);
                if (S.CaptureProtect && !ok && !captureProtectWarned)
                {
                    captureProtectWarned = true;
                    ShowToast("当前系统不支持防截图（需要 Windows 10 2004 以上）");
                }
            }
            catch { }
        }

        /// <summary>
        /// Does nothing without a book. Otherwise it remembers the position, clears any highlight,
        /// sets the transparent or palette colours, marks hlStart as -1 (no highlight), and scrolls
        /// back to the saved index.
        /// </summary>
        internal void ApplyReaderColors()
        {
            if (reader == null || !hasBook) return;
            var p = Palette.Current;
            int idx = CurrentIndex();
            if (hlStart >= 0) ClearHighlight();
            try { if (transparentActive) { reader.ForeColor = transparentTextColor; reader.BackColor = transparentKeyColor; } else { reader.ForeColor = p.Fg; reader.BackColor = p.Bg; } } catch { }
            hlStart = -1;
            if (idx > 0) ScrollToIndex(idx);
        }

        /// <summary>
        /// Order matters here. ApplyStealth runs after the Opacity assignment and sets Opacity
        /// again, so its rules decide the final value: 1.0 in transparent or resize mode, and the
        /// compact or full clamps otherwise. The settings are saved last, and a save failure is
        /// ignored.
        /// </summary>
        internal void ApplySettings()
        {
            ApplyPalette();
            TopMost = compactMode && S.AlwaysOnTop;
            Opacity = Math.Max(0.3, (compactMode ? S.CompactOpacity : S.OpacityPercent) / 100d);
            reader.WheelLines = S.WheelSpeed;
            reader.ReadOnly = S.ReadOnly;
            ApplyReaderStyle();
            ApplyTheme();
            DoLayout();
            ApplyStealth();
            SyncTaskbarState();
            if (hasBook) UpdateStatus();
            try { Store.SaveSettings(S); } catch { }
        }

        /// <summary>
        /// Padding depends on the mode. Compact uses fixed values. Minimal adds 16 px above
        /// PaddingTop and 20 below. Full uses the user's left and top padding. The font is then
        /// applied through TextFormat at the size for the current mode.
        /// </summary>
        internal void ApplyReaderStyle()
        {
            if (reader == null) return;
            if (hasBook) CurrentIndex();

            if (compactMode)
                textHost.Padding = new Padding(14, 10, 20, 8);
            else if (minimalMode)
                textHost.Padding = new Padding(S.PaddingLeft, S.PaddingTop + 16, 30, 20);
            else
                textHost.Padding = new Padding(S.PaddingLeft, S.PaddingTop, 30, 8);

            reader.ReadOnly = S.ReadOnly;
            reader.WheelLines = S.WheelSpeed;

            TextFormat.Apply(reader, S, compactMode ? S.CompactFontSize : S.FontSize, compactMode);
            // Transparent mode goes through ApplyStealth, which re-derives the key colour.
            // ApplyStealth does not call back here, so there is no recursion.
            if (transparentActive)
            {
                ApplyStealth();
            }
            else
            {
                ApplyReaderColors();
            }
        }

        /// <summary>
        /// Shows a "continue from here" button on left click. This happens only for read-only,
        /// single-chapter books outside resize and disguise modes.
        /// </summary>
        private void AnchorOnMouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            if (!hasBook) return;
            if (chapters.Count > 1) return;
            if (!S.ReadOnly) return;
            if (resizeMode || disguiseMode) return;
            if (anchorButton == null) return;
            // The character index is relative to the text currently loaded in the reader. Adding
            // viewStart turns it into a position in bookText, which is then clamped to a valid
            // index.
            int idx = reader.GetCharIndexFromPosition(e.Location);
            if (idx < 0) return;

            anchorIndex = Math.Max(0, Math.Min(bookText.Length - 1, viewStart + idx));

            // The 150×30 button is placed 10 px right of and 24 px below the click, then kept
            // inside the client area. Example: client width 400 and click x 300 give X 310. Since
            // 310+150 is more than 400, X becomes 242. At the bottom edge, subtracting 54 moves
            // the button to 30 px above the click.
            var cp = PointToClient(reader.PointToScreen(e.Location));
            cp.X += 10;
            cp.Y += 24;
            if (cp.X + 150 > ClientSize.Width) cp.X = ClientSize.Width - 158;
            if (cp.Y + 30 > ClientSize.Height) cp.Y = cp.Y - 54;
            if (cp.X < 4) cp.X = 4;
            if (cp.Y < 4) cp.Y = 4;

            anchorButton.SetBounds(cp.X, cp.Y, 150, 30);
            anchorButton.Visible = true;
            anchorButton.BringToFront();

            // Restarting anchorTimer makes its countdown start from this click.
            anchorTimer.Stop();
            anchorTimer.Start();
        }

        /// <summary>
        /// Clamps anchorIndex again. For an empty book the upper bound is -1, and Math.Max turns it
        /// into 0. The index is snapped to its line start, stored as both stableIndex and lastPos,
        /// then scrolled to and saved.
        /// </summary>
        private void ContinueFromAnchor()
        {
            if (!hasBook) return;
            int idx = Math.Max(0, Math.Min(bookText.Length - 1, anchorIndex));
            stableIndex = LineStartOf(idx);
            lastPos = stableIndex;
            if (anchorButton != null) anchorButton.Visible = false;
            ScrollToIndex(stableIndex);
            SaveProgress();
            ShowToast("已设为此处继续阅读");
        }

        private void HideAnchorButton()
        {
            if (anchorButton != null) anchorButton.Visible = false;
            if (anchorTimer != null) anchorTimer.Stop();
        }

        /// <summary>
        /// Width is kept within 560–860 and height within 400–620, and both are capped to the
        /// primary work area. A negative X or Y means centre on that axis. Bounds that miss the
        /// work area entirely are replaced by centred ones. Example: WindowW 1000 gives 860.
        /// </summary>
        internal Rectangle FullRect()
        {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int w = Math.Min(Math.Min(Math.Max(560, S.WindowW), 860), wa.Width);
            int h = Math.Min(Math.Min(Math.Max(400, S.WindowH), 620), wa.Height);
            int x = S.WindowX < 0 ? wa.X + (wa.Width - w) / 2 : S.WindowX;
            int y = S.WindowY < 0 ? wa.Y + (wa.Height - h) / 2 : S.WindowY;
            var r = new Rectangle(x, y, w, h);
            if (!wa.IntersectsWith(r)) r = new Rectangle(wa.X + (wa.Width - w) / 2, wa.Y + (wa.Height - h) / 2, w, h);
            return r;
        }

        /// <summary>
        /// The minimum is 240×120, with no upper bound other than the work area. If either saved
        /// coordinate is negative, or the rectangle misses the work area, the window is placed 48
        /// px from the right and 96 px from the bottom.
        /// </summary>
        internal Rectangle CompactRect()
        {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int w = Math.Min(Math.Max(240, S.CompactW), wa.Width);
            int h = Math.Min(Math.Max(120, S.CompactH), wa.Height);
            int x = S.CompactX;
            int y = S.CompactY;
            if (x < 0 || y < 0)
            {
                x = wa.Right - w - 48;
                y = wa.Bottom - h - 96;
            }
            var r = new Rectangle(x, y, w, h);
            if (!wa.IntersectsWith(r))
                r = new Rectangle(wa.Right - w - 48, wa.Bottom - h - 96, w, h);
            return r;
        }

        internal void RestoreWindow() { Bounds = FullRect(); }

        /// <summary>
        /// Only saves in the normal state, so minimized or maximized bounds are never stored.
        /// </summary>
        internal void SaveWindow()
        {
            if (WindowState != FormWindowState.Normal) return;
            if (compactMode)
            {
                S.CompactW = Width; S.CompactH = Height; S.CompactX = Left; S.CompactY = Top;
            }
            else
            {
                S.WindowW = Width; S.WindowH = Height; S.WindowX = Left; S.WindowY = Top;
            }
        }

        internal void SetCompact(bool on)
        {
            // Compact mode needs an open book, and calling with the current mode does nothing.
            if (on && !hasBook) return;
            if (compactMode == on) return;
            int idx = hasBook ? CurrentIndex() : 0;

            // compactMode still holds the old mode here, so the bounds are saved into the set for
            // the mode being left.
            if (compactMode && WindowState == FormWindowState.Normal)
            {
                S.CompactW = Width; S.CompactH = Height; S.CompactX = Left; S.CompactY = Top;
            }
            if (!compactMode && WindowState == FormWindowState.Normal)
            {
                S.WindowW = Width; S.WindowH = Height; S.WindowX = Left; S.WindowY = Top;
            }

            // The window returns to the normal state first, because setting Bounds on a minimized
            // or maximized window does not take effect. It does so before compactMode changes, so
            // the resize it fires is not saved as the compact bounds.
            if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
            compactMode = on;

            // Entering compact mode turns off minimal mode and closes the side panel (sideMode
            // -1). Topmost applies only in compact mode.
            if (on)
            {
                minimalMode = false;
                if (sidePanel != null) { sidePanel.Visible = false; sideMode = -1; }
                MinimumSize = new Size(240, 120);
                Bounds = CompactRect();
                Opacity = Math.Max(0.35, S.CompactOpacity / 100d);
                TopMost = S.AlwaysOnTop;
            }
            else
            {
                MinimumSize = new Size(560, 400);
                Bounds = FullRect();
                Opacity = Math.Max(0.3, S.OpacityPercent / 100d);
                TopMost = false;
            }

            ApplyReaderStyle();
            DoLayout();
            if (hasBook) ScrollToIndex(idx);
            ApplyStealth();
            // Clearing ActiveControl removes focus. Invalidate plus Update forces an immediate
            // repaint at the new size.
            ActiveControl = null;
            Invalidate(true); Update();
        }

        internal void ToggleCompact()
        {
            if (!hasBook) { ShowToast("先打开一本书，再切换到小巧窗口"); return; }
            // The new mode is saved before it is applied.
            S.Compact = !compactMode;
            Store.SaveSettings(S);
            SetCompact(S.Compact);
            ShowToast(compactMode ? "小巧窗口 · 拖动正文可移动，右键打开菜单" : "完整界面 · Esc 关闭侧栏");
        }

        /// <summary>
        /// Clamps the size the same way as CompactRect and stores it. If compact mode is already
        /// on, the window resizes in place, keeping its top-left corner. Otherwise SetCompact(true)
        /// reads the new size back through CompactRect.
        /// </summary>
        internal void ApplyCompactSize(int w, int h)
        {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            w = Math.Min(Math.Max(240, w), wa.Width);
            h = Math.Min(Math.Max(120, h), wa.Height);
            S.CompactW = w; S.CompactH = h;
            S.Compact = true;
            if (compactMode)
            {
                Bounds = new Rectangle(Left, Top, w, h);
                ApplyReaderStyle();
                DoLayout();
                ApplyStealth();
            }
            else SetCompact(true);
            Store.SaveSettings(S);
        }

        internal void ExpandForPanel(int mode)
        {
            if (!hasBook) return;
            // Sets returnToCompact before leaving compact mode, then opens the side panel in full
            // mode.
            if (compactMode) { returnToCompact = true; SetCompact(false); }
            OpenSide(mode);
        }

        // 自检：导出布局关键矩形（开发诊断用，不影响运行）
        internal string DumpLayout()
        {
            // Builds a text report of the current bounds, mode flags and control states. When
            // Library.Find returns null, the record line is left out.
            var sb = new StringBuilder();
            sb.AppendLine("form " + Bounds + " client=" + ClientSize);
            sb.AppendLine("compact=" + compactMode + " idx=" + CurrentIndex() + " pct=" + Percent().ToString("0.00"));
            sb.AppendLine("title=" + Text + " transparent=" + transparentActive + " fake=" + S.FakeTitle + " capture=" + S.CaptureProtect);
            var rec = Library.Find(bookPath);
            if (rec != null) sb.AppendLine("record idx=" + rec.Index + " pct=" + rec.Percent.ToString("0.00"));
            sb.AppendLine("titleBar " + titleBar.Bounds + " vis=" + titleBar.Visible + " children=" + titleBar.Controls.Count);
            foreach (Control c in titleBar.Controls) sb.AppendLine("  " + c.GetType().Name + " '" + c.Text + "' " + c.Bounds + " vis=" + c.Visible + " enabled=" + c.Enabled);
            sb.AppendLine("statusBar " + statusBar.Bounds + " vis=" + statusBar.Visible);
            sb.AppendLine("textHost " + textHost.Bounds + " pad=" + textHost.Padding);
            sb.AppendLine("reader " + reader.Bounds + " len=" + reader.TextLength + " font=" + reader.Font.Size);
            sb.AppendLine("welcome " + welcomePanel.Bounds + " vis=" + welcomePanel.Visible);
            sb.AppendLine("side " + sidePanel.Bounds + " vis=" + sidePanel.Visible);
            sb.AppendLine("palette=" + Palette.Current.Id + " bg=" + Palette.Current.Bg + " hook=" + (transparentHook != IntPtr.Zero));
            return sb.ToString();
        }

        #region 计时器与欢迎页

        /// <summary>
        /// These are WinForms timers, so each tick runs on the UI thread. autoTimer is created but
        /// not started here.
        /// </summary>
        private void InitTimers()
        {
            statTimer = new System.Windows.Forms.Timer();
            statTimer.Interval = 1000;
            statTimer.Tick += delegate { StatTick(); };
            statTimer.Start();

            autoTimer = new System.Windows.Forms.Timer();
            autoTimer.Interval = 80;
            autoTimer.Tick += delegate { AutoScrollTick(); };

            hideTimer = new System.Windows.Forms.Timer();
            hideTimer.Interval = Math.Max(200, S.AutoHideDelayMs);
            // A one-shot check. It hides to the tray only if the setting is on, the window is
            // visible and active, no menu is open, and the cursor is outside the client area.
            hideTimer.Tick += delegate
            {
                hideTimer.Stop();
                if (!S.HideOnMouseLeave || !Visible || menuOpen) return;
                if (Form.ActiveForm != this) return;
                Point cursor = PointToClient(Cursor.Position);
                if (ClientRectangle.Contains(cursor)) return;
                HideToTray();
            };

            transparentTimer = new System.Windows.Forms.Timer();
            transparentTimer.Interval = 350;
            transparentTimer.Tick += delegate
            {
                transparentTimer.Stop();
                RefreshTransparentContrast();
            };

            taskbarTimer = new System.Windows.Forms.Timer();
            taskbarTimer.Interval = 1500;
            taskbarTimer.Tick += delegate
            {
                // Polls every 1.5 s. While the icon should be hidden, a missing tool-window bit
                // triggers a resync.
                if (!S.HideTaskbarIcon || !Visible || !IsHandleCreated) return;
                try
                {
                    int ex = Native.GetWindowLong(Handle, Native.GWL_EXSTYLE);
                    if ((ex & Native.WS_EX_TOOLWINDOW) == 0) SyncTaskbarState();
                }
                catch { }
            };
            taskbarTimer.Start();

            saveTimer = new System.Windows.Forms.Timer();
            saveTimer.Interval = 30000;
            // Every 30 s, saves progress if a book is open, and always saves the statistics.
            saveTimer.Tick += delegate { if (hasBook) SaveProgress(); Store.SaveStats(Stats); };
            saveTimer.Start();

            alarmTimer = new System.Windows.Forms.Timer();
            alarmTimer.Interval = 5000;
            alarmTimer.Tick += delegate { AlarmTick(); };
            alarmTimer.Start();
        }

        /// <summary>
        /// hasBook is cleared first. SetCompact then skips position handling, and ApplyStealth
        /// picks the app title and the non-transparent branch.
        /// </summary>
        internal void ShowWelcome()
        {
            hasBook = false;
            if (compactMode) SetCompact(false);
            welcomePanel.Visible = true;
            welcomePanel.BringToFront();
            lblBook.Text = "墨月";
            lblChapterTop.Text = "把 TXT 拖进来，或按 Ctrl+O 打开";
            lblStatusLeft.Text = "就绪";
            lblStatusRight.Text = "";
            progressPermille = 0;
            statusBar.Invalidate();
            CenterWelcome();
            ApplyStealth();
        }

        #endregion

        #region 窗口事件

        private void ArmHideTimer()
        {
            // Never arms in minimal or disguise mode. Re-reads the delay each time, with a floor
            // of 200 ms.
            if (!S.HideOnMouseLeave || minimalMode || disguiseMode) return;
            hideTimer.Stop();
            hideTimer.Interval = Math.Max(200, S.AutoHideDelayMs);
            hideTimer.Start();
        }

        /// <summary>
        /// The frame, capture affinity and extended style all need a real handle. Earlier calls
        /// returned early, so they are applied again here.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Native.SetWindowFrame(Handle);
            TryApplyCaptureProtect();
            if (tray != null) tray.Text = "墨月";
            ApplyTaskbarVisibility();
            RegisterHotkeys();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // lastWindowState makes the taskbar resync and the tray reassertion run only when the
            // window state actually changes, not on every resize.
            if (WindowState != lastWindowState)
            {
                lastWindowState = WindowState;
                ScheduleTaskbarSync();          // 还原/最大化后补重挂
                if (WindowState == FormWindowState.Minimized) ReassertTray();
            }
            // In compact mode each normal-state resize is written to the compact bounds. The
            // zero-size check skips transient empty sizes.
            if (compactMode && WindowState == FormWindowState.Normal && Width > 0 && Height > 0)
            {
                S.CompactW = Width; S.CompactH = Height; S.CompactX = Left; S.CompactY = Top;
            }
            DoLayout();
        }
        #endregion
    }
}
