/*
 * Reads the first command-line argument as a switch. Depending on it, the program runs a
 * self-test, opens a single window or dialog and saves a screenshot when a timer fires, converts
 * or extracts a web page without a window, or, with no recognised switch, starts the reader
 * normally. Each screenshot branch builds its own form and starts WinForms timers from the Shown
 * event. The last timer tick writes a PNG and side files named after the output path, then closes
 * the form or exits, which lets Application.Run return. The normal start installs crash logging,
 * picks the book file, may show the splash, and runs MainForm.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace EldaBex
{
    /// <summary>
    /// Holds only static entry code; the branches share no fields, and each helper re-reads the
    /// args array by fixed position.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Switches are tested in sequence and each branch returns, so only args[0] selects a mode.
        /// --selftest is checked before visual styles and the exception mode are set. STAThread is
        /// required for the WinForms message loop that every other branch runs.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Must come before every branch, because each default output path is built with
            // Paths.Of.
            Paths.Init();

            // 干净环境自检：墨月 --selftest
            if (args.Length > 0 && string.Equals(args[0], "--selftest", StringComparison.OrdinalIgnoreCase))
            {
                // The self-test's integer result becomes the process exit code, so a calling
                // script reads the outcome without any window being created.
                Environment.ExitCode = SelfTest.Run(args);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Must be set before any window is created. With CatchException, UI-thread exceptions
            // go to Application.ThreadException, whose logging handler is attached only in the
            // normal-start path below.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            // 设计自检：墨月 --shot [output.png] [file]
            if (args.Length > 0 && string.Equals(args[0], "--shot", StringComparison.OrdinalIgnoreCase))
            {
                RunShot(args);
                return;
            }

            // 托盘态验证：墨月 --shotpw [output.png] [file] [disguise|minimal]
            if (args.Length > 0 && string.Equals(args[0], "--shotpw", StringComparison.OrdinalIgnoreCase))
            {
                RunShotPw(args);
                return;
            }

            // 浮层/对话框截图：墨月 --shotdlg [settings|library|stats|help] [output.png]
            if (args.Length > 0 && string.Equals(args[0], "--shotdlg", StringComparison.OrdinalIgnoreCase))
            {
                RunShotDialog(args);
                return;
            }

            // 关于墨月截图：墨月 --shotabout [output.png]
            if (args.Length > 0 && string.Equals(args[0], "--shotabout", StringComparison.OrdinalIgnoreCase))
            {
                RunShotAbout(args);
                return;
            }

            // 隐藏彩蛋截图：墨月 --shotegg [output.png]
            if (args.Length > 0 && string.Equals(args[0], "--shotegg", StringComparison.OrdinalIgnoreCase))
            {
                RunShotEgg(args);
                return;
            }

            // 启动淡入截图：墨月 --shotsplash [output.png]
            if (args.Length > 0 && string.Equals(args[0], "--shotsplash", StringComparison.OrdinalIgnoreCase))
            {
                RunShotSplash(args);
                return;
            }

            // 台阶提醒截图：墨月 --shotalarm [output.png]
            if (args.Length > 0 && string.Equals(args[0], "--shotalarm", StringComparison.OrdinalIgnoreCase))
            {
                RunShotAlarm(args);
                return;
            }

            // 启动淡入测试：墨月 --splashtest [output.txt] ——跑完完整的动画再关掉，
            // 返回时写下实际停留的毫秒数
            if (args.Length > 0 && string.Equals(args[0], "--splashtest", StringComparison.OrdinalIgnoreCase))
            {
                // ShowDialog blocks until the splash closes itself, so the difference from t0
                // covers the whole time the splash stayed up.
                var t0 = DateTime.Now;
                using (var s = new SplashForm()) { s.ShowDialog(); }
                string outPath = args.Length > 1 ? args[1] : Paths.Of("splashtest.txt");
                // UTF8Encoding(true) writes a byte-order mark; every report here that passes an
                // explicit encoding uses it, while the .err files use File.WriteAllText's default.
                File.WriteAllText(outPath, "closed after " + (int)(DateTime.Now - t0).TotalMilliseconds + " ms",
                    new System.Text.UTF8Encoding(true));
                return;
            }

            // 学习设置截图：墨月 --shotoverlay [output.png]
            if (args.Length > 0 && string.Equals(args[0], "--shotoverlay", StringComparison.OrdinalIgnoreCase))
            {
                RunShotOverlay(args);
                return;
            }

            // 一键学习界面：墨月 --studyopen
            if (args.Length > 0 && string.Equals(args[0], "--studyopen", StringComparison.OrdinalIgnoreCase))
            {
                RunStudyOpen(args);
                return;
            }

            // 网页转 txt 截图：墨月 --shotweb [output.png]
            if (args.Length > 0 && string.Equals(args[0], "--shotweb", StringComparison.OrdinalIgnoreCase))
            {
                RunShotWeb(args);
                return;
            }

            // 启动后直接打开网页转 txt：墨月 --web
            if (args.Length > 0 && string.Equals(args[0], "--web", StringComparison.OrdinalIgnoreCase))
            {
                var mw = new MainForm(null);
                // ShowWebConvert runs from Shown rather than before Run, so the main window is
                // already displayed when the converter opens.
                mw.Shown += delegate { mw.ShowWebConvert(); };
                Application.Run(mw);
                return;
            }

            // 无界面转换测试：墨月 --webconvert URL 输出目录 [single|follow|whole] [结果文件]
            if (args.Length > 0 && string.Equals(args[0], "--webconvert", StringComparison.OrdinalIgnoreCase))
            {
                RunWebConvert(args);
                return;
            }

            // 仅验证正文提取：墨月 --webextract 网页文件 [输出txt]
            if (args.Length > 1 && string.Equals(args[0], "--webextract", StringComparison.OrdinalIgnoreCase))
            {
                // The guard requires args.Length > 1, so an input file is always given. Without a
                // third argument the text goes next to the input with .txt appended, e.g.
                // page.html becomes page.html.txt.
                string html = File.ReadAllText(args[1], System.Text.Encoding.UTF8);
                string t = WebText.ExtractContent(html);
                File.WriteAllText(args.Length > 2 ? args[2] : args[1] + ".txt", t, new System.Text.UTF8Encoding(true));
                return;
            }

            // 启动+关闭烟雾测试：墨月 --openclose [文件]
            if (args.Length > 0 && string.Equals(args[0], "--openclose", StringComparison.OrdinalIgnoreCase))
            {
                RunOpenClose(args);
                return;
            }

            // 线程与未处理异常一律写日志
            Application.ThreadException += delegate (object s, System.Threading.ThreadExceptionEventArgs e)
            { LogCrash(e.Exception); };
            // Catches exceptions from non-UI threads. ExceptionObject need not be an Exception; in
            // that case the as-cast yields null and LogCrash writes nothing.
            AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e)
            { LogCrash(e.ExceptionObject as Exception); };

            // The first argument that doesn't start with a dash and names an existing file becomes
            // the book. Paths that don't exist are skipped silently, and if none qualifies
            // MainForm receives null.
            string path = null;
            foreach (string a in args)
            {
                if (!a.StartsWith("-") && File.Exists(a)) { path = a; break; }
            }
            try
            {
                AppSettings settings = Store.LoadSettings();
                // The splash appears only when no file was passed and the saved settings allow it,
                // so opening a file directly skips it.
                if (path == null && settings.ShowSplash)
                {
                    try { using (var sp = new SplashForm()) { sp.ShowDialog(); } }
                    catch { /* 启动淡入失败绝不阻止主程序 */ }
                }
                // Blocks until the main form's loop ends; an exception from loading settings or
                // from inside Run falls to the catch below.
                Application.Run(new MainForm(path));
            }
            catch (Exception ex)
            {
                // Written before the message box, so the log file the box mentions already exists
                // when the user reads it.
                LogCrash(ex);
                MessageBox.Show("墨月遇到了一个错误：\n" + ex.Message +
                    "\n\n详细信息已写入临时目录的 EldaBex-crash.log。",
                    "墨月", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // --shot：启动后保持正常（且置顶），5 秒后抓窗口截图 + 布局转储到 output.png
        private static void RunShot(string[] args)
        {
            // args[1] is the PNG path; the layout dump and any error text go to the same path with
            // .txt or .err appended, e.g. out.png, out.png.txt, out.png.err.
            string outPath = args.Length > 1 ? args[1] : Paths.Of("shot.png");
            string file = null;
            // Options are read from index 3 onward, so args[2] is reserved for the file. It counts
            // as a file only if it is neither a --switch nor a key=value option.
            if (args.Length > 2 && !args[2].StartsWith("--") && !args[2].Contains("=")) file = args[2];

            MainForm f = new MainForm(file);

            // prep applies the option list 250 ms after Shown. The capture timer t fires at 5000
            // ms, well after the options have run.
            var prep = new System.Windows.Forms.Timer();
            prep.Interval = 250;
            prep.Tick += delegate
            {
                // Stopping first makes the tick fire only once; a WinForms timer otherwise repeats
                // every interval.
                prep.Stop();
                ApplyShotState(f, args);
            };

            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 5000;
            t.Tick += delegate
            {
                t.Stop();
                try
                {
                    // 确保前台可见（截图用）
                    f.TopMost = true;
                    // CopyFromScreen copies whatever pixels are on screen inside the window's
                    // rectangle. The form must therefore be topmost, active and freshly painted,
                    // and DoEvents lets pending paint messages run before the copy.
                    f.Activate();
                    f.Refresh();
                    System.Windows.Forms.Application.DoEvents();

                    // The bitmap matches the outer window size, frame included, and the copy
                    // starts at the window's top-left corner in screen coordinates.
                    using (var bmp = new System.Drawing.Bitmap(f.Width, f.Height))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                            g.CopyFromScreen(f.Left, f.Top, 0, 0, f.Size);
                        bmp.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    // DumpLayout's text is saved beside the image as the .txt companion.
                    System.IO.File.WriteAllText(outPath + ".txt", f.DumpLayout(), new System.Text.UTF8Encoding(true));
                }
                catch (Exception ex)
                {
                    // The nested try swallows a second failure, for example an unwritable output
                    // folder, so ExitApp below still runs.
                    try { System.IO.File.WriteAllText(outPath + ".err", ex.ToString()); } catch { }
                }
                // Runs whether or not the capture succeeded, which is what ends Application.Run.
                f.ExitApp();
            };
            // Both timers start from the Shown event, so their intervals count from first display
            // rather than from construction.
            f.Shown += delegate { prep.Start(); t.Start(); };
            System.Windows.Forms.Application.Run(f);
        }

        // --shotpw：隐身/精简模式的专属截图（窗口已缩小，需用 PrintWindow 离屏抓像素）
        private static void RunShotPw(string[] args)
        {
            string outPath = args.Length > 1 ? args[1] : Paths.Of("shot.png");
            string file = null;
            if (args.Length > 2 && !args[2].StartsWith("--") && !args[2].Contains("=")) file = args[2];
            MainForm f = new MainForm(file);
            var prep = new System.Windows.Forms.Timer();
            // Unlike --shot, options apply at 300 ms and capture happens at 4000 ms. Pixels come
            // from PrintWindow drawing into the bitmap's device context, so the window doesn't
            // need to be in front or unobscured.
            prep.Interval = 300;
            prep.Tick += delegate
            {
                prep.Stop();
                ApplyShotState(f, args);
            };

            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 4000;
            t.Tick += delegate
            {
                t.Stop();
                try
                {
                    // A minimized form would be measured and rendered at its minimized size, so it
                    // is restored before Width and Height size the bitmap.
                    if (f.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                        f.WindowState = System.Windows.Forms.FormWindowState.Normal;
                    f.Refresh();
                    using (var bmp = new System.Drawing.Bitmap(f.Width, f.Height))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            // Between GetHdc and ReleaseHdc the Graphics object can't be used. The
                            // release must happen before g is disposed and before the bitmap is
                            // saved.
                            IntPtr dc = g.GetHdc();
                            // The return value is not checked; if rendering fails, the saved PNG
                            // is whatever the empty bitmap held, and no exception is raised.
                            Native.PrintWindow(f.Handle, dc, 2);
                            g.ReleaseHdc(dc);
                        }
                        bmp.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    System.IO.File.WriteAllText(outPath + ".txt", f.DumpLayout(), new System.Text.UTF8Encoding(true));
                }
                catch (Exception ex)
                {
                    try { System.IO.File.WriteAllText(outPath + ".err", ex.ToString()); } catch { }
                }
                f.ExitApp();
            };
            f.Shown += delegate {
                prep.Start();
                t.Start();
                // 1.5 秒后收缩侧边栏（用于截图验证）
                foreach (string a in args)
                {
                    if (a == "close")
                    {
                        var closer = new System.Windows.Forms.Timer();
                        closer.Interval = 1500;
                        closer.Tick += delegate { closer.Stop(); f.CloseSide(); };
                        closer.Start();
                    }
                }
            };
            System.Windows.Forms.Application.Run(f);
        }

        // --shotweb：打开"网页转 txt"窗口并用 PrintWindow 离屏截图
        private static void RunShotWeb(string[] args)
        {
            string outPath = args.Length > 1 ? args[1] : Paths.Of("web.png");
            WebConvertForm f;
            // A constructor failure goes to .err with a CTOR prefix and no window is shown, which
            // keeps it distinct from a capture failure written by the tick.
            try { f = new WebConvertForm(Store.LoadSettings()); }
            catch (Exception ex) { System.IO.File.WriteAllText(outPath + ".err", "CTOR: " + ex); return; }
            // Manual start position is what makes the fixed Location below take effect.
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new System.Drawing.Point(120, 60);
            f.TopMost = true;     // 截图期间提到最顶
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            // 2200 ms after Shown, the tick captures the form and then closes it. Because this
            // form was passed to Application.Run, closing it ends the loop.
            t.Interval = 2200;
            t.Tick += delegate
            {
                t.Stop();
                try
                {
                    // 抓之前把本窗口提到最前，再用 PrintWindow 抓像素
                    f.Activate();
                    System.Windows.Forms.Application.DoEvents();
                    using (var bmp = new System.Drawing.Bitmap(f.Width, f.Height))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            IntPtr dc = g.GetHdc();
                            Native.PrintWindow(f.Handle, dc, 2);
                            g.ReleaseHdc(dc);
                        }
                        bmp.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                catch (Exception ex)
                {
                    try { System.IO.File.WriteAllText(outPath + ".err", ex.ToString()); } catch { }
                }
                f.Close();
            };
            f.Shown += delegate { t.Start(); };
            // Exceptions escaping the message loop go to .err2, apart from the constructor and
            // capture failures that use .err.
            try { System.Windows.Forms.Application.Run(f); }
            catch (Exception ex) { try { System.IO.File.WriteAllText(outPath + ".err2", ex.ToString()); } catch { } }
        }

        // --webconvert：不弹窗，直接把网页下载并转成 txt（全部章节走完再写结果文件）
        private static void RunWebConvert(string[] args)
        {
            // Arguments are positional: URL, output directory, mode, result file. Giving a result
            // file therefore means all three earlier positions must be filled.
            string resultFile = args.Length > 4 ? args[4] : Paths.Of("webconvert.txt");
            try
            {
                WebOptions o = new WebOptions();
                // A missing URL is passed on as an empty string. Any exception from the run lands
                // in the result file through the catch below.
                o.Url = args.Length > 1 ? args[1] : "";
                o.OutDir = args.Length > 2 ? args[2] : Paths.Of("web_out");
                // Mode accepts a name or a digit: single or 0, whole or 1. Anything else,
                // including no argument, means Follow. Lowercasing first means WHOLE also selects
                // Whole.
                string mode = args.Length > 3 ? args[3].ToLowerInvariant() : "follow";
                if (mode == "single" || mode == "0") o.Mode = WebMode.Single;
                else if (mode == "whole" || mode == "1") o.Mode = WebMode.Whole;
                else o.Mode = WebMode.Follow;
                o.DelayMs = 0;    // 测试要快
                o.Retries = 1;

                // The Progress instance has no handler attached and the final callback is empty,
                // so nothing is reported while the conversion runs.
                var prog = new Progress<WebProgress>();
                // GetAwaiter().GetResult() blocks until the task finishes. It rethrows the task's
                // own exception rather than an AggregateException, so the catch records the real
                // type name.
                var res = new WebConverter().RunAsync(o, System.Threading.CancellationToken.None, prog,
                    delegate { }).GetAwaiter().GetResult();
                // The success report is one pipe-separated line: OK, output file path, page count,
                // character count, e.g. OK|C:\out\book.txt|12|34567.
                File.WriteAllText(resultFile, "OK|" + res.FilePath + "|" + res.Pages + "|" + res.Chars, new System.Text.UTF8Encoding(true));
            }
            catch (Exception ex)
            {
                // The failure report starts ERR|type|message on the first line, followed by the
                // full exception text. A reader can split the first line on pipes in either case
                // and check the first field.
                File.WriteAllText(resultFile, "ERR|" + ex.GetType().Name + "|" + ex.Message + "\r\n" + ex,
                    new System.Text.UTF8Encoding(true));
            }
        }

        /// <summary>
        /// Opens the main window, calls ShowStudy once it is shown, and exits 2.5 seconds later.
        /// Nothing is captured or written, so the run only shows whether opening the study view and
        /// exiting complete.
        /// </summary>
        private static void RunStudyOpen(string[] args)
        {
            MainForm f = new MainForm(null);
            var t = new System.Windows.Forms.Timer();
            t.Interval = 2500;
            t.Tick += delegate { t.Stop(); f.ExitApp(); };
            f.Shown += delegate
            {
                f.ShowStudy();
                t.Start();
            };
            System.Windows.Forms.Application.Run(f);
        }

        // --shotoverlay：主窗口显示后弹出学习设置浮层，3 秒后抓屏幕像素截图
        private static void RunShotOverlay(string[] args)
        {
            string outPath = args.Length > 1 ? args[1] : Paths.Of("overlay.png");
            MainForm f = new MainForm(null);
            // CaptureProtect is cleared on the settings object before the form is shown. The
            // capture and captureoff options, by contrast, also call ApplyStealth after changing
            // it.
            f.S.CaptureProtect = false;
            // The Shown handler assigns this variable and the tick reads it, so both delegates
            // share the overlay through the closure.
            StudyOverlayForm overlay = null;
            var t = new System.Windows.Forms.Timer();
            t.Interval = 3000;
            t.Tick += delegate
            {
                t.Stop();
                try
                {
                    if (overlay == null) return;
                    overlay.Activate();
                    System.Windows.Forms.Application.DoEvents();
                    // The bitmap is sized to the overlay, not the main window, and copied from the
                    // overlay's own screen position.
                    using (var bmp = new System.Drawing.Bitmap(overlay.Width, overlay.Height))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                            g.CopyFromScreen(overlay.Left, overlay.Top, 0, 0, overlay.Size);
                        bmp.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                catch (Exception ex)
                {
                    try { System.IO.File.WriteAllText(outPath + ".err", ex.ToString()); } catch { }
                }
                try { overlay.Close(); } catch { }
                f.ExitApp();
            };
            f.Shown += delegate
            {
                overlay = new StudyOverlayForm(f);
                // Show(f) makes the main form the owner, so the overlay stays above it while the
                // screen is copied.
                overlay.Show(f);
                t.Start();
            };
            System.Windows.Forms.Application.Run(f);
        }

        // --shotabout：打开"关于墨月"窗口并用 PrintWindow 离屏截图
        private static void RunShotAbout(string[] args)
        {
            string outPath = args.Length > 1 ? args[1] : Paths.Of("about.png");
            MainForm f = new MainForm(null);
            // capture is started just before ShowAbout enters the dialog's modal loop. Its 1600 ms
            // tick then fires inside that loop, and WinForms timers tick there because messages
            // are still pumped.
            var capture = new System.Windows.Forms.Timer();
            capture.Interval = 1600;
            capture.Tick += delegate
            {
                capture.Stop();
                Form about = null;
                // ShowAbout returns no reference to the window, so it is located by its title
                // among the open forms. A different title leaves about null and writes the .err
                // note instead.
                foreach (Form open in System.Windows.Forms.Application.OpenForms)
                {
                    if (open.Text == "关于墨月") { about = open; break; }
                }
                if (about == null)
                {
                    try { System.IO.File.WriteAllText(outPath + ".err", "关于窗没有找到"); } catch { }
                    f.ExitApp();
                    return;
                }
                try
                {
                    about.Activate();
                    System.Windows.Forms.Application.DoEvents();
                    using (var bmp = new System.Drawing.Bitmap(about.Width, about.Height))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            IntPtr dc = g.GetHdc(); Native.PrintWindow(about.Handle, dc, 2); g.ReleaseHdc(dc);
                        }
                        bmp.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                catch (Exception ex) { try { System.IO.File.WriteAllText(outPath + ".err", ex.ToString()); } catch { } }
                // Closing the dialog ends its modal loop. ShowAbout then returns in the opener
                // tick, which goes on to ExitApp.
                try { about.Close(); } catch { }
            };
            f.Shown += delegate
            {
                var opener = new System.Windows.Forms.Timer();
                // The opener waits 320 ms after Shown before entering the dialog.
                opener.Interval = 320;
                opener.Tick += delegate
                {
                    opener.Stop();
                    capture.Start();
                    f.ShowAbout();
                    // Exiting inside the dialog's loop would let that loop take the quit message, so the
                    // main loop never ends; the exit waits until the dialog has returned.
                    f.ExitApp();
                };
                opener.Start();
            };
            System.Windows.Forms.Application.Run(f);
        }

        // --openclose：打开主窗口 3 秒后用正常路径关闭（烟雾测试）
        private static void RunOpenClose(string[] args)
        {
            // args[1] is used as the file path with no existence check, unlike the normal start,
            // which skips arguments that aren't existing files.
            string file = args.Length > 1 ? args[1] : null;
            MainForm f = new MainForm(file);
            var t = new System.Windows.Forms.Timer();
            t.Interval = 3000;
            t.Tick += delegate { t.Stop(); f.ExitApp(); };
            f.Shown += delegate { t.Start(); };
            System.Windows.Forms.Application.Run(f);
        }

        // --shotegg：打开隐藏彩蛋窗口并截图保存
        private static void RunShotEgg(string[] args)
        {
            string outPath = args.Length > 1 ? args[1] : Paths.Of("egg.png");
            // The easter egg form itself is the loop's main form, so closing it after the 1800 ms
            // capture ends Application.Run.
            var f = new EasterEggForm();
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new System.Drawing.Point(200, 120);
            f.TopMost = true;
            var t = new System.Windows.Forms.Timer();
            t.Interval = 1800;
            t.Tick += delegate
            {
                t.Stop();
                try
                {
                    f.Activate(); System.Windows.Forms.Application.DoEvents();
                    using (var bmp = new System.Drawing.Bitmap(f.Width, f.Height))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            IntPtr dc = g.GetHdc(); Native.PrintWindow(f.Handle, dc, 2); g.ReleaseHdc(dc);
                        }
                        bmp.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                catch (Exception ex) { try { System.IO.File.WriteAllText(outPath + ".err", ex.ToString()); } catch { } }
                f.Close();
            };
            f.Shown += delegate { t.Start(); };
            System.Windows.Forms.Application.Run(f);
        }

        // --shotalarm：台阶提醒弹窗，1.2 秒后截图并关闭
        private static void RunShotAlarm(string[] args)
        {
            string outPath = args.Length > 1 ? args[1] : Paths.Of("alarm.png");
            // Built with a fixed time and message, so every capture shows the same content. No
            // Activate or TopMost is used here because PrintWindow doesn't depend on the window
            // being in front.
            var f = new AlarmPopupForm("07:30", "时间到了，起来喝口水，活动一下。");
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new System.Drawing.Point(200, 160);
            var t = new System.Windows.Forms.Timer();
            t.Interval = 1200;
            t.Tick += delegate
            {
                t.Stop();
                try
                {
                    using (var bmp = new System.Drawing.Bitmap(f.Width, f.Height))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            IntPtr dc = g.GetHdc(); Native.PrintWindow(f.Handle, dc, 2); g.ReleaseHdc(dc);
                        }
                        bmp.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                catch (Exception ex) { try { System.IO.File.WriteAllText(outPath + ".err", ex.ToString()); } catch { } }
                f.Close();
            };
            f.Shown += delegate { t.Start(); };
            System.Windows.Forms.Application.Run(f);
        }

        // --shotsplash：启动淡入窗口，0.8 秒后截图
        private static void RunShotSplash(string[] args)
        {
            string outPath = args.Length > 1 ? args[1] : Paths.Of("splash.png");
            // Runs the splash as its own main form and captures it 820 ms after Shown. Closing it
            // in the tick ends the loop whatever stage its own animation has reached.
            var f = new SplashForm();
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new System.Drawing.Point(200, 160);
            var t = new System.Windows.Forms.Timer();
            t.Interval = 820;
            t.Tick += delegate
            {
                t.Stop();
                try
                {
                    using (var bmp = new System.Drawing.Bitmap(f.Width, f.Height))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            IntPtr dc = g.GetHdc(); Native.PrintWindow(f.Handle, dc, 2); g.ReleaseHdc(dc);
                        }
                        bmp.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                catch (Exception ex) { try { System.IO.File.WriteAllText(outPath + ".err", ex.ToString()); } catch { } }
                f.Close();
            };
            f.Shown += delegate { t.Start(); };
            System.Windows.Forms.Application.Run(f);
        }

        // --shotdlg：弹出对话框并用 PrintWindow 离屏截图（不抢前台/不受弹窗阻塞影响）
        private static void RunShotDialog(string[] args)
        {
            // args[1] chooses the dialog and args[2] the output path. Any unrecognised name,
            // including none, falls back to SettingsForm.
            string which = args.Length > 1 ? args[1] : "settings";
            string outPath = args.Length > 2 ? args[2] : Paths.Of("dlg.png");

            Form dlg;
            try
            {
                if (which == "stats") dlg = new StatsForm(Store.LoadStats(), Store.LoadSettings());
                else if (which == "library") dlg = new LibraryForm(Store.LoadLibrary());
                else if (which == "help") dlg = new HelpForm();
                else if (which == "study") { StudyForm.PreviewMode = true; dlg = new StudyForm(); }
                else if (which == "fortune")
                {
                    AppSettings fortuneSettings = Store.LoadSettings();
                    // An optional birth= argument in args[3] replaces the loaded birthday with
                    // everything after the six-character prefix. Only the in-memory settings
                    // object passed to this dialog changes.
                    if (args.Length > 3 && args[3].StartsWith("birth=")) fortuneSettings.Birthday = args[3].Substring(6);
                    dlg = new FortuneForm(fortuneSettings);
                }
                else if (which == "alarm") dlg = new AlarmSetupForm(Store.LoadSettings());
                else if (which == "folderlist") dlg = new FolderListForm(Paths.DefaultWebDir(), null);
                else dlg = new SettingsForm(Store.LoadSettings());
            }
            catch (Exception ex) { System.IO.File.WriteAllText(outPath + ".err", "CTOR: " + ex); return; }
            dlg.StartPosition = FormStartPosition.Manual;
            dlg.Location = new System.Drawing.Point(150, 120);
            dlg.TopMost = true;     // 截图期间提到最顶，免得被主窗遮住

            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 2200;
            t.Tick += delegate
            {
                t.Stop();
                try
                {
                    // 用 PrintWindow 抓窗口像素
                    dlg.Activate();
                    System.Windows.Forms.Application.DoEvents();
                    using (var bmp = new System.Drawing.Bitmap(dlg.Width, dlg.Height))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            IntPtr dc = g.GetHdc();
                            Native.PrintWindow(dlg.Handle, dc, 2);
                            g.ReleaseHdc(dc);
                        }
                        bmp.Save(outPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                catch (Exception ex)
                {
                    try { System.IO.File.WriteAllText(outPath + ".err", ex.ToString()); } catch { }
                }
                dlg.Close();
            };
            dlg.Shown += delegate {
                // The .log file records that Shown fired and the dialog's size. A missing PNG can
                // then be told apart from a dialog that never appeared.
                try { System.IO.File.WriteAllText(outPath + ".log", "shown " + dlg.Size); } catch { }
                var fortune = dlg as FortuneForm;
                if (fortune != null) fortune.PreviewDraw();     // 离屏截图要求当帧重绘，不依赖 OnPaint
                t.Start();
            };
            try { System.Windows.Forms.Application.Run(dlg); }
            catch (Exception ex) { try { System.IO.File.WriteAllText(outPath + ".err2", ex.ToString()); } catch { } }
        }

        // 离屏截图标志位的执行（由计时器延后调用）
        private static void ApplyShotState(MainForm f, string[] args)
        {
            // Options start at index 3, after the mode switch, output path and file, and are
            // applied in command-line order. Later options therefore act on state left by earlier
            // ones, and unknown words are skipped.
            for (int k = 3; k < args.Length; k++)
            {
                string opt = args[k];
                if (opt == "disguise") f.SetDisguise(true);
                else if (opt == "minimal") f.SetMinimal(true);
                else if (opt == "welcome") f.ShowWelcome();
                else if (opt == "full") f.SetCompact(false);
                else if (opt.StartsWith("pagedown="))
                {
                    // TryParse leaves n at 0 on bad input, so pagedown=abc turns no pages, while
                    // pagedown=3 calls PageNext three times.
                    int n = 0; int.TryParse(opt.Substring(9), out n);
                    for (int i = 0; i < n; i++) f.PageNext();
                }
                else if (opt.StartsWith("fontadd="))
                {
                    // fontadd=2 passes 2 to ZoomFont; a non-numeric value passes 0.
                    int add = 0; int.TryParse(opt.Substring(8), out add);
                    f.ZoomFont(add);
                }
                else if (opt == "bookmark") f.AddBookmark();
                else if (opt.StartsWith("wheel="))
                {
                    int n = 0; int.TryParse(opt.Substring(6), out n);
                    // A point 40 pixels inside the text host's top-left corner is converted to
                    // screen coordinates, because WM_MOUSEWHEEL carries screen coordinates in
                    // lParam.
                    var center = f.PointToScreen(new System.Drawing.Point(f.textHost.Left + 40, f.textHost.Top + 40));
                    for (int i = 0; i < n; i++)
                        Native.PostMessage(f.Handle, Win.WM_MOUSEWHEEL, (IntPtr)unchecked((int)0xFF880000), (IntPtr)((center.Y << 16) | (center.X & 0xFFFF)));
                } // -120 × k → 下滚 k 格
                else if (opt.StartsWith("panel="))
                {
                    int p = 0; int.TryParse(opt.Substring(6), out p);
                    // panel=2 selects the same panel that the search= option expands before typing
                    // its query.
                    f.ExpandForPanel(p);
                }
                else if (opt.StartsWith("search="))
                {
                    // The panel is expanded first so the search box is showing when its text is
                    // set. RunSearch then runs with the same query string.
                    f.ExpandForPanel(2);
                    f.searchBox.Text = opt.Substring(7);
                    f.RunSearch(opt.Substring(7), false);
                }
                else if (opt.StartsWith("label=")) f.lblBook.Text = opt.Substring(6);
                else if (opt == "hidelabel") f.lblBook.Visible = false;
                else if (opt == "transparent") { f.S.TransparentBg = true; f.ApplySettings(); }
                else if (opt == "resize") f.ToggleResizeMode();
                else if (opt.StartsWith("size="))
                {
                    // Accepts x, X or the multiplication sign as the separator: size=800×600
                    // becomes 800x600 and splits into 800 and 600. Any other shape is ignored
                    // without changing the size.
                    string[] wh = opt.Substring(5).ToLowerInvariant().Replace("×", "x").Split('x');
                    int w, h;
                    if (wh.Length == 2 && int.TryParse(wh[0], out w) && int.TryParse(wh[1], out h))
                        f.ApplyCompactSize(w, h);
                }
                else if (opt == "capture") { f.S.CaptureProtect = true; f.ApplyStealth(); }
                else if (opt == "captureoff") { f.S.CaptureProtect = false; f.ApplyStealth(); }
                else if (opt == "hidetaskbar") f.ToggleHideTaskbar();
                else if (opt.StartsWith("wheelup="))
                {
                    int n = 0; int.TryParse(opt.Substring(8), out n);
                    var center = f.PointToScreen(new System.Drawing.Point(f.textHost.Left + 40, f.textHost.Top + 40));
                    // Same message as "wheel=". 0x00780000 has a high word of +120, so
                    // each post is one notch up.
                    for (int i = 0; i < n; i++)
                        Native.PostMessage(f.Handle, Win.WM_MOUSEWHEEL, (IntPtr)0x00780000, (IntPtr)((center.Y << 16) | (center.X & 0xFFFF)));
                }
                else if (opt.StartsWith("mode="))
                {
                    int m = 0; int.TryParse(opt.Substring(5), out m);
                    f.SetWheelMode(m);
                }
                else if (opt == "wheelraw")
                {
                    var center = f.PointToScreen(new System.Drawing.Point(f.textHost.Left + 40, f.textHost.Top + 40));
                    // Always three downward notches. 0xFF880000L is built from a long rather than
                    // an unchecked int, so the IntPtr value differs on a 64-bit process. That lets
                    // this switch exercise how the receiver reads the delta. A 32-bit IntPtr can't
                    // hold that long, so there it is the int.
                    for (int i = 0; i < 3; i++)
                        Native.PostMessage(f.Handle, Win.WM_MOUSEWHEEL, (IntPtr)(IntPtr.Size == 8 ? 0xFF880000L : unchecked((int)0xFF880000)), (IntPtr)((center.Y << 16) | (center.X & 0xFFFF)));
                }
                else if (opt.StartsWith("bg="))
                {
                    // bg= and fg= take hex RGB; ParseArgb forces full opacity, and CustomColors
                    // must be set before ApplySettings for the colour to be used.
                    f.S.CustomBg = ParseArgb(opt.Substring(3));
                    f.S.CustomColors = true;
                    f.ApplySettings();
                }
                else if (opt.StartsWith("fg="))
                {
                    f.S.CustomFg = ParseArgb(opt.Substring(3));
                    f.S.CustomColors = true;
                    f.ApplySettings();
                }
                else if (opt.StartsWith("theme=")) f.SetTheme(opt.Substring(6));
                else if (opt.StartsWith("scroll="))
                {
                    // scroll=50 moves to the character at half of bookText's length, e.g. 50% of
                    // 10000 characters is index 5000. double.TryParse follows the current
                    // culture's decimal separator.
                    double pct = 0; double.TryParse(opt.Substring(7), out pct);
                    f.ScrollToIndex((int)(f.bookText.Length * pct / 100));
                }
            }
        }
        /// <summary>
        /// Keeps the low 24 bits of the parsed hex and sets alpha to FF, so any alpha given is
        /// discarded: 80FF0000 becomes FFFF0000, and 336699 becomes FF336699. int.Parse throws
        /// FormatException on text that isn't hexadecimal.
        /// </summary>
        private static int ParseArgb(string hex)
        {
            int v = int.Parse(hex, System.Globalization.NumberStyles.HexNumber);
            return unchecked((int)0xFF000000) | (v & 0x00FFFFFF);
        }

        /// <summary>
        /// Appends rather than overwrites, so entries build up in one file in the temp directory.
        /// Each entry is a timestamp line, the full exception text and a blank line. Write failures
        /// are swallowed, so logging never raises a second exception from inside a handler.
        /// </summary>
        private static void LogCrash(Exception ex)
        {
            // Null arrives when the unhandled-exception object isn't an Exception.
            if (ex == null) return;
            try
            {
                string log = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "EldaBex-crash.log");
                System.IO.File.AppendAllText(log,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + ex + "\r\n\r\n");
            }
            catch { }
        }
    }
}
