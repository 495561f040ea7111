/*
 * Checks the statistics window's text for a given StatsData and settings, and checks that the
 * splash screen closes itself within a bounded time.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace EldaBex.Tests
{
    // Reading statistics (统计) and the start-up splash.
    public class StatsSplashTests
    {
        /// <summary>
        /// Collects the text of a control and all its descendants, one per line, so the labels can
        /// be searched as a whole.
        /// </summary>
        static void Collect(Control c, StringBuilder sb) { sb.Append(c.Text).Append('\n'); foreach (Control k in c.Controls) Collect(k, sb); }

        [Fact]
        public void Stats_ShowsTodayAgainstGoalAndStreak()
        {
            var stats = new StatsData();
            stats.Today.Seconds = 1800;
            stats.Days.Add(new DayStat { Date = StatsData.Key(DateTime.Today.AddDays(-1)), Seconds = 600 });
            var sb = new StringBuilder();
            // 1800 seconds today is 30 minutes, exactly the 30-minute goal, so 100%; yesterday's
            // entry makes the streak two days.
            using (var f = new StatsForm(stats, new AppSettings { DailyGoalMinutes = 30 })) Collect(f, sb);
            string all = sb.ToString();
            Assert.Contains("\n30 分钟\n", all);
            Assert.Contains("目标 30 分钟 · 完成 100%", all);
            Assert.Contains("连续阅读 2 天", all);
        }

        [Fact]
        public void Start_SplashClosesItself()
        {
            var sw = Stopwatch.StartNew();
            using (var s = new SplashForm()) s.ShowDialog();
            // ShowDialog returns only after the splash closes itself, which must take between 1
            // and 5 seconds.
            Assert.InRange(sw.Elapsed.TotalSeconds, 1, 5);
        }
    }
}
