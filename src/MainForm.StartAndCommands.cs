/*
 * Builds and runs the reader's main borderless window. The constructor loads settings, library,
 * bookmarks and stats through Store, builds the controls and wires window events; the Shown
 * handler then opens a book or the welcome page. The command methods (home, library, help, about,
 * data folder, CSV export, UTF-8 save, speech) share the open-book state in hasBook, bookText,
 * bookPath, chapters and reader with the rest of the class. MainFormClosing either hides the
 * window to the tray or stops timers, closes child windows, saves every store and disposes the
 * tray.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Speech.Synthesis;
using System.Text;
using System.Windows.Automation;
using System.Windows.Forms;

namespace EldaBex
{
 public partial class MainForm : Form, IMessageFilter
 {
  public MainForm(string initialFile)
  {
   // Paths.Init runs before any Store load, and settings load before ApplyPalette, so the palette
   // is in place before any control reads Palette.Current for its colours.
   Paths.Init();
   S = Store.LoadSettings();
   ApplyPalette();
   Library = Store.LoadLibrary();
   Bookmarks = Store.LoadBookmarks();
   Stats = Store.LoadStats();

   docIcon = LoadIconResource("app.ico");
   excelIcon = LoadIconResource("excel.ico");
   // If the app.ico resource does not load, the icon associated with the executable is used; if
   // that throws, the form keeps its default icon.
   if (docIcon != null) Icon = docIcon;
   else try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

   var p = Palette.Current;
   // With no system border, the form draws its own title bar and, while resizeMode is set, its own
   // outline in the Paint handler below.
   FormBorderStyle = FormBorderStyle.None;
   Text = "墨月 · 沉浸式阅读与学习工具";
   BackColor = p.Bg; ForeColor = p.Fg;
   Font = new Font("微软雅黑", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
   KeyPreview = true; AllowDrop = true;
   MinimumSize = new Size(240, 120);
   StartPosition = FormStartPosition.Manual;
   DoubleBuffered = true;
   SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

   // The form is registered as a message filter so its PreFilterMessage sees messages before the
   // controls do; MainFormClosing removes it again.
   Application.AddMessageFilter(this);

   BuildUI();

   // 独立的内嵌宿主面板（编辑入口 / 今日签）。它叠在主窗口上，
   // 因此内嵌模式下整个墨月窗口完全不再可见 —— 哪怕是在屏幕别处露出半截。
   modeHost = new Panel();
   modeHost.Visible = false; modeHost.BackColor = Palette.Current.Bg; modeHost.Dock = DockStyle.Fill;
   Controls.Add(modeHost);
   // modeHost is added after BuildUI and brought to front, so when it is made visible it covers
   // every other docked control.
   modeHost.BringToFront();
   BuildSidePanel();
   BuildTray();

   // “从此处继续阅读” 浮动按钮（贴在阅读区左上角）
   anchorButton = new PillButton("从此处继续阅读", 30);
   anchorButton.Accent = true; anchorButton.AutoWidth = false;
   anchorButton.SetBounds(20, 20, 150, 30);
   anchorButton.Visible = false;
   anchorButton.Click += (s, e) => ContinueFromAnchor();
   Controls.Add(anchorButton);
   anchorButton.BringToFront();
   // anchorTimer hides the anchor button 3.5 s after it is started and stops itself on that tick,
   // so it fires once per Start.
   anchorTimer = new Timer();
   anchorTimer.Interval = 3500;
   anchorTimer.Tick += (s, e) => { anchorTimer.Stop(); if (anchorButton != null) anchorButton.Visible = false; };
   reader.MouseClick += AnchorOnMouseClick;
   RestoreWindow();
   ApplySettings();
   InitTimers();
   // The window stays fully transparent until the Shown handler has loaded a book, done the layout
   // and set the real opacity.
   Opacity = 0;

   DragEnter += FormDragEnter;
   DragDrop += FormDragDrop;
   Resize += (s, e) => { DoLayout(); ArmTransparentContrast(); };
   ResizeEnd += (s, e) => ScheduleTaskbarSync();
   Move += (s, e) => { ArmTransparentContrast(); };
   Activated += MainForm_Activated;
   SystemColorsChanged += MainForm_SystemColorsChanged;
   Paint += (s, e) =>
   {
    if (!resizeMode) return;
    // The -1 on width and height keeps the right and bottom edges of the 1-pixel outline inside
    // the client area.
    using (var pen = new Pen(Palette.Current.Accent, 1f)) e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
   };
   FormClosing += MainFormClosing;
   // Progress is saved whenever the window loses focus, so switching away with a book open never
   // loses the position.
   Deactivate += (s, e) => { if (hasBook) SaveProgress(); if (S.HideOnMouseLeave) ArmHideTimer(); };
   MouseLeave += (s, e) => ArmHideTimer();
   Activated += (s, e) =>
   {
    hideTimer.Stop();
    if (compactMode && S.AlwaysOnTop && !TopMost) TopMost = true;
    // 只读 = 锁定视角：偏离记录位置太远时拉回到正在读的位置。
    if (hasBook && S.ReadOnly && stableIndex > 0)
    {
     // Example: stableIndex 5000 and current 5300 differ by 300, which is more than 200, so the
     // view scrolls back; at 5150 it is left alone.
     int cur = CurrentIndex();
     if (Math.Abs(cur - stableIndex) > 200) ScrollToIndex(stableIndex);
    }
   };

   Shown += (s, e) =>
   {
    bool loaded = false;
    // A file passed on the command line wins over S.LastBook; a path that no longer exists is
    // skipped.
    if (!string.IsNullOrEmpty(initialFile) && File.Exists(initialFile)) { OpenBook(initialFile, null); loaded = true; }
    else if (!string.IsNullOrEmpty(S.LastBook) && File.Exists(S.LastBook)) { OpenBook(S.LastBook, null); loaded = true; }
    if (!loaded) { ShowWelcome(); SetCompact(false); }
    else if (S.Compact) SetCompact(true);   // 还原上次记录的紧凑状态
    // The opacity percent is turned into 0–1 with a floor of 0.3, e.g. CompactOpacity 20 gives 0.3
    // and 85 gives 0.85.
    Opacity = Math.Max(0.3, (compactMode ? S.CompactOpacity : S.OpacityPercent) / 100.0);
    DoLayout();
    titleBar.Invalidate(true);
    RegisterHotkeys();
    if (tray != null) tray.Visible = true;
    ReassertTray();
    // With no active control, startup keystrokes reach the form through KeyPreview rather than a
    // focused control.
    ActiveControl = null;
    UpdateStatus();
   };
  }

  /// <summary>
  /// Leaves embedded mode first, saves progress, then shows the welcome page and hides the side
  /// panel, with sideMode -1 meaning no side page; any exception becomes a toast.
  /// </summary>
  internal void ShowHome()
  {
   try
   {
    if (embeddedMode) ExitEmbeddedMode();
    if (hasBook) SaveProgress();
    ShowWelcome();
    if (sidePanel != null) { sidePanel.Visible = false; sideMode = -1; }
    DoLayout();
   }
   catch (Exception ex) { ShowToast("回首页失败：" + ex.Message); }
  }
  internal void ShowLibrary()
  {
   try
   {
    // 从托盘打开书架时，主窗口一直是隐藏的，单独弹一个书架窗没用。
    if (!Visible) ShowFromTray();
    // LibraryForm works on the shared Library list, and the library is saved whether or not a book
    // was picked.
    using (LibraryForm lf = new LibraryForm(Library))
    {
     if (lf.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(lf.SelectedPath))
      OpenBook(lf.SelectedPath, null);
    }
    Store.SaveLibrary(Library);
   }
   catch (Exception ex) { ShowToast("打开书架失败：" + ex.Message); }
  }
  internal void ShowHelp() { using (var hf = new HelpForm()) hf.ShowDialog(this); }

  // 关于 + 联系方式 + 彩蛋入口合并到一处，避免右侧“更多”菜单里挤满散碎项。
  internal void ShowAbout()
  {
   using (var dlg = new ThemedDialog("关于墨月", 480, 430))
   {
    var p = Palette.Current;

    var big = UI.Text("墨月", 20, p.Fg, true); big.Font = new Font("微软雅黑", 20, FontStyle.Bold, GraphicsUnit.Point);
    big.Location = new Point(32, 20); dlg.Content.Controls.Add(big);
    var ver = UI.Text("v2.2.2 · 沉浸式阅读与学习工具", 9.5f, p.Muted); ver.Location = new Point(34, 62);
    dlg.Content.Controls.Add(ver);
    var feat = UI.Text("阅读 · 搜索 · 书签 · 统计 · 网页转 TXT · 背单词 · 今日抽签\n老板键 · 伪装模式 · 自动编码识别 · 自动滚动 · 朗读", 9.5f, p.Fg);
    feat.Location = new Point(34, 100); feat.AutoSize = true;
    dlg.Content.Controls.Add(feat);

    var contactLbl = UI.Text("联系我们", 8.5f, p.Muted); contactLbl.Location = new Point(34, 142);
    dlg.Content.Controls.Add(contactLbl);
    // 邮箱改成可选中的文本框：右键可复制、也能直接让 Windows 识别成链接；
    // 旁边再给一个显式的“复制”按钮，省得用户不知道怎么选中。
    var mail = new TextBox();
    // A read-only, borderless TextBox lets the address be selected and copied with the usual
    // shortcuts.
    mail.Text = "contact@reader-support.example"; mail.ReadOnly = true; mail.BorderStyle = BorderStyle.None;
    // 暗色主题：只读文本框的默认灰系统色会像一块嵌在弹窗里的浅色托盘，
    // 这里设成与弹窗同色（关于窗口背景 p.Bg）。
    mail.BackColor = p.Bg; mail.ForeColor = p.Fg;
    mail.Font = new Font("Consolas", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
    mail.SetBounds(34, 162, 248, 24); mail.ShortcutsEnabled = true;
    dlg.Content.Controls.Add(mail);
    var copied = UI.Text("选中后 Ctrl+C 也能复制", 8.2f, p.Muted);
    copied.Location = new Point(34, 190);
    dlg.Content.Controls.Add(copied);
    var copyBtn = new PillButton("复制邮箱", 28); copyBtn.AutoWidth = false; copyBtn.Subtle = true; copyBtn.DrawBorder = true;
    copyBtn.SetBounds(290, 158, 92, 30);
    copyBtn.Click += (s, e) =>
    {
     // Clipboard.SetText can throw when the clipboard is unavailable; the error is then shown in
     // the hint label instead.
     try { Clipboard.SetText(mail.Text); copied.Text = "已复制到剪贴板"; copied.ForeColor = p.Accent; }
     catch (Exception ex) { copied.Text = "复制失败：" + ex.Message; copied.ForeColor = p.Muted; }
    };
    dlg.Content.Controls.Add(copyBtn);

    // 彩蛋口令：保留按口令打开（输入错误则关于窗口原地提示重试）。
    var eggLbl = UI.Text("彩蛋口令", 9, p.Muted); eggLbl.Location = new Point(34, 230);
    dlg.Content.Controls.Add(eggLbl);
    var pwd = new TextBox(); pwd.SetBounds(98, 226, 110, 28); pwd.UseSystemPasswordChar = true;
    pwd.BackColor = p.Panel; pwd.ForeColor = p.Fg; pwd.BorderStyle = BorderStyle.FixedSingle;
    dlg.Content.Controls.Add(pwd);
    var check = new PillButton("确认", 28); check.AutoWidth = false; check.Subtle = true; check.DrawBorder = true;
    check.SetBounds(216, 225, 72, 30);
    dlg.Content.Controls.Add(check);
    var eggStatus = UI.Text("", 8.5f, p.Muted); eggStatus.Location = new Point(298, 230); dlg.Content.Controls.Add(eggStatus);

    // 口令一致后用 Timer 稍后打开彩蛋窗口 —— 避免在当前事件处理里
    // 同步开另一个弹窗，显示上更顺滑。
    var eggTimer = new Timer(); eggTimer.Interval = 420;
    // One-shot: the tick stops the timer before opening the dialog, so the egg window opens once
    // per Start.
    eggTimer.Tick += (s, e) =>
    {
     eggTimer.Stop();
     try { using (EasterEggForm egg = new EasterEggForm()) egg.ShowDialog(dlg); }
     catch (Exception ex) { MessageBox.Show(dlg, "彩蛋打开失败：" + ex.Message, "墨月", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    };

    EventHandler doCheck = (s, e) =>
    {
     // The entry is trimmed and compared case-insensitively, with null treated as empty; Stop then
     // Start restarts the 420 ms delay, so repeated correct entries still open only one window.
     if (string.Equals((pwd.Text ?? "").Trim(), "EASTER_EGG_PASSPHRASE", StringComparison.OrdinalIgnoreCase))
     { eggStatus.Text = "输入正确 ✔"; eggStatus.ForeColor = p.Accent; pwd.Clear();
       eggTimer.Stop(); eggTimer.Start(); }
     else { eggStatus.Text = "口令不正确"; eggStatus.ForeColor = p.Muted; pwd.SelectAll(); }
    };
    check.Click += doCheck;
    pwd.KeyDown += (s, e) =>
    {
     // Enter runs the same check as the button, and SuppressKeyPress keeps the TextBox from
     // beeping.
     if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; doCheck(s, EventArgs.Empty); }
    };

    var corp = UI.Text("青禾软件工作室", 8.5f, p.Muted); corp.Location = new Point(34, 336);
    dlg.Content.Controls.Add(corp);

    var ok = new PillButton("知道了", 34); ok.Accent = true; ok.AutoWidth = false; ok.SetBounds(360, 326, 88, 34);
    ok.Click += (s, e) => dlg.Close();
    dlg.Content.Controls.Add(ok);

    // 窗口彻底关闭后再停计时器：避免已释放弹窗上还挂着一个未触发的 Timer。
    dlg.FormClosed += (s, e) => { try { eggTimer.Stop(); eggTimer.Dispose(); } catch { } };
    dlg.Shown += (s, e) => pwd.Focus();
    dlg.ShowDialog(this);
   }
  }

  internal void OpenDataFolder() { try { Shell.OpenFolder(Paths.DataDir); } catch (Exception ex) { ShowToast(ex.Message); } }

  /// <summary>
  /// Writes one CSV row per chapter: quoted title with inner quotes doubled, word count, start
  /// offset and share of the book, e.g. Start 25000 in a 100000-character text gives 25.00%; an
  /// empty text gives 0.
  /// </summary>
  internal void ExportCsv()
  {
   if (!hasBook) return;
   using (var sfd = new SaveFileDialog())
   {
    sfd.Filter = "CSV 文件|*.csv";
    sfd.FileName = TextTools.SafeFileName(Path.GetFileNameWithoutExtension(bookPath)) + "-章节字数.csv";
    // A book path with no usable directory leaves the dialog at its default folder.
    try { sfd.InitialDirectory = Path.GetDirectoryName(bookPath); } catch { }
    if (sfd.ShowDialog(this) != DialogResult.OK) return;
    StringBuilder sb = new StringBuilder();
    sb.AppendLine("章节,字数,起始位置,占比");
    for (int i = 0; i < chapters.Count; i++)
    {
     Chapter c = chapters[i];
     double percent = bookText.Length > 0 ? c.Start * 100.0 / bookText.Length : 0;
     sb.AppendLine("\"" + c.Title.Replace("\"", "\"\"") + "\"," + c.Words + "," + c.Start + "," + percent.ToString("0.00") + "%");
    }
    // UTF8Encoding(true) writes a byte-order mark, so spreadsheet programs read the Chinese header
    // as UTF-8.
    try { File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true)); ShowToast("已导出章节字数 CSV"); }
    catch (Exception ex) { ShowToast("导出失败：" + ex.Message); }
   }
  }

  internal void SaveAsUtf8()
  {
   if (!hasBook) return;
   using (var sfd = new SaveFileDialog())
   {
    sfd.Filter = "文本文件|*.txt"; sfd.FileName = TextTools.SafeFileName(Path.GetFileNameWithoutExtension(bookPath)) + "-UTF8.txt";
    if (sfd.ShowDialog(this) != DialogResult.OK) return;
    // The whole in-memory bookText is written, so the output is the decoded text whatever encoding
    // the source file used.
    try { File.WriteAllText(sfd.FileName, bookText, new UTF8Encoding(true)); ShowToast("已另存为 UTF-8"); }
    catch (Exception ex) { ShowToast("保存失败：" + ex.Message); }
   }
  }

  internal void SpeakOrStop()
  {
   if (!hasBook) return;
   // The same command toggles: while speech is running it stops it; otherwise it starts reading.
   if (speech != null && speech.Speaking) { speech.Stop(); ShowToast("已停止朗读"); return; }
   if (speech == null) speech = new Speech();
   // In paged view the reader holds only a slice that starts at viewStart, so a selection offset
   // is shifted back into bookText; with no selection, reading starts at the current index.
   int start = reader.SelectionLength > 0 ? reader.SelectionStart + (pagedView ? viewStart : 0) : CurrentIndex();
   // With no selection, at most 2400 characters are read, e.g. 1000 left before the end gives
   // 1000; at the very end the length is 0 and nothing is spoken.
   int len = reader.SelectionLength > 0 ? reader.SelectionLength : Math.Min(2400, bookText.Length - start);
   if (len <= 0) return;
   speech.Speak(bookText.Substring(start, len));
   ShowToast(speech.Available ? "开始朗读" : "系统未安装语音合成组件");
  }

  void MainFormClosing(object sender, FormClosingEventArgs e)
  {
   // 隐藏模式下点 × 等同最小化到托盘
   if (!allowExit && e.CloseReason == CloseReason.UserClosing)
   {
    e.Cancel = true;
    HideMainOnly();
    return;
   }
   // 内嵌模式中的子窗口只是被卸载，不能影响主窗口的关闭流程或保存结果。
   if (embeddedMode) embeddedClosing = true;
   // 退出时只拆卸托盘：绝不再调 ExitEmbeddedMode() —— 那会把“正常退出”
   // 错判成用户手动回首页而清空上次阅读状态。
   try
   {
    // The hook handle is reset to zero after unhooking so it is never released twice.
    if (transparentHook != IntPtr.Zero) { Native.UnhookWindowsHookEx(transparentHook); transparentHook = IntPtr.Zero; }
    autoTimer.Stop();
    if (alarmTimer != null) alarmTimer.Stop();
    if (alarmPopup != null && !alarmPopup.IsDisposed) alarmPopup.Close();
    StopSmoothScroll();
    if (webForm != null && !webForm.IsDisposed) webForm.Close();
    if (studyForm != null && !studyForm.IsDisposed) studyForm.Close();
    if (studyOverlay != null && !studyOverlay.IsDisposed) studyOverlay.Close();
    statTimer.Stop(); saveTimer.Stop();
    // 内嵌编辑期间窗口只是被临时隐藏，绝不能用隐藏态的 stableIndex (0) 覆盖已记录的阅读位置。
    if (hasBook && Visible && WindowState != FormWindowState.Minimized && reader != null && reader.Visible)
     { try { stableIndex = LineStartOf(CurrentIndex()); } catch { } }
    if (hasBook) SaveProgress();
    SaveWindow();
    // All four stores are saved after progress and window state, inside a try that swallows
    // failures so closing is never blocked.
    Store.SaveSettings(S); Store.SaveStats(Stats); Store.SaveBookmarks(Bookmarks); Store.SaveLibrary(Library);
    UnregisterHotkeys();
    Application.RemoveMessageFilter(this);
   }
   catch { }
   // Speech and tray cleanup sit outside the try, so they still run if saving threw; the tray is
   // hidden before disposal so its icon leaves the notification area.
   if (speech != null) { try { speech.Dispose(); } catch { } }
   if (tray != null) { try { tray.ContextMenuStrip = null; tray.Visible = false; tray.Dispose(); } catch { } }
   if (trayMenu != null) { try { trayMenu.Dispose(); } catch { } trayMenu = null; }
  }
 }
}
