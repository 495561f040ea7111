/*
 * Builds the themed pop-up menus of the main form and opens the dialogs and side windows those
 * menus lead to. ShowMoreMenu and ShowReaderMenu build a new menu through MenuStyle on every call,
 * so each "● " marker or toggled label reflects S, hasBook and the mode fields at the moment the
 * menu opens. Most dialog methods first call ShowFromTray when the form is hidden, show their form
 * modally, and then write the result through Store. AlarmTick polls: each call compares the
 * current minute with S.AlarmTime. It shares alarmSnoozeUntil and S.AlarmLastFired with
 * ShowAlarmSetup and ShowAlarm to decide when a popup or tray balloon appears.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EldaBex
{
    public partial class MainForm
    {
        // ================ 悬浮菜单（跟随主题） ================
        internal void ShowMoreMenu()
        {
            // The menu is rebuilt on each call rather than cached, so every conditional label
            // below is evaluated against current state when it opens.
            var m = MenuStyle.Create();
            m.Items.Add(MenuStyle.Item("打开文件…", Keys.Control | Keys.O, (s, e) => OpenFileDialog()));
            m.Items.Add(MenuStyle.Item("导入小说到书库…", Keys.Control | Keys.I, (s, e) => ImportBooks()));
            m.Items.Add(MenuStyle.Item("网页转 TXT…", Keys.Alt | Keys.Control | Keys.T, (s, e) => ShowWebConvert()));
            m.Items.Add(MenuStyle.Item("打开示例", Keys.None, (s, e) => OpenSample()));
            m.Items.Add(MenuStyle.Item("书架…", Keys.Control | Keys.L, (s, e) => ShowLibrary()));
            m.Items.Add(MenuStyle.Item("学习 / 背单词…", Keys.Alt | Keys.Control | Keys.V, (s, e) => ShowStudy()));
            m.Items.Add(MenuStyle.Item("今日抽签…", Keys.None, (s, e) => ShowFortune()));
            m.Items.Add(MenuStyle.Item("闹钟…", Keys.None, (s, e) => ShowAlarmSetup()));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(MenuStyle.Item(S.Compact ? "切换为完整界面" : "切换为小巧窗口", Keys.Control | Keys.Shift | Keys.M, (s, e) => ToggleCompact()));
            m.Items.Add(BuildSizeMenu());
            m.Items.Add(new ToolStripSeparator());
            // Each submenu gets its drop-down colour and a ThemedMenuRenderer set here, one by
            // one; the same lines recur in every builder in this file. The first encoding entry
            // passes null instead of an encoding name.
            var re = MenuStyle.Item("按编码重新打开", Keys.None);
            re.DropDown.BackColor = Palette.Current.Panel;
            re.DropDown.Renderer = new ThemedMenuRenderer();
            re.DropDownItems.Add(MenuStyle.Item("自动识别", Keys.None, (s, e) => ReloadEncoding(null)));
            re.DropDownItems.Add(MenuStyle.Item("UTF-8", Keys.None, (s, e) => ReloadEncoding("utf-8")));
            re.DropDownItems.Add(MenuStyle.Item("GBK", Keys.None, (s, e) => ReloadEncoding("gbk")));
            re.DropDownItems.Add(MenuStyle.Item("UTF-16", Keys.None, (s, e) => ReloadEncoding("utf-16")));
            // The encoding, export and save entries are disabled rather than left out when hasBook
            // is false, so the menu keeps the same layout with or without a book.
            re.Enabled = hasBook; m.Items.Add(re);
            var exp = MenuStyle.Item("导出章节字数（CSV）", Keys.Control | Keys.S, (s, e) => ExportCsv());
            exp.Enabled = hasBook; m.Items.Add(exp);
            var save = MenuStyle.Item("另存为 UTF-8 文本", Keys.None, (s, e) => SaveAsUtf8());
            save.Enabled = hasBook; m.Items.Add(save);
            m.Items.Add(new ToolStripSeparator());
            var themeMenu = BuildThemeMenu();
            m.Items.Add(themeMenu);
            m.Items.Add(MenuStyle.Item("字号 +", Keys.Control | Keys.Oemplus, (s, e) => ZoomFont(1)));
            m.Items.Add(MenuStyle.Item("字号 −", Keys.Control | Keys.OemMinus, (s, e) => ZoomFont(-1)));
            m.Items.Add(MenuStyle.Item(minimalMode ? "退出极简模式" : "极简模式", Keys.F11, (s, e) => SetMinimal(!minimalMode)));
            // A "● " prefix marks an option that is on; three spaces take its place when off, so
            // the labels stay aligned.
            m.Items.Add(MenuStyle.Item((S.ShowSplash ? "● " : "   ") + "启动片头动画", Keys.None, (s, e) => ToggleSplash()));
            m.Items.Add(MenuStyle.Item(disguiseMode ? "退出伪装（Alt+Z）" : "伪装成表格（Alt+Z）", Keys.Alt | Keys.Z, (s, e) => SetDisguise(!disguiseMode)));
            m.Items.Add(MenuStyle.Item(autoTimer.Enabled ? "停止自动滚动" : "自动滚动", Keys.None, (s, e) => ToggleAutoScroll()));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(MenuStyle.Item("阅读统计…", Keys.None, (s, e) => ShowStats()));
            m.Items.Add(MenuStyle.Item("阅读设置…", Keys.Control | Keys.Oemcomma, (s, e) => ShowSettings()));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(MenuStyle.Item("打开数据目录", Keys.None, (s, e) => OpenDataFolder()));
            m.Items.Add(MenuStyle.Item("快捷键说明", Keys.F1, (s, e) => ShowHelp()));
            m.Items.Add(MenuStyle.Item("关于墨月", Keys.None, (s, e) => ShowAbout()));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(MenuStyle.Item("退出", Keys.Alt | Keys.Q, (s, e) => ExitApp()));
            // The anchor is btnMore's Left and Bottom plus a 6-pixel gap, in the same coordinate
            // space ShowReaderMenu obtains through PointToClient.
            ShowMenuAt(m, new Point(btnMore.Left, btnMore.Bottom + 6));
        }

        internal void ShowReaderMenu(Point screenPoint)
        {
            // Without an open book, right-clicking the reader shows no menu at all.
            if (!hasBook) return;
            var m = MenuStyle.Create();
            m.Items.Add(MenuStyle.Item("返回首页", Keys.None, (s, e) => ShowHome()));
            m.Items.Add(MenuStyle.Item("打开文件…", Keys.Control | Keys.O, (s, e) => OpenFileDialog()));
            m.Items.Add(MenuStyle.Item("导入小说到书库…", Keys.Control | Keys.I, (s, e) => ImportBooks()));
            m.Items.Add(MenuStyle.Item("网页转 TXT…", Keys.Alt | Keys.Control | Keys.T, (s, e) => ShowWebConvert()));
            m.Items.Add(MenuStyle.Item("书架…", Keys.Control | Keys.L, (s, e) => ShowLibrary()));
            m.Items.Add(MenuStyle.Item("学习 / 背单词…", Keys.Alt | Keys.Control | Keys.V, (s, e) => ShowStudy()));
            m.Items.Add(MenuStyle.Item("今日抽签…", Keys.None, (s, e) => ShowFortune()));
            m.Items.Add(MenuStyle.Item("闹钟…", Keys.None, (s, e) => ShowAlarmSetup()));
            m.Items.Add(new ToolStripSeparator());
            // The integer chooses the side panel: 0 for contents, 1 for bookmarks, 2 for search,
            // matching the entries' labels.
            m.Items.Add(MenuStyle.Item("目录", Keys.Control | Keys.D, (s, e) => ExpandForPanel(0)));
            m.Items.Add(MenuStyle.Item("搜索全书", Keys.Control | Keys.F, (s, e) => ExpandForPanel(2)));
            m.Items.Add(MenuStyle.Item("书签", Keys.None, (s, e) => ExpandForPanel(1)));
            m.Items.Add(MenuStyle.Item("添加书签", Keys.Control | Keys.B, (s, e) => AddBookmark()));
            m.Items.Add(MenuStyle.Item("复制本页文字", Keys.None, (s, e) => CopyCurrentPage()));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(MenuStyle.Item(S.Compact ? "切换为完整界面" : "切换为小巧窗口", Keys.Control | Keys.Shift | Keys.M, (s, e) => ToggleCompact()));
            m.Items.Add(BuildSizeMenu());
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(BuildThemeMenu());
            m.Items.Add(MenuStyle.Item("字号 +", Keys.Control | Keys.Oemplus, (s, e) => ZoomFont(1)));
            m.Items.Add(MenuStyle.Item("字号 −", Keys.Control | Keys.OemMinus, (s, e) => ZoomFont(-1)));
            m.Items.Add(BuildWheelMenu());
            // Five toggles, then a separator and the auto-hide toggle. The resize entry reads the
            // resizeMode field instead of S, so its mark is not stored with the other flags.
            var hideMenu = MenuStyle.Item("隐蔽", Keys.None);
            hideMenu.DropDown.BackColor = Palette.Current.Panel;
            hideMenu.DropDown.Renderer = new ThemedMenuRenderer();
            hideMenu.DropDownItems.Add(MenuStyle.Item((S.TransparentBg ? "● " : "   ") + "背景全透明（只显示文字）", Keys.None, (s, e) => ToggleTransparent()));
            hideMenu.DropDownItems.Add(MenuStyle.Item((S.FakeTitle ? "● " : "   ") + "任务栏标题伪装", Keys.None, (s, e) => ToggleFakeTitle()));
            hideMenu.DropDownItems.Add(MenuStyle.Item((S.CaptureProtect ? "● " : "   ") + "防截图 / 屏幕共享隐藏", Keys.None, (s, e) => ToggleCaptureProtect()));
            hideMenu.DropDownItems.Add(MenuStyle.Item((S.HideTaskbarIcon ? "● " : "   ") + "隐藏任务栏按钮（只留托盘）", Keys.None, (s, e) => ToggleHideTaskbar()));
            hideMenu.DropDownItems.Add(MenuStyle.Item((resizeMode ? "● " : "   ") + "调整窗口大小（Esc 结束）", Keys.None, (s, e) => ToggleResizeMode()));
            hideMenu.DropDownItems.Add(new ToolStripSeparator());
            hideMenu.DropDownItems.Add(MenuStyle.Item((S.HideOnMouseLeave ? "● " : "   ") + "鼠标离开自动隐藏", Keys.None, (s, e) => ToggleAutoHide()));
            m.Items.Add(hideMenu);
            m.Items.Add(MenuStyle.Item(autoTimer.Enabled ? "停止自动滚动" : "自动滚动", Keys.None, (s, e) => ToggleAutoScroll()));
            m.Items.Add(MenuStyle.Item("朗读 / 停止朗读", Keys.None, (s, e) => SpeakOrStop()));
            // Unlike the entry in ShowMoreMenu, this one always passes true, because the reader
            // menu only turns disguise on.
            m.Items.Add(MenuStyle.Item("伪装成表格", Keys.Alt | Keys.Z, (s, e) => SetDisguise(true)));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(MenuStyle.Item("阅读统计", Keys.None, (s, e) => ShowStats()));
            m.Items.Add(MenuStyle.Item("设置…", Keys.Control | Keys.Oemcomma, (s, e) => ShowSettings()));
            m.Items.Add(MenuStyle.Item("隐藏到托盘", Keys.Alt | Keys.W, (s, e) => HideToTray()));
            m.Items.Add(MenuStyle.Item("帮助", Keys.F1, (s, e) => ShowHelp()));
            m.Items.Add(MenuStyle.Item("退出", Keys.Alt | Keys.Q, (s, e) => ExitApp()));
            // Callers pass screen coordinates; PointToClient converts them to the form's client
            // space before ShowMenuAt.
            ShowMenuAt(m, PointToClient(screenPoint));
        }

        /// <summary>带当前主题标记的主题子菜单。</summary>
        ToolStripMenuItem BuildThemeMenu()
        {
            // This submenu also sets ForeColor, which the other submenus here do not.
            var tm = MenuStyle.Item("阅读主题", Keys.None);
            tm.DropDown.BackColor = Palette.Current.Panel;
            tm.DropDown.ForeColor = Palette.Current.Fg;
            tm.DropDown.Renderer = new ThemedMenuRenderer();
            tm.DropDownItems.Add(MenuStyle.Item((S.CustomColors ? "● " : "   ") + "自定义颜色…", Keys.None, (s, e) => ShowSettings()));
            tm.DropDownItems.Add(new ToolStripSeparator());
            foreach (var p in Palette.All)
            {
                // The id is copied into a local so each click handler stays bound to its own
                // palette's id.
                string pid = p.Id;
                tm.DropDownItems.Add(MenuStyle.Item((p.Id == S.Theme ? "● " : "   ") + p.Name, Keys.None, (s, e) => SetTheme(pid)));
            }
            return tm;
        }

        // ================ 窗口大小 ================
        ToolStripMenuItem BuildSizeMenu()
        {
            // In compact mode the title carries the current size, e.g. S.CompactW 420 and
            // S.CompactH 280 give "窗口大小（420 × 280）".
            var m = MenuStyle.Item(S.Compact ? "窗口大小（" + S.CompactW + " × " + S.CompactH + "）" : "小巧窗口大小", Keys.None);
            m.DropDown.BackColor = Palette.Current.Panel;
            m.DropDown.Renderer = new ThemedMenuRenderer();
            m.DropDownItems.Add(MenuStyle.Item("小 320 × 200", Keys.None, (s, e) => ApplyCompactSize(320, 200)));
            m.DropDownItems.Add(MenuStyle.Item("中 420 × 280", Keys.None, (s, e) => ApplyCompactSize(420, 280)));
            m.DropDownItems.Add(MenuStyle.Item("大 540 × 340", Keys.None, (s, e) => ApplyCompactSize(540, 340)));
            m.DropDownItems.Add(MenuStyle.Item("自定义…", Keys.None, (s, e) => PromptWindowSize()));
            return m;
        }

        void PromptWindowSize()
        {
            // The current size is offered as the default text, e.g. "420x280"; a null answer ends
            // the method without any change.
            string input = PromptDialog.Ask(this, "窗口大小", "输入宽 × 高，例如 420x280", S.CompactW + "x" + S.CompactH);
            if (input == null) return;
            // The input is normalised before splitting: "420 × 280" is lowercased, "×" becomes "x"
            // and spaces are removed, leaving "420x280" → ["420", "280"]. "420x280x1" gives three
            // parts and "420*280" gives one, so both reach the format toast.
            var parts = input.ToLowerInvariant().Replace("×", "x").Replace(" ", "").Split('x');
            int w, h;
            if (parts.Length == 2 && int.TryParse(parts[0], out w) && int.TryParse(parts[1], out h))
                ApplyCompactSize(w, h);
            else
                ShowToast("格式不对，请输入类似 420x280");
        }
        // ================ 功能对话框 ================
        /// <summary>打开设置；保存后重新应用并持久化。</summary>
        internal void ShowSettings()
        {
            // A hidden window is brought back first so the modal dialog has a visible owner.
            if (!Visible) ShowFromTray();
            // The old compact size is captured before the dialog so a size-only change can be
            // detected afterwards.
            int oldW = S.CompactW, oldH = S.CompactH;
            using (var f = new SettingsForm(S))
            {
                // Cancel returns before S is replaced, so nothing is saved or reapplied.
                if (f.ShowDialog(this) != DialogResult.OK) return;
                S = f.Result;
                Store.SaveSettings(S);
                // Mode handling: with no book, compact mode is left. With a book and
                // returnToCompact false, the mode follows S.Compact when they differ. If the form
                // is already compact and stays compact, only a changed size is applied, keeping
                // Left and Top. With returnToCompact true and differing modes, the mode is not
                // touched here.
                if (!hasBook)
                {
                    if (compactMode) SetCompact(false);
                }
                else if (!returnToCompact && S.Compact != compactMode)
                {
                    SetCompact(S.Compact);
                }
                else if (compactMode && S.Compact)
                {
                    if (S.CompactW != oldW || S.CompactH != oldH)
                        Bounds = new Rectangle(Left, Top, S.CompactW, S.CompactH);
                }
                // These steps run after the mode change and for every saved result, so appearance,
                // global hotkeys and the tray menu are all rebuilt from the new S.
                ApplySettings();
                RegisterHotkeys();
                BuildTray();
                ShowToast("设置已保存");
            }
        }

        /// <summary>打开阅读统计；打开前和关闭后都保存统计。</summary>
        internal void ShowStats()
        {
            if (!Visible) ShowFromTray();
            // Saving before opening writes the current counts; saving again after closing keeps
            // anything the form changed in Stats. UpdateStatus then refreshes the status display.
            Store.SaveStats(Stats);
            using (var f = new StatsForm(Stats, S)) f.ShowDialog(this);
            Store.SaveStats(Stats);
            UpdateStatus();
        }

        /// <summary>打开今日抽签；关闭后保存设置。</summary>
        internal void ShowFortune()
        {
            try
            {
                if (!Visible) ShowFromTray();
                // S is saved after the form closes whatever its result, so anything FortuneForm
                // wrote into S persists; any exception becomes a toast.
                using (var f = new FortuneForm(S)) f.ShowDialog(this);
                Store.SaveSettings(S);
            }
            catch (Exception ex) { ShowToast("抽签打开失败：" + ex.Message); }
        }

        /// <summary>打开闹钟设置并保存。</summary>
        internal void ShowAlarmSetup()
        {
            try
            {
                if (!Visible) ShowFromTray();
                using (var f = new AlarmSetupForm(S))
                {
                    if (f.ShowDialog(this) != DialogResult.OK) return;
                    // Only the three alarm fields are copied from the dialog's Result; every other
                    // value in S stays as it was.
                    S.AlarmEnabled = f.Result.AlarmEnabled;
                    S.AlarmTime = f.Result.AlarmTime;
                    S.AlarmMessage = f.Result.AlarmMessage;
                    // Clearing AlarmLastFired and the snooze means a time set for the current
                    // minute can still fire, and a pending snooze from the old alarm is dropped.
                    S.AlarmLastFired = "";
                    alarmSnoozeUntil = DateTime.MinValue;
                    Store.SaveSettings(S);
                    ShowToast(S.AlarmEnabled ? "闹钟已设为 " + S.AlarmTime : "闹钟已关闭");
                }
            }
            catch (Exception ex) { ShowToast("闹钟设置失败：" + ex.Message); }
        }

        /// <summary>检查当前时间，到点就弹提示。</summary>
        void AlarmTick()
        {
            // A disabled or empty alarm also cancels any pending snooze.
            if (!S.AlarmEnabled || string.IsNullOrEmpty(S.AlarmTime)) { alarmSnoozeUntil = DateTime.MinValue; return; }
            // The snooze check comes before the time match. It fires once when the deadline
            // passes, then clears itself so it does not repeat.
            if (alarmSnoozeUntil != DateTime.MinValue && DateTime.Now >= alarmSnoozeUntil)
            {
                alarmSnoozeUntil = DateTime.MinValue;
                ShowAlarm();
                return;
            }
            string canon;
            // An unparsable time makes the tick do nothing. The canonical string must equal the
            // current time formatted "HH:mm", e.g. "07:05", for the alarm to match.
            if (!AlarmSetupForm.TryParseTime(S.AlarmTime, out canon)) return;
            string now = DateTime.Now.ToString("HH:mm");
            if (!string.Equals(now, canon, StringComparison.Ordinal)) return;
            // Once the time matches, the stored text is rewritten to its canonical form; save
            // errors are swallowed so the alarm still fires.
            if (!string.Equals(S.AlarmTime, canon, StringComparison.Ordinal))
            {
                S.AlarmTime = canon;
                try { Store.SaveSettings(S); } catch { }
            }
            // The key includes the date, so repeated ticks within one minute return at the next
            // check, while the same time on the next day gives a new key and fires again.
            string minuteKey = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            if (string.Equals(S.AlarmLastFired, minuteKey, StringComparison.Ordinal)) return;
            S.AlarmLastFired = minuteKey;
            try { Store.SaveSettings(S); } catch { }
            ShowAlarm();
        }

        void ShowAlarm()
        {
            // An alarm popup that is already showing is only activated, so repeated calls never
            // stack popups.
            if (alarmPopup != null && !alarmPopup.IsDisposed && alarmPopup.Visible) { alarmPopup.Activate(); return; }
            // When the form is hidden or minimised, a 3500 ms tray balloon is shown instead, and
            // only if a tray icon exists. The balloon has no snooze, and errors from it are
            // ignored.
            if (!Visible || WindowState == FormWindowState.Minimized)
            {
                if (tray != null) try { tray.ShowBalloonTip(3500, "闹钟 " + S.AlarmTime, S.AlarmMessage, ToolTipIcon.Info); } catch { }
                return;
            }
            alarmPopup = new AlarmPopupForm(S.AlarmTime, S.AlarmMessage);
            // Snooze pushes alarmSnoozeUntil five minutes ahead for AlarmTick to pick up.
            // FormClosed clears the field so the next alarm creates a new popup.
            alarmPopup.SnoozeRequested += delegate(object sender, EventArgs e) { alarmSnoozeUntil = DateTime.Now.AddMinutes(5); };
            alarmPopup.FormClosed += delegate { alarmPopup = null; };
            alarmPopup.Show();
        }

        /// <summary>打开学习页。</summary>
        internal void ShowStudy()
        {
            try
            {
                if (!Visible) ShowFromTray();
                // Failures are only appended to a log file in the temp folder; unlike the overlay
                // below, no message is shown.
                EnterEmbeddedMode("study");
            }
            catch (Exception ex)
            {
                try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "EldaBex-crash.log"), ex.ToString()); } catch { }
            }
        }

        /// <summary>摸鱼浮窗：随时点开背单词。</summary>
        internal void ShowStudyOverlay()
        {
            try
            {
                // A live overlay is reused: Show and Activate bring it back after Hide. Only
                // closing it nulls the field through FormClosed, which makes the next call create
                // a new one.
                if (studyOverlay != null && !studyOverlay.IsDisposed) { studyOverlay.Show(); studyOverlay.Activate(); return; }
                studyOverlay = new StudyOverlayForm(this);
                studyOverlay.FormClosed += delegate { studyOverlay = null; };
                studyOverlay.Show();
            }
            catch (Exception ex)
            {
                // Logging is wrapped in its own try so a failed write still lets the message box
                // appear.
                try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "EldaBex-crash.log"), ex.ToString()); } catch { }
                MessageBox.Show("摸鱼浮窗打开失败：" + ex.Message, "墨月", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        internal void ToggleStudyOverlay()
        {
            // Toggling hides a visible overlay instead of closing it, so the same instance comes
            // back on the next call; otherwise ShowStudyOverlay reuses or creates one.
            if (studyOverlay != null && !studyOverlay.IsDisposed && studyOverlay.Visible) studyOverlay.Hide();
            else ShowStudyOverlay();
        }

        /// <summary>藏起摸鱼浮窗。</summary>
        internal void HideStudyOverlay() { if (studyOverlay != null && !studyOverlay.IsDisposed) studyOverlay.Hide(); }

        /// <summary>从摸鱼浮窗跳回完整学习页。</summary>
        internal void ShowFullStudy() { ShowStudy(); }
    }
}
