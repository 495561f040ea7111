using System;
using System.Drawing;

namespace EldaBex
{
    /// <summary>
    /// A reading theme. Panel, muted, hover and border are mixed from background and text, so a
    /// theme (built-in or custom) is defined by three colours.
    /// </summary>
    public class Palette
    {
        public string Id, Name;
        public Color Bg, Fg, Panel, Muted, Accent, AccentText, Border, Hover;

        // Menu order; the first is the default (the dialogs are designed dark).
        public static readonly Palette[] All =
        {
            Make("ink", "墨色", 0x1E1F22, 0xD8D4CC, 0xD4A85A),
            Make("night", "夜蓝", 0x161B26, 0xC9D1DE, 0x6E9BEA),
            Make("paper", "纸张", 0xF3EBD9, 0x3A3128, 0xA56A32),
            Make("green", "护眼", 0xCCE8CF, 0x233326, 0x3F8A58),
            Make("white", "素白", 0xFFFFFF, 0x262626, 0x2F6FDB)
        };

        public static Palette Current { get; set; } = All[0];

        // Perceived brightness, so a saturated dark blue still counts as dark.
        public bool IsDark { get { return Luma(Bg) < 128; } }

        public static Palette Get(string id)
        {
            foreach (var p in All) if (p.Id == id) return p;
            return All[0];
        }

        public static void Apply(string id) { Current = Get(id); }

        public static void ApplyCustom(int bg, int fg)
        {
            Current = Make("custom", "自定义", bg, fg, Current.Accent.ToArgb());
        }

        static Palette Make(string id, string name, int bg, int fg, int accent)
        {
            // Opaque whatever the alpha byte says: a see-through reading colour is not wanted.
            Color b = Color.FromArgb(255, Color.FromArgb(bg)), f = Color.FromArgb(255, Color.FromArgb(fg));
            Color a = Color.FromArgb(255, Color.FromArgb(accent));
            bool dark = Luma(b) < 128;
            return new Palette
            {
                Id = id, Name = name, Bg = b, Fg = f, Accent = a,
                Panel = UI.Blend(b, f, dark ? 0.06 : 0.04),
                Hover = UI.Blend(b, f, dark ? 0.13 : 0.08),
                Border = UI.Blend(b, f, dark ? 0.18 : 0.15),
                Muted = UI.Blend(f, b, 0.42),
                AccentText = Luma(a) > 150 ? Color.FromArgb(28, 28, 30) : Color.White
            };
        }

        static double Luma(Color c) { return 0.299 * c.R + 0.587 * c.G + 0.114 * c.B; }
    }
}
