/*
 * Shows a themed dialog laid out as a fixed employee card, with a painted crescent badge and two
 * buttons. Labels take their colours from Palette.Current once, when they are built, while
 * ContentPaint reads the palette again on every repaint. The clock-out button rewrites the status
 * line and disables itself; the other button closes the dialog.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EldaBex
{
    // Easter egg: employee card for #001 of the 夜间阅读部 (night-shift reading department),
    // with a crescent badge and a clock-out button.
    public class EasterEggForm : ThemedDialog
    {
        Label status;
        PillButton punch;

        /// <summary>
        /// Passes the caption and the numbers 560 and 460 to ThemedDialog.
        /// </summary>
        public EasterEggForm() : base("彩蛋 · 夜间阅读部", 560, 460)
        {
            var p = Palette.Current;
            Content.BackColor = p.Bg;
            Content.Paint += ContentPaint;

            var title = UI.Text("001号员工：lornelia", 24f, p.Accent, true);
            // The font is replaced right after creation, so the title always uses a 24 pt bold
            // face.
            title.Font = new Font("微软雅黑", 24f, FontStyle.Bold, GraphicsUnit.Point);
            title.Location = new Point(36, 26);
            Content.Controls.Add(title);

            var dept = UI.Text("墨玉科技有限公司 · 夜间阅读部", 9.5f, p.Muted, false);
            dept.Location = new Point(38, 82);
            Content.Controls.Add(dept);

            // A 1 px rule from x 38 to 522, the same span as the status line.
            var sep = new Panel(); sep.BackColor = p.Border; sep.SetBounds(38, 112, 484, 1);
            Content.Controls.Add(sep);

            var card = UI.Text("员工卡", 12f, p.Accent, true);
            card.Location = new Point(38, 134);
            Content.Controls.Add(card);

            var name = UI.Text("姓名：lornelia", 10.5f, p.Fg, false);
            name.Location = new Point(38, 168);
            Content.Controls.Add(name);
            var deptLine = UI.Text("部门：夜间阅读部", 10.5f, p.Fg, false);
            deptLine.Location = new Point(38, 196);
            Content.Controls.Add(deptLine);
            var idLine = UI.Text("工号：OBVELOR-001", 10.5f, p.Fg, false);
            idLine.Location = new Point(38, 224);
            Content.Controls.Add(idLine);
            var stateLine = UI.Text("在岗状态：正在摸鱼", 10.5f, p.Fg, false);
            stateLine.Location = new Point(38, 252);
            Content.Controls.Add(stateLine);

            status = UI.Text("今天也请按时下班。", 9f, p.Muted, false);
            // AutoSize is turned off so that the label keeps the fixed 484 by 24 bounds below.
            status.AutoSize = false;
            status.SetBounds(38, 378, 484, 24);
            Content.Controls.Add(status);

            punch = new PillButton("打卡下班", 34);
            punch.Subtle = true; punch.DrawBorder = true; punch.AutoWidth = false;
            punch.SetBounds(38, 330, 120, 34);
            // Works once: it stamps the current time as HH:mm, switches the status to the accent
            // colour and disables the button, so later clicks do nothing.
            punch.Click += delegate { status.Text = "已打卡 · " + DateTime.Now.ToString("HH:mm") + " · 今日宜早退"; status.ForeColor = p.Accent; punch.Text = "已打卡"; punch.Enabled = false; };
            Content.Controls.Add(punch);

            var close = new PillButton("收下彩蛋", 34);
            close.Accent = true; close.AutoWidth = false; close.SetBounds(412, 330, 110, 34);
            close.Click += delegate { Close(); };
            Content.Controls.Add(close);
        }

        void ContentPaint(object sender, PaintEventArgs e)
        {
            var p = Palette.Current;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // crescent badge with a soft glow near the right edge
            int cx = 470, cy = 62, r = 28;
            // A faint glow with alpha 26 and radius 38, covering x 432 to 508.
            using (var glow = new SolidBrush(UI.WithAlpha(p.Accent, 26))) e.Graphics.FillEllipse(glow, cx - r - 10, cy - r - 10, (r + 10) * 2, (r + 10) * 2);
            using (var disc = new SolidBrush(UI.WithAlpha(p.Accent, 150))) e.Graphics.FillEllipse(disc, cx - r, cy - r, r * 2, r * 2);
            // A disc in the background colour, moved 12 px right and 6 px up, covers the accent
            // disc except for a crescent on its left side.
            using (var bg = new SolidBrush(p.Bg)) e.Graphics.FillEllipse(bg, cx - r + 12, cy - r - 6, r * 2, r * 2);
            // a few sparkle dots
            using (var dot = new SolidBrush(UI.WithAlpha(p.Muted, 150)))
            {
                // Four small dots, each drawn with the same semi-transparent muted brush.
                e.Graphics.FillEllipse(dot, 388, 40, 3, 3);
                e.Graphics.FillEllipse(dot, 414, 94, 2, 2);
                e.Graphics.FillEllipse(dot, 350, 72, 2, 2);
                e.Graphics.FillEllipse(dot, 508, 122, 2, 2);
            }
        }
    }
}
