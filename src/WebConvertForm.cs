/*
 * A dialog that saves web novels as TXT files. It collects a URL, an output folder, a mode, a
 * delay and a retry count, and checks and clamps them. It then writes them back into the shared
 * settings and runs WebConverter on a background task. Progress reports and log lines are
 * marshalled back to the UI thread, and Finish turns the outcome into a full result, a partial
 * file or an error. lastFile and completedOk together decide whether "open" sends the file to the
 * main window, opens it with the shell or falls back to the folder list. A separate offline path
 * converts a saved HTML file and ends in the same state.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EldaBex
{
    /// <summary>独立窗口：把网页小说保存为 TXT。与主界面同一套壳，避免「弹出成另一个程序」的感觉。</summary>
    public class WebConvertForm : ThemedDialog
    {
        /// <summary>
        /// Shared settings object: the constructor fills in defaults, StartConvert overwrites it
        /// with the validated inputs, and it is saved both then and on close.
        /// </summary>
        private AppSettings S;
        private TextBox txtUrl;
        private TextBox txtOut;
        private TextBox txtDelay;
        private TextBox txtRetries;
        private RichTextBox log;
        private Label lblState;
        private Label lblDetail;
        private Label lblModeDesc;
        private ProgressLine bar;
        private PillButton btnStart;
        private PillButton btnStop;
        private PillButton btnOpen;
        private PillButton btnFolder;
        private PillButton btnCopy;
        /// <summary>
        /// Indexed by mode, so button i corresponds to mode i.
        /// </summary>
        private PillButton[] modeButtons;

        /// <summary>
        /// Mode index 0..2, cast straight to WebMode (Single, Whole, Follow) in StartConvert, so
        /// its order must match the enum.
        /// </summary>
        private int mode;
        /// <summary>
        /// True from StartConvert until Finish; it blocks a second start while a task is still in
        /// flight, including after Stop has only requested cancellation.
        /// </summary>
        private bool running;
        /// <summary>
        /// Created fresh for each run and disposed and cleared in Finish; it is null whenever no
        /// run is active.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Path of the last full, partial or imported output; empty when there is nothing to open.
        /// </summary>
        private string lastFile = "";
        /// <summary>
        /// True only for full conversions and HTML imports; only those are handed to the main
        /// window, while partial files go through the shell.
        /// </summary>
        private bool completedOk;

        /// <summary>成果 TXT 会在墨月主窗口打开，以便直接开始阅读。</summary>
        internal MainForm Main;

        /// <summary>
        /// A null settings argument gets a fresh AppSettings, so the form still works, but changes
        /// then never reach the caller's settings.
        /// </summary>
        public WebConvertForm(AppSettings settings) : base(AppInfo.Name + " · 网页转 TXT", 980, 740)
        {
            S = settings ?? new AppSettings();
            if (string.IsNullOrEmpty(S.WebOutDir)) S.WebOutDir = Paths.DefaultWebDir();
            // Failure here is ignored on purpose; StartConvert and OpenFolder create the folder
            // again and report any error.
            try { Directory.CreateDirectory(S.WebOutDir); } catch { }
            // Clamps a stored mode into 0..2, e.g. 5 becomes 2 and -1 becomes 0, so the WebMode
            // cast and button indexing stay in range.
            mode = Math.Max(0, Math.Min(2, S.WebMode));

            ShowInTaskbar = false;
            // KeyPreview lets the form see Escape even while a text box has focus.
            KeyPreview = true;
            BuildUi();
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); } };
            Shown += (s, e) => { if (txtUrl != null) txtUrl.Focus(); };
        }

        /// <summary>
        /// Lays out every control with absolute coordinates; cards are numbered 01–06, and status
        /// messages refer to those numbers, so renumbering cards means updating those texts too.
        /// </summary>
        private void BuildUi()
        {
            var p = Palette.Current;
            Content.BackColor = p.Bg;

            // Close button in the header; BringToFront keeps it above other header content.
            var quit = MakeButton("娱乐", 88, 30);
            quit.Subtle = true;
            quit.DrawBorder = true;
            quit.SetBounds(830, 10, 88, 30);
            quit.Click += (s, e) => Close();
            Header.Controls.Add(quit);
            quit.BringToFront();

            var card1 = AddCard(20, 10, 480, 120, "01", "网页链接");
            AddHint(card1, 16, 36, 448, "粘贴章节页或目录页地址，支持 http / https");
            txtUrl = AddInput(card1, 16, 62, 340, 38, "");
            var paste = MakeButton("粘贴", 96, 38);
            paste.Subtle = true;
            paste.DrawBorder = true;
            paste.SetBounds(366, 62, 96, 38);
            // Clipboard access can throw when another process holds it, so failures are swallowed;
            // empty clipboard text leaves the current URL untouched.
            paste.Click += (s, e) =>
            {
                try
                {
                    string t = Clipboard.GetText();
                    if (!string.IsNullOrEmpty(t)) txtUrl.Text = t.Trim();
                }
                catch { }
            };
            card1.Controls.Add(paste);

            var card2 = AddCard(20, 140, 480, 168, "02", "抓取方式");
            AddHint(card2, 16, 36, 448, "先选范围：只抓一页 / 抓整本目录 / 跟下一章到底");
            var modes = new FlowLayoutPanel { AutoSize = false, WrapContents = false, BackColor = p.Panel };
            modes.SetBounds(16, 56, 448, 38);
            string[] modeNames = { "单页", "整本", "连续" };
            modeButtons = new PillButton[modeNames.Length];
            for (int i = 0; i < modeNames.Length; i++)
            {
                // Copies the loop variable so each lambda keeps its own index; capturing i
                // directly in a for loop would leave every button seeing the final value 3.
                int idx = i;
                var b = MakeButton(modeNames[i], 136, 36);
                b.Subtle = true;
                b.DrawBorder = true;
                b.Margin = new Padding(0, 0, 10, 0);
                b.Click += (s, e) => { mode = idx; RefreshMode(); };
                modes.Controls.Add(b);
                modeButtons[i] = b;
            }
            card2.Controls.Add(modes);
            lblModeDesc = AddHint(card2, 16, 102, 448, "");
            lblModeDesc.AutoSize = false;
            lblModeDesc.Height = 50;
            // Called only after lblModeDesc exists, so the initial mode's description is filled
            // in.
            RefreshMode();

            var card3 = AddCard(20, 318, 480, 116, "03", "保存位置");
            AddHint(card3, 16, 36, 448, "TXT 会保存在这个文件夹，重名自动加编号");
            txtOut = AddInput(card3, 16, 60, 340, 38, S.WebOutDir);
            var browse = MakeButton("浏览…", 96, 38);
            browse.Subtle = true;
            browse.DrawBorder = true;
            browse.SetBounds(366, 60, 96, 38);
            browse.Click += (s, e) => BrowseFolder();
            card3.Controls.Add(browse);

            var card4 = AddCard(20, 444, 480, 106, "04", "抓取设置");
            AddHint(card4, 16, 36, 448, "网站慢就调大间隔；失败会自动重试");
            var delayLabel = UI.Text("章节间隔", 9f, p.Muted, false);
            delayLabel.BackColor = p.Panel;
            delayLabel.SetBounds(16, 62, 70, 22);
            card4.Controls.Add(delayLabel);
            // Stored milliseconds are shown as seconds with at most one decimal, e.g. 2500 shows
            // "2.5" and 2000 shows "2".
            txtDelay = AddInput(card4, 92, 56, 54, 32, (S.WebDelayMs / 1000.0).ToString("0.#"));
            var secondsLabel = UI.Text("秒", 9f, p.Muted, false);
            secondsLabel.BackColor = p.Panel;
            secondsLabel.SetBounds(152, 62, 20, 22);
            card4.Controls.Add(secondsLabel);
            var retriesLabel = UI.Text("失败重试", 9f, p.Muted, false);
            retriesLabel.BackColor = p.Panel;
            retriesLabel.SetBounds(200, 62, 70, 22);
            card4.Controls.Add(retriesLabel);
            txtRetries = AddInput(card4, 274, 56, 54, 32, S.WebRetries.ToString());
            var timesLabel = UI.Text("次", 9f, p.Muted, false);
            timesLabel.BackColor = p.Panel;
            timesLabel.SetBounds(334, 62, 20, 22);
            card4.Controls.Add(timesLabel);

            btnStart = MakeButton("开始转换", 128, 40);
            btnStart.Accent = true;
            btnStart.SetBounds(20, 566, 128, 40);
            btnStart.Click += (s, e) => StartConvert();
            Content.Controls.Add(btnStart);

            btnStop = MakeButton("停止", 88, 40);
            btnStop.Subtle = true;
            btnStop.DrawBorder = true;
            btnStop.SetBounds(156, 566, 88, 40);
            btnStop.Enabled = false;
            btnStop.Click += (s, e) => StopConvert();
            Content.Controls.Add(btnStop);

            btnOpen = MakeButton("打开成果", 104, 40);
            btnOpen.Subtle = true;
            btnOpen.DrawBorder = true;
            btnOpen.SetBounds(252, 566, 104, 40);
            btnOpen.Enabled = false;
            btnOpen.Click += (s, e) => OpenLast();
            Content.Controls.Add(btnOpen);

            btnFolder = MakeButton("打开文件夹", 116, 40);
            btnFolder.Subtle = true;
            btnFolder.DrawBorder = true;
            btnFolder.SetBounds(364, 566, 116, 40);
            btnFolder.Click += (s, e) => OpenFolder();
            Content.Controls.Add(btnFolder);

            var tip = UI.Text("单页 = 只抓当前页；整本 = 从目录页抓全部章节；连续 = 从当前页跟「下一章」抓到底。", 8.5f, p.Muted, false);
            tip.BackColor = p.Bg;
            tip.SetBounds(22, 618, 470, 30);
            Content.Controls.Add(tip);

            var importHtml = MakeButton("导入网页 HTML", 152, 28);
            importHtml.Subtle = true;
            importHtml.DrawBorder = true;
            importHtml.SetBounds(20, 652, 152, 28);
            importHtml.Click += (s, e) => ImportHtmlFile();
            Content.Controls.Add(importHtml);

            btnCopy = MakeButton("复制路径", 96, 28);
            btnCopy.Subtle = true;
            btnCopy.DrawBorder = true;
            btnCopy.SetBounds(180, 652, 96, 28);
            btnCopy.Click += (s, e) => CopyFolderPath();
            Content.Controls.Add(btnCopy);

            var card5 = AddCard(520, 10, 440, 150, "05", "任务状态");
            lblState = UI.Text("就绪", 13.5f, p.Fg, true);
            lblState.BackColor = p.Panel;
            lblState.SetBounds(16, 40, 408, 30);
            card5.Controls.Add(lblState);
            lblDetail = UI.Text("选择抓取方式，粘贴网址后开始。", 9f, p.Muted, false);
            lblDetail.BackColor = p.Panel;
            lblDetail.AutoSize = false;
            lblDetail.SetBounds(16, 72, 408, 40);
            card5.Controls.Add(lblDetail);
            bar = new ProgressLine();
            bar.BackColor = p.Panel;
            bar.SetBounds(16, 120, 408, 8);
            card5.Controls.Add(bar);

            var card6 = AddCard(520, 170, 440, 520, "06", "运行日志");
            var clear = MakeButton("清空", 64, 26);
            clear.Subtle = true;
            clear.DrawBorder = true;
            clear.Font = new Font("微软雅黑", 8.5f, FontStyle.Regular, GraphicsUnit.Point);
            clear.SetBounds(356, 8, 64, 26);
            clear.Click += (s, e) => log.Clear();
            card6.Controls.Add(clear);
            log = new RichTextBox();
            log.BorderStyle = BorderStyle.None;
            log.BackColor = p.Bg;
            log.ForeColor = p.Muted;
            log.Font = new Font("微软雅黑", 9f, FontStyle.Regular, GraphicsUnit.Point);
            log.ReadOnly = true;
            log.ScrollBars = RichTextBoxScrollBars.Vertical;
            log.WordWrap = true;
            log.SetBounds(12, 42, 416, 464);
            log.Text = "就绪。选择模式、粘贴网址后点「开始转换」。\n";
            card6.Controls.Add(log);

            // Sets the starting enabled state explicitly: the folder can always be opened, but
            // there is no result yet.
            btnFolder.Enabled = true;
            btnOpen.Enabled = false;
        }

        /// <summary>
        /// Creates a rounded card with its number and title in the top strip and returns it, so
        /// callers place children in card-relative coordinates below about y=36.
        /// </summary>
        private CardPanel AddCard(int x, int y, int w, int h, string num, string title)
        {
            var p = Palette.Current;
            var card = new CardPanel { Radius = 12, BackColor = p.Panel };
            card.SetBounds(x, y, w, h);
            Content.Controls.Add(card);
            var lblNum = UI.Text(num, 8.5f, p.Accent, true);
            lblNum.BackColor = p.Panel;
            lblNum.SetBounds(16, 12, 28, 20);
            card.Controls.Add(lblNum);
            var lblTitle = UI.Text(title, 10.5f, p.Fg, true);
            lblTitle.BackColor = p.Panel;
            lblTitle.SetBounds(42, 8, 300, 26);
            card.Controls.Add(lblTitle);
            return card;
        }

        /// <summary>
        /// Returns the label so callers such as the mode description can resize or retitle it
        /// later.
        /// </summary>
        private Label AddHint(Control parent, int x, int y, int w, string text)
        {
            var p = Palette.Current;
            var l = UI.Text(text, 8.5f, p.Muted, false);
            l.BackColor = p.Panel;
            l.AutoSize = false;
            l.SetBounds(x, y, w, 20);
            parent.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Wraps a borderless TextBox in a rounded panel and returns the inner TextBox, not the
        /// wrapper. The box is centred vertically, e.g. h=38 gives top (38-22)/2=8, with 10 px of
        /// padding on each side.
        /// </summary>
        private TextBox AddInput(Control parent, int x, int y, int w, int h, string text)
        {
            var p = Palette.Current;
            var box = new CardPanel { Radius = 8, BackColor = p.Bg };
            box.SetBounds(x, y, w, h);
            parent.Controls.Add(box);
            var inner = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = p.Bg,
                ForeColor = p.Fg,
                Font = new Font("微软雅黑", 9.5f, FontStyle.Regular, GraphicsUnit.Point),
                Text = text
            };
            inner.SetBounds(10, (h - 22) / 2, w - 20, 22);
            box.Controls.Add(inner);
            return inner;
        }

        private PillButton MakeButton(string text, int w, int h)
        {
            // AutoWidth is turned off so the given width sticks.
            return new PillButton(text, h) { AutoWidth = false, Width = w, Height = h };
        }

        /// <summary>
        /// Shows which mode button is selected, redrawing only buttons whose state changed, then
        /// updates the description. Any mode other than 0 or 1 falls to the "follow" text. The null
        /// checks allow calls before the controls exist.
        /// </summary>
        private void RefreshMode()
        {
            if (modeButtons == null) return;
            for (int i = 0; i < modeButtons.Length; i++)
            {
                bool sel = i == mode;
                if (modeButtons[i].Checked != sel)
                {
                    modeButtons[i].Checked = sel;
                    modeButtons[i].Invalidate();
                }
            }
            if (lblModeDesc == null) return;
            if (mode == 0) lblModeDesc.Text = "只抓当前网址这一页，适合单章或短篇。";
            else if (mode == 1) lblModeDesc.Text = "把当前网址当目录页，抓取其中所有「第 X 章」链接，适合整本。";
            else lblModeDesc.Text = "从当前页开始，自动跟随「下一章」一直抓到底，适合连载。";
        }

        /// <summary>
        /// Trims whitespace and one layer of surrounding quotes, then makes the path absolute. For
        /// example, `  "D:\Books"  ` becomes D:\Books, and a relative name resolves against the
        /// current directory. Blank input gives "", and a path GetFullPath rejects comes back
        /// trimmed but unchanged.
        /// </summary>
        private static string NormalizeDir(string raw)
        {
            string d = raw == null ? "" : raw.Trim().Trim('"', '\'');
            if (d.Length == 0) return "";
            try { return Path.GetFullPath(d); }
            catch { return d; }
        }

        private void BrowseFolder()
        {
            using (var fb = new FolderBrowserDialog())
            {
                fb.Description = "选择 TXT 保存文件夹";
                fb.ShowNewFolderButton = true;
                string cur = NormalizeDir(txtOut.Text);
                // Preselects the current folder only if it already exists.
                if (cur.Length > 0 && Directory.Exists(cur)) fb.SelectedPath = cur;
                if (fb.ShowDialog(this) == DialogResult.OK) txtOut.Text = fb.SelectedPath;
            }
        }

        /// <summary>把浏览器「另存为网页，仅 HTML」的文件转成 TXT，不联网。</summary>
        private void ImportHtmlFile()
        {
            // The output folder falls back to the saved settings folder when the text box is
            // blank; if both are blank, outDir is passed as "". Success marks the result as
            // complete, so the open button sends it to the main window. Errors only show a message
            // box and leave the status card unchanged.
            using (var od = new OpenFileDialog())
            {
                od.Title = "导入浏览器另存的网页";
                od.Filter = "网页文件|*.html;*.htm|所有文件|*.*";
                if (od.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    string outDir = NormalizeDir(txtOut.Text);
                    if (outDir.Length == 0) outDir = NormalizeDir(S.WebOutDir);
                    var imported = WebConverter.ConvertHtmlFile(od.FileName, outDir);
                    lastFile = imported.FilePath;
                    completedOk = true;
                    btnOpen.Enabled = true;
                    btnOpen.Text = "加入书架并阅读";
                    lblState.Text = "已导入 HTML";
                    lblDetail.Text = "已识别正文并保存，共 " + imported.Chars + " 字";
                    if (log != null) log.AppendText("已导入：" + od.FileName + "\r\n已保存：" + imported.FilePath + "\r\n");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "导入 HTML 失败：" + ex.Message, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Checks run in order: URL, output folder, folder creation. Each failure reports in the
        /// status card and returns before any state changes. The normalized folder is written back
        /// into the text box so the user sees the path actually used.
        /// </summary>
        private void StartConvert()
        {
            if (running) return;
            string url = txtUrl.Text.Trim();
            if (url.Length == 0)
            {
                SetState("请先填写网页链接", "把章节页或目录页的网址粘贴到 01 区。", false);
                txtUrl.Focus();
                return;
            }
            string outDir = NormalizeDir(txtOut.Text);
            if (outDir.Length == 0)
            {
                outDir = NormalizeDir(S.WebOutDir);
                if (outDir.Length == 0)
                {
                    SetState("请选择保存位置", "在 03 区选择一个文件夹。", false);
                    return;
                }
            }
            try { Directory.CreateDirectory(outDir); }
            catch (Exception ex) { SetState("保存位置不可用", ex.Message, false); return; }
            txtOut.Text = outDir;

            // Unparseable delay falls back to 2 s and is clamped to 0..30 ("abc" becomes 2, "45"
            // becomes 30). Retries fall back to 3 and are clamped to 0..10.
            double delay;
            if (!double.TryParse(txtDelay.Text.Trim(), out delay)) delay = 2;
            if (delay < 0) delay = 0;
            if (delay > 30) delay = 30;
            int retries;
            if (!int.TryParse(txtRetries.Text.Trim(), out retries)) retries = 3;
            if (retries < 0) retries = 0;
            if (retries > 10) retries = 10;

            // Settings are saved before the run starts, so the choices persist even if conversion
            // fails; a save error does not block the run.
            S.WebOutDir = outDir;
            S.WebMode = mode;
            S.WebDelayMs = (int)Math.Round(delay * 1000.0);
            S.WebRetries = retries;
            try { Store.SaveSettings(S); } catch { }

            // Run state is reset before the task starts: running is set first, so a second click
            // returns at the guard, and results from an earlier run are cleared.
            running = true;
            lastFile = "";
            completedOk = false;
            btnOpen.Enabled = false;
            btnOpen.Text = "打开成果";
            cts = new CancellationTokenSource();
            SetRunning(true);
            bar.Value = 0;
            log.Clear();
            SetState("正在抓取…", "第一次请求可能需要几秒。", false);
            AppendLog("开始转换");
            AppendLog(mode == 0 ? "模式：单页" : (mode == 1 ? "模式：整本" : "模式：连续"));

            var options = new WebOptions
            {
                Url = url,
                OutDir = outDir,
                Mode = (WebMode)mode,
                DelayMs = S.WebDelayMs,
                Retries = retries
            };
            var conv = new WebConverter();
            // Progress<T> captures the UI thread's context here, so this callback runs on the UI
            // thread. With a known total the bar shows the real percentage (12 of 48 gives 25).
            // Without one it advances 2.5 per page and stops at 92 (10 pages give 25, 37 pages
            // give 92), leaving the last step to Finish.
            var progress = new Progress<WebProgress>(wp =>
            {
                // Reports can still arrive after the window has closed.
                if (IsDisposed) return;
                if (wp.Total > 0) bar.Value = Math.Min(100, wp.Pages * 100.0 / wp.Total);
                else bar.Value = Math.Min(92, wp.Pages * 2.5);
                string unit = wp.Total > 0 ? "章" : "页";
                lblDetail.Text = "已抓 " + wp.Pages + " " + unit + " · " + wp.Chars.ToString("N0") + " 字";
                // Any report except the final "完成" sets the headline back to the fetching text.
                if (!string.IsNullOrEmpty(wp.Message) && wp.Message != "完成") lblState.Text = "正在抓取…";
            });
            var token = cts.Token;

            // Runs the conversion off the UI thread. AppendLog is passed as the log callback
            // because it marshals itself. Every outcome goes through SafeUi to Finish. On cancel
            // or error, LastPartialPath is read so chapters already saved can still be offered.
            Task.Run(async delegate
            {
                try
                {
                    var res = await conv.RunAsync(options, token, progress, AppendLog);
                    SafeUi(() => Finish(true, res, null, null));
                }
                catch (OperationCanceledException)
                {
                    string part = conv.LastPartialPath;
                    SafeUi(() => Finish(false, null, "已停止", part));
                }
                catch (Exception ex)
                {
                    string part = conv.LastPartialPath;
                    SafeUi(() => Finish(false, null, ex.Message, part));
                }
            });
        }

        /// <summary>
        /// Only requests cancellation; running stays true and inputs stay locked until the task
        /// unwinds and Finish runs. Stop is disabled so the request is not repeated.
        /// </summary>
        private void StopConvert()
        {
            if (!running || cts == null) return;
            try { cts.Cancel(); } catch { }
            btnStop.Enabled = false;
            SetState("正在停止…", "等待当前请求结束。", false);
            AppendLog("用户停止。");
        }

        /// <summary>
        /// Settles a run into one of four states, checked in order: full success, a partial file on
        /// disk (from a stop or an error), a stop with nothing saved, or failure. An error that
        /// left a partial file is therefore shown as paused, not failed.
        /// </summary>
        private void Finish(bool ok, WebResult result, string error, string partialPath = null)
        {
            running = false;
            if (cts != null)
            {
                // Clearing cts lets the next StartConvert and StopConvert see that no run is
                // active.
                try { cts.Dispose(); } catch { }
                cts = null;
            }
            SetRunning(false);
            if (ok && result != null)
            {
                completedOk = true;
                lastFile = result.FilePath;
                bar.Value = 100;
                btnOpen.Enabled = true;
                btnOpen.Text = "加入书架并阅读";
                SetState("完成", "共 " + result.Pages + " 章 · " + result.Chars.ToString("N0") + " 字\n" + result.FilePath, true);
                AppendLog("完成。");
                return;
            }
            if (!string.IsNullOrEmpty(partialPath) && File.Exists(partialPath))
            {
                completedOk = false;
                lastFile = partialPath;
                btnOpen.Enabled = true;
                btnOpen.Text = "打开成果";
                SetState("已暂停", "已完成的部分已保存：\n" + partialPath, false);
                AppendLog("已暂停，部分文件：" + partialPath);
                return;
            }
            if (error == "已停止")
            {
                SetState("已停止", "还没有抓到章节，没有生成文件。", false);
                return;
            }
            bar.Value = 0;
            SetState("转换失败", error ?? "未知错误", false);
            AppendLog("失败：" + (error ?? "未知错误"));
        }

        /// <summary>
        /// Only complete results with a main window attached go to the main window; partial files,
        /// or a missing main window, fall back to the shell or folder view.
        /// </summary>
        private void OpenLast()
        {
            if (completedOk && Main != null && !string.IsNullOrEmpty(lastFile) && File.Exists(lastFile))
            {
                Main.OpenConvertedBook(lastFile);
                return;
            }
            OpenResult();
        }

        /// <summary>
        /// Locks every input during a run so settings cannot change mid-task; Stop is the one
        /// control enabled only while running.
        /// </summary>
        private void SetRunning(bool value)
        {
            txtUrl.Enabled = !value;
            txtOut.Enabled = !value;
            txtDelay.Enabled = !value;
            txtRetries.Enabled = !value;
            if (modeButtons != null)
            {
                foreach (var b in modeButtons) b.Enabled = !value;
            }
            btnStart.Enabled = !value;
            btnStop.Enabled = value;
        }

        private void SetState(string state, string detail, bool success)
        {
            var p = Palette.Current;
            lblState.Text = state;
            // Success is the only case shown in the accent colour.
            lblState.ForeColor = success ? p.Accent : p.Fg;
            lblDetail.Text = detail;
        }

        /// <summary>
        /// Can be called from any thread: off the UI thread it re-posts itself with BeginInvoke and
        /// returns. Exceptions are swallowed because the handle may be destroyed while the window
        /// closes.
        /// </summary>
        private void AppendLog(string message)
        {
            try
            {
                if (IsDisposed) return;
                if (InvokeRequired)
                {
                    BeginInvoke(new Action<string>(AppendLog), message);
                    return;
                }
                log.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message + "\r\n");
                // Moves the caret to the end so the newest line scrolls into view.
                log.SelectionStart = log.TextLength;
                log.ScrollToCaret();
            }
            catch { }
        }

        /// <summary>
        /// Runs the action inline when already on the UI thread, otherwise posts it asynchronously.
        /// A disposed form silently drops it, so a run finishing after close changes nothing.
        /// </summary>
        private void SafeUi(Action action)
        {
            try
            {
                if (IsDisposed) return;
                if (InvokeRequired) BeginInvoke(action); else action();
            }
            catch { }
        }

        /// <summary>
        /// Tries the shell's default handler for the file; if there is no file, or opening fails,
        /// it falls back to the folder view.
        /// </summary>
        private void OpenResult()
        {
            if (!string.IsNullOrEmpty(lastFile) && File.Exists(lastFile))
            {
                try
                {
                    Shell.OpenFile(lastFile);
                    SetState("已打开成果", lastFile, true);
                    return;
                }
                catch (Exception ex) { SetState("打开文件失败", ex.Message, false); }
            }
            OpenFolder();
        }

        /// <summary>
        /// Prefers the text box and falls back to the saved settings folder; it can still return
        /// "", which callers must check.
        /// </summary>
        private string CurrentFolder()
        {
            string d = NormalizeDir(txtOut.Text);
            if (d.Length == 0) d = NormalizeDir(S.WebOutDir);
            return d;
        }

        /// <summary>
        /// Copies the folder path as typed or saved; unlike OpenFolder it does not create or check
        /// the folder.
        /// </summary>
        private void CopyFolderPath()
        {
            string d = CurrentFolder();
            if (d.Length == 0)
            {
                SetState("没有保存位置", "请先在 03 区选择文件夹。", false);
                return;
            }
            try
            {
                Clipboard.SetText(d);
                SetState("路径已复制", d + "\n可直接粘贴到资源管理器地址栏。", true);
                AppendLog("已复制路径：" + d);
            }
            catch (Exception ex) { SetState("复制失败", ex.Message, false); }
        }

        /// <summary>
        /// Creates the folder first so the listing has something to show. The list dialog is modal
        /// and gets the main window, and the status is updated only after it closes.
        /// </summary>
        private void OpenFolder()
        {
            string d = CurrentFolder();
            if (d.Length == 0)
            {
                SetState("没有保存位置", "请先在 03 区选择文件夹。", false);
                return;
            }
            try { Directory.CreateDirectory(d); }
            catch (Exception ex) { SetState("保存位置不可用", ex.Message, false); return; }
            using (var f = new FolderListForm(d, Main))
            {
                f.ShowDialog(this);
            }
            SetState("已打开保存文件夹", d, true);
            AppendLog("保存目录：" + d);
        }

        /// <summary>
        /// Cancels any running task so it stops fetching after the window goes away, and saves
        /// settings once more so the current values persist.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (cts != null) { try { cts.Cancel(); } catch { } }
            try { Store.SaveSettings(S); } catch { }
            base.OnFormClosing(e);
        }
    }
}
