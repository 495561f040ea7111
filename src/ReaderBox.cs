using System;
using System.Windows.Forms;

namespace EldaBex
{
    /// <summary>
    /// Read-only text box that takes over the mouse wheel: Ctrl+wheel becomes a zoom step, and a
    /// plain wheel is either passed to WheelTurn or scrolled here by whole lines.
    /// </summary>
    public class ReaderBox : RichTextBox
    {
        public event Action<int> ZoomWheel;
        public event Action<int> WheelTurn;
        public event EventHandler Scrolled;
        public int WheelLines = 3;
        // Wheel delta not yet scrolled, so deltas smaller than a notch add up to whole lines.
        private int wheelRest;

        public ReaderBox()
        {
            BorderStyle = BorderStyle.None;
            ReadOnly = true;
            DetectUrls = false;
            HideSelection = false;
            ScrollBars = RichTextBoxScrollBars.None;
            WordWrap = true;
            Font = new System.Drawing.Font("微软雅黑", 17f);
            ShortcutsEnabled = true;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Win.WM_MOUSEWHEEL)
            {
                // The wheel delta is the signed high word of WParam; one notch is usually 120.
                int delta = (short)(((long)m.WParam >> 16) & 0xffff);
                if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                {
                    // Only the direction is passed on, as +1 or -1, however far the wheel moved.
                    if (ZoomWheel != null) ZoomWheel(delta > 0 ? 1 : -1);
                    return;
                }
                if (delta != 0)
                {
                    if (WheelTurn != null) { WheelTurn(delta); return; }
                    // Wheel up gives a positive delta and a negative line count, which scrolls up.
                    // Example: delta 240 with WheelLines 3 gives -6 lines. A delta below 120 in
                    // size gives 0 and is kept until the next ones make up a notch.
                    wheelRest += delta;
                    int lines = -(wheelRest / 120) * Math.Max(1, WheelLines);
                    wheelRest %= 120;
                    Native.ScrollLines(Handle, lines);
                    if (Scrolled != null) Scrolled(this, EventArgs.Empty);
                    return;
                }
            }
            base.WndProc(ref m);
        }
    }
}
