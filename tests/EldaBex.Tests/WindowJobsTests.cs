/*
 * UI tests of MainForm's window features on a live message loop: the settings dialog and hotkey
 * capture, themes and font zoom, compact, minimal and resize modes, the spreadsheet disguise, boss
 * key and tray, and the stealth toggles. Private members are reached by reflection through Call
 * and Down. Modal dialogs are handled by Modal, which arms a timer before opening so the dialog is
 * driven from inside its own modal loop and a failure is carried back to the test thread. Each
 * test opens a twelve-chapter book through TestApp.Start and closes it at the end, and persisted
 * values are read back with Store.LoadSettings.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

using static EldaBex.Tests.TestApp;

namespace EldaBex.Tests
{
    // Jobs 11–16: settings, themes and font size, compact/minimal, disguise, boss key and tray, stealth toggles.
    public class WindowJobsTests
    {
        /// <summary>
        /// Lets reflection reach private and static members as well as public ones.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Passing a Type calls a static method with a null target; any other object calls an
        /// instance method on its runtime type.
        /// </summary>
        static object Call(object o, string name, params object[] a) { return (o as Type ?? o.GetType()).GetMethod(name, Any).Invoke(o is Type ? null : o, a); }

        // A key as the window's own key handler receives it.
        static void Down(Control c, Keys k) { typeof(Control).GetMethod("OnKeyDown", Any).Invoke(c, new object[] { new KeyEventArgs(k) }); }

        /// <summary>
        /// Takes the first match when several buttons carry the same text.
        /// </summary>
        static PillButton Btn(Control f, string text) { return All(f).OfType<PillButton>().First(b => b.Text == text); }

        // The control of a settings row: on the row label's line.
        static T Row<T>(Control f, string label) where T : Control
        {
            var l = All(f).OfType<Label>().First(x => x.Text == label);
            // Picks the sibling whose Top is nearest the label's. For example, with the label at
            // 40 and controls at 36 and 80, the one at 36 wins.
            return l.Parent.Controls.OfType<T>().OrderBy(c => Math.Abs(c.Top - l.Top)).First();
        }

        /// <summary>
        /// Native X11 calls, used in Job16 to give the form input focus directly.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
        [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern int XSetInputFocus(IntPtr d, IntPtr w, int revert, IntPtr time);
        [System.Runtime.InteropServices.DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr d);

        // Opens a modal dialog of type T and runs act on it; a failure in act closes the dialog and is raised here.
        static void Modal<T>(Action open, Action<T> act) where T : Form
        {
            Exception err = null;
            var t = new Timer { Interval = 300 };
            t.Tick += delegate
            {
                // Ticks keep firing until a T is open, because the timer is only stopped once a
                // dialog is found.
                var d = Application.OpenForms.OfType<T>().LastOrDefault();
                if (d == null) return;
                t.Stop();
                // A dialog left open would keep open() blocked forever, so this throws, and the
                // catch closes the dialog and keeps the error.
                try { act(d); if (d.DialogResult == DialogResult.None) throw new Exception(typeof(T).Name + " stayed open"); }
                catch (Exception e) { err = e; d.Close(); }
            };
            t.Start();
            // open blocks in the dialog's modal loop until it closes; any error from act is
            // rethrown afterwards on this thread.
            open();
            if (err != null) throw err;
        }

        static MainForm Open()
        {
            var sb = new StringBuilder();
            // Each of the 12 chapters is a heading followed by one sentence repeated 40 times.
            for (int i = 1; i <= 12; i++) sb.Append("第" + i + "章 山风\n").Append(string.Concat(Enumerable.Repeat("山间有风，月下有人读书。", 40))).Append("\n\n");
            return TestApp.Start(TestApp.Book("w.txt", sb.ToString(), Encoding.UTF8));
        }

        [Fact]
        public void Job11_Settings_SavesOnDone_CapturesHotkeys_RefusesEqualOnes_Resets()
        {
            var f = Open();
            string[] shown = null;
            Modal<SettingsForm>(f.ShowSettings, d =>
            {
                // Reads the default hotkey labels before any change; they are expected to be
                // Alt+W, Alt+Z and Alt+Q.
                shown = new[] { "老板键（显示 / 隐藏）", "伪装成表格", "退出程序" }.Select(r => Row<PillButton>(d, r).Text).ToArray();
                Row<ToggleSwitch>(d, "任务栏标题伪装").Checked = true;
                var boss = Row<PillButton>(d, "老板键（显示 / 隐藏）");
                var hint = All(d).OfType<Label>().First(l => l.Text.StartsWith("点击上面的按钮"));
                // A key with no modifier is refused, and the hint asks for at least one.
                Press(boss); Down(d, Keys.K);
                Assert.Contains("至少一个", hint.Text);
                Down(d, Keys.Control | Keys.Shift | Keys.K);
                // Giving the disguise key the boss key's combination makes Done refuse to save and
                // leaves the dialog open.
                Press(Row<PillButton>(d, "伪装成表格")); Down(d, Keys.Control | Keys.Shift | Keys.K);
                Press(Btn(d, "完成"));
                Assert.Equal("三个快捷键不能重复，请修改。", hint.Text);
                Assert.False(d.IsDisposed);
                // Escape cancels capturing, so the duplicate combination stays on the button.
                Press(Row<PillButton>(d, "伪装成表格")); Down(d, Keys.Escape);
                Assert.Equal("Ctrl+Shift+K", Row<PillButton>(d, "伪装成表格").Text);
                // Alt+Z removes the clash, so Done saves and closes.
                Press(Row<PillButton>(d, "伪装成表格")); Down(d, Keys.Alt | Keys.Z);
                Press(Btn(d, "完成"));
            });
            Assert.Equal(new[] { "Alt+W", "Alt+Z", "Alt+Q" }, shown);
            var saved = Store.LoadSettings();
            Assert.True(saved.FakeTitle);
            Assert.Equal("Ctrl+Shift+K", saved.BossHotkey);
            // Saving with FakeTitle on replaces the window title straight away.
            Assert.Equal("新建文本文档.txt", f.Text);
            // The newly saved boss key now hides the window.
            Key(f, Keys.Control | Keys.Shift | Keys.K);
            Assert.False(f.Visible);
            f.ShowFromTray();
            // Restore defaults followed by Done switches FakeTitle off, puts the boss key back to
            // Alt+W and restores the real title.
            Modal<SettingsForm>(f.ShowSettings, d => { Press(Btn(d, "恢复默认")); Press(Btn(d, "完成")); });
            Assert.False(Store.LoadSettings().FakeTitle);
            Assert.Equal("Alt+W", f.S.BossHotkey);
            Assert.Equal("w.txt", f.Text);
            TestApp.Close(f);
        }

        [Fact]
        public void Job11_ScreenAndFontPickers_ReadColoursUnderThePoint()
        {
            // A borderless, top-most window with a known colour at a known place. The pump lets it
            // paint before the screen is sampled.
            using (var w = new Form { TopMost = true, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 300, 120), BackColor = Color.FromArgb(51, 102, 153) })
            {
                w.Controls.Add(new Label { Text = "墨月墨月", Font = new Font("微软雅黑", 20f), ForeColor = Color.White, Location = new Point(10, 10), AutoSize = true });
                w.Show();
                TestApp.Pump(300);
                // (350, 200) lies inside the window's 100–400 × 100–220 bounds, away from the
                // label, so the sample must equal the back colour.
                Assert.Equal(w.BackColor.ToArgb(), ((Color)Call(typeof(ScreenPicker), "Sample", new Point(350, 200))).ToArgb());
                // (140, 125) falls on the label's text. The picker must recover the background and
                // a near-white foreground.
                var s = (FontSample)Call(typeof(FontPicker), "ReadSample", new Point(140, 125));
                Assert.Equal(w.BackColor.ToArgb(), s.Background.ToArgb());
                Assert.True(s.Foreground.GetBrightness() > 0.8f);
            }
        }

        [Fact]
        public void Job12_ThemeMenu_CustomColours_Spacing_FontSizeKeys()
        {
            var f = Open();
            var menu = (ToolStripMenuItem)Call(f, "BuildThemeMenu");
            menu.DropDownItems.Cast<ToolStripItem>().First(i => i.Text.Trim() == "纸张").PerformClick();
            Assert.Equal("paper", Palette.Current.Id);
            // Choosing a theme repaints the reader with its background and shows a toast naming
            // it.
            Assert.Equal(Palette.Current.Bg, f.reader.BackColor);
            Assert.Equal("阅读主题：纸张", Toast(f));
            Modal<SettingsForm>(f.ShowSettings, d =>
            {
                // A colour preset sets a custom palette, so the id becomes "custom" with
                // background FBF8F0.
                Press(Btn(d, "Word 米色"));
                Row<Slider>(d, "行距").Value = 200;
                Row<Slider>(d, "段间距").Value = 12;
                Row<Slider>(d, "字间距").Value = 3;
                Press(Btn(d, "完成"));
            });
            Assert.Equal("custom", Palette.Current.Id);
            Assert.Equal(Color.FromArgb(0xFB, 0xF8, 0xF0).ToArgb(), f.reader.BackColor.ToArgb());
            var s = Store.LoadSettings();
            Assert.Equal(new[] { 200, 12, 3 }, new[] { s.LineSpacing, s.ParagraphSpacing, s.CharSpacing });
            Key(f, Keys.Control | Keys.Oemplus);
            // Ctrl+= takes the size from 17 to 18. Two Ctrl+- steps then give 16, and Ctrl+0
            // returns to 17.
            Assert.Equal(18f, f.reader.Font.Size);
            Key(f, Keys.Control | Keys.OemMinus); Key(f, Keys.Control | Keys.OemMinus);
            Assert.Equal(16f, f.S.FontSize);
            Key(f, Keys.Control | Keys.D0);
            Assert.Equal(17f, f.S.FontSize);
            ((Action<int>)typeof(ReaderBox).GetField("ZoomWheel", Any).GetValue(f.reader))(1);
            // The wheel zoom delegate steps +1 from 17 to 18, and the new size is saved.
            Assert.Equal(18f, Store.LoadSettings().FontSize);
            f.ZoomFont(100);
            // A large step is clamped at the 60-point upper bound.
            Assert.Equal(60f, f.reader.Font.Size);
            TestApp.Close(f);
            Palette.Apply(null);
        }

        [Fact]
        public void Job13_CompactWindow_SizeMenu_CustomSize_ResizeMode_Minimal()
        {
            var f = Open();
            // Ctrl+Shift+M enters compact mode at the default 420×280 with the title bar hidden.
            Key(f, Keys.Control | Keys.Shift | Keys.M);
            Assert.True(f.compactMode);
            Assert.Equal(new Size(420, 280), f.Size);
            Assert.False(f.titleBar.Visible);
            var sizes = ((ToolStripMenuItem)Call(f, "BuildSizeMenu")).DropDownItems.Cast<ToolStripItem>().ToList();
            // The size preset starting with "大" sets 540×340.
            sizes.First(i => i.Text.StartsWith("大")).PerformClick();
            Assert.Equal(new Size(540, 340), f.Size);
            Action<string> custom = input => Modal<ThemedDialog>(sizes.First(i => i.Text == "自定义…").PerformClick,
                d => { All(d).OfType<TextBox>().Single().Text = input; Press(Btn(d, "确定")); });
            // Non-digit input is refused with a toast, and the size stays as it was.
            custom("六百x三百");
            Assert.Equal("格式不对，请输入类似 420x280", Toast(f));
            // Spaces and "×" are accepted; the new height is saved as CompactH.
            custom("600 × 300");
            Assert.Equal(new Size(600, 300), f.Size);
            Assert.Equal(300, Store.LoadSettings().CompactH);
            Key(f, Keys.Control | Keys.Alt | Keys.R);
            // Resize mode forces full opacity, so the window can be seen while it is being sized.
            Assert.True(f.resizeMode);
            Assert.Equal(1.0, f.Opacity);
            Key(f, Keys.Escape);
            Assert.False(f.resizeMode);
            // F11 from compact returns to the normal window, at least 560 wide. A second F11
            // enters minimal mode, which hides both bars until Escape.
            Key(f, Keys.F11);
            Assert.False(f.compactMode);
            Assert.True(f.titleBar.Visible);
            Assert.True(f.Width >= 560);
            Key(f, Keys.F11);
            Assert.True(f.minimalMode);
            Assert.False(f.titleBar.Visible || f.statusBar.Visible);
            Key(f, Keys.Escape);
            Assert.True(f.titleBar.Visible && f.statusBar.Visible);
            f.ShowHome();
            // On the home screen there is no book, so compact mode is refused with a toast.
            Key(f, Keys.Control | Keys.Shift | Keys.M);
            Assert.False(f.compactMode);
            Assert.Equal("先打开一本书，再切换到小巧窗口", Toast(f));
            TestApp.Close(f);
        }

        [Fact]
        public void Job14_Disguise_AltZ_EscBack_AlsoFromCompact()
        {
            var f = Open();
            // Alt+Z shows the spreadsheet disguise over the whole client area and changes the
            // title.
            Key(f, Keys.Alt | Keys.Z);
            Assert.True(f.disguise.Visible);
            Assert.Equal("统计表.xlsx - Excel", f.Text);
            Assert.Equal(f.ClientSize, f.disguise.Size);
            var grid = All(f.disguise).OfType<DataGridView>().Single();
            // The second row's header strip, inside its borders, shows its number in grey.
            using (var bmp = new Bitmap(grid.Width, grid.Height))
            {
                grid.DrawToBitmap(bmp, new Rectangle(Point.Empty, grid.Size));
                Rectangle r = grid.GetRowDisplayRectangle(1, true);
                // Scans row 1's header cell, inset 3 px from each edge, for a pixel with red below
                // 160, which shows that its number was drawn.
                Assert.Contains(Enumerable.Range(r.Left + 3, grid.RowHeadersWidth - 6).SelectMany(x => Enumerable.Range(r.Top + 3, r.Height - 6).Select(y => bmp.GetPixel(x, y))), c => c.R < 160);
            }
            // Escape reaching the grid itself must also leave the disguise and restore the title.
            Down(grid, Keys.Escape);
            Assert.False(f.disguise.Visible || f.disguiseMode);
            Assert.Equal("w.txt", f.Text);
            Key(f, Keys.Control | Keys.Shift | Keys.M);
            Key(f, Keys.Alt | Keys.Z);
            // Entering the disguise leaves compact mode for the moment, and Escape puts compact
            // mode back.
            Assert.False(f.compactMode);
            Key(f, Keys.Escape);
            Assert.True(f.compactMode);
            Assert.False(f.disguise.Visible);
            TestApp.Close(f);
        }

        [Fact]
        public void Job15_BossKey_TrayMenu_CloseHides_ExitKeyEnds()
        {
            var f = Open();
            // A second form checks that the boss key hides the app's other open windows too.
            var popup = new Form { ShowInTaskbar = false };
            popup.Show();
            Key(f, Keys.Alt | Keys.W);
            // Alt+W hides everything but keeps the tray icon, and ShowFromTray brings both windows
            // back.
            Assert.False(f.Visible || popup.Visible);
            Assert.True(f.tray.Visible);
            f.ShowFromTray();
            Assert.True(f.Visible && popup.Visible);
            popup.Close();
            var toggle = f.trayMenu.Items.Cast<ToolStripItem>().First(i => i.Text == "显示 / 隐藏");
            toggle.PerformClick();
            Assert.False(f.Visible);
            toggle.PerformClick();
            Assert.True(f.Visible);
            // Closing hides the window to the tray instead of disposing it; the pump lets the
            // close be processed.
            f.Close();
            TestApp.Pump(100);
            Assert.False(f.IsDisposed || f.Visible);
            f.ShowFromTray();
            // Only the exit key really ends the window.
            Key(f, Keys.Alt | Keys.Q);
            Assert.True(f.IsDisposed);
        }

        [Fact]
        public void Job16_Stealth_FakeTitle_Capture_Taskbar_Transparent_HideOnLeave()
        {
            var f = Open();
            f.ToggleFakeTitle();
            Assert.Equal("新建文本文档.txt", f.Text);
            f.ToggleFakeTitle();
            Assert.Equal("w.txt", f.Text);
            // Capture protection is unavailable on this system, so only a toast appears, yet the
            // setting is still saved as on.
            f.ToggleCaptureProtect();
            Assert.Equal("当前系统不支持防截图（需要 Windows 10 2004 以上）", Toast(f));
            f.ToggleHideTaskbar();
            Assert.True(Store.LoadSettings().HideTaskbarIcon && Store.LoadSettings().CaptureProtect);
            // Only the compact window goes transparent; Mono keeps no colour key, so the state is read from the layout dump.
            f.ToggleTransparent();
            Assert.Contains("transparent=False", f.DumpLayout());
            f.SetCompact(true);
            Assert.Contains("transparent=True", f.DumpLayout());
            f.SetCompact(false);
            Assert.Contains("transparent=False", f.DumpLayout());
            // Auto-hide hides the window once it is active and the pointer leaves it.
            f.ToggleAutoHide();
            // The window is made active as a click would (no window manager here), then the pointer leaves it.
            var dpy = XOpenDisplay(null); XSetInputFocus(dpy, f.Handle, 2, IntPtr.Zero); XCloseDisplay(dpy);
            // Puts the pointer 20 px above and left of the window, so it is outside when the leave
            // is raised.
            Cursor.Position = new Point(f.Left - 20, f.Top - 20);
            TestApp.Pump(100);
            typeof(Control).GetMethod("OnMouseLeave", Any).Invoke(f, new object[] { EventArgs.Empty });
            // The pump gives the hide time to run before visibility is checked.
            TestApp.Pump(1200);
            Assert.False(f.Visible);
            TestApp.Close(f);
        }
    }
}
