using System;
using System.Diagnostics;

namespace EldaBex
{
    /// <summary>Hands a file or folder to the system's own handler (Explorer, or xdg-open under Mono).</summary>
    public static class Shell
    {
        public static void OpenFile(string path) { Open(path); }
        public static void OpenFolder(string path) { Open(path); }

        // Mono's shell execute only tries the path itself as a program and never falls back to xdg-open, so that is called directly.
        static void Open(string path)
        {
            Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", "\"" + path + "\"") { UseShellExecute = false }
                : new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
