// Stand-in for the user32 work that needs Mono's WinForms: messages and PrintWindow. win32.c calls these
// through Mono's embedding API; it loads this assembly from its own folder under this name.
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Win32Stub
{
    static class Calls
    {
        static readonly Type xplat = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI");
        static readonly Type msgType = typeof(Control).Assembly.GetType("System.Windows.Forms.Msg");
        static readonly FieldInfo vscroll = typeof(TextBoxBase).GetField("vscroll", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo grab = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("Grab", BindingFlags.Static | BindingFlags.NonPublic);
        static readonly PropertyInfo lastPoint = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI+State").GetProperty("MousePosition");

        // win32.c's own, which asks the X server rather than Mono's queue.
        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int vk);

        // Mono's own message functions, so whatever its WinForms understands still arrives.
        static object Xplat(string name, IntPtr h, int msg, IntPtr w, IntPtr l)
        {
            MethodInfo m = xplat.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic, null,
                new[] { typeof(IntPtr), msgType, typeof(IntPtr), typeof(IntPtr) }, null);
            return m.Invoke(null, new object[] { h, Enum.ToObject(msgType, msg), w, l });
        }

        static IntPtr Send(IntPtr h, int msg, IntPtr w, IntPtr l)
        {
            Control c = Control.FromHandle(h);
            var box = c as TextBoxBase;
            // Mono's text box has no EM_LINESCROLL.
            if (msg == 0xB6 && box != null) { LineScroll(box, (int)l); return (IntPtr)1; }
            // Nor has it the system move and size loop that WM_NCLBUTTONDOWN starts.
            var form = c as Form;
            if (msg == 0xA1 && form != null) { MoveOrSize(form, (int)w); return IntPtr.Zero; }
            return (IntPtr)Xplat("SendMessage", h, msg, w, l);
        }

        static bool Post(IntPtr h, int msg, IntPtr w, IntPtr l)
        {
            return (bool)Xplat("PostMessage", h, msg, w, l);
        }

        // Where the press that the next move loop measures from went down, on the screen.
        static Point? press;

        // Mono grabs the pointer for the control under a press; Capture = false ungrabs it and tells the control.
        // Mono's last mouse position is still the press while that control's MouseDown handler runs, so it is
        // kept for the move loop that every caller starts next.
        static bool Release()
        {
            object g = grab.GetValue(null);
            Control c = Control.FromHandle((IntPtr)g.GetType().GetField("Hwnd", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(g));
            press = null;
            if (c != null) { press = c.PointToScreen((Point)lastPoint.GetValue(null)); c.Capture = false; }
            return true;
        }

        // vscroll holds the offset in pixels. Like Windows, it stops at the first line and where the end of
        // the text reaches the bottom.
        static void LineScroll(TextBoxBase box, int lines)
        {
            var sb = (ScrollBar)vscroll.GetValue(box);
            int off = sb.Value, last = box.GetLineFromCharIndex(box.TextLength);
            Func<int, int> top = n => box.GetPositionFromCharIndex(box.GetFirstCharIndexFromLine(n)).Y + off;
            int lo = 0, hi = last;
            while (lo < hi) { int mid = (lo + hi + 1) / 2; if (top(mid) <= off) lo = mid; else hi = mid - 1; }
            int y = top(Math.Max(0, Math.Min(last, lo + lines)));
            sb.Value = Math.Max(sb.Minimum, Math.Min(y, sb.Maximum - sb.LargeChange + 1));
        }

        // As on Windows, the call returns once the left button is up, and at once when the X server has it up
        // already: a click's release still queued in Mono would keep the loop's DoEvents taking the keys typed
        // next, which never reach ProcessCmdKey there. HTCAPTION (2) moves the window with the pointer; an edge
        // or corner code (10 to 17) moves that edge or corner, within MinimumSize. Like the system loop, it holds
        // the pointer itself and keeps the mouse messages from the controls, so none of them is left holding the
        // pointer or sees the release; the window's focus is not touched. The drag ends where the button was let
        // go, not short of it when one DoEvents takes the last motion and the release, nor where the pointer goes
        // after it. Like the system loop, it measures the drag from the press ReleaseCapture kept, not from where the
        // pointer is when a busy window gets to it.
        static void MoveOrSize(Form f, int ht)
        {
            Point start = press ?? Cursor.Position;
            press = null;
            if (GetAsyncKeyState(1) == 0) return;
            Rectangle b = f.Bounds;
            Size min = f.MinimumSize;
            bool left = ht == 10 || ht == 13 || ht == 16, right = ht == 11 || ht == 14 || ht == 17;
            bool top = ht >= 12 && ht <= 14, bottom = ht >= 15 && ht <= 17;
            var mouse = new MouseMessages();
            Size back = Size.Empty;
            Application.AddMessageFilter(mouse);
            f.Capture = true;
            try
            {
                while (true)
                {
                    Application.DoEvents();
                    if (mouse.Up == null && (Control.MouseButtons & MouseButtons.Left) == 0) break;
                    System.Threading.Thread.Sleep(10);
                    Point p = mouse.Up.HasValue ? mouse.Up.Value + back : Cursor.Position;
                    // Once the X server has the button up, the point read may lie past the release still queued.
                    if (mouse.Up == null && GetAsyncKeyState(1) == 0) continue;
                    int dx = p.X - start.X, dy = p.Y - start.Y;
                    Rectangle r = b;
                    if (ht == 2) r.Offset(dx, dy);
                    if (left) { r.X = Math.Min(b.X + dx, b.Right - min.Width); r.Width = b.Right - r.X; }
                    if (right) r.Width = Math.Max(min.Width, b.Width + dx);
                    if (top) { r.Y = Math.Min(b.Y + dy, b.Bottom - min.Height); r.Height = b.Bottom - r.Y; }
                    if (bottom) r.Height = Math.Max(min.Height, b.Height + dy);
                    if (r != f.Bounds)
                    {
                        Point o = f.Location;
                        f.Bounds = r;
                        // PointToScreen returns once the server has moved the window. A release it had before
                        // that is in client points of the old place, so the move is taken back out of its point.
                        f.PointToScreen(Point.Empty);
                        back = GetAsyncKeyState(1) == 0 ? new Size(o.X - r.X, o.Y - r.Y) : Size.Empty;
                    }
                    if (mouse.Up != null) break;
                }
            }
            finally { f.Capture = false; Application.RemoveMessageFilter(mouse); }
        }

        // Keeps the screen point of the left button's first release (WM_LBUTTONUP). Its client point is read from
        // Mono's record rather than lParam, where Mono packs a negative x so that it spoils y.
        class MouseMessages : IMessageFilter
        {
            public Point? Up;

            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg == 0x202 && Up == null) Up = Control.FromHandle(m.HWnd).PointToScreen((Point)lastPoint.GetValue(null));
                return m.Msg >= 0x200 && m.Msg <= 0x20E;
            }
        }

        // The window's pixels as the screen shows them; PrintWindow callers show the window first.
        static bool Print(IntPtr h, IntPtr hdc)
        {
            Control c = Control.FromHandle(h);
            Rectangle r = c.Parent == null ? c.Bounds : c.RectangleToScreen(c.ClientRectangle);
            // X refuses a copy that runs past the screen's edge, so only the part on the screen is copied.
            Rectangle v = Rectangle.Intersect(r, Screen.PrimaryScreen.Bounds);
            using (Graphics g = Graphics.FromHdc(hdc)) g.CopyFromScreen(v.Location, new Point(v.X - r.X, v.Y - r.Y), v.Size);
            return true;
        }
    }
}
