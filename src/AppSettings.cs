using System;

namespace EldaBex
{
    /// <summary>
    /// Everything the user can set, saved as settings.xml. The defaults are what a first start
    /// shows; Normalize keeps hand-edited or old files inside the ranges of the settings rows.
    /// </summary>
    public class AppSettings
    {
        public int Version = 6;
        public string Theme = "ink";
        public bool CustomColors;
        public int CustomBg = unchecked((int)0xFF1E1F22);
        public int CustomFg = unchecked((int)0xFFD8D4CC);

        public string FontName = "微软雅黑";
        public float FontSize = 17f;
        public bool FontBold;
        public int LineSpacing = 160;
        public int ParagraphSpacing = 6;
        public int CharSpacing;
        public int PaddingLeft = 40;
        public int PaddingTop = 24;
        public int OpacityPercent = 100;
        public bool ShowStatusBar = true;
        public bool ShowSplash = true;

        public bool Compact;
        public string CompactFontName = "微软雅黑";
        public float CompactFontSize = 13f;
        public int CompactLineSpacing = 120;
        public int CompactParagraphSpacing;
        public int CompactOpacity = 92;
        public bool CompactDrag = true;
        public int CompactW = 420, CompactH = 280, CompactX = -1, CompactY = -1;
        public int WindowW = 860, WindowH = 620, WindowX = -1, WindowY = -1;
        public bool AlwaysOnTop = true;

        public bool CapsLockPage;
        public bool CaptureProtect;
        public bool FakeTitle;
        public string DisguiseTitle = "统计表.xlsx - Excel";
        public bool HideOnMouseLeave;
        public int AutoHideDelayMs = 800;
        public bool HideTaskbarIcon;
        public bool TransparentBg;
        public bool TransparentClickable;
        public bool AutoTransparentColor = true;
        public string BossHotkey = "Alt+W";
        public string DisguiseHotkey = "Alt+Z";
        public string ExitHotkey = "Alt+Q";

        public bool ReadOnly = true;
        public int AutoScrollSpeed = 3;
        public int WheelMode;           // 0 smooth, 1 lines, 2 page
        public int WheelSpeed = 3;
        public bool WheelPage;          // before version 6 page mode was this switch
        public int DailyGoalMinutes = 30;
        public int DailyGoalWords = 5000;
        public bool AutoImportBooks;
        public string LastBook = "";

        public bool AlarmEnabled;
        public string AlarmTime = "";
        public string AlarmMessage = "";
        public string AlarmLastFired = "";

        public string Birthday = "";
        public string FortuneDay = "", FortuneLevel = "", FortuneAdvice = "", FortuneGood = "", FortuneBad = "";
        public string FortuneZodiac = "", FortuneColor = "";
        public int FortuneNumber;

        public int WebMode = 2;         // WebMode.Follow
        public int WebDelayMs = 2000;
        public int WebRetries = 3;
        public string WebOutDir = "";

        public AppSettings Clone() { return (AppSettings)MemberwiseClone(); }

        public void Normalize()
        {
            if (Version < 6) { if (WheelPage) WheelMode = 2; Version = 6; }
            FontSize = Math.Max(10f, Math.Min(40f, FontSize));
            CompactFontSize = Math.Max(10f, Math.Min(30f, CompactFontSize));
            LineSpacing = Clamp(LineSpacing, 40, 260);
            ParagraphSpacing = Clamp(ParagraphSpacing, -20, 30);
            CompactLineSpacing = Clamp(CompactLineSpacing, 0, 260);
            CompactParagraphSpacing = Clamp(CompactParagraphSpacing, -20, 30);
            CharSpacing = Clamp(CharSpacing, 0, 10);
            OpacityPercent = Clamp(OpacityPercent, 40, 100);
            CompactOpacity = Clamp(CompactOpacity, 40, 100);
            AutoScrollSpeed = Clamp(AutoScrollSpeed, 1, 10);
            WheelMode = Clamp(WheelMode, 0, 2);
            WheelSpeed = Clamp(WheelSpeed, 1, 12);
            DailyGoalMinutes = Clamp(DailyGoalMinutes, 5, 180);
            DailyGoalWords = Clamp(DailyGoalWords, 500, 20000);
            WebMode = Clamp(WebMode, 0, 2);
        }

        static int Clamp(int v, int lo, int hi) { return Math.Max(lo, Math.Min(hi, v)); }
    }
}
