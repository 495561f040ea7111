/*
 * Drives the reader box with raw wheel messages and checks the resulting top line: WheelLines per
 * notch, clamping at the first line, and summed half notches.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace EldaBex.Tests
{
    public class ReaderBoxTests
    {
        static int TopLine(ReaderBox box)
        {
            Application.DoEvents();
            // The character just inside the top-left corner gives the first visible line.
            return box.GetLineFromCharIndex(box.GetCharIndexFromPosition(new Point(2, 2)));
        }

        // The wheel arrives as Windows delivers it: WM_MOUSEWHEEL with the delta in the high word of wParam.
        static void Notch(ReaderBox box, int delta) { Native.SendMessage(box.Handle, Win.WM_MOUSEWHEEL, (IntPtr)(delta << 16), IntPtr.Zero); }

        [Fact]
        public void Job4_wheel_scrolls_reader_by_WheelLines_and_stops_at_top()
        {
            using (var f = new Form { ClientSize = new Size(480, 320) })
            {
                var box = new ReaderBox { Dock = DockStyle.Fill, WheelLines = 4 };
                box.Text = string.Join("\n", Enumerable.Range(0, 200).Select(i => "第" + i + "行"));
                f.Controls.Add(box);
                f.Show();
                Notch(box, -120);
                Assert.Equal(4, TopLine(box));
                Notch(box, 120);
                Notch(box, 120);
                Assert.Equal(0, TopLine(box));
                // A smooth wheel's half notches add up to one.
                Notch(box, -60);
                Notch(box, -60);
                Assert.Equal(4, TopLine(box));
            }
        }
    }
}
