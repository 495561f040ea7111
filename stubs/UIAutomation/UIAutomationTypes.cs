// Stand-in for Windows' UIAutomationTypes, which Mono lacks: only the types ScreenPicker.ReadUia names.
// Built by build.sh off Windows and placed beside EldaBex.exe, where Mono loads it in place of the
// strong-named reference.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation
{
    public class AutomationPattern { }
    public class AutomationTextAttribute { }
}
