/*
 * Runs the main reader window's shell. It manages the tray icon and its menu, the global hotkeys,
 * hiding to and restoring from the tray, and the minimal and disguise modes. It also handles the
 * settings toggles, importing books, and hosting the study or web-conversion form inside the
 * window. Each settings toggle follows the same path: flip a field on S, persist it with
 * Store.SaveSettings, reapply, then show a toast. Two pieces of state are shared across calls.
 * HideToTray fills hiddenPopups and ShowFromTray drains it. EnterEmbeddedMode records the
 * embeddedReturn* fields and ExitEmbeddedMode restores from them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Windows.Forms;

namespace EldaBex
{
    public partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Hotkey ids passed to RegisterHotKey and matched again in HandleHotkey; UnregisterHotkeys
        /// releases all five by these ids.
        /// </summary>
        private const int HK_BOSS = 0xA001, HK_DISGUISE = 0xA002, HK_EXIT = 0xA003, HK_CAPS = 0xA004, HK_STUDY = 0xA005;
        private const int PageThreshold = 200000, PageSegmentSize = 100000;

        internal AppSettings S; internal LibraryData Library; internal BookmarkStore Bookmarks; internal StatsData Stats;
        internal ReaderBox reader;
        internal Panel titleBar, statusBar, textHost, sidePanel, welcomePanel, rail;
        internal bool railDrag;
        internal CardPanel welcomeCard;
        internal Label lblBook, lblChapterTop, lblStatusLeft, lblStatusRight;
        internal Label welcomeTitle, welcomeDot; internal Panel welcomeLine;
        internal List<Label> welcomeMuted = new List<Label>();
        internal PillButton btnDir, btnSearch, btnBm, btnStats, btnWeb, btnHide, btnMore, btnMin, btnClose;
        internal PillButton btnStudy, btnHome, btnShelf;
        PillButton anchorButton; Timer anchorTimer; int anchorIndex;
        internal PillButton wOpen, wSample, wShelf, wFortune;
        internal Toast toast;
        internal DisguiseView disguise;
        internal NotifyIcon tray; internal ContextMenuStrip trayMenu;
        // side panel contents
        internal Panel sideContent;
        internal PillButton tabChapters, tabBookmarks, tabSearch, btnSideClose;
        internal ListBox chaptersList, bookmarksList, searchResults;
        internal Panel chaptersView, bookmarksView, searchView;
        internal CardPanel searchWrap;
        internal TextBox searchBox, chapterFilterBox;
        internal Label searchInfo, searchWatermark, chaptersInfo, chapterFilterHint, bookmarksEmpty;
        internal PillButton btnSearchPrev, btnSearchNext, btnRegex;
        internal PillButton btnAddBookmark, btnDelBookmark, btnGoBookmark;
        internal PillButton btnChapterPrev, btnChapterNext, btnChapterCurrent;
        internal List<int> chapterViewMap = new List<int>();
        internal int sideMode = -1; // -1 none, 0 chapters, 1 bookmarks, 2 search

        // book state
        internal string bookPath; internal string bookText; internal List<TextSegment> segments = new List<TextSegment>();
        internal bool pagedView;
        internal int viewStart, viewEnd, viewSegment;
        internal string viewText;
        Color transparentTextColor = Color.Empty;
        Color transparentKeyColor = Color.Lime;
        internal string bookEncodingName = "UTF-8";
        internal List<Chapter> chapters;
        internal int totalWords, totalChars;
        internal bool hasBook;
        internal bool minimalMode, disguiseMode, compactMode, returnToCompact;
        internal int currentChapterIndex, progressPermille, lastPos;
        internal int sessionChars, stableIndex;
        internal DateTime sessionStart;
        internal double autoAccum;
        internal bool balloonShown, menuOpen;
        internal bool disguiseRestoreCompact;
        internal bool syncingTaskbar;
        FormWindowState lastWindowState;

        internal Timer statTimer, autoTimer, hideTimer, saveTimer, transparentTimer, taskbarTimer;
        internal Timer alarmTimer;
        internal AlarmPopupForm alarmPopup;
        /// <summary>
        /// Snooze deadline.
        /// </summary>
        internal DateTime alarmSnoozeUntil;        // 贪睡截止时间
        IntPtr transparentHook = IntPtr.Zero;
        Native.LowLevelMouseProc transparentHookProc;
        bool hookDragging;
        internal WebConvertForm webForm;
        internal StudyForm studyForm;
        internal Panel modeHost;
        internal bool embeddedMode;
        internal string embeddedKind = "";        // "study" | "web"
        internal bool embeddedReturnCompact;
        internal Size embeddedReturnSize;
        internal System.Drawing.Rectangle embeddedReturnBounds;
        internal FormWindowState embeddedReturnState;
        /// <summary>
        /// Raised only while ExitEmbeddedMode closes the hosted form, so that form's FormClosed
        /// handler returns early instead of calling ExitEmbeddedMode again.
        /// </summary>
        internal bool embeddedClosing;
        internal StudyOverlayForm studyOverlay;
        /// <summary>
        /// Filled by HideToTray with the popups it hid, then reshown and emptied by ShowFromTray.
        /// </summary>
        internal List<Form> hiddenPopups = new List<Form>();

        // search
        internal List<SearchHit> searchHits = new List<SearchHit>();
        internal int searchIndex = -1, hlStart = -1, hlLength;

        internal Speech speech;
        Icon docIcon, excelIcon;
        internal bool resizeMode;
        internal bool allowExit;
        bool transparentActive;
        bool captureProtectWarned;
        int smoothRemaining;
        Timer smoothTimer;
        Font fChapter = new Font("微软雅黑", 10.5f), fSmall = new Font("微软雅黑", 8.5f);
        Timer searchTimer;
        internal PillButton btnContinueHere;

        /// <summary>
        /// Rebuilds the tray icon and menu from scratch. The old NotifyIcon is hidden and disposed
        /// first, so repeated calls (SetTheme calls this) leave one icon in the tray, not several.
        /// </summary>
        internal void BuildTray()
        {
            if (tray != null) { try { tray.ContextMenuStrip = null; tray.Visible = false; tray.Dispose(); } catch { } }
            if (trayMenu != null) { try { trayMenu.Dispose(); } catch { } trayMenu = null; }
            tray = new NotifyIcon();
            try
            {
                // Uses the form icon, or failing that the executable's associated icon, scaled to
                // 16x16. A null result or any exception falls back to SystemIcons.Application.
                Icon src = Icon ?? Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                tray.Icon = src != null ? new Icon(src, 16, 16) : SystemIcons.Application;
            }
            catch { tray.Icon = SystemIcons.Application; }
            if (tray.Icon == null)
                tray.Icon = SystemIcons.Application;
            tray.Text = "墨月";
            tray.Visible = true;
            tray.DoubleClick += delegate { ShowFromTray(); };

            trayMenu = MenuStyle.Create();
            trayMenu.Items.Add(MenuStyle.Item("显示 / 隐藏", Keys.None, delegate { ToggleBoss(); }));
            trayMenu.Items.Add(MenuStyle.Item("学习 / 背单词…", Keys.None, delegate { ShowStudy(); }));
            trayMenu.Items.Add(MenuStyle.Item("今日抽签…", Keys.None, delegate { ShowFortune(); }));
            trayMenu.Items.Add(MenuStyle.Item("闹钟…", Keys.None, delegate { ShowAlarmSetup(); }));
            trayMenu.Items.Add(MenuStyle.Item("伪装成表格", Keys.None, delegate { SetDisguise(true); }));
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(MenuStyle.Item("阅读统计", Keys.None, delegate { ShowStats(); }));
            trayMenu.Items.Add(MenuStyle.Item("设置", Keys.None, delegate { ShowSettings(); }));
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(MenuStyle.Item("退出", Keys.None, delegate { ExitApp(); }));
            tray.ContextMenuStrip = trayMenu;
            // Applied after the new tray exists, so taskbar visibility is set against the current
            // icon.
            ApplyTaskbarVisibility();
        }

        #region Hotkeys
        /// <summary>
        /// RegisterHotKey binds to the window handle, so nothing happens before the handle exists
        /// and this must be called again once it does. Everything is unregistered first so that
        /// re-registering after a settings change does not fail on ids this window already holds.
        /// </summary>
        internal void RegisterHotkeys()
        {
            if (!IsHandleCreated) return;
            UnregisterHotkeys();
            RegisterOne(HK_BOSS, S.BossHotkey, "老板键");
            RegisterOne(HK_DISGUISE, S.DisguiseHotkey, "伪装键");
            RegisterOne(HK_EXIT, S.ExitHotkey, "退出键");
            // The study overlay key is fixed at Alt+S and does not come from settings.
            RegisterOne(HK_STUDY, "Alt+S", "学习浮窗");
            if (S.CapsLockPage)
            {
                bool ok = false;
                // 0x4000 is MOD_NOREPEAT, so holding CapsLock does not flood page turns; CapsLock
                // has no modifier, so registering it takes the key from every other program while
                // it is held.
                try { ok = Native.RegisterHotKey(Handle, HK_CAPS, 0x4000, (int)Keys.CapsLock); } catch { }
                if (!ok) ShowToast("CapsLock 翻页键注册失败（可能已被占用）");
            }
        }

        /// <summary>
        /// Hotkeys.TryParse splits the spec into a modifier mask and a key. An unparseable spec
        /// registers nothing and shows a toast. MOD_NOREPEAT is OR-ed in, as for CapsLock. A false
        /// return and a thrown exception are reported the same way, as a likely conflict.
        /// </summary>
        private void RegisterOne(int id, string spec, string label)
        {
            int mod; Keys key;
            if (!Hotkeys.TryParse(spec, out mod, out key))
            {
                ShowToast(label + "格式无效：" + spec);
                return;
            }
            bool ok = false;
            try { ok = Native.RegisterHotKey(Handle, id, mod | 0x4000, (int)key); } catch { }
            if (!ok) ShowToast(label + " " + spec + " 注册失败，可能被其他程序占用");
        }

        /// <summary>
        /// Unregistering an id that was never registered just fails quietly, so all five ids are
        /// released without tracking which succeeded.
        /// </summary>
        internal void UnregisterHotkeys()
        {
            if (!IsHandleCreated) return;
            Native.UnregisterHotKey(Handle, HK_BOSS);
            Native.UnregisterHotKey(Handle, HK_DISGUISE);
            Native.UnregisterHotKey(Handle, HK_EXIT);
            Native.UnregisterHotKey(Handle, HK_CAPS);
            Native.UnregisterHotKey(Handle, HK_STUDY);
        }

        /// <summary>
        /// Maps a hotkey id to its action; ids that match no case are ignored.
        /// </summary>
        private void HandleHotkey(int id)
        {
            switch (id)
            {
                case HK_BOSS: ToggleBoss(); break;
                case HK_DISGUISE: SetDisguise(!disguiseMode); break;
                case HK_EXIT: ExitApp(); break;
                case HK_STUDY: ToggleStudyOverlay(); break;
                case HK_CAPS:
                    // CapsLock only turns pages when a book is loaded and neither disguise nor
                    // minimal mode is on. Otherwise the press is swallowed and does nothing.
                    if (hasBook && !disguiseMode && !minimalMode) PageNext();
                    break;
            }
        }

        /// <summary>
        /// A visible but minimized window counts as hidden, so the boss key restores it rather than
        /// sending it to the tray.
        /// </summary>
        internal void ToggleBoss()
        {
            if (Visible && WindowState != FormWindowState.Minimized) HideToTray();
            else ShowFromTray();
        }

        /// <summary>
        /// Turning the icon off and back on makes the shell re-add it. Errors are ignored.
        /// </summary>
        internal void ReassertTray()
        {
            if (tray == null) return;
            try { tray.Visible = false; tray.Visible = true; } catch { }
        }

        /// <summary>
        /// allowExit is raised before any Close call runs. Auxiliary windows are closed before the
        /// main form.
        /// </summary>
        internal void ExitApp()
        {
            allowExit = true;
            CloseAuxWindows();
            Close();
        }

        private void CloseAuxWindows()
        {
            // 关闭除主窗口外的所有窗口
            List<Form> list = new List<Form>();
            // OpenForms is copied to a list first, because closing a form removes it from that
            // collection and would break enumeration.
            foreach (Form f in Application.OpenForms)
                if (f != null && f != this && !f.IsDisposed) list.Add(f);
            foreach (Form f in list) { try { f.Close(); } catch { } }
        }

        /// <summary>
        /// Unlike HideToTray, this hides only the main window and leaves popups, the study overlay
        /// and the tray balloon untouched.
        /// </summary>
        internal void HideMainOnly()
        {
            if (!Visible) return;
            if (hasBook) SaveProgress();
            Hide();
            ReassertTray();
        }

        /// <summary>
        /// Saves progress, then hides every visible top-level form except the main window and
        /// remembers them for ShowFromTray. The study overlay is hidden before the scan, so it is
        /// not in the list and is not reshown on restore.
        /// </summary>
        internal void HideToTray()
        {
            if (!Visible) return;
            if (hasBook) SaveProgress();
            if (studyOverlay != null && !studyOverlay.IsDisposed) studyOverlay.Hide();
            // Cleared before refilling, so a second hide does not keep forms from an earlier one.
            hiddenPopups.Clear();
            List<Form> forms = new List<Form>();
            foreach (Form f in Application.OpenForms) forms.Add(f);
            foreach (Form f in forms)
            {
                if (f == null || f == this || f.IsDisposed) continue;
                // Non-top-level forms are skipped because they are child controls (such as the
                // embedded study or web page) and vanish with the main window.
                if (!f.TopLevel || !f.Visible) continue; // studyOverlay / 嵌入页会单独处理
                hiddenPopups.Add(f);
            }
            foreach (Form f in hiddenPopups) { try { f.Hide(); } catch { } }
            Hide();
            ReassertTray();
            if (tray != null)
            {
                tray.Visible = true;
                // 1800 ms balloon that names the current boss hotkey from settings.
                try { tray.ShowBalloonTip(1800, "墨月", "已隐藏到托盘 · 按 " + S.BossHotkey + " 恢复", ToolTipIcon.None); } catch { }
                balloonShown = true;
            }
        }

        /// <summary>
        /// Restores the main window as Normal, then reshows each remembered popup. A popup that is
        /// still not visible after Show, or that throws, is closed instead of being left hidden.
        /// </summary>
        internal void ShowFromTray()
        {
            if (!Visible) Show();
            this.WindowState = FormWindowState.Normal;
            Activate(); BringToFront();
            foreach (Form f in hiddenPopups)
            {
                if (f == null || f.IsDisposed) continue;
                try { f.Show(); f.Activate(); if (!f.Visible) f.Close(); }
                catch { try { f.Close(); } catch { } }
            }
            hiddenPopups.Clear();
            if (tray != null) tray.Visible = true;
            ReassertTray();
            SyncTaskbarState();
            // Clears focus so no control holds the caret after restore.
            ActiveControl = null;
        }

        /// <summary>
        /// Does nothing if the mode is unchanged. Entering minimal mode also closes the side panel
        /// and resets sideMode to -1, so no side tab counts as open. Invalidate(true) plus Update
        /// repaints all children immediately.
        /// </summary>
        internal void SetMinimal(bool on)
        {
            if (minimalMode == on) return;
            minimalMode = on;
            if (on)
            {
                if (sidePanel != null) { sidePanel.Visible = false; sideMode = -1; }
                DoLayout();
                Invalidate(true);
                Update();
                ShowToast("极简模式 · 按 Esc 或 F11 退出");
            }
            else { DoLayout(); Invalidate(true); Update(); ShowToast("已恢复完整界面"); }
        }

        /// <summary>
        /// Swaps the window and tray icon to the spreadsheet icon while disguised and back to the
        /// document icon after. Entering saves progress, leaves compact mode, and covers the whole
        /// client area with the disguise view under the configured title. Leaving restores the
        /// title and, if needed, compact mode.
        /// </summary>
        internal void SetDisguise(bool on)
        {
            if (disguiseMode == on) return;
            disguiseMode = on;
            try
            {
                this.Icon = on && excelIcon != null ? excelIcon : docIcon;
                // Falls back to the executable's icon when docIcon is null.
                if (this.Icon == null) this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (tray != null) tray.Icon = this.Icon;
            }
            catch { }
            if (on)
            {
                if (hasBook) SaveProgress();
                // Captured before SetCompact(false) changes compactMode, so leaving disguise can
                // restore the earlier compact state.
                disguiseRestoreCompact = compactMode;
                if (compactMode) SetCompact(false);
                disguise.RefreshData();
                disguise.Visible = true;
                disguise.SetBounds(0, 0, ClientSize.Width, ClientSize.Height);
                disguise.BringToFront();
                Text = S.DisguiseTitle;
                DoLayout();
                Invalidate(true);
                Update();
                disguise.FocusFirst();
                ApplyStealth();
            }
            else
            {
                disguise.Visible = false;
                // Without a book the title reverts to the application name; with one it shows only
                // the file name, not the full path.
                Text = hasBook ? Path.GetFileName(bookPath) : "墨月 · 沉浸式阅读与学习工具";
                DoLayout();
                Invalidate(true);
                Update();
                ActiveControl = null;
                // The flag is cleared before SetCompact, so the compact restore happens only once
                // per disguise.
                if (disguiseRestoreCompact) { disguiseRestoreCompact = false; SetCompact(true); }
                ApplyStealth();
                ShowToast("已退出伪装模式");
            }
        }

        /// <summary>
        /// Clears CustomColors so the chosen theme's palette applies. The tray is rebuilt so its
        /// menu follows the new palette.
        /// </summary>
        internal void SetTheme(string id)
        {
            S.Theme = id;
            S.CustomColors = false;
            Store.SaveSettings(S);
            ApplySettings();
            BuildTray();
            ShowToast("阅读主题：" + Palette.Current.Name);
        }

        internal void SetWheelMode(int mode)
        {
            StopSmoothScroll();
            // Clamps to 0..2: for example 5 becomes 2 and -1 becomes 0. WheelPage is cleared, so
            // WheelMode alone decides wheel behaviour.
            S.WheelMode = Math.Max(0, Math.Min(2, mode));
            S.WheelPage = false;
            Store.SaveSettings(S);
            ShowToast("滚轮：" + WheelModeName(S.WheelMode));
        }

        /// <summary>
        /// 2 means page-by-page and 1 means direct line scrolling. Any other value, including 0, is
        /// described as smooth scrolling.
        /// </summary>
        internal string WheelModeName(int mode)
        {
            if (mode == 2) return "一格翻一页";
            if (mode == 1) return "每格直接滚 " + S.WheelSpeed + " 行";
            return "顺滑滚动，每格 " + S.WheelSpeed + " 行";
        }

        private ToolStripMenuItem BuildWheelMenu()
        {
            var m = MenuStyle.Item("滚轮方式", Keys.None, null);
            m.DropDown.BackColor = Palette.Current.Panel;
            m.DropDown.Renderer = new ThemedMenuRenderer();
            string[] names = { "顺滑逐行", "直接逐行", "整页翻页" };
            for (int i = 0; i < names.Length; i++)
            {
                // Copies the loop variable. Every delegate would otherwise share i and, after the
                // loop, call SetWheelMode(3), which clamps to 2.
                int mode = i;
                m.DropDownItems.Add(MenuStyle.Item((S.WheelMode == i ? "● " : "   ") + names[i], Keys.None, delegate { SetWheelMode(mode); }));
            }
            return m;
        }

        internal void ToggleResizeMode()
        {
            // Resize mode is only offered in the compact window; otherwise the call just explains
            // that and returns.
            if (!compactMode) { ShowToast("请先切到小巧窗口再调整大小"); return; }
            resizeMode = !resizeMode;
            ApplyStealth();
            Invalidate();
            ShowToast(resizeMode ? "拖动窗口四边调整大小，Esc 完成" : "已恢复透明");
        }

        internal void ToggleHideTaskbar()
        {
            S.HideTaskbarIcon = !S.HideTaskbarIcon;
            Store.SaveSettings(S);
            SyncTaskbarState();
            ShowToast(S.HideTaskbarIcon
                ? "已隐藏任务栏按钮，只保留托盘图标"
                : "已恢复任务栏按钮");
        }

        internal void ToggleTransparent()
        {
            S.TransparentBg = !S.TransparentBg;
            Store.SaveSettings(S);
            ApplySettings();
            ShowToast(S.TransparentBg ? "背景已透明：只显示文字，滚轮仍可用" : "已恢复不透明背景");
        }

        internal void ToggleFakeTitle()
        {
            S.FakeTitle = !S.FakeTitle;
            Store.SaveSettings(S);
            ApplyStealth();
            ShowToast(S.FakeTitle ? "任务栏标题已伪装为「新建文本文档.txt」" : "任务栏恢复显示文件名");
        }

        internal void ToggleCaptureProtect()
        {
            S.CaptureProtect = !S.CaptureProtect;
            Store.SaveSettings(S);
            ShowToast(S.CaptureProtect ? "已开启防截图：屏幕共享/截图时看不到此窗口" : "已关闭防截图");
            ApplyStealth();
        }

        internal void ToggleAutoHide()
        {
            S.HideOnMouseLeave = !S.HideOnMouseLeave;
            Store.SaveSettings(S);
            ShowToast(S.HideOnMouseLeave ? "鼠标离开窗口后自动隐藏" : "已关闭鼠标离开隐藏");
        }

        internal void ToggleSplash() { S.ShowSplash = !S.ShowSplash; Store.SaveSettings(S); ShowToast(S.ShowSplash ? "启动片头已开启（星河软件有限公司 · 清风）" : "启动片头已关闭"); }

        /// <summary>
        /// menuOpen stays true from Show until the Closed event. Disposal is deferred with
        /// BeginInvoke, so the strip is not disposed while it is still raising its own Closed
        /// event.
        /// </summary>
        private void ShowMenuAt(ContextMenuStrip m, Point pt)
        {
            menuOpen = true;
            m.Closed += delegate
            {
                menuOpen = false;
                try
                {
                    this.BeginInvoke((MethodInvoker)delegate { m.Dispose(); });
                }
                catch { }
            };
            m.Show(this, pt);
        }

        /// <summary>
        /// Adds every selected file to Library through ImportMany. It then imports the first file
        /// again with BookStore.Import and opens the path that returns. The library is saved only
        /// if no exception is thrown, and the wait cursor is reset in finally either way.
        /// </summary>
        internal void ImportBooks()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = "导入小说到书库";
                ofd.Filter = "TXT 文本|*.txt|所有文件|*.*";
                ofd.Multiselect = true;
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    Cursor = Cursors.WaitCursor;
                    int n = BookStore.ImportMany(Library, ofd.FileNames);
                    if (ofd.FileNames.Length > 0)
                    {
                        OpenBook(BookStore.Import(ofd.FileNames[0], out _), null);   // 直接打开第一本
                    }
                    ShowToast("已导入 " + n + " 本到书库（Ctrl+L 打开书架）");
                    Store.SaveLibrary(Library);
                }
                catch (Exception ex) { ShowToast("导入失败：" + ex.Message); }
                finally { Cursor = Cursors.Default; }
            }
        }

        /// <summary>
        /// Leaves embedded mode first, so the converted book opens in the reader view rather than
        /// behind the hosted page.
        /// </summary>
        internal void OpenConvertedBook(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) { ShowToast("TXT 文件不存在"); return; }
                if (embeddedMode) ExitEmbeddedMode();
                OpenBook(path, null);
                Store.SaveLibrary(Library);
                ShowToast("已加入书架，开始阅读");
            }
            catch (Exception ex) { ShowToast("打开失败：" + ex.Message); }
        }

        internal void ShowWebConvert()
        {
            EnterEmbeddedMode("web");
        }

        /// <summary>
        /// Hosts a study or web-conversion form inside modeHost. Requesting the kind already shown
        /// does nothing; a different kind first tears down the current one. The window size,
        /// bounds, state and compact flag are saved for ExitEmbeddedMode.
        /// </summary>
        internal void EnterEmbeddedMode(string kind)
        {
            if (embeddedMode && embeddedKind == kind) return;
            if (embeddedMode) ExitEmbeddedMode();

            embeddedReturnSize = ClientSize;
            embeddedReturnBounds = Bounds;
            embeddedReturnState = WindowState;
            embeddedReturnCompact = compactMode;
            embeddedMode = true;
            embeddedKind = kind;
            embeddedClosing = false;

            // The hosted page is shown full-size and solid: compact mode is turned off, opacity is
            // forced to 1, and any transparency key is removed. ExitEmbeddedMode reapplies palette
            // and settings to undo this.
            compactMode = false;
            Opacity = 1;// 阅读器用半透明，学习/转换等业务窗口必须实心显示。
            try { if (transparentActive) { transparentActive = false; TransparencyKey = Color.Empty; } } catch { }
            modeHost.SuspendLayout();
            modeHost.Visible = true;
            modeHost.Controls.Clear();

            Form content;
            Size wanted;
            // "study" builds StudyForm at 860x620. Any other kind builds WebConvertForm at
            // 980x740.
            if (kind == "study")
            {
                StudyForm f = new StudyForm();
                f.Main = this;
                studyForm = f;
                content = f;
                wanted = new Size(860, 620);
                // If the user closes the hosted page itself, this returns the window to reading.
                // During ExitEmbeddedMode embeddedClosing is true, and the handler returns early
                // to avoid re-entry.
                f.FormClosed += delegate { if (embeddedClosing) return; studyForm = null; ExitEmbeddedMode(); };
            }
            else
            {
                WebConvertForm f = new WebConvertForm(S);
                f.Main = this;
                webForm = f;
                content = f;
                wanted = new Size(980, 740);
                f.FormClosed += delegate { if (embeddedClosing) return; webForm = null; ExitEmbeddedMode(); };
            }

            // A Form can only be added to another control's Controls collection once TopLevel is
            // false. Border, taskbar entry and position are cleared so it fills the host as a
            // plain child.
            content.TopLevel = false;
            content.FormBorderStyle = FormBorderStyle.None;
            content.ShowInTaskbar = false;
            content.StartPosition = FormStartPosition.Manual;
            content.Location = Point.Empty;
            content.Dock = DockStyle.Fill;
            modeHost.Controls.Add(content);

            var bounds = Screen.FromControl(this).WorkingArea;
            // Fits the wanted size to the work area, keeping at least 640x500 when the screen
            // allows. For example, on a 1366x728 work area the web page gets width min(980,
            // max(640, 1326)) = 980 and height min(740, max(500, 688)) = 688.
            int width = Math.Min(wanted.Width, Math.Max(640, bounds.Width - 40));
            int height = Math.Min(wanted.Height, Math.Max(500, bounds.Height - 40));
            // Keeps the current top-left where possible but shifts the window so it stays inside
            // the work area. For example, Left 900 with width 980 on a 1366-wide area gives
            // min(900, 386) = 386.
            int left = Math.Max(bounds.Left, Math.Min(Left, bounds.Right - width));
            int top = Math.Max(bounds.Top, Math.Min(Top, bounds.Bottom - height));
            // Switched to Normal before SetBounds, so the computed size becomes the actual
            // on-screen window.
            WindowState = FormWindowState.Normal;
            SetBounds(left, top, width, height);
            modeHost.ResumeLayout(true);
            content.Show();
            modeHost.BringToFront();

            DoLayout();
            ApplyStealth();
        }

        internal void ExitEmbeddedMode()
        {
            if (!embeddedMode) return;
            // Set before closing the hosted forms, so their FormClosed handlers return early
            // instead of re-entering this method.
            embeddedClosing = true;
            try
            {
                if (webForm != null && !webForm.IsDisposed) webForm.Close();
                if (studyForm != null && !studyForm.IsDisposed) studyForm.Close();
            }
            catch { }
            webForm = null; studyForm = null;
            modeHost.Controls.Clear();
            modeHost.Visible = false;
            embeddedClosing = false;
            embeddedMode = false;
            embeddedKind = "";
            compactMode = embeddedReturnCompact;
            // Saved bounds are reused only if they look real, larger than 200x100. They are
            // clamped to the current screen. For example, a saved 1920x1080 on a 1366x728 work
            // area becomes 1366x728 at the work area's origin. Failing that, the saved client size
            // is used with the same size test.
            if (embeddedReturnBounds.Width > 200 && embeddedReturnBounds.Height > 100)
            {
                var bounds = Screen.FromControl(this).WorkingArea;
                int width = Math.Min(embeddedReturnBounds.Width, bounds.Width);
                int height = Math.Min(embeddedReturnBounds.Height, bounds.Height);
                int left = Math.Max(bounds.Left, Math.Min(embeddedReturnBounds.X, bounds.Right - width));
                int top = Math.Max(bounds.Top, Math.Min(embeddedReturnBounds.Y, bounds.Bottom - height));
                SetBounds(left, top, width, height);
            }
            else if (embeddedReturnSize.Width > 200 && embeddedReturnSize.Height > 100) ClientSize = embeddedReturnSize;
            // Window state is restored after the bounds, so a window that was maximized maximizes
            // again over the restored size.
            WindowState = embeddedReturnState;
            // Palette and settings are reapplied to bring back the opacity and transparency that
            // EnterEmbeddedMode removed.
            ApplyPalette();
            ApplySettings();
            DoLayout();
        }
        #endregion
    }
}
