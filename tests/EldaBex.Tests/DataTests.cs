/*
 * Checks the data layer that every remembering feature uses. Each data class is saved through
 * Store into the data folder and read back. The bookshelf keeps one entry per path, with the most
 * recently touched book first. The statistics streak counts back from today, and Normalize clamps
 * settings into range. xUnit builds a new instance for each test, so the constructor's FreshData
 * runs before every test and no saved file carries over from one test to the next.
 */
using System;
using System.IO;
using Xunit;

// Mono's WinForms is not safe for forms on several threads at once, so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EldaBex.Tests
{
    // The data layer under every job that remembers something: settings, bookshelf, bookmarks, statistics, study.
    public class DataTests
    {
        public DataTests() { TestApp.FreshData(); }

        [Fact]
        public void Store_EachFileRoundTripsThroughDataDir_AndDamagedFileLoadsDefaults()
        {
            AppSettings s = new AppSettings(); s.FontSize = 23f; s.LastBook = "书.txt";
            Store.SaveSettings(s);
            LibraryData lib = new LibraryData(); lib.Touch(new BookRecord { Path = "a.txt", Percent = 12.5 });
            Store.SaveLibrary(lib);
            BookmarkStore bm = new BookmarkStore(); bm.Items.Add(new Bookmark { BookPath = "a.txt", Index = 77 });
            Store.SaveBookmarks(bm);
            StatsData st = new StatsData(); st.Today.Seconds = 90;
            Store.SaveStats(st);
            StudyData sd = new StudyData(); sd.Ensure("库", "abandon").Status = 2;
            Store.SaveStudy(sd);

            Assert.True(File.Exists(Path.Combine(Paths.DataDir, "settings.xml")));
            Assert.Equal(23f, Store.LoadSettings().FontSize);
            Assert.Equal("书.txt", Store.LoadSettings().LastBook);
            Assert.Equal(12.5, Store.LoadLibrary().Find("a.txt").Percent);
            Assert.Equal(77, Store.LoadBookmarks().Items[0].Index);
            Assert.Equal(90, Store.LoadStats().Today.Seconds);
            Assert.Equal(2, Store.LoadStudy().Find("库", "abandon").Status);

            // The truncated XML cannot be parsed, and the assertion shows that LoadSettings falls
            // back to the defaults of a new AppSettings instead of throwing.
            File.WriteAllText(Paths.Of("settings.xml"), "<AppSettings><FontSize>x");
            Assert.Equal(new AppSettings().FontSize, Store.LoadSettings().FontSize);
        }

        [Fact]
        public void Bookshelf_TouchMovesBookToFrontOnce_FindIgnoresCase()
        {
            LibraryData lib = new LibraryData();
            lib.Touch(new BookRecord { Path = @"C:\Books\A.txt" });
            lib.Touch(new BookRecord { Path = @"C:\Books\B.txt" });
            // Touching A again with Percent 50 replaces the earlier A rather than adding a third
            // entry, and moves it to the front, so Books becomes [A(50), B].
            lib.Touch(new BookRecord { Path = @"C:\Books\A.txt", Percent = 50 });
            Assert.Equal(2, lib.Books.Count);
            Assert.Equal(50, lib.Books[0].Percent);
            Assert.Same(lib.Books[1], lib.Find(@"c:\books\b.TXT"));
            Assert.Null(lib.Find(@"C:\Books\C.txt"));
        }

        [Fact]
        public void Stats_StreakCountsConsecutiveDaysAndStopsAtGap()
        {
            StatsData st = new StatsData();
            Assert.Equal(0, st.Streak);
            // Days 0, 1 and 2 back are consecutive and day 3 is missing, so counting stops at the
            // gap and day 4 is ignored: the streak is 3.
            foreach (int back in new[] { 0, 1, 2, 4 })
                st.Days.Add(new DayStat { Date = StatsData.Key(DateTime.Today.AddDays(-back)), Seconds = 60 });
            Assert.Equal(3, st.Streak);
        }

        [Fact]
        public void Settings_NormalizeBringsValuesBackIntoRange()
        {
            // Every value lies out of range, and the expected results show clamping to a bound: 99
            // becomes 40, 100000 becomes 20000, WheelSpeed 0 becomes 1 and LineSpacing 5 becomes
            // 40. With Version 5 and WheelPage true, the record comes out with WheelMode 2.
            AppSettings s = new AppSettings { FontSize = 99f, LineSpacing = 5, WheelSpeed = 0, DailyGoalWords = 100000, Version = 5, WheelPage = true };
            s.Normalize();
            Assert.Equal(40f, s.FontSize);
            Assert.Equal(40, s.LineSpacing);
            Assert.Equal(1, s.WheelSpeed);
            Assert.Equal(20000, s.DailyGoalWords);
            Assert.Equal(2, s.WheelMode);
        }
    }
}
