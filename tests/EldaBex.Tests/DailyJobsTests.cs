/*
 * Drives the study, fortune and alarm features through MainForm and the forms it opens. Input goes
 * through ProcessCmdKey for keys, TestApp.Press for button clicks, and reflection for protected
 * handlers and the private alarm tick. Modal runs a blocking call that shows a dialog while a
 * timer plays scripted steps on it, one step per tick. Each result is checked both on screen and
 * in what Store loads back.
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
    public class DailyJobsTests
    {
        const BindingFlags NP = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// First throws when no control's text starts with the prefix, so a missing label fails the
        /// test.
        /// </summary>
        static T Find<T>(Control c, string text) where T : Control { return All(c).OfType<T>().First(x => x.Text.StartsWith(text)); }

        /// <summary>
        /// The private alarm check is invoked directly rather than waiting for the form's timer,
        /// then messages are pumped so a popup can show.
        /// </summary>
        static void Tick(MainForm f) { typeof(MainForm).GetMethod("AlarmTick", NP).Invoke(f, null); TestApp.Pump(150); }

        // Runs a modal call while a timer plays the steps on the open modal form, 600 ms apart;
        // a failing step closes the form and is rethrown here.
        static void Modal(Action open, params Action<Form>[] steps)
        {
            int i = 0;
            Exception failed = null;
            var t = new Timer { Interval = 600 };
            t.Tick += delegate
            {
                // Once every step has run, the timer stops and leaves the dialog to the last step
                // to close.
                if (i >= steps.Length) { t.Stop(); return; }
                // The last open modal form is taken as the topmost dialog.
                var m = Application.OpenForms.Cast<Form>().Last(x => x.Modal);
                // Each tick runs one step, so every step sees the form 600 ms after the previous
                // step's effects.
                try { steps[i++](m); }
                catch (Exception ex) { failed = ex; t.Stop(); m.Close(); }
            };
            t.Start();
            // Blocks until the dialog closes, while the ticks keep firing inside its message loop.
            open();
            t.Stop();
            if (failed != null) throw failed;
        }

        [Fact]
        public void Job20_Study_ImportedBank_KnowAndDontKnow_CountToday_OrderReset_Overlay()
        {
            MainForm f = TestApp.Start();
            string err;
            // Encoding.UTF8 writes a byte-order mark, as Notepad does.
            Assert.NotNull(StudyBank.Import(TestApp.Book("词.txt", "apple\t苹果\nbook|书\n", Encoding.UTF8), out err));
            Key(f, Keys.Control | Keys.Alt | Keys.V);
            StudyForm s = f.studyForm;
            Assert.True(f.embeddedMode);
            var combo = All(s).OfType<ComboBox>().Single();
            // The built-in bank is listed first, then the imported one, named after its file
            // without the extension.
            Assert.Equal(new[] { "考研英语核心（内置）  (40 词)", "词  (2 词)" }, combo.Items.Cast<string>());
            combo.SelectedIndex = 1;
            Func<string, Label> L = t => Find<Label>(s, t);
            Assert.NotNull(L("apple"));
            Key(s, Keys.Space);
            Assert.NotNull(L("苹果"));
            // Key 2 on revealed apple leaves it with Status 2, and key 1 on revealed book gives it
            // Wrong 1, so today counts 2.
            Key(s, Keys.D2);
            Key(s, Keys.D1); // not revealed yet: only a hint
            Assert.NotNull(L("先按空格显示释义"));
            Key(s, Keys.Space);
            Key(s, Keys.D1);
            StudyData d = Store.LoadStudy();
            Assert.Equal(2, d.Find("词", "apple").Status);
            Assert.Equal(1, d.Find("词", "book").Wrong);
            Assert.Equal(2, d.TodayCount);
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), d.Today);
            Assert.NotNull(L("今日学习 2 词"));
            // One of two words is mastered and none remain in this round.
            Assert.NotNull(L("已掌握 1 / 2 词 · 本轮剩余 0"));
            Assert.NotNull(L("✓"));
            Key(s, Keys.Space); // next round holds only the word not known
            Assert.NotNull(L("已掌握 1 / 2 词 · 本轮剩余 1"));
            // Each press toggles the order and saves it at once.
            Press(Find<PillButton>(s, "顺序"));
            Assert.True(Store.LoadStudy().RandomOrder);
            Press(Find<PillButton>(s, "乱序"));
            Modal(() => Press(Find<PillButton>(s, "重置进度")),
                m => All(m).OfType<Button>().First().PerformClick()); // the first button is Yes
            Assert.Empty(Store.LoadStudy().Records);
            Assert.NotNull(L("已掌握 0 / 2 词 · 本轮剩余 2"));
            // Switching to the overlay closes the embedded study form and leaves embedded mode.
            Press(Find<PillButton>(s, "摸鱼浮窗"));
            TestApp.Pump(300);
            Assert.Null(f.studyForm);
            Assert.False(f.embeddedMode);
            StudyOverlayForm o = f.studyOverlay;
            Assert.True(o.Visible);
            Assert.NotNull(Find<Label>(o, "apple"));
            // OnClick is raised on the label through reflection, so the answer counts and today's
            // count becomes 3.
            typeof(Control).GetMethod("OnClick", NP).Invoke(Find<Label>(o, "认识"), new object[] { EventArgs.Empty });
            Assert.Equal(3, Store.LoadStudy().TodayCount);
            Assert.NotNull(Find<Label>(o, "苹果")); // shown for a second before the next word
            typeof(Control).GetMethod("OnKeyDown", NP).Invoke(o, new object[] { new KeyEventArgs(Keys.D1) });
            Assert.Equal(3, Store.LoadStudy().TodayCount); // and the unseen next word gets no answer by key
            // Alt+S hides the overlay, and pressing it again shows the same instance.
            Key(f, Keys.Alt | Keys.S);
            Assert.False(o.Visible);
            Key(f, Keys.Alt | Keys.S);
            Assert.True(o.Visible && f.studyOverlay == o);
            o.Close();
            TestApp.Close(f);
        }

        [Fact]
        public void Job20_WordBank_Parse_Formats_Duplicates_AndEmptyImportRefused()
        {
            // Comment line, comma format, a duplicate that differs only in case, an empty meaning,
            // a line without a separator, four tab fields, and a bare \r line end.
            var w = StudyBank.Parse("# 注释\r\nrun,to move,fast\nApple\t苹果\napple\t重复\nx\t\nnoseparator\n" +
                "abandon\t/əˈbændən/\tv. 放弃\tThey abandon it.\rbe\tv. 是\t/biː/");
            // Only the first "apple" is kept, and the lines "x" and "noseparator" are dropped.
            Assert.Equal(new[] { "run", "Apple", "abandon", "be" }, w.Select(x => x.Word));
            // The line is split at its first comma only.
            Assert.Equal("to move,fast", w[0].Meaning);
            Assert.Equal(new[] { "/əˈbændən/", "v. 放弃", "They abandon it." }, new[] { w[2].Phonetic, w[2].Meaning, w[2].Example });
            // The field in slashes becomes the phonetic whatever its position.
            Assert.Equal(new[] { "v. 是", "/biː/" }, new[] { w[3].Meaning, w[3].Phonetic });
            string err;
            // A file with only comments yields null and an error message.
            Assert.Null(StudyBank.Import(TestApp.Book("空.txt", "# 只有注释\n", Encoding.UTF8), out err));
            Assert.Equal("没有解析到单词，请检查文件格式。", err);
        }

        [Fact]
        public void Job21_Fortune_BirthdayAndDraw_SameSlipOnSecondDraw_StoredInSettings()
        {
            MainForm f = TestApp.Start();
            string first = null;
            // The steps are: an invalid date, then a date in another format, which is normalised
            // to "11-04", then the draw, then reading the slip.
            Modal(f.ShowFortune,
                m => { All(m).OfType<TextBox>().Single().Text = "2-30"; Press(Find<PillButton>(m, "保存")); },
                m => { Assert.NotNull(Find<Label>(m, "生日格式")); All(m).OfType<TextBox>().Single().Text = "1998年11月4日"; Press(Find<PillButton>(m, "保存")); },
                m => { Assert.Equal("11-04", All(m).OfType<TextBox>().Single().Text); Assert.NotNull(Find<Label>(m, "星座：天蝎座")); Press(Find<PillButton>(m, "抽今日一签")); },
                m => { first = Find<Label>(m, "星座：天蝎座 · 幸运色").Text; Press(Find<PillButton>(m, "关闭")); });
            AppSettings st = Store.LoadSettings();
            // Draw gives the same slip for the same day and birthday, so it can be recomputed
            // here.
            var expect = FortuneLogic.Draw(DateTime.Today, "11-04");
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), st.FortuneDay);
            Assert.Equal(expect.Level, st.FortuneLevel);
            Assert.Equal("星座：天蝎座 · 幸运色：" + expect.LuckyColor + " · 幸运数字：" + expect.LuckyNumber, first);
            TestApp.Close(f);
            // After a restart on the kept data, the slip comes from the settings and the draw
            // button is disabled.
            f = TestApp.Start(null, false);
            string again = null;
            bool canDraw = true;
            Modal(f.ShowFortune, m =>
            {
                canDraw = Find<PillButton>(m, "今日已签").Enabled;
                again = Find<Label>(m, "星座：天蝎座 · 幸运色").Text;
                Press(Find<PillButton>(m, "关闭"));
            });
            Assert.False(canDraw);
            Assert.Equal(first, again);
            TestApp.Close(f);
            // An empty birthday gives no zodiac and an advice line that asks for one.
            var none = FortuneLogic.Draw(DateTime.Today, "");
            Assert.Equal("未设置", none.Zodiac);
            Assert.EndsWith("填上生日，签文会更贴近你。", none.Advice);
            // "11/4" gives the same lucky colour as "11-04".
            Assert.Equal(expect.LuckyColor, FortuneLogic.Draw(DateTime.Today, "11/4").LuckyColor);
        }

        [Fact]
        public void Job22_Alarm_SetFiresOnceAtItsMinute_SnoozeFiresAfterFive_BalloonWhenHidden_Off()
        {
            MainForm f = TestApp.Start();
            while (DateTime.Now.Second >= 50) TestApp.Pump(200); // keep the ticks in one minute
            string now = DateTime.Now.ToString("HH:mm");
            Modal(f.ShowAlarmSetup,
                m => { Find<TextBox>(m, "07:30").Text = "25:00"; Press(Find<PillButton>(m, "保存")); },
                m => { Assert.NotNull(Find<Label>(m, "时间格式")); Find<TextBox>(m, "25:00").Text = now; Find<TextBox>(m, "时间到了").Text = "起来走走"; All(m).OfType<CheckBox>().Single().Checked = true; Press(Find<PillButton>(m, "保存")); });
            Assert.True(Store.LoadSettings().AlarmEnabled);
            Assert.Equal(now, f.S.AlarmTime);
            Tick(f);
            AlarmPopupForm p = f.alarmPopup;
            Assert.True(p != null && p.Visible);
            Assert.NotNull(Find<Label>(p, now));
            Assert.NotNull(Find<Label>(p, "起来走走"));
            // Snoozing closes the popup and sets a due time about five minutes ahead.
            Press(Find<PillButton>(p, "5 分钟后再提醒"));
            Assert.Null(f.alarmPopup);
            Assert.InRange((f.alarmSnoozeUntil - DateTime.Now).TotalMinutes, 4.9, 5.0);
            Tick(f);
            // The alarm has fired in this minute already and the snooze is not due yet.
            Assert.Null(f.alarmPopup); // once in its minute, and the snooze is not due
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd ") + now, Store.LoadSettings().AlarmLastFired);
            // Moving the due time back five minutes makes the snooze due without waiting.
            f.alarmSnoozeUntil = f.alarmSnoozeUntil.AddMinutes(-5); // five minutes pass
            Tick(f);
            Assert.True(f.alarmPopup.Visible);
            // A fired snooze is cleared to MinValue.
            Assert.Equal(DateTime.MinValue, f.alarmSnoozeUntil);
            f.alarmPopup.Close();
            f.HideToTray();
            f.alarmSnoozeUntil = DateTime.Now;
            Tick(f);
            Assert.Null(f.alarmPopup); // hidden: a balloon instead
            // A visible form titled with the message stands in as the balloon.
            Assert.Contains(Application.OpenForms.Cast<Form>(), x => x.Visible && x.Text == "起来走走");
            f.ShowFromTray();
            f.alarmSnoozeUntil = DateTime.Now.AddMinutes(5);
            // Turning the alarm off clears a pending snooze but keeps the saved time.
            Modal(f.ShowAlarmSetup, m => Press(Find<PillButton>(m, "关闭闹钟")));
            AppSettings st = Store.LoadSettings();
            Assert.False(st.AlarmEnabled);
            Assert.Equal(now, st.AlarmTime);
            Assert.Equal(DateTime.MinValue, f.alarmSnoozeUntil);
            TestApp.Close(f);
        }
    }
}
