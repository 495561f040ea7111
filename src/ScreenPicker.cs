/*
 * Lets the user click anywhere on screen and reports what is there. ScreenPicker returns the
 * clicked pixel's color, and FontPicker returns a FontSample with the font and colors of the
 * clicked text. Both Pick methods run the same blocking loop: show a topmost hint strip, move the
 * dialog off-screen, hide the owner, then poll the left mouse button and Escape until a click, a
 * cancel or 25 seconds pass, and restore everything in finally. FontPicker.ReadSample then merges
 * four probes: a running COM application under the cursor, UI Automation text attributes, the
 * window's GDI font and the surrounding screen pixels.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace EldaBex
{
    public static class ScreenPicker
    {
        /// <summary>
        /// Returns null on Escape, on timeout, or when the click lands on the hint strip. Otherwise
        /// it returns the color under the cursor when the button went down. It touches forms and
        /// pumps messages, so it belongs on the UI thread.
        /// </summary>
        public static Color? Pick(Form dialog, Form owner)
        {
            Color? result = null;
            var oldCursor = Cursor.Current;

            var hint = new Form();
            hint.FormBorderStyle = FormBorderStyle.None;
            hint.StartPosition = FormStartPosition.Manual;
            hint.TopMost = true;
            hint.ShowInTaskbar = false;
            hint.BackColor = Color.FromArgb(24, 26, 30);
            hint.ClientSize = new Size(460, 44);
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Centers the strip horizontally, 14 pixels below the top of the primary working area;
            // on a 1920-wide area starting at 0 that is x = (1920 - 460) / 2 = 730.
            hint.Location = new Point(wa.X + (wa.Width - hint.Width) / 2, wa.Y + 14);
            var lab = new Label();
            lab.Dock = DockStyle.Fill;
            lab.TextAlign = ContentAlignment.MiddleCenter;
            lab.ForeColor = Color.White;
            lab.Font = new Font("微软雅黑", 9.5f);
            lab.Text = "点击屏幕上要匹配的窗口取色 · Esc 取消";
            hint.Controls.Add(lab);

            Point oldDialog = Point.Empty;
            bool moved = false;
            if (dialog != null)
            {
                oldDialog = dialog.Location;
                // Moving the dialog far off-screen keeps it out of whatever lies under the cursor,
                // and finally puts the saved location back.
                dialog.Location = new Point(-32000, -32000);
                moved = true;
            }
            hint.Show();
            // The owner is hidden so the window behind it can be clicked; finally shows and
            // activates it again.
            if (owner != null) owner.Hide();
            Cursor.Current = Cursors.Cross;

            try
            {
                DateTime deadline = DateTime.Now.AddSeconds(25);
                // If the button is already down at the start, released starts false, so the loop
                // must first see it up; a press begun before the picker opened is never taken as
                // the pick.
                bool released = (Native.GetAsyncKeyState(0x01) & 0x8000) == 0;
                // The high bit 0x8000 of GetAsyncKeyState means the key is down now; 0x01 is the
                // left mouse button and 0x1B is Escape.
                while (DateTime.Now < deadline)
                {
                    // DoEvents keeps the hint strip and other windows painting while this loop
                    // blocks the caller.
                    Application.DoEvents();
                    if ((Native.GetAsyncKeyState(0x1B) & 0x8000) != 0) break;
                    bool down = (Native.GetAsyncKeyState(0x01) & 0x8000) != 0;
                    if (!down) { released = true; }
                    else if (released)
                    {
                        Point p = Cursor.Position;
                        // A click on the hint strip itself leaves result null but still ends the
                        // pick.
                        if (!hint.Bounds.Contains(p)) result = Sample(p);
                        // Waits for the button to come up, so the owner and dialog reappear only
                        // after the click has ended.
                        while ((Native.GetAsyncKeyState(0x01) & 0x8000) != 0)
                        {
                            Application.DoEvents();
                            Thread.Sleep(15);
                        }
                        break;
                    }
                    Thread.Sleep(20);
                }
            }
            finally
            {
                // Runs on cancel, timeout and exceptions alike, restoring the cursor, owner and
                // dialog and disposing the strip.
                Cursor.Current = oldCursor;
                hint.Hide();
                hint.Dispose();
                if (owner != null) { owner.Show(); owner.Activate(); }
                if (dialog != null && moved)
                {
                    dialog.Location = oldDialog;
                    dialog.Activate();
                }
            }
            return result;
        }

        private static Color Sample(Point p)
        {
            // Copies the one screen pixel at p into a 1×1 bitmap and reads it back.
            using (var bmp = new Bitmap(1, 1))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(p, new Point(0, 0), new Size(1, 1));
                }
                return bmp.GetPixel(0, 0);
            }
        }
    }

    /// <summary>
    /// Result of a font pick. An empty Name, a Size of 0 and Color.Empty colors each mean the value
    /// was not found, and ReadSample fills such gaps from the other probes.
    /// </summary>
    public class FontSample
    {
        public string Name = "";
        public float Size;
        public bool Bold;
        public Color Foreground = Color.Empty;
        public Color Background = Color.Empty;
    }

    public static class FontPicker
    {
        /// <summary>
        /// Same loop as ScreenPicker.Pick, with ReadSample at the click point. Returns null on
        /// cancel, timeout, a click on the hint strip, or when no probe yields anything.
        /// </summary>
        public static FontSample Pick(Form dialog, Form owner)
        {
            FontSample result = null;
            var oldCursor = Cursor.Current;

            var hint = new Form();
            hint.FormBorderStyle = FormBorderStyle.None;
            hint.StartPosition = FormStartPosition.Manual;
            hint.TopMost = true;
            hint.ShowInTaskbar = false;
            hint.BackColor = Color.FromArgb(24, 26, 30);
            hint.ClientSize = new Size(460, 44);
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            hint.Location = new Point(wa.X + (wa.Width - hint.Width) / 2, wa.Y + 14);
            var lab = new Label();
            lab.Dock = DockStyle.Fill;
            lab.TextAlign = ContentAlignment.MiddleCenter;
            lab.ForeColor = Color.White;
            lab.Font = new Font("微软雅黑", 9.5f);
            lab.Text = "点击要模仿的页面文字 · Esc 取消";
            hint.Controls.Add(lab);

            Point oldDialog = Point.Empty;
            bool moved = false;
            if (dialog != null)
            {
                oldDialog = dialog.Location;
                dialog.Location = new Point(-32000, -32000);
                moved = true;
            }
            hint.Show();
            if (owner != null) owner.Hide();
            Cursor.Current = Cursors.Cross;

            try
            {
                DateTime deadline = DateTime.Now.AddSeconds(25);
                bool released = (Native.GetAsyncKeyState(0x01) & 0x8000) == 0;
                while (DateTime.Now < deadline)
                {
                    Application.DoEvents();
                    if ((Native.GetAsyncKeyState(0x1B) & 0x8000) != 0) break;
                    bool down = (Native.GetAsyncKeyState(0x01) & 0x8000) != 0;
                    if (!down) { released = true; }
                    else if (released)
                    {
                        Point p = Cursor.Position;
                        // ReadSample runs while the dialog is still off-screen and the owner
                        // hidden, so the probes see the clicked window, not this program's.
                        if (!hint.Bounds.Contains(p)) result = ReadSample(p);
                        while ((Native.GetAsyncKeyState(0x01) & 0x8000) != 0)
                        {
                            Application.DoEvents();
                            Thread.Sleep(15);
                        }
                        break;
                    }
                    Thread.Sleep(20);
                }
            }
            finally
            {
                Cursor.Current = oldCursor;
                hint.Hide();
                hint.Dispose();
                if (owner != null) { owner.Show(); owner.Activate(); }
                if (dialog != null && moved)
                {
                    dialog.Location = oldDialog;
                    dialog.Activate();
                }
            }
            return result;
        }

        /// <summary>
        /// Merges by priority. The COM reading wins, then UI Automation. The GDI font fills name,
        /// size and bold only when the chosen sample has no name, or stands in whole when neither
        /// answered. Screen sampling fills only colors still Color.Empty, or becomes the sample
        /// when nothing else answered. All four probes run every time. Example: UI Automation gives
        /// only a foreground color, so name, size and bold come from GDI and the background from
        /// the screen.
        /// </summary>
        private static FontSample ReadSample(Point p)
        {
            var sample = ReadOffice(p);
            if (sample == null) sample = ReadUia(p);
            var gdi = ReadFont(p);
            var screen = ReadScreenColors(p);
            if (sample == null) sample = gdi;
            else if (string.IsNullOrEmpty(sample.Name) && gdi != null)
            {
                sample.Name = gdi.Name;
                sample.Size = gdi.Size;
                sample.Bold = gdi.Bold;
            }
            if (sample == null) sample = screen;
            else
            {
                if (sample.Foreground == Color.Empty && screen != null) sample.Foreground = screen.Foreground;
                if (sample.Background == Color.Empty && screen != null) sample.Background = screen.Background;
            }
            return sample;
        }

        /// <summary>
        /// Late-bound property read through reflection, which reaches COM objects via IDispatch; a
        /// missing member throws, and the callers catch it.
        /// </summary>
        private static object GetProp(object o, string name)
        {
            return o.GetType().InvokeMember(name,
                System.Reflection.BindingFlags.GetProperty, null, o, null);
        }

        /// <summary>
        /// Late-bound method call with the arguments passed as given, so RangeFromPoint gets the
        /// screen x and y as ints.
        /// </summary>
        private static object Call(object o, string name, params object[] args)
        {
            return o.GetType().InvokeMember(name,
                System.Reflection.BindingFlags.InvokeMethod, null, o, args);
        }

        /// <summary>
        /// The process owning the window under the point picks which ProgIDs to try. For each one
        /// found running, it reads ActiveWindow.RangeFromPoint(x, y).Font. Any failure moves on to
        /// the next ProgID. Returns null for an unknown process name, or when no ProgID yields a
        /// name or color.
        /// </summary>
        private static FontSample ReadOffice(Point p)
        {
            try
            {
                IntPtr w = Native.WindowFromPoint(new Native.POINT { x = p.X, y = p.Y });
                if (w == IntPtr.Zero) return null;
                uint pid; Native.GetWindowThreadProcessId(w, out pid);
                if (pid == 0) return null;
                string pname = System.Diagnostics.Process.GetProcessById((int)pid)
                    .ProcessName.ToLowerInvariant();
                string[] progIds;
                if (pname.Contains("excel")) progIds = new string[] { "Excel.Application" };
                else if (pname.Contains("winword")) progIds = new string[] { "Word.Application" };
                else if (pname == "et" || pname.Contains("wps") || pname.Contains("ket"))
                    progIds = new string[] { "KET.Application", "ET.Application",
                                             "KWPS.Application", "WPS.Application",
                                             "Excel.Application", "Word.Application" };
                else return null;

                foreach (string progId in progIds)
                {
                    object app;
                    // GetActiveObject looks the ProgID up among running COM objects; one not
                    // running throws and is skipped.
                    try { app = Marshal.GetActiveObject(progId); }
                    catch { continue; }
                    try
                    {
                        object win = GetProp(app, "ActiveWindow");
                        if (win == null) continue;
                        object range = Call(win, "RangeFromPoint", p.X, p.Y);
                        if (range == null) continue;
                        object fontObj = GetProp(range, "Font");
                        if (fontObj == null) continue;
                        string name = Convert.ToString(GetProp(fontObj, "Name")).Trim();
                        float size = Convert.ToSingle(GetProp(fontObj, "Size"));
                        // Any nonzero Bold value counts as bold.
                        bool bold = Convert.ToInt32(GetProp(fontObj, "Bold")) != 0;
                        var sample = new FontSample
                        {
                            Name = name,
                            Size = size > 0 ? Math.Max(8f, Math.Min(40f, size)) : 0f,
                            Bold = bold
                        };
                        try
                        {
                            int c = Convert.ToInt32(GetProp(fontObj, "Color"));
                            // A negative value is not turned into a color and leaves Foreground
                            // empty.
                            if (c >= 0) sample.Foreground = FromColorRef(c);
                        }
                        catch { }
                        try
                        {
                            // The fill comes from the range's Interior.Color; a range without
                            // Interior throws and is ignored.
                            int c = Convert.ToInt32(GetProp(GetProp(range, "Interior"), "Color"));
                            if (c >= 0) sample.Background = FromColorRef(c);
                        }
                        catch { }
                        // A sample with no name and no colors counts as no answer, so the next
                        // ProgID is tried.
                        if (sample.Name.Length > 0 || sample.Foreground != Color.Empty || sample.Background != Color.Empty)
                            return sample;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reads text attributes through UI Automation. The element under the point must support
        /// TextPattern, and attributes come from the text range at the point. Mixed or unsupported
        /// attributes return sentinel objects, which the type checks below leave unset.
        /// </summary>
        private static FontSample ReadUia(Point p)
        {
            try
            {
                var elem = System.Windows.Automation.AutomationElement.FromPoint(
                    new System.Windows.Point(p.X, p.Y));
                if (elem == null) return null;
                object pat;
                if (!elem.TryGetCurrentPattern(System.Windows.Automation.TextPattern.Pattern, out pat))
                    return null;
                var tp = (System.Windows.Automation.TextPattern)pat;
                var range = tp.RangeFromPoint(new System.Windows.Point(p.X, p.Y));
                if (range == null) return null;
                var sample = new FontSample();
                object name = range.GetAttributeValue(System.Windows.Automation.TextPattern.FontNameAttribute);
                object size = range.GetAttributeValue(System.Windows.Automation.TextPattern.FontSizeAttribute);
                object weight = range.GetAttributeValue(System.Windows.Automation.TextPattern.FontWeightAttribute);
                object fg = range.GetAttributeValue(System.Windows.Automation.TextPattern.ForegroundColorAttribute);
                object bg = range.GetAttributeValue(System.Windows.Automation.TextPattern.BackgroundColorAttribute);
                if (name is string) sample.Name = ((string)name).Trim();
                if (size is double) sample.Size = (float)(double)size;
                else if (size is float) sample.Size = (float)size;
                // Weights of 600 and above count as bold, the same threshold ReadFont uses.
                if (weight is int) sample.Bold = (int)weight >= 600;
                if (fg is int) sample.Foreground = FromColorRef((int)fg);
                if (bg is int) sample.Background = FromColorRef((int)bg);
                // Same 8–40 point clamp as ReadOffice; 0 stays unknown.
                if (sample.Size > 0) sample.Size = Math.Max(8f, Math.Min(40f, sample.Size));
                if (string.IsNullOrEmpty(sample.Name) && sample.Foreground == Color.Empty && sample.Background == Color.Empty)
                    return null;
                return sample;
            }
            catch { return null; }
        }

        /// <summary>
        /// Converts a Win32 COLORREF (0x00BBGGRR) to an opaque Color with red in the low byte;
        /// 0x0000FF gives (255, 0, 0).
        /// </summary>
        private static Color FromColorRef(int v)
        {
            return Color.FromArgb(255, v & 0xff, (v >> 8) & 0xff, (v >> 16) & 0xff);
        }

        /// <summary>
        /// Estimates colors from an 80×32 box around the point, cut to the virtual screen; gives up
        /// if under 8 pixels remain either way. Every second pixel in each direction is sampled.
        /// The most common bucketed color is the background, and the sampled pixel farthest from it
        /// is the foreground.
        /// </summary>
        private static FontSample ReadScreenColors(Point p)
        {
            try
            {
                Rectangle vs = SystemInformation.VirtualScreen;
                // At (100, 50) the box spans x 60–139 and y 34–65.
                Rectangle area = new Rectangle(p.X - 40, p.Y - 16, 80, 32);
                if (!vs.IntersectsWith(area)) return null;
                area.Intersect(vs);
                if (area.Width < 8 || area.Height < 8) return null;
                using (var bmp = new Bitmap(area.Width, area.Height))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.CopyFromScreen(area.Left, area.Top, 0, 0, area.Size);
                    }
                    var counts = new System.Collections.Generic.Dictionary<int, int>();
                    Color bgColor = Color.White;
                    int bgCount = -1;
                    for (int y = 0; y < bmp.Height; y += 2)
                    {
                        for (int x = 0; x < bmp.Width; x += 2)
                        {
                            Color c = bmp.GetPixel(x, y);
                            // Keeps 5 bits per channel in a 15-bit key, so near shades from
                            // antialiasing count together; (255, 250, 248) and (250, 252, 251)
                            // both give 0x7FFF.
                            int key = (c.R >> 3) << 10 | (c.G >> 3) << 5 | (c.B >> 3);
                            int n;
                            if (counts.TryGetValue(key, out n)) counts[key] = n + 1;
                            else counts[key] = 1;
                            // bgColor is the real pixel that last raised the top count, not a
                            // bucket average; on a tie, the bucket that reached the count first
                            // keeps the lead.
                            if (counts[key] > bgCount) { bgCount = counts[key]; bgColor = c; }
                        }
                    }
                    Color fgColor = Color.Empty;
                    int bestDist = 0;
                    for (int y = 0; y < bmp.Height; y += 2)
                    {
                        for (int x = 0; x < bmp.Width; x += 2)
                        {
                            Color c = bmp.GetPixel(x, y);
                            // Sum of channel differences, 0 to 765; black on white gives 765.
                            int d = Math.Abs(c.R - bgColor.R) + Math.Abs(c.G - bgColor.G) + Math.Abs(c.B - bgColor.B);
                            if (d > bestDist) { bestDist = d; fgColor = c; }
                        }
                    }
                    var sample = new FontSample();
                    sample.Background = bgColor;
                    // A best distance of 40 or less means the box is nearly one color, so only the
                    // background is reported.
                    if (bestDist > 40) sample.Foreground = fgColor;
                    return sample;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads the font the window says it draws with (WM_GETFONT). A window that answers none
        /// falls back to the font selected into a DC of it, which is usually the stock font.
        /// </summary>
        private static FontSample ReadFont(Point p)
        {
            try
            {
                IntPtr w = Native.WindowFromPoint(new Native.POINT { x = p.X, y = p.Y });
                if (w == IntPtr.Zero) return null;
                IntPtr dc = Native.GetDC(w);
                if (dc == IntPtr.Zero) return null;
                try
                {
                    IntPtr hFont = Native.SendMessage(w, Native.WM_GETFONT, IntPtr.Zero, IntPtr.Zero);
                    if (hFont == IntPtr.Zero) hFont = Native.GetCurrentObject(dc, Native.OBJ_FONT);
                    if (hFont == IntPtr.Zero) return null;
                    var lf = new Native.LOGFONT();
                    // GetObject fills a LOGFONT from the font handle; 0 or less means it failed.
                    int r = Native.GetObject(hFont, Marshal.SizeOf(typeof(Native.LOGFONT)), ref lf);
                    if (r <= 0) return null;
                    string name = lf.lfFaceName == null ? "" : lf.lfFaceName.Trim();
                    if (name.Length == 0) return null;
                    // A leading @ marks a vertical-writing face name and is stripped to get the
                    // plain face.
                    if (name.StartsWith("@")) name = name.Substring(1);
                    // lfHeight may be negative or positive; either way its size is taken in
                    // pixels.
                    int height = Math.Abs(lf.lfHeight);
                    if (height <= 0) return null;
                    // Pixels to points at 96 DPI: lfHeight -16 gives 16 × 72 / 96 = 12 points,
                    // then the 8–40 clamp.
                    float size = (float)(height * 72.0 / 96.0);
                    size = Math.Max(8f, Math.Min(40f, size));
                    bool bold = lf.lfWeight >= 600;
                    return new FontSample { Name = name, Size = size, Bold = bold };
                }
                finally
                {
                    // Releases the DC on every path after GetDC succeeded, including the early
                    // returns.
                    Native.ReleaseDC(w, dc);
                }
            }
            catch { return null; }
        }
    }
}
