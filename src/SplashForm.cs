using System;
using System.Drawing;
using System.Windows.Forms;

namespace EldaBex
{
    // 启动片头：淡入、停留、淡出，然后自己关闭，ShowDialog 随之返回。
    public class SplashForm : Form
    {
        private const int FadeIn = 450, Hold = 1100, FadeOut = 450;
        private readonly Timer timer = new Timer();
        private DateTime start;

        public SplashForm()
        {
            Palette P = Palette.Current;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(460, 260);
            BackColor = P.Bg;
            Opacity = 0;

            Label title = UI.Text("墨月", 40f, P.Fg, true);
            title.AutoSize = false;
            title.TextAlign = ContentAlignment.MiddleCenter;
            title.SetBounds(0, 62, 460, 90);
            Controls.Add(title);

            Label credit = UI.Text("星河软件有限公司 · 清风", 9f, P.Muted, false);
            credit.AutoSize = false;
            credit.TextAlign = ContentAlignment.MiddleCenter;
            credit.SetBounds(0, 190, 460, 24);
            Controls.Add(credit);

            // Elapsed time, not tick counts, drives the fade, so a slow timer cannot stretch it.
            timer.Interval = 15;
            timer.Tick += delegate
            {
                double ms = (DateTime.Now - start).TotalMilliseconds;
                if (ms < FadeIn) Opacity = ms / FadeIn;
                else if (ms < FadeIn + Hold) Opacity = 1;
                else if (ms < FadeIn + Hold + FadeOut) Opacity = 1 - (ms - FadeIn - Hold) / FadeOut;
                else { timer.Stop(); Close(); }
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            start = DateTime.Now;
            timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var p = new Pen(Palette.Current.Border))
                e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            using (var accent = new SolidBrush(Palette.Current.Accent))
                e.Graphics.FillRectangle(accent, 200, 160, 60, 2);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
