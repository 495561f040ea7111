/*
 * Covers read aloud, the encoding and export tools, the web-page-to-TXT converter, and the about,
 * help and data-folder commands, driving the real window and its dialogs. External programs are
 * replaced by small shell scripts made with FakeTool; each script records its arguments in a file
 * that the test waits for. Modal dialogs are answered from WinForms timers that Drive arms before
 * the blocking call, and private dialog fields are read by reflection through Get. Site serves a
 * three-chapter book over a local HttpListener for the converter tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

using static EldaBex.Tests.TestApp;

namespace EldaBex.Tests
{
    // Jobs 17 (read aloud), 18 (encoding, CSV, UTF-8, copy, edit toggle), 19 (web page to TXT form), 23 (about, help, data folder).
    public class ToolJobsTests : IDisposable
    {
        /// <summary>
        /// xUnit calls Dispose after each test; putting PATH back to Path0 keeps a tool faked in
        /// one test from being found by the next.
        /// </summary>
        public void Dispose() => Environment.SetEnvironmentVariable("PATH", Path0);

        /// <summary>
        /// Covers private instance fields of the dialogs, such as txtUrl and lblState.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic;
        static T Get<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);
        /// <summary>
        /// Returns the first PillButton in c's control tree whose caption matches exactly.
        /// </summary>
        static PillButton Btn(Control c, string text) => All(c).OfType<PillButton>().First(b => b.Text == text);

        // While a modal dialog blocks the test, step runs on every tick until it returns true.
        static void Drive(Func<bool> step)
        {
            var t = new Timer { Interval = 200 };
            // step returns false to wait for the next tick; the timer stops only once step reports
            // that it has done its work.
            t.Tick += delegate { if (step()) t.Stop(); };
            t.Start();
        }

        // Answers Mono's file dialog as a user would: optionally types a name, then presses its accept button.
        static void FileDialog(string name = null)
        {
            Drive(() =>
            {
                // Mono's file dialog is the newest form with an AcceptButton that is not a
                // ThemedDialog, which keeps the program's own dialogs out.
                var d = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.AcceptButton != null && !(x is ThemedDialog));
                if (d == null) return false;
                // The name box is the plain editable ComboBox; the exact type check skips derived
                // combo controls.
                if (name != null) All(d).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = name;
                d.AcceptButton.PerformClick();
                return true;
            });
        }

        [Fact]
        public void Job17_ReadAloud_SpeakOrStop_StartsAndStopsSpeech_AndReadsTheSelection()
        {
            // The fake espeak-ng writes its fourth argument, the text, into the script's path plus
            // .said, then sleeps so that speech stays running until it is stopped.
            string said = FakeTool("espeak-ng", "printf '%s' \"$4\" > \"$0.said\"\nexec sleep 30") + ".said";
            var f = TestApp.Start(TestApp.Book("朗读.txt", "序 山间的风吹过。\n第1章 开端\n雨下了一夜。\n", Encoding.UTF8));
            // With no selection the whole book is read; six characters selected from index 2 read
            // 山间的风吹过.
            foreach (int sel in new[] { 0, 6 })
            {
                File.Delete(said);
                f.reader.Select(2, sel);
                f.SpeakOrStop();
                Assert.True(f.speech.Speaking);
                Assert.Equal("开始朗读", Toast(f));
                Assert.True(Until(() => Filled(said)));
                Assert.Equal(sel == 0 ? f.bookText : "山间的风吹过", File.ReadAllText(said));
                f.SpeakOrStop();
                // Stopping ends the sleeping fake process, so Speaking turns false.
                Assert.True(Until(() => !f.speech.Speaking));
                Assert.Equal("已停止朗读", Toast(f));
            }
            TestApp.Close(f);
        }

        [Fact]
        public void Job18_ReopenEncoding_ExportCsv_SaveUtf8_CopyPage_EditToggleFindsChapters()
        {
            // A GBK-encoded book: read as UTF-8 its text does not contain 山间, read as GBK it does,
            // which the loop checks.
            string book = TestApp.Book("编码.txt", "第1章 开端\n山间的风。\n第2章 中途\n雨夜。\n", Encoding.GetEncoding(936));
            // The export names come from the book's name: 编码.txt gives 编码-章节字数.csv and
            // 编码-UTF8.txt.
            string csv = book.Replace(".txt", "-章节字数.csv"), utf8 = book.Replace(".txt", "-UTF8.txt");
            File.Delete(csv); File.Delete(utf8);
            var f = TestApp.Start(book);
            foreach (string e in new[] { "utf-8", "gbk" })
            {
                f.ReloadEncoding(e);
                Assert.EndsWith("· " + e.ToUpper(), f.lblStatusRight.Text);
                Assert.Equal(e == "gbk", f.bookText.Contains("山间"));
            }

            // FileDialog is armed before Ctrl+S, because the save dialog blocks until it is
            // accepted with its suggested name.
            FileDialog();
            Key(f, Keys.Control | Keys.S);
            string[] rows = File.ReadAllLines(csv);
            int at = f.bookText.IndexOf("第2章");
            // A header row plus one row per chapter. Each row holds the quoted title, the word
            // count, the start index and the start percent to two decimals.
            Assert.Equal(3, rows.Length);
            Assert.Equal("\"第2章 中途\"," + f.chapters[1].Words + "," + at + "," + (at * 100.0 / f.bookText.Length).ToString("0.00") + "%", rows[2]);

            FileDialog();
            f.SaveAsUtf8();
            // 0xEF is the first byte of the UTF-8 byte order mark.
            Assert.Equal(0xEF, File.ReadAllBytes(utf8)[0]);
            Assert.Equal(f.bookText, File.ReadAllText(utf8));

            f.CopyCurrentPage();
            // The short book fits on one page, so the copied page equals the trimmed book text.
            Assert.Equal(f.bookText.Trim(), Clipboard.GetText());

            Key(f, Keys.Control | Keys.E);
            Assert.False(f.S.ReadOnly || f.reader.ReadOnly);
            // In edit mode Space types a space instead of paging, and leaving it keeps the reading place.
            f.reader.Focus();
            // Key returns false because in edit mode Space is left to the text box.
            Assert.False(Key(f, Keys.Space));
            // The added chapter is long enough that scrolling to it moves the view away from the
            // top.
            f.reader.AppendText("\n第3章 晴天\n" + string.Concat(Enumerable.Repeat("天亮了。\n", 300)));
            f.ScrollToIndex(f.reader.Text.IndexOf("第3章"));
            int here = f.CurrentIndex();
            // Leaving edit mode rereads the chapters from the edited text, so chapters and the
            // list both hold three entries, while the place stays where it was.
            Key(f, Keys.Control | Keys.E);
            Assert.True(f.S.ReadOnly && f.reader.ReadOnly);
            Assert.Equal(here, f.CurrentIndex());
            Assert.Equal(3, f.chapters.Count);
            Assert.Equal(3, f.chaptersList.Items.Count);
            TestApp.Close(f);
        }

        // A three-chapter book on 127.0.0.1: a contents page, chapters linked by 下一章.
        static string Site(out string dir)
        {
            // A fresh output folder for each call, so files from earlier runs cannot push a new
            // book to a numbered name.
            dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "EldaBexWeb" + Guid.NewGuid().ToString("N"))).FullName;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var server = new HttpListener();
            server.Prefixes.Add(root);
            server.Start();
            new Thread(() =>
            {
                while (server.IsListening)
                {
                    var c = server.GetContext();
                    // The contents page links 1.html to 3.html. Each html string begins inside
                    // <title>, and the write below adds the head and the closing tags around it.
                    string p = c.Request.Url.AbsolutePath, html = p == "/book/" ? "站书_目录</title></head><body>" + string.Concat(Enumerable.Range(1, 3).Select(i => $"<a href=\"{i}.html\">第{i}章</a>")) : null;
                    for (int i = 1; i <= 3; i++) // 4.html answers 500, as does any other path.
                        if (p == $"/book/{i}.html") html = $"站书_第{i}章</title></head><body><h1>第{i}章</h1><div id=\"content\"><p>雨下了{i}夜，街上没有行人。</p></div><a href=\"{i + 1}.html\">下一章</a>";
                    if (html == null) c.Response.StatusCode = 500;
                    else { byte[] b = Encoding.UTF8.GetBytes("<html><head><meta charset=\"utf-8\"><title>" + html + "</body></html>"); c.Response.OutputStream.Write(b, 0, b.Length); }
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return root;
        }

        // Opens the converter with Ctrl+Alt+T and fills its fields as a user types them.
        static WebConvertForm Web(MainForm f, string mode, params string[] urlDelayRetries)
        {
            // Ctrl+Alt+T opens the converter. txtUrl, txtDelay and txtRetries get the three values
            // in that order, then the mode button and 开始转换 are pressed.
            Key(f, Keys.Control | Keys.Alt | Keys.T);
            var w = f.webForm;
            for (int i = 0; i < 3; i++) Get<TextBox>(w, new[] { "txtUrl", "txtDelay", "txtRetries" }[i]).Text = urlDelayRetries[i];
            Press(Btn(w, mode));
            Press(Btn(w, "开始转换"));
            return w;
        }

        static string State(WebConvertForm w) => Get<Label>(w, "lblState").Text;

        [Fact]
        public void Job19_WebToTxt_WholeBook_OpensInReader_AndFromTheFolderList()
        {
            string outDir, root = Site(out outDir);
            var f = TestApp.Start();
            f.S.WebOutDir = outDir;
            var w = Web(f, "整本", root + "book/", "0", "x");
            // Until polls lblState, and the state text is passed as the message so that a failure
            // shows where the run stopped.
            Assert.True(Until(() => State(w) == "完成"), State(w));
            // The saved settings show how the fields were read: 整本 is mode 1, a delay of 0 stays
            // 0, and the non-number x for retries becomes 3.
            Assert.Equal(new[] { 1, 0, 3 }, new[] { f.S.WebMode, f.S.WebDelayMs, f.S.WebRetries });
            string txt = Path.Combine(outDir, "站书.txt");
            // Chapters are separated by blank CRLF lines, and the file ends with chapter 3's text.
            Assert.EndsWith("第3章\r\n\r\n雨下了3夜，街上没有行人。", File.ReadAllText(txt));
            Press(Btn(w, "加入书架并阅读"));
            Assert.False(f.embeddedMode);
            Assert.Equal(txt, f.bookPath);

            f.ShowHome();
            int listed = 0;
            // Waits for the folder list that 打开文件夹 opens, counts its entries, and opens the only
            // file with 用墨月打开.
            Drive(() =>
            {
                var l = Application.OpenForms.OfType<FolderListForm>().FirstOrDefault();
                if (l == null) return false;
                listed = All(l).OfType<ListBox>().Single().Items.Count;
                Press(Btn(l, "用墨月打开"));
                return true;
            });
            Key(f, Keys.Control | Keys.Alt | Keys.T);
            Press(Btn(f.webForm, "打开文件夹"));
            Assert.Equal(1, listed);
            Assert.True(f.hasBook && !f.embeddedMode);
            Assert.Equal(txt, f.bookPath);
            TestApp.Close(f);
        }

        [Fact]
        public void Job19_WebToTxt_StopKeepsPartialFile_FailureIsShown_HtmlFileImports()
        {
            string outDir, root = Site(out outDir);
            var f = TestApp.Start();
            f.S.WebOutDir = outDir;
            // 99 s is held at 30 s, so the run waits after chapter 1 until stopped.
            var w = Web(f, "连续", root + "book/1.html", "99", "1");
            // Waits until the log records a fetched chapter; after that, the 30 s delay holds the
            // run.
            Assert.True(Until(() => Get<RichTextBox>(w, "log").Text.Contains("已抓取：")));
            Press(Btn(w, "停止"));
            Assert.True(Until(() => State(w) == "已暂停"), State(w));
            // The requested 99 s delay was stored as 30000 ms.
            Assert.Equal(30000, f.S.WebDelayMs);
            Assert.Equal("第1章\r\n\r\n雨下了1夜，街上没有行人。", File.ReadAllText(Path.Combine(outDir, "站书.txt")));

            // The header's 娱乐 lies above its title, and a click closes the converter.
            var quit = Btn(w, "娱乐");
            // GetChildAtPoint near the button's corner returns the button itself, so no other
            // header control covers it.
            Assert.Same(quit, quit.Parent.GetChildAtPoint(new System.Drawing.Point(quit.Left + 4, quit.Top + 4)));
            Press(quit);
            Assert.Null(f.webForm);
            // A new converter is needed because the old one was closed. gone.html answers 500, so
            // the single-page run fails and the detail names the URL.
            w = Web(f, "单页", root + "gone.html", "0", "0");
            Assert.True(Until(() => State(w) == "转换失败"), State(w));
            Assert.StartsWith("抓取失败：" + root + "gone.html", Get<Label>(w, "lblDetail").Text);

            string html = Path.Combine(outDir, "saved.html");
            File.WriteAllText(html, "<meta charset=\"utf-8\"><title>存书_第9章</title><body><p>这一章来自另存的网页。</p></body>");
            // FileDialog types the HTML file's path into the open dialog that the import button
            // shows.
            FileDialog(html);
            Press(Btn(w, "导入网页 HTML"));
            Assert.Equal("已导入 HTML", State(w));
            Press(Btn(w, "加入书架并阅读"));
            // The title 存书_第9章 gives the book name 存书.txt.
            Assert.Equal(Path.Combine(outDir, "存书.txt"), f.bookPath);
            Assert.Contains("这一章来自另存的网页。", f.bookText);
            TestApp.Close(f);
        }

        [Fact]
        public void Job23_About_CopiesMail_OpensEggOnlyForPassphrase_HelpAndDataFolder()
        {
            var f = TestApp.Start();
            int step = 0;
            string wrong = null, right = null;
            // Steps through the about dialog on successive ticks. It copies the mail address and
            // submits a wrong passphrase, records the texts at step 5 and types the right one,
            // then waits up to step 40 for the egg before recording again and closing.
            Drive(() =>
            {
                var about = Application.OpenForms.OfType<ThemedDialog>().FirstOrDefault(d => d.Text == "关于墨月");
                if (about == null) return false;
                var pwd = All(about).OfType<TextBox>().Single(t => t.UseSystemPasswordChar);
                var egg = Application.OpenForms.OfType<EasterEggForm>().FirstOrDefault();
                // A snapshot of the clipboard, every label's text and whether the egg window is
                // open, joined by |.
                string texts = Clipboard.GetText() + "|" + string.Join("|", All(about).OfType<Label>().Select(l => l.Text)) + "|" + (egg != null);
                if (++step == 1) { Press(Btn(about, "复制邮箱")); pwd.Text = "not-it"; }
                // By step 5 the egg's 420 ms timer would have fired.
                else if (step == 5) { wrong = texts; pwd.Text = " easter_egg_passphrase "; }
                else if (egg == null && step < 40) return false;
                else
                {
                    right = texts;
                    if (egg != null) Press(Btn(egg, "收下彩蛋"));
                    Press(Btn(about, "知道了"));
                    return true;
                }
                // Up to step 5, each tick presses 确认 and submits whatever passphrase is in the
                // box.
                if (step < 6) Press(Btn(about, "确认"));
                return false;
            });
            f.ShowAbout();
            Assert.StartsWith("contact@reader-support.example|", wrong);
            Assert.Contains("|已复制到剪贴板|", wrong);
            // The wrong passphrase shows 口令不正确 and opens no egg; the right one shows 输入正确 and
            // opens it.
            Assert.EndsWith("|口令不正确|青禾软件工作室|False", wrong);
            Assert.EndsWith("|输入正确 ✔|青禾软件工作室|True", right);

            string help = null;
            Drive(() =>
            {
                var h = Application.OpenForms.OfType<HelpForm>().FirstOrDefault();
                if (h == null) return false;
                help = All(h).OfType<RichTextBox>().Single().Text;
                Press(Btn(h, "关闭"));
                return true;
            });
            // F1 opens help; the Drive step above copies its text and closes it.
            Key(f, Keys.F1);
            Assert.Contains("Ctrl + E                       只读 / 编辑切换", help);

            // Off Windows, Shell hands the folder to xdg-open.
            string opened = FakeTool("xdg-open", "printf '%s' \"$1\" > \"$0.opened\"") + ".opened";
            File.Delete(opened);
            // The fake xdg-open records its first argument, which must be the data folder path.
            f.OpenDataFolder();
            Assert.True(Until(() => Filled(opened)), Toast(f));
            Assert.Equal(Paths.DataDir, File.ReadAllText(opened));
            TestApp.Close(f);
        }
    }
}
