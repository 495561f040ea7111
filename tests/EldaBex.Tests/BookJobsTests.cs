/*
 * Runs MainForm through reading jobs on a book that Novel generates, then checks both the form's
 * internal fields and what Store has written. Each test starts the form with TestApp.Start on an
 * emptied data folder, or on the kept folder to check saved state after a restart, and calls the
 * form's methods directly. A dialog opened by a blocking call is handled by When, which polls from
 * a timer; it must be armed before the call that opens the dialog, and Check must follow that
 * call. A failure inside the dialog is stored in the failed field and rethrown by Check.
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
    // Jobs 6-10: search, bookmarks, bookshelf, import and reading statistics, through MainForm as Program makes it.
    public class BookJobsTests
    {
        // Twelve chapters of long lines; every seventh paragraph holds "moon<chapter>x<paragraph>".
        static string Novel(string name)
        {
            var sb = new StringBuilder();
            for (int c = 1; c <= 12; c++)
            {
                sb.Append("第" + c + "章 山路" + c + "\n");
                // There are 25 paragraphs per chapter, and p % 7 == 0 holds for p = 0, 7, 14 and
                // 21. That gives 4 markers per chapter and 12 × 4 = 48 in the book, the hit count
                // Job06 expects.
                for (int p = 0; p < 25; p++)
                    sb.Append("　　" + new string("山水云月风林溪石雨雪"[(c + p) % 10], 60) + (p % 7 == 0 ? " moon" + c + "x" + p + " 月光。" : "") + "\n");
            }
            // UTF-8 is written without a byte-order mark.
            return TestApp.Book(name, sb.ToString(), new UTF8Encoding(false));
        }

        static void Press(Form f, string text)
        {
            // Single throws when no button, or more than one, carries that text, so a missing or
            // doubled label fails the test.
            Control b = All(f).OfType<PillButton>().Single(x => x.Text == text);
            // OnClick is protected, so reflection raises Click directly, with no mouse down or up
            // as TestApp.Press sends.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(b, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Holds the first exception raised inside any dialog handled by When during this test.
        /// </summary>
        Exception failed;

        // Once a modal form of that type is open, does the work on it (from a timer, as the caller is blocked).
        // A failure closes the form and is thrown again by Check, so a test never hangs on an open dialog.
        void When(string type, Action<Form> act)
        {
            var t = new Timer { Interval = 300 };
            t.Tick += delegate
            {
                // The form type is matched by name, and the most recently opened form of that type
                // is taken. A null result means the dialog is not open yet, so the timer keeps
                // polling.
                Form f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.GetType().Name == type);
                if (f == null) return;
                // Stopping before the action makes it run only once, even if it pumps messages and
                // more ticks come due.
                t.Stop();
                // Closing the form on failure lets the blocked modal call return, and ?? keeps the
                // earliest failure.
                try { act(f); } catch (Exception e) { failed = failed ?? e; f.Close(); }
            };
            t.Start();
        }

        void Check() { if (failed != null) throw new Exception("in the dialog", failed); }

        // Picks files in Mono's own file dialog: quoted full paths in its name box, then its open button.
        void ChooseFiles(params string[] files)
        {
            When("DialogForm", d =>
            {
                // The editable combo box is taken as the name box. Each path is quoted and the
                // paths are joined with spaces, so several files can be picked in one go.
                All(d).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = string.Join(" ", files.Select(x => "\"" + x + "\""));
                // The first visible button that is not the dialog's cancel button is taken as its
                // open button.
                All(d).OfType<Button>().First(b => b.Visible && b != d.CancelButton).PerformClick();
            });
        }

        [Fact]
        public void Job06_Search_ListsHits_WrapsHighlightsAndRejectsBadRegex()
        {
            MainForm f = TestApp.Start(Novel("搜索.txt"));
            try
            {
                int narrowest = int.MaxValue;
                // Records the smallest width the count label ever gets, to show it was never
                // squeezed narrower than its final width.
                f.searchInfo.Resize += delegate { narrowest = Math.Min(narrowest, f.searchInfo.Width); };
                TestApp.Key(f, Keys.Control | Keys.F);
                // The book holds only lowercase "moon", so 48 hits means plain search ignores
                // case.
                f.searchBox.Text = "MOON";
                TestApp.Pump(600);
                Assert.Equal(48, f.searchResults.Items.Count);
                Assert.Equal("共 48 处", f.searchInfo.Text);
                Assert.True(f.searchInfo.Visible && f.searchInfo.Width > 0 && narrowest >= f.searchInfo.Width, "the count was laid out " + narrowest + " px wide");
                var first = (SearchHit)f.searchResults.Items[0];
                Assert.Contains("moon1x0", first.Snippet);
                Assert.Equal("第1章 山路1", first.Chapter);
                Assert.Equal(first.Index, f.hlStart);
                // Going back from the first hit wraps around to the last one, index 47.
                f.SearchNext(-1);
                Assert.Equal(47, f.searchResults.SelectedIndex);
                // Hit 47 lies in chapter 12, so the view must land after the book's middle and not
                // past that hit.
                Assert.InRange(f.CurrentIndex(), f.bookText.Length / 2, ((SearchHit)f.searchResults.Items[47]).Index);
                // Going forward from the last hit wraps around to 0.
                f.SearchNext(1);
                Assert.Equal(0, f.searchIndex);
                // Only moon1x0, moon1x7, moon1x14 and moon1x21 match, because moon10x, moon11x and
                // moon12x have no x straight after the 1.
                f.RunSearch(@"moon1x\d+", true);
                Assert.Equal(4, f.searchHits.Count);
                // The unclosed group makes the pattern invalid, so an error text replaces the
                // count and the list is cleared.
                f.RunSearch("moon(", true);
                Assert.Equal("正则表达式有误", f.searchInfo.Text);
                Assert.Empty(f.searchResults.Items);
                Assert.True(f.searchInfo.Right <= f.searchView.ClientSize.Width, "the message lies inside the panel");
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void Job07_Bookmarks_AddFromPositionOrSelection_JumpBackAlsoFromAnotherBook_Delete()
        {
            // The second book is written in code page 936, unlike the UTF-8 first book.
            string a = Novel("书签甲.txt"), b = TestApp.Book("书签乙.txt", "第1章 乙\n另一本书。\n", Encoding.GetEncoding(936));
            MainForm f = TestApp.Start(a);
            try
            {
                // Two pages forward still lie in chapter 1, as the chapter check below confirms.
                f.PageNext(); f.PageNext();
                int at = f.CurrentIndex();
                // With no selection, the bookmark takes the current reading index.
                f.AddBookmark();
                Bookmark byPos = f.Bookmarks.Items.Single();
                Assert.Equal(at, byPos.Index);
                Assert.StartsWith("第1章", byPos.Chapter);
                // With a selection, the bookmark's title is the selected text and its chapter is
                // the one holding it.
                f.reader.Select(f.bookText.IndexOf("moon3x7"), 7);
                f.AddBookmark();
                Bookmark bySel = f.Bookmarks.Items[1];
                Assert.Equal("moon3x7", bySel.Title);
                Assert.Equal("第3章 山路3", bySel.Chapter);
                Assert.Equal(2, f.bookmarksList.Items.Count);

                f.OpenBook(b, null);
                // The list shows only the open book's bookmarks.
                Assert.Empty(f.bookmarksList.Items);
                // A bookmark from another book reopens that book before moving to the mark.
                f.JumpToBookmark(byPos);
                Assert.Equal(a, f.bookPath);
                Assert.Equal(at, f.CurrentIndex());
                f.PageNext();
                f.JumpToBookmark(bySel);
                // The view may start up to 80 characters before the bookmarked index, but never
                // after it.
                Assert.InRange(bySel.Index - f.CurrentIndex(), 0, 80);

                f.DeleteBookmark(byPos);
                // The deletion is written to the store at once, so only the selection bookmark
                // remains there.
                Assert.Equal(new[] { bySel.Index }, Store.LoadBookmarks().Items.Select(x => x.Index));
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void Job08_Bookshelf_ListsProgressAfterRestart_FiltersRemovesImportsAndOpens()
        {
            string a = Novel("书架甲.txt"), b = TestApp.Book("书架乙.txt", "第1章 乙\n另一本书。\n", Encoding.UTF8);
            string c = TestApp.Book("书架丙.txt", "第1章 丙\n第三本书。\n", Encoding.UTF8);
            // Opening and exiting once puts b on the shelf.
            TestApp.Close(TestApp.Start(b));
            MainForm f = TestApp.Start(a, false);
            // Paging and then exiting saves a's reading progress as a percentage.
            f.PageNext(); f.PageNext();
            TestApp.Close(f);
            double pct = Store.LoadLibrary().Find(a).Percent;
            Assert.True(pct > 0);
            // No book, and the data folder is kept, so the shelf and progress from before survive.
            f = TestApp.Start(null, false);
            // Off Windows, Shell hands the folder to xdg-open.
            string opened = FakeTool("xdg-open", "printf '%s' \"$1\" > \"$0.opened\"") + ".opened";
            // Removes any file left by an earlier run, so Filled waits for this run's output.
            File.Delete(opened);
            try
            {
                When("LibraryForm", lf =>
                {
                    Press(lf, "所在文件夹");
                    Assert.True(Until(() => Filled(opened)));
                    Assert.Equal(Path.GetDirectoryName(a), File.ReadAllText(opened));
                    ListBox list = All(lf).OfType<ListBox>().Single();
                    TextBox search = All(lf).OfType<TextBox>().Single();
                    // a, opened after b, is listed first.
                    Assert.Equal(new[] { a, b }, list.Items.Cast<BookRecord>().Select(x => x.Path));
                    Assert.Equal(pct, ((BookRecord)list.Items[0]).Percent);
                    search.Text = "乙";
                    Assert.Equal(b, ((BookRecord)list.Items.Cast<object>().Single()).Path);
                    // The label counts the whole shelf and the matches separately.
                    Assert.Contains(All(lf).OfType<Label>(), l => l.Text == "共 2 本 · 匹配 1 本");
                    // With the filter cleared, removal acts on a, as the next assertion checks.
                    search.Text = "";
                    Press(lf, "从列表移除");
                    Assert.Null(Store.LoadLibrary().Find(a));
                    // Armed before the press, because the import opens the file dialog modally
                    // inside this handler.
                    ChooseFiles(c);
                    Press(lf, "导入 TXT");
                    // After importing c, the shelf holds b and c.
                    Assert.Contains(All(lf).OfType<Label>(), l => l.Text == "已导入 1 本 · 共 2 本书");
                    Press(lf, "打开");
                });
                f.ShowLibrary();
                Check();
                // The opened book is the copy under the program's books folder, not the temp file.
                Assert.Equal(Path.Combine(BookStore.BooksDir, "书架丙.txt"), f.bookPath);
                Assert.Equal("第三本书。", f.reader.Lines[1]);
            }
            finally { TestApp.Close(f); Environment.SetEnvironmentVariable("PATH", Path0); }
        }

        [Fact]
        public void Job09_Import_CopiesIntoDataBooks_AndOpensTheFirst()
        {
            string a = Novel("导入甲.txt"), b = TestApp.Book("导入乙.txt", "第1章 乙\n另一本书。\n", Encoding.GetEncoding(936));
            MainForm f = TestApp.Start();
            try
            {
                ChooseFiles(a, b);
                // ImportBooks blocks in the file dialog that ChooseFiles answers.
                f.ImportBooks();
                Check();
                string da = Path.Combine(Paths.DataDir, "books", "导入甲.txt"), db = Path.Combine(Paths.DataDir, "books", "导入乙.txt");
                // The copies are byte-identical, so the code page 936 file is not re-encoded.
                Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(da));
                Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(db));
                Assert.Equal(da, f.bookPath);
                // The shelf records the copy's path, not the source path.
                Assert.NotNull(Store.LoadLibrary().Find(db));
            }
            finally { TestApp.Close(f); }
        }

        [Fact]
        public void Job10_Stats_TickCountsSecondsAndForwardReading_SavedOnExit()
        {
            MainForm f = TestApp.Start(Novel("统计.txt"));
            DayStat d = f.Stats.Today;
            int s0, c0, read;
            try
            {
                // The timer is stopped so that only the explicit StatTick calls below count.
                f.statTimer.Stop();
                // The form is activated and messages are pumped, which lets the ticks below count
                // seconds.
                f.Activate();
                TestApp.Pump(200);
                s0 = d.Seconds; c0 = d.Chars;
                f.StatTick();
                Assert.Equal(s0 + 1, d.Seconds);
                f.S.WheelMode = 1;
                f.ScrollByWheel(-120);
                // Characters read are the distance from the position saved at the last tick.
                read = f.CurrentIndex() - f.lastPos;
                Assert.True(read > 0);
                f.StatTick();
                Assert.Equal(c0 + read, d.Chars);
                // A page forward and an auto-scroll step are reading too.
                foreach (Action step in new Action[] { f.PageNext, () => { f.autoAccum = 2; f.AutoScrollTick(); } })
                {
                    int at = f.CurrentIndex();
                    step();
                    Assert.True(f.CurrentIndex() > at);
                    read += f.CurrentIndex() - at;
                    f.StatTick();
                    Assert.Equal(c0 + read, d.Chars);
                }
                // A jump of 2000 characters or more and a move back are not reading.
                f.S.WheelMode = 2;
                // Thirty notches forward in this mode are used as the jump of 2000 characters or
                // more.
                f.ScrollByWheel(-120 * 30);
                f.StatTick();
                f.ScrollByWheel(120);
                f.StatTick();
                Assert.Equal(c0 + read, d.Chars);
                // Six ticks counted: two before the loop, two in it, and the two after the jump
                // and the move back.
                Assert.Equal(s0 + 6, d.Seconds);
                // A hidden window counts no seconds.
                f.Hide();
                f.StatTick();
                Assert.Equal(s0 + 6, d.Seconds);
            }
            finally { TestApp.Close(f); }
            // Exiting saves the day's totals, so a fresh load matches them.
            Assert.Equal(s0 + 6, Store.LoadStats().Today.Seconds);
            Assert.Equal(c0 + read, Store.LoadStats().Today.Chars);
        }
    }
}
