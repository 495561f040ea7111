/*
 * Runs the built program as a separate mono process with command-line switches and checks what it
 * leaves behind: exit codes, report and result files, windows on the X display and screenshots.
 * Start launches the program from the test assembly's folder and drains its output asynchronously.
 * Exit waits up to 20 s and kills a run that does not end, and Run combines the two. Windows are
 * found by walking the X window tree over one shared display connection. A local HttpListener
 * serves the pages for the web conversion switch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace EldaBex.Tests
{
    // Jobs 24-29: the command-line switches, run as a user runs them (mono EldaBex.exe beside the tests).
    public class SwitchJobsTests
    {
        /// <summary>
        /// The folder that holds the built program; it is used as the working directory, so
        /// EldaBex.exe can be named without a path.
        /// </summary>
        static readonly string Bin = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);
        static readonly string Tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "EldaBexSwitch")).FullName;

        static string T(string name) { return Path.Combine(Tmp, name); }

        static Process Start(params string[] args)
        {
            // Each argument is wrapped in double quotes before joining, so a path with spaces or
            // Chinese characters arrives as a single argument.
            var psi = new ProcessStartInfo("mono", "EldaBex.exe \"" + string.Join("\" \"", args) + "\"")
            { WorkingDirectory = Bin, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // Mono's MONO_IOMAP setting makes the child process match file paths without regard to
            // case and accept backslashes.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            var p = Process.Start(psi);
            // Output and error are read asynchronously, so a child that writes a lot cannot fill a
            // pipe and stall.
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            return p;
        }

        static int Exit(Process p)
        {
            using (p)
            {
                // A run still going after 20 s is killed and reported as -1, which no assertion
                // expects, so a hang fails the test instead of blocking it.
                if (!p.WaitForExit(20000)) { p.Kill(); return -1; }
                return p.ExitCode;
            }
        }

        static int Run(params string[] args) { return Exit(Start(args)); }

        // The program's windows are X windows named after their Text; found through Xlib.
        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr n);
        [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr d);
        [DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr d, IntPtr w, out IntPtr r, out IntPtr p, out IntPtr kids, out int n);
        [DllImport("libX11.so.6")] static extern int XGetWMName(IntPtr d, IntPtr w, out TextProp t);
        [DllImport("libX11.so.6")] static extern int XGrabServer(IntPtr d);
        [DllImport("libX11.so.6")] static extern int XUngrabServer(IntPtr d);
        [DllImport("libX11.so.6")] static extern int XFlush(IntPtr d);
        /// <summary>
        /// Mirrors Xlib's XTextProperty: the value pointer, the encoding atom, the format and the
        /// item count, in that order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct TextProp { public IntPtr Value, Encoding; public int Format; public IntPtr Items; }
        /// <summary>
        /// One display connection is shared by the whole class; with a null name, Xlib opens the
        /// display named by the DISPLAY variable.
        /// </summary>
        static readonly IntPtr Xd = XOpenDisplay(IntPtr.Zero);

        /// <summary>
        /// Searches depth-first from w. It compares w's WM_NAME, decoded as UTF-8, with name, and
        /// then recurses into each child that XQueryTree returns.
        /// </summary>
        static bool HasWindow(IntPtr w, string name)
        {
            if (XGetWMName(Xd, w, out TextProp t) != 0 && t.Value != IntPtr.Zero)
            {
                // For an 8-bit name, Items is its byte count, so the copy takes exactly the bytes
                // of the name.
                var b = new byte[(long)t.Items];
                Marshal.Copy(t.Value, b, 0, b.Length);
                if (Encoding.UTF8.GetString(b) == name) return true;
            }
            if (XQueryTree(Xd, w, out _, out _, out IntPtr kids, out int n) == 0) return false;
            // The children come back as a native array of window IDs, read one pointer width at a
            // time.
            for (int i = 0; i < n; i++) if (HasWindow(Marshal.ReadIntPtr(kids, i * IntPtr.Size), name)) return true;
            return false;
        }

        static bool WaitWindow(Process p, string name)
        {
            var sw = Stopwatch.StartNew();
            // Polls every 200 ms for up to 15 s, and gives up early once the process has ended.
            while (sw.ElapsedMilliseconds < 15000 && !p.HasExited)
            {
                // The grab keeps windows from going away while the tree is walked.
                XGrabServer(Xd);
                // The grab is released in the finally block even if the walk throws, because a
                // grab left in place would freeze every other client of the display.
                try { if (HasWindow(XDefaultRootWindow(Xd), name)) return true; }
                finally { XUngrabServer(Xd); XFlush(Xd); }
                Thread.Sleep(200);
            }
            return false;
        }

        /// <summary>
        /// A two-chapter book whose first chapter repeats one paragraph 300 times, long enough to
        /// page through.
        /// </summary>
        static string Book() { return TestApp.Book("开关.txt", "第一章 开端\n\n" + new StringBuilder().Insert(0, "　　他推开门，看见桌上放着一封信。\n", 300) + "第二章 结束\n\n尾声。\n", Encoding.UTF8); }

        [Fact]
        public void Job24_SelfTest_ReportsExtraTxt_FailingCheckGivesExitCode1()
        {
            TestApp.FreshData();
            // A GBK-encoded extra file, given after the report path, is opened and parsed as part
            // of the self-test.
            string good = TestApp.Book("extra.txt", "第一章 开端\r\n正文一。\r\n第二章 结束\r\n正文二。\r\n", Encoding.GetEncoding(936));
            Assert.Equal(0, Run("--selftest", T("st1.txt"), good));
            string rep = File.ReadAllText(T("st1.txt"));
            Assert.Contains("外部文件：extra.txt，", rep);
            Assert.Contains("PASS  外部文件：可打开并解析", rep);
            Assert.Contains(" / 0 失败", rep);

            string empty = TestApp.Book("empty.txt", "", Encoding.UTF8);
            // The empty file fails the parse check, and a single failed check makes the exit code
            // 1.
            Assert.Equal(1, Run("--selftest", T("st2.txt"), empty));
            Assert.Contains("FAIL  外部文件：可打开并解析", File.ReadAllText(T("st2.txt")));
        }

        [Fact]
        public void Job25_WebConvert_WritesOkLinePerMode_ErrLineOnFailure()
        {
            TestApp.FreshData();
            // Binding to port 0 lets the system pick a free port, which is read and then released
            // so that HttpListener can use it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            // Builds a chapter page: the title is 开关书_ plus the heading, the heading sits in h1
            // and the body in the content div. Each caller closes the body and html tags itself,
            // and the first caller also adds a 下一章 link.
            Func<string, string, string> page = (h1, body) => "<html><head><meta charset=\"utf-8\"><title>开关书_" + h1 +
                "</title></head><body><h1>" + h1 + "</h1><div id=\"content\"><p>" + body + "</p></div>";
            var pages = new Dictionary<string, string>
            {
                ["/b/"] = "<html><head><title>开关书_目录</title></head><body><a href=\"1.html\">第1章 开端</a><a href=\"2.html\">第2章 结束</a></body></html>",
                ["/b/1.html"] = page("第1章 开端", "甲文：他推开门，看见桌上放着一封信。") + "<a href=\"2.html\">下一章</a></body></html>",
                ["/b/2.html"] = page("第2章 结束", "乙文：雨下了一整夜，街上没有行人。") + "</body></html>",
            };
            var server = new HttpListener();
            server.Prefixes.Add(root);
            server.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    // GetContext throws once the listener is closed in the finally block, and that
                    // ends this thread.
                    try { c = server.GetContext(); } catch { return; }
                    // Unknown paths such as none.html get a 404, which is the failure the last run
                    // checks.
                    if (pages.TryGetValue(c.Request.Url.AbsolutePath, out string html))
                    {
                        byte[] b = Encoding.UTF8.GetBytes(html);
                        c.Response.ContentType = "text/html; charset=utf-8";
                        c.Response.OutputStream.Write(b, 0, b.Length);
                    }
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            try
            {
                string dir = T("web" + Guid.NewGuid().ToString("N")), book = Path.Combine(dir, "开关书.txt");
                // Without mode and result file: follow, result in the data folder.
                Assert.Equal(0, Run("--webconvert", root + "b/1.html", dir));
                // The result is one pipe-separated line: OK, the path written, the chapter count,
                // and a fourth number that must exceed 30 here.
                string[] r = File.ReadAllText(Paths.Of("webconvert.txt")).Split('|');
                Assert.Equal(new[] { "OK", book, "2" }, new[] { r[0], r[1], r[2] });
                Assert.True(int.Parse(r[3]) > 30);
                Assert.Contains("乙文", File.ReadAllText(book));

                // A book of the same name already exists in dir, so each later run writes a
                // numbered copy: (2), then (3).
                Assert.Equal(0, Run("--webconvert", root + "b/1.html", dir, "single", T("wc.txt")));
                Assert.StartsWith("OK|" + Path.Combine(dir, "开关书 (2).txt") + "|1|", File.ReadAllText(T("wc.txt")));
                Assert.Equal(0, Run("--webconvert", root + "b/", dir, "whole", T("wc.txt")));
                Assert.StartsWith("OK|" + Path.Combine(dir, "开关书 (3).txt") + "|2|", File.ReadAllText(T("wc.txt")));
                // A failed conversion still exits with 0 and reports through its result line: ERR,
                // the exception type and the URL.
                Assert.Equal(0, Run("--webconvert", root + "b/none.html", dir, "single", T("wc.txt")));
                string err = File.ReadAllText(T("wc.txt"));
                Assert.StartsWith("ERR|HttpRequestException|", err);
                Assert.Contains(root + "b/none.html", err);
            }
            finally { server.Close(); }
        }

        [Fact]
        public void Job26_WebExtract_WritesBodyText_BesideThePageByDefault()
        {
            string html = T("page.html");
            File.WriteAllText(html, "<html><head><title>书_第1章</title></head><body><div class=\"nav\"><a href=\"/\">首页</a></div>" +
                "<div id=\"content\"><p>他推开门，看见桌上放着一封信。</p><p>信上只有一行字。</p></div><a href=\"2.html\">下一章</a></body></html>", Encoding.UTF8);
            // The 下一章 link lies outside the content div and must be left out of the text.
            Assert.Equal(0, Run("--webextract", html, T("page.txt")));
            string text = File.ReadAllText(T("page.txt"));
            Assert.Contains("他推开门，看见桌上放着一封信。", text);
            Assert.Contains("信上只有一行字。", text);
            Assert.DoesNotContain("下一章", text);
            // With no output path, the text is written beside the page as page.html.txt.
            Assert.Equal(0, Run("--webextract", html));
            Assert.Equal(text, File.ReadAllText(html + ".txt"));
        }

        [Fact]
        public void Job27_Web_OpensConverter_StudyOpenShowsStudyAndCloses()
        {
            TestApp.FreshData();
            using (Process web = Start("--web"))
            {
                // Both processes run at the same time and each must show its own titled window.
                // The study process is expected to close by itself with exit code 0, while the
                // converter is killed.
                Process study = Start("--studyopen");
                try
                {
                    Assert.True(WaitWindow(study, "学习板块"));
                    Assert.True(WaitWindow(web, "墨月 · 网页转 TXT"));
                }
                finally { web.Kill(); }
                Assert.Equal(0, Exit(study));
            }
            // The study run left study.xml in the data folder.
            Assert.True(File.Exists(Paths.Of("study.xml")));
        }

        [Fact]
        public void Job28_OpenClose_OpensBookAndExits_SplashTestWritesDuration()
        {
            TestApp.FreshData();
            string book = Book();
            var sw = Stopwatch.StartNew();
            // The splash run writes its own lifetime into splash.txt, while the open-and-close run
            // must take 3 to 15 s in total.
            Process splash = Start("--splashtest", T("splash.txt"));
            Assert.Equal(0, Run("--openclose", book));
            Assert.InRange(sw.Elapsed.TotalSeconds, 3, 15);
            // The book was added to the library before the program exited.
            Assert.Contains("<Path>" + book + "</Path>", File.ReadAllText(Paths.Of("library.xml")));
            Assert.Equal(0, Exit(splash));
            // The file must hold only the text "closed after N ms", with N between 1000 and 6000.
            var m = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(T("splash.txt")), "^closed after (\\d+) ms$");
            Assert.True(m.Success);
            Assert.InRange(int.Parse(m.Groups[1].Value), 1000, 6000);
        }

        [Fact]
        public void Job29_Screenshots_EachWritesAPictureNotBlank_ShotsWriteLayout()
        {
            TestApp.FreshData();
            string book = Book();
            var runs = new List<string[]>
            {
                new[] { "--shot", T("shot.png"), book, "pagedown=2" },
                new[] { "--shotpw", T("shotpw.png"), book, "minimal" },
            };
            // Each named dialog gets its own --shotdlg run.
            foreach (string d in "settings library stats help study fortune alarm folderlist".Split(' '))
                runs.Add(new[] { "--shotdlg", d, T("dlg-" + d + ".png") });
            foreach (string s in "about egg splash alarm overlay web".Split(' '))
                runs.Add(new[] { "--shot" + s, T(s + ".png") });
            foreach (string[] a in runs)
            {
                // --shotdlg takes the dialog name first, so its picture path is a[2]; every other
                // switch has the picture path at a[1].
                string png = a[0] == "--shotdlg" ? a[2] : a[1];
                File.Delete(png);
                Assert.True(Run(a) == 0, a[0] + " did not end by itself");
                // A .err file beside the picture means the shot step failed.
                Assert.False(File.Exists(png + ".err"), png);
                // Every third pixel is sampled in both directions; more than 10 distinct colours
                // rules out a blank or single-colour picture.
                var colours = new HashSet<int>();
                using (var bmp = new Bitmap(png))
                    for (int y = 0; y < bmp.Height; y += 3)
                        for (int x = 0; x < bmp.Width; x += 3) colours.Add(bmp.GetPixel(x, y).ToArgb());
                Assert.True(colours.Count > 10, png + ": " + colours.Count + " colours");
            }
            // --shot also writes a layout text beside the picture, giving the window title and an
            // idx that is nonzero after paging down twice.
            string shot = File.ReadAllText(T("shot.png.txt"));
            Assert.Contains("title=开关.txt", shot);
            Assert.Matches("idx=[1-9]", shot);
            // In minimal mode, the layout reports the title bar as not visible.
            Assert.Matches("titleBar \\{[^}]*\\} vis=False", File.ReadAllText(T("shotpw.png.txt")));
        }
    }
}
