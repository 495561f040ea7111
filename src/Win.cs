/*
 * Gives the main window's raw Windows message and hit-test numbers names, so code can compare
 * against them directly.
 */
namespace EldaBex
{
    /// <summary>Window messages, hit-test codes and hotkey modifiers the main window handles.</summary>
    static class Win
    {
        public const int WM_CLOSE = 0x10, WM_SETCURSOR = 0x20, WM_NCHITTEST = 0x84, WM_NCLBUTTONDOWN = 0xA1;
        public const int WM_HOTKEY = 0x312, WM_MOUSEWHEEL = 0x20A, WM_SETREDRAW = 0x0B;
        /// <summary>
        /// The edge and corner codes 10 to 17 are the ones the move loop turns into resizing.
        /// </summary>
        public const int HTCAPTION = 2, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14;
        public const int HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
        public const int MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4;
    }
}
