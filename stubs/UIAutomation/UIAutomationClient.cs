// Stand-in for Windows' UIAutomationClient, which Mono lacks: only the members ScreenPicker.ReadUia uses.
// This host has no automation tree, so FromPoint finds no element. Built by build.sh off Windows and
// placed beside EldaBex.exe, where Mono loads it in place of the strong-named reference.
using System.Reflection;
using System.Windows.Automation.Text;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation
{
#pragma warning disable 660, 661
    public sealed class AutomationElement
    {
        public static AutomationElement FromPoint(Point pt) { return null; }

        // ReadUia's "elem == null" compiles to this operator of the real class.
        public static bool operator ==(AutomationElement a, AutomationElement b) { return ReferenceEquals(a, b); }
        public static bool operator !=(AutomationElement a, AutomationElement b) { return !ReferenceEquals(a, b); }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = null;
            return false;
        }
    }

    public class TextPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        public static readonly AutomationTextAttribute FontNameAttribute = new AutomationTextAttribute(),
            FontSizeAttribute = new AutomationTextAttribute(), FontWeightAttribute = new AutomationTextAttribute(),
            ForegroundColorAttribute = new AutomationTextAttribute(), BackgroundColorAttribute = new AutomationTextAttribute();

        public TextPatternRange RangeFromPoint(Point screenLocation) { return null; }
    }
}

namespace System.Windows.Automation.Text
{
    public class TextPatternRange
    {
        public object GetAttributeValue(AutomationTextAttribute attribute) { return null; }
    }
}
