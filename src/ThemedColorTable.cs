using System;
using System.Drawing;
using System.Windows.Forms;

namespace EldaBex
{
    /// <summary>Menu colours read from Palette.Current on each paint.</summary>
    public class ThemedColorTable : ProfessionalColorTable
    {
        private static Palette P { get { return Palette.Current; } }
        public override Color ToolStripDropDownBackground { get { return P.Panel; } }
        public override Color ImageMarginGradientBegin { get { return P.Panel; } }
        public override Color ImageMarginGradientMiddle { get { return P.Panel; } }
        public override Color ImageMarginGradientEnd { get { return P.Panel; } }
        public override Color MenuBorder { get { return P.Border; } }
        public override Color MenuItemBorder { get { return P.Hover; } }
        public override Color MenuItemSelected { get { return P.Hover; } }
        public override Color MenuItemSelectedGradientBegin { get { return P.Hover; } }
        public override Color MenuItemSelectedGradientEnd { get { return P.Hover; } }
        public override Color MenuItemPressedGradientBegin { get { return P.Hover; } }
        public override Color MenuItemPressedGradientEnd { get { return P.Hover; } }
        public override Color SeparatorDark { get { return P.Border; } }
        public override Color SeparatorLight { get { return P.Panel; } }
    }
}
