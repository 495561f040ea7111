using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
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

        /// <summary>Pumps until ok holds or ms pass; whether it holds.</summary>
        public static bool Until(Func<bool> ok, int ms = 15000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!ok() && sw.ElapsedMilliseconds < ms) Pump(50);
            return ok();
        }

        public static bool Filled(string file) { return File.Exists(file) && new FileInfo(file).Length > 0; }

        /// <summary>Ends the window as 退出 does (the close button only hides it to the tray).</summary>
        public static void Close(MainForm f)
        {
            f.ExitApp();
            Pump(100);
            f.Dispose();
        }

        /// <summary>The control and everything inside it, depth first.</summary>
        public static Control[] All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))).ToArray(); }

        /// <summary>A left click as the mouse gives it (PillButton raises Click on the release).</summary>
        public static void Press(Control c)
        {
            var e = new MouseEventArgs(MouseButtons.Left, 1, 4, 4, 0);
            foreach (var m in new[] { "OnMouseDown", "OnMouseUp" })
                typeof(Control).GetMethod(m, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { e });
        }

        /// <summary>A key as the form's own key handling sees it; true when the form took it.</summary>
        public static bool Key(Control f, Keys k)
        {
            bool r = (bool)f.GetType().GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, new object[] { new Message(), k });
            Pump(50);
            return r;
        }

        /// <summary>The text of the window's toast.</summary>
        public static string Toast(MainForm f) { return f.toast.Controls[0].Text; }

        public static readonly string Path0 = Environment.GetEnvironmentVariable("PATH");

        /// <summary>A script of that name first on PATH, as the program would find the real tool; the test puts Path0 back.</summary>
        public static string FakeTool(string name, string body)
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "EldaBexTools")).FullName, p = Path.Combine(dir, name);
            File.WriteAllText(p, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x " + p).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", dir + ":" + Path0);
            return p;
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
