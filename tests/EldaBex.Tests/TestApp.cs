using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace EldaBex.Tests
{
    // Starts the program's pieces the way Program does, on a data folder emptied for each test.
    static class TestApp
    {
        /// <summary>Empties the program's data folder (beside the runner, as Paths.Init picks it).</summary>
        public static void FreshData()
        {
            Paths.Init();
            foreach (string f in Directory.GetFiles(Paths.DataDir)) File.Delete(f);
            foreach (string d in Directory.GetDirectories(Paths.DataDir)) Directory.Delete(d, true);
        }

        /// <summary>A MainForm as Program makes it, shown and past its Shown handler.</summary>
        public static MainForm Start(string file = null, bool fresh = true)
        {
            if (fresh) FreshData();
            MainForm f = new MainForm(file);
            f.Show();
            Pump(600);
            return f;
        }

        public static void Pump(int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            do { Application.DoEvents(); System.Threading.Thread.Sleep(10); } while (sw.ElapsedMilliseconds < ms);
        }

        /// <summary>Ends the window as 退出 does (the close button only hides it to the tray).</summary>
        public static void Close(MainForm f)
        {
            f.ExitApp();
            Pump(100);
            f.Dispose();
        }

        /// <summary>A TXT file in a temp folder.</summary>
        public static string Book(string name, string text, System.Text.Encoding enc)
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "EldaBexBooks")).FullName;
            string p = Path.Combine(dir, name);
            File.WriteAllText(p, text, enc);
            return p;
        }
    }
}
