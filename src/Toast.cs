/*
 * A text strip that appears centered near the top of its parent, in accent colors, and hides
 * itself 2.4 seconds after the latest Show call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EldaBex
{
    public class Toast : Panel
    {
        private Label label;
        private System.Windows.Forms.Timer timer;

        public Toast()
        {
            var p = Palette.Current;
            BackColor = p.Accent;
            Visible = false;
            Height = 34;

            timer = new System.Windows.Forms.Timer { Interval = 2400 };
            timer.Tick += delegate { timer.Stop(); Visible = false; };

            label = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = p.AccentText,
                Font = new Font("微软雅黑", 9.5f)
            };
            Controls.Add(label);
        }

        public void Show(string text)
        {
            var p = Palette.Current;
            // Colors are read again on each Show, so a palette change since construction is picked
            // up.
            BackColor = p.Accent;
            label.ForeColor = p.AccentText;
            label.Text = text;
            // Width is the measured text plus 56 pixels, never below 120.
            Width = Math.Max(120, TextRenderer.MeasureText(text, label.Font).Width + 56);
            if (Parent != null)
            {
                Left = Math.Max(8, (Parent.ClientSize.Width - Width) / 2);
                Top = 12;
            }
            BringToFront();
            Visible = true;
            timer.Stop();
            // Stopping before starting restarts the countdown, so each new message gets the full
            // 2400 ms.
            timer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            // A running timer would keep the disposed strip alive and still tick on it.
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
