/*
 * Exercises the shared UI pieces without a human: theme lookup and custom palettes, the prompt
 * dialog, PillButton clicks, BookStore import naming and reuse, and alarm-time parsing. Dialog
 * tests arm a WinForms timer before making the blocking modal call, so the tick runs inside the
 * dialog's own message loop, where it finds the newest dialog and presses one of its buttons.
 * Tests that change the static Palette reset it with Apply(null) at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

using static EldaBex.Tests.TestApp;

namespace EldaBex.Tests
{
    public class UiKitTests
    {
        // A press and release on the control, through its own mouse handling.
        static string AskThen(string button, string text)
        {
            // The timer is started before Ask because Ask blocks until a button closes the dialog.
            // The 300 ms wait gives the dialog time to open.
            var t = new Timer { Interval = 300 };
            t.Tick += delegate
            {
                // Stopping first makes the tick act only once, even if the press below pumps
                // messages.
                t.Stop();
                // Last() takes the most recently opened ThemedDialog, so an older one still open
                // is not the one driven.
                var f = Application.OpenForms.OfType<ThemedDialog>().Last();
                // A null text leaves the dialog's prefilled "420x280" as it is.
                if (text != null) All(f).OfType<TextBox>().Single().Text = text;
                Press(All(f).OfType<PillButton>().Single(b => b.Text == button));
            };
            t.Start();
            return PromptDialog.Ask(null, "窗口大小", "输入宽 × 高，例如 420x280", "420x280");
        }

        [Fact]
        public void Theme_unknown_id_falls_back_to_default_and_custom_dark_is_dark()
        {
            // An unknown id must not throw; Current falls back to the theme id a fresh AppSettings
            // carries.
            Palette.Apply("no-such-theme");
            Assert.Equal(new AppSettings().Theme, Palette.Current.Id);
            // The unchecked casts are needed because these ARGB values exceed int.MaxValue. The
            // first pair is expected to count as dark and the second not.
            Palette.ApplyCustom(unchecked((int)0xFF1E1E1E), unchecked((int)0xFFD4D4D4));
            Assert.True(Palette.Current.IsDark);
            Palette.ApplyCustom(unchecked((int)0xFFFBF8F0), unchecked((int)0xFF333333));
            Assert.False(Palette.Current.IsDark);
            // Restores the default theme so later tests do not inherit the custom palette.
            Palette.Apply(null);
        }

        [Fact]
        public void PromptDialog_returns_edited_text_on_ok_and_null_on_cancel()
        {
            Assert.Equal("640x400", AskThen("确定", "640x400"));
            // Cancel yields null even though the text box was edited.
            Assert.Null(AskThen("取消", "1x1"));
        }

        [Fact]
        public void PillButton_raises_click_only_when_enabled()
        {
            var b = new PillButton("打卡", 32);
            int n = 0;
            b.Click += delegate { n++; };
            Press(b);
            b.Enabled = false;
            // The press goes through the same mouse path as the first one; a disabled button must
            // not raise Click, so the count stays 1.
            Press(b);
            Assert.Equal(1, n);
        }

        [Fact]
        public void BookStore_import_copies_numbers_same_name_and_reuses_same_content()
        {
            string root = Path.Combine(Path.GetTempPath(), "eldabex-import-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "x"));
            Directory.CreateDirectory(Path.Combine(root, "y"));
            // Resets the app data so BooksDir starts empty and the first import keeps its plain
            // name.
            TestApp.FreshData();
            string a = Path.Combine(root, "x", "书.txt"), b = Path.Combine(root, "y", "书.txt"), c = Path.Combine(root, "x", "副本.txt");
            File.WriteAllText(a, "第一章 甲");
            File.WriteAllText(b, "第一章 乙");
            File.WriteAllText(c, "第一章 甲");
            bool copied;
            // a and b share a file name but differ in content; c has a's content under another
            // name.
            string first = BookStore.Import(a, out copied);
            Assert.True(copied);
            Assert.Equal(Path.Combine(BookStore.BooksDir, "书.txt"), first);
            Assert.Equal("第一章 甲", File.ReadAllText(first));
            // Same name with different content gets " (2)" before the extension instead of
            // overwriting the first copy.
            Assert.Equal(Path.Combine(BookStore.BooksDir, "书 (2).txt"), BookStore.Import(b, out copied));
            // Content matching a book already in the store returns that book's path with copied
            // false, whatever the source file is called.
            Assert.Equal(first, BookStore.Import(c, out copied));
            Assert.False(copied);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Each input must be refused: a one-digit minute, hour 24, words instead of digits, and
        /// empty text.
        /// </summary>
        [Theory]
        [InlineData("7:5")]
        [InlineData("24:00")]
        [InlineData("七点半")]
        [InlineData("")]
        public void Alarm_time_parse_rejects_non_times(string text)
        {
            string normalized;
            Assert.False(AlarmSetupForm.TryParseTime(text, out normalized));
        }
    }
}
