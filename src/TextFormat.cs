/*
 * Applies the reader's font, line spacing, paragraph spacing and letter spacing from AppSettings
 * to a ReaderBox. The shorter Apply overloads take the size and compact flag from the settings.
 * Compact mode swaps in the Compact* font name and spacing values.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EldaBex
{
    public static class TextFormat
    {
        public static void Apply(ReaderBox rtb, AppSettings s)
        {
            Apply(rtb, s, s.FontSize, s.Compact);
        }

        public static void Apply(ReaderBox rtb, AppSettings s, float fontSize)
        {
            Apply(rtb, s, fontSize, s.Compact);
        }

        public static void Apply(ReaderBox rtb, AppSettings s, float fontSize, bool compact)
        {
            if (rtb == null) return;
            FontStyle style = s.FontBold ? FontStyle.Bold : FontStyle.Regular;
            try
            {
                // If creating the named font throws, a fixed face is used at the same size and
                // style.
                rtb.Font = new Font(compact ? s.CompactFontName : s.FontName, fontSize, style);
            }
            catch
            {
                rtb.Font = new Font("微软雅黑", fontSize, style);
            }
            // Spacing failures are swallowed, so the new font still stands.
            try { ApplyLineSpacing(rtb, s, compact); } catch { }
            try { ApplyCharSpacing(rtb, s.CharSpacing); } catch { }
        }

        private static void ApplyLineSpacing(ReaderBox rtb, AppSettings s, bool compact)
        {
            int firstVisible = 0;
            // Remembers the character at the view's top-left, because SelectAll moves the
            // selection and the caret is put back there afterwards.
            try { firstVisible = rtb.GetCharIndexFromPosition(new Point(2, 2)); } catch { }

            var pf = new Native.PARAFORMAT2();
            pf.cbSize = Marshal.SizeOf(typeof(Native.PARAFORMAT2));
            pf.rgxTabs = new int[32];
            pf.dwMask = Native.PFM_LINESPACING | Native.PFM_SPACEAFTER;
            // Rule 4 makes dyLineSpacing an exact height in twips, also below single spacing.
            pf.bLineSpacingRule = 4;
            int spacingPercent = compact ? s.CompactLineSpacing : s.LineSpacing;
            if (spacingPercent <= 0) spacingPercent = 100;
            int after = compact ? s.CompactParagraphSpacing : s.ParagraphSpacing;
            // Line height in twips is points × 20 × percent, so 17 pt at 150% gives 17 × 20 × 1.5
            // = 510.
            pf.dyLineSpacing = Math.Max(1, (int)Math.Round(rtb.Font.SizeInPoints * 20 * (spacingPercent / 100f)));
            // Each unit of paragraph spacing is 15 twips, so 8 gives 120.
            pf.dySpaceAfter = after * 15;
            pf.dySpaceBefore = 0;

            rtb.SuspendLayout();
            try
            {
                rtb.SelectAll();
                Native.SendMessage(rtb.Handle, Native.EM_SETPARAFORMAT, 0, ref pf);
                // Clamped to the last character, and to 0 for empty text, so the index is always
                // in range.
                rtb.Select(Math.Min(firstVisible, Math.Max(0, rtb.TextLength - 1)), 0);
            }
            finally { rtb.ResumeLayout(); }
        }

        private static void ApplyCharSpacing(ReaderBox rtb, int level)
        {
            // Level 0 or below sends spacing 0, so earlier spacing on the text is taken off.
            if (level < 0) level = 0;
            var cf = new Native.CHARFORMAT2();
            cf.cbSize = Marshal.SizeOf(typeof(Native.CHARFORMAT2));
            // 0x200000 is CFM_SPACING, so only sSpacing is changed, in steps of 15 twips per
            // level.
            cf.dwMask = 0x200000u;
            cf.sSpacing = (short)(level * 15);
            Native.SendMessage(rtb.Handle, Native.EM_SETCHARFORMAT, Native.SCF_ALL, ref cf);
        }
    }
}
