/*
 * Drives the main window the way a user would through starting, opening books, the bundled sample,
 * reading and the chapters panel. It uses menu buttons, key presses, raised events and answered
 * dialogs, and checks the window's fields and labels after each step. Novel builds chapter text
 * from a header format. Answer arms a timer that fills in and confirms the next modal dialog
 * before the test's call blocks on it. Raise calls protected event methods by reflection. Each
 * test starts its own MainForm through TestApp and closes it, and a later start within the same
 * test sees the data the earlier one saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

using static EldaBex.Tests.TestApp;

namespace EldaBex.Tests
{
    // Jobs 1-5: start, open a TXT, the sample, reading and the chapters panel, driven as menus and keys drive them.
    public class MainWindowJobsTests
    {
        /// <summary>
        /// NonPublic is needed because OnDragEnter, OnDragDrop, OnMouseDown and OnMouseUp are
        /// protected.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Each chapter is a header line with the chapter number put into {0}, followed by paras
        /// identical full-width-indented lines, all ending in CRLF; for example, Novel(2, 1) gives
        /// two headers, each followed by one paragraph line.
        /// </summary>
        static string Novel(int chapters, int paras, string head = "第{0}章 夜话")
        {
            var sb = new StringBuilder();
            for (int i = 1; i <= chapters; i++)
            {
                sb.Append(string.Format(head, i)).Append("\r\n");
                for (int p = 0; p < paras; p++) sb.Append("　　月色如水，照在山间小路上，他慢慢地走着，心里想着许多事情。\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Delivers an event by calling the protected handler directly, so no real mouse or drag is
        /// needed.
        /// </summary>
        static void Raise(Control c, string method, EventArgs e) { c.GetType().GetMethod(method, Any).Invoke(c, new object[] { e }); }

        /// <summary>
        /// The reader may hold only the part of the book that starts at viewStart. The absolute
        /// index is therefore shifted back before its line is looked up, giving a line within the
        /// loaded text.
        /// </summary>
        static int Line(MainForm f) { return f.reader.GetLineFromCharIndex(f.CurrentIndex() - f.viewStart); }

        // Answers the next dialog (PromptDialog or the open-file dialog) with text, as a user typing and confirming.
        static void Answer(string text)
        {
            // The timer is started before the call that blocks. A WinForms timer keeps ticking
            // inside a modal dialog's message loop, so it can find and answer the dialog from
            // there.
            var t = new Timer { Interval = 200 };
            t.Tick += delegate
            {
                // Looks for the newest visible form that is not the main window; until one
                // appears, the tick returns and tries again 200 ms later.
                Form d = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && !(x is MainForm));
                if (d == null) return;
                // The timer is stopped before the dialog is answered, so a slow confirm cannot
                // lead to a second answer on the next tick.
                t.Stop();
                Control[] all = All(d);
                // The first TextBox or editable ComboBox in the dialog's control tree takes the
                // text, which covers both the prompt's field and the file dialog's name box.
                all.First(c => c is TextBox || c is ComboBox && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown).Text = text;
                Control ok = all.First(c => c.Text == "确定" || c.Text == "Open");
                // A confirm control that is not a Button is pressed through Press instead of
                // PerformClick.
                if (ok is Button) ((Button)ok).PerformClick(); else Press(ok);
            };
            t.Start();
        }

        [Fact]
        public void Job01_Start_ShowsWelcome_ReopensLastBookAtItsPlace_PathArgumentWins()
        {
            string a = TestApp.Book("甲.txt", Novel(4, 20), Encoding.UTF8), b = TestApp.Book("乙.txt", Novel(2, 5), Encoding.UTF8);
            MainForm f = TestApp.Start();
            Assert.True(f.welcomePanel.Visible);
            Assert.False(f.hasBook);
            Assert.Equal("就绪", f.lblStatusLeft.Text);
            f.OpenBook(a, null);
            // The start of the third chapter is the place that the next start must come back to.
            int at = f.chapters[2].Start;
            f.ScrollToIndex(at);
            TestApp.Close(f);

            // With no path given, the window must reopen the last book at its saved place.
            f = TestApp.Start(null, false);
            Assert.Equal(a, f.bookPath);
            Assert.False(f.welcomePanel.Visible);
            Assert.Equal(at, f.CurrentIndex());
            TestApp.Close(f);

            // A path argument takes priority over the remembered last book.
            f = TestApp.Start(b, false);
            Assert.Equal(b, f.bookPath);
            TestApp.Close(f);

            // Moved to another folder, the book still opens at its place.
            string moved = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "EldaBexMoved")).FullName, "甲.txt");
            File.Copy(a, moved, true);
            File.Delete(a);
            // The saved place is restored even though the path stored for the book no longer
            // exists.
            f = TestApp.Start(moved, false);
            Assert.Equal(at, f.CurrentIndex());
            TestApp.Close(f);
        }

        [Fact]
        public void Job02_OpenTxt_RecognisesEncodings_ShowsBookChapterWordsEncoding_DropAndErrors()
        {
            string text = Novel(3, 4);
            // Each case pairs an encoding with the name the status bar must show. Code pages 936
            // (GBK) and 54936 (GB18030) must both be reported as GB18030.
            var cases = new[] {
                Tuple.Create((Encoding)new UTF8Encoding(false), "UTF-8"), Tuple.Create((Encoding)new UTF8Encoding(true), "UTF-8 BOM"),
                Tuple.Create(Encoding.GetEncoding(936), "GB18030"), Tuple.Create(Encoding.GetEncoding(54936), "GB18030"),
                Tuple.Create((Encoding)new UnicodeEncoding(false, true), "UTF-16 LE"), Tuple.Create((Encoding)new UnicodeEncoding(true, true), "UTF-16 BE") };
            MainForm f = TestApp.Start();
            for (int i = 0; i < cases.Length; i++)
            {
                var c = cases[i];
                // A GBK file is read as GB18030, its superset; 𠀀 needs GB18030's four-byte form.
                string t = c.Item1.CodePage == 54936 ? text + "𠀀" : text;
                // The code page and BOM length make each file name unique: UTF-8 with a BOM gives
                // 书650013.txt, and without one gives 书650010.txt.
                string p = TestApp.Book("书" + c.Item1.CodePage + c.Item1.GetPreamble().Length + ".txt", t, c.Item1);
                // Only the first two cases open through the UI, with the open button and Ctrl+O,
                // so only they need the file dialog answered; the rest call OpenBook directly.
                if (i < 2) Answer(p);
                if (i == 0) Press(f.wOpen);
                else if (i == 1) Key(f, Keys.Control | Keys.O);
                else f.OpenBook(p, null);
                Assert.Equal(t, f.bookText);
                Assert.Equal(3, f.chapters.Count);
                Assert.Equal(Path.GetFileName(p), f.Text);
                Assert.Equal(Path.GetFileNameWithoutExtension(p), f.lblBook.Text);
                Assert.Equal("第1章 夜话", f.lblChapterTop.Text);
                // A newly opened book starts at its first character, so it shows chapter 1 of 3 at
                // 0.0%.
                Assert.Equal("第 1/3 章 · 0.0%", f.lblStatusLeft.Text);
                Assert.StartsWith("本章 " + TextTools.FormatWords(f.chapters[0].Words) + " 字 · 全书 " + TextTools.FormatWords(f.totalWords) + " 字", f.lblStatusRight.Text);
                Assert.EndsWith(" · " + c.Item2, f.lblStatusRight.Text);
            }
            // Forcing gbk rereads the current book, and the status bar then names GBK instead of
            // the detected GB18030.
            f.ReloadEncoding("gbk");
            Assert.EndsWith(" · GBK", f.lblStatusRight.Text);

            string dropped = TestApp.Book("拖入.txt", Novel(2, 3), Encoding.UTF8);
            // A .txt in the file-drop data is accepted with Copy, while the .exe below is refused
            // with None.
            var drag = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { dropped }), 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
            Raise(f, "OnDragEnter", drag);
            Assert.Equal(DragDropEffects.Copy, drag.Effect);
            var exe = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { "a.exe" }), 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
            Raise(f, "OnDragEnter", exe);
            Assert.Equal(DragDropEffects.None, exe.Effect);
            Raise(f, "OnDragDrop", drag);
            // Messages are pumped before the check, because the open after a drop may finish on a
            // later message rather than inside OnDragDrop.
            TestApp.Pump(200);
            Assert.Equal(dropped, f.bookPath);

            // A missing file and an empty file each report through a toast, and the book that was
            // already open stays open, as the last assertion checks.
            f.OpenBook(Path.Combine(Path.GetTempPath(), "没有这本.txt"), null);
            Assert.StartsWith("文件不存在：", Toast(f));
            f.OpenBook(TestApp.Book("空.txt", "", Encoding.UTF8), null);
            Assert.Equal("打开失败：文件为空", Toast(f));
            Assert.Equal(dropped, f.bookPath);
            TestApp.Close(f);
        }

        [Fact]
        public void Job03_OpenSample_WritesTheSampleAndOpensIt_RewritesATruncatedOne()
        {
            MainForm f = TestApp.Start();
            Press(f.wSample);
            // The sample is written into the data folder under this fixed name.
            string p = Paths.Of("示例·山间小札.txt");
            Assert.Equal(p, f.bookPath);
            Assert.Equal(5, f.chapters.Count);
            Assert.Equal("UTF-8 BOM", f.bookEncodingName);
            // A one-character file stands for a truncated sample, and OpenSample must write the
            // full text again rather than open the short file.
            File.WriteAllText(p, "残");
            f.OpenSample();
            Assert.True(new FileInfo(p).Length >= 100);
            Assert.Equal(5, f.chapters.Count);
            TestApp.Close(f);
        }

        [Fact]
        public void Job04_Read_PageKeysWheelModesRailGoToPercentAutoScroll()
        {
            MainForm f = TestApp.Start(TestApp.Book("读.txt", Novel(6, 40), Encoding.UTF8));
            // The number of whole lines the reader shows is the page height that every paging
            // check below uses.
            int page = f.VisibleLines();
            f.PageNext();
            Assert.Equal(page, Line(f));
            f.PagePrev();
            Assert.Equal(0, f.CurrentIndex());
            // Space pages only while the reader or nothing has the focus. Mono leaves it on the first
            // button, as its ActiveControl = null does not clear it; a click into the text moves it.
            f.reader.Focus();
            Assert.True(Key(f, Keys.Space));
            Assert.Equal(page, Line(f));
            Key(f, Keys.PageDown);
            Assert.Equal(2 * page, Line(f));
            Key(f, Keys.PageUp);
            // PageUp brings the view back to line page; Alt+Down then moves three lines to page +
            // 3, and Alt+Up moves back to page.
            Key(f, Keys.Alt | Keys.Down);
            Assert.Equal(page + 3, Line(f));
            Key(f, Keys.Alt | Keys.Up);
            Assert.Equal(page, Line(f));
            Key(f, Keys.Control | Keys.Home);
            Assert.Equal(0, f.CurrentIndex());

            // WheelMode 1 moves WheelSpeed lines per notch and mode 2 moves one page per notch. A
            // delta of -120 is one notch down, so the line goes from 0 to 4 and then to 4 + page.
            f.S.WheelSpeed = 4;
            f.S.WheelMode = 1;
            f.ScrollByWheel(-120);
            Assert.Equal(4, Line(f));
            f.S.WheelMode = 2;
            f.ScrollByWheel(-120);
            Assert.Equal(4 + page, Line(f));
            // In mode 0 the movement ends after the call returns, so messages are pumped before
            // the check. A delta of 240 is two notches up, eight lines, which moves the view from
            // 4 + page to page - 4.
            f.S.WheelMode = 0;
            f.ScrollByWheel(240);
            TestApp.Pump(400);
            Assert.Equal(page - 4, Line(f));

            // The rail's thumb is repainted as the place changes.
            int paints = 0;
            f.rail.Paint += delegate { paints++; };
            Key(f, Keys.Control | Keys.End);
            Assert.True(f.Percent() > 85);
            Assert.True(paints > 0);
            // The click lands a quarter of the way down the span that leaves 6 pixels at each end,
            // so the book jumps to about 24%. For a Height of 412, y is 6 + 400 / 4 = 106.
            var rail = new MouseEventArgs(MouseButtons.Left, 1, 5, 6 + (f.rail.Height - 12) / 4, 0);
            Raise(f.rail, "OnMouseDown", rail);
            Raise(f.rail, "OnMouseUp", rail);
            Assert.InRange(f.Percent(), 23, 25);

            // Answer types 60 into the prompt that Ctrl+G opens. The second round types a
            // non-number, which must show a toast and leave the place where it was.
            Answer("60");
            Key(f, Keys.Control | Keys.G);
            Assert.InRange(f.Percent(), 59, 60);
            Answer("六十");
            f.GoToPercent();
            Assert.Equal("请输入数字", Toast(f));
            Assert.InRange(f.Percent(), 59, 60);

            // The right-click menu opens at the pointer, which it is given in screen coordinates.
            f.Location = new System.Drawing.Point(100, 40);
            // The window sits away from the screen origin, so a menu placed in client coordinates
            // would not line up with this screen point.
            var at = new System.Drawing.Point(250, 140);
            f.ShowReaderMenu(at);
            TestApp.Pump(200);
            // ToolStripManager keeps a private static list of weak references to every strip, and
            // the visible context menu is picked out of that list.
            var strips = (System.Collections.IList)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var menu = strips.Cast<WeakReference>().Select(x => x.Target).OfType<ContextMenuStrip>().Single(m => m.Visible);
            Assert.Equal(at.X, menu.Left);
            menu.Close();

            int before = f.CurrentIndex();
            // At speed 10, the place must move forward within the 1.5 s of pumping.
            f.S.AutoScrollSpeed = 10;
            f.ToggleAutoScroll();
            TestApp.Pump(1500);
            Assert.True(f.CurrentIndex() > before);
            // The auto-scroll toast promises that Esc stops it.
            Key(f, Keys.Escape);
            Assert.False(f.autoTimer.Enabled);
            TestApp.Close(f);
        }

        [Fact]
        public void Job04_LargeBook_LoadsInSegments_AndPagesAcrossThem()
        {
            // 160 chapters of 40 lines come to more than 200000 characters, which is enough for
            // the paged view, where the reader holds one segment at a time.
            MainForm f = TestApp.Start(TestApp.Book("长.txt", Novel(160, 40), Encoding.UTF8));
            Assert.True(f.bookText.Length > 200000);
            Assert.True(f.pagedView);
            // Only the first segment's text is loaded into the reader.
            Assert.Equal(f.segments[0].Length, f.reader.TextLength);
            int end = f.segments[0].End;
            // Starting two characters before the end of segment 0, at most three page-forward
            // steps must carry the view into segment 1, landing exactly on its first character.
            f.ScrollToIndex(end - 2);
            for (int i = 0; i < 3 && f.viewSegment == 0; i++) f.PageNext();
            Assert.Equal(1, f.viewSegment);
            Assert.Equal(end, f.CurrentIndex());
            // Paging back returns to segment 0 and lands before the boundary, no more than 3000
            // characters back.
            f.PagePrev();
            Assert.Equal(0, f.viewSegment);
            Assert.InRange(f.CurrentIndex(), end - 3000, end - 1);
            Key(f, Keys.Control | Keys.End);
            Assert.Equal(f.segments.Count - 1, f.viewSegment);
            TestApp.Close(f);
        }

        [Fact]
        public void Job05_Chapters_ListFilterByNameOrNumber_PrevNextCurrent_AltArrows()
        {
            string[] nums = { "一", "二", "三", "四", "五", "六" };
            var sb = new StringBuilder();
            // Six one-chapter texts are joined, with Chinese numerals in the headers and only the
            // fifth titled 归途, so a filter by name and a filter by number can be checked
            // separately.
            for (int i = 0; i < 6; i++) sb.Append(Novel(1, 30, "第" + nums[i] + "章 " + (i == 4 ? "归途" : "山行")));
            MainForm f = TestApp.Start(TestApp.Book("目录.txt", sb.ToString(), Encoding.UTF8));
            // Under Mono, a header laid out while the panel was narrow can be left at that width.
            Control head = f.tabChapters.Parent;
            // Records the smallest width the header ever takes while the panel opens, to catch a
            // narrow layout that was left in place.
            int narrowest = int.MaxValue;
            head.Resize += delegate { narrowest = Math.Min(narrowest, head.Width); };
            // The chapter moves happen before the panel is shown. Ctrl+D then opens it, and the
            // header and the list must both span the panel's full client width.
            Key(f, Keys.Alt | Keys.Right);
            Key(f, Keys.Alt | Keys.Left);
            Key(f, Keys.Control | Keys.D);
            Assert.True(f.sidePanel.Visible);
            Assert.Equal(f.sidePanel.ClientSize.Width, head.Width);
            Assert.True(narrowest >= head.Width, "the header was laid out " + narrowest + " px wide");
            Assert.True(f.chaptersList.Visible && f.chaptersList.Width == head.Width);
            Assert.Equal(6, f.chaptersList.Items.Count);
            Assert.Equal("共 6 章 · " + TextTools.FormatWords(f.totalWords) + " 字", f.chaptersInfo.Text);

            // Setting Text applies the filter at once, leaving only the fifth chapter in the list.
            f.chapterFilterBox.Text = "归途";
            Assert.Equal("第五章 归途", ((Chapter)f.chaptersList.Items.Cast<object>().Single()).Title);
            // Next moves from the current chapter 0 to chapter 1, even though the filter hides it.
            Press(f.btnChapterNext);
            Assert.Equal(1, f.currentChapterIndex);
            Assert.Equal("第二章 山行", f.lblChapterTop.Text);
            // A digit matches the chapter number: 3 keeps only index 2 (第三章), and chapterViewMap
            // maps each list row to its chapter index.
            f.chapterFilterBox.Text = "3";
            Assert.Equal(new[] { 2 }, f.chapterViewMap);
            Assert.Equal("筛选 1 / 6 章", f.chaptersInfo.Text);

            // The current chapter is filtered out, so 当前章 clears the filter to show it.
            Press(f.btnChapterCurrent);
            Assert.Equal("", f.chapterFilterBox.Text);
            Assert.Equal(1, f.chaptersList.SelectedIndex);
            // Starting from chapter 1, the first Prev reaches 0, and the second Prev stays at the
            // first chapter.
            Press(f.btnChapterPrev);
            Press(f.btnChapterPrev);
            Assert.Equal(0, f.currentChapterIndex);

            // Seven Alt+Right presses from chapter 0 stop at the last chapter, index 5, rather
            // than running past the end.
            for (int i = 0; i < 7; i++) Key(f, Keys.Alt | Keys.Right);
            Assert.Equal(5, f.currentChapterIndex);
            Key(f, Keys.Alt | Keys.Left);
            Assert.Equal(f.chapters[4].Start, f.CurrentIndex());
            // The percent is the chapter's start index over the book length, with one decimal
            // place; for example, a start of 400 in a 600-character book shows 66.7%.
            Assert.Equal("第 5/6 章 · " + (f.chapters[4].Start * 100.0 / f.bookText.Length).ToString("0.0") + "%", f.lblStatusLeft.Text);
            TestApp.Close(f);
        }
    }
}
