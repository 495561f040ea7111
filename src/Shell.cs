using System.Diagnostics;

namespace EldaBex
{
    /// <summary>Hands a file or folder to the system's own handler (Explorer, or xdg-open under Mono).</summary>
    public static class Shell
    {
        public static void OpenFile(string path) { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        public static void OpenFolder(string path) { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
    }
}
