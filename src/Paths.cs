using System;
using System.IO;
using System.Windows.Forms;

namespace EldaBex
{
    /// <summary>
    /// Where the data lives: the data folder beside the program, or %AppData%\EldaBex when the
    /// program's folder is not writable (for example under Program Files).
    /// </summary>
    public static class Paths
    {
        public static string DataDir { get; private set; } = "";
        /// <summary>The other of the two data folders when both exist, else empty.</summary>
        public static string MirrorDir { get; private set; } = "";

        public static void Init()
        {
            string local = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "data");
            string roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EldaBex");
            DataDir = Writable(local) ? local : roaming;
            Directory.CreateDirectory(DataDir);
            string other = DataDir == local ? roaming : local;
            MirrorDir = Directory.Exists(other) ? other : "";
        }

        static bool Writable(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".write-test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch { return false; }
        }

        public static string Of(string fileName) { return Path.Combine(DataDir, fileName); }

        public static string DefaultWebDir() { return Of("web"); }
    }
}
