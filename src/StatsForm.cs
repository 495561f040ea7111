using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace EldaBex
{
    // 阅读统计：今日时长与字数对照每日目标、连续天数、最近 7 天柱状图。
    public class StatsForm : ThemedDialog
    {
        private readonly StatsData stats;
        private readonly int goalMinutes;

        public StatsForm(StatsData stats, AppSettings settings) : base("阅读统计", 560, 500)
        {
            this.stats = stats;
            goalMinutes = settings.DailyGoalMinutes;
            Palette P = Palette.Current;
            DayStat today = stats.Today;

            AddGoalCard(30, "今日阅读", TextTools.FormatDuration(today.Seconds),
                "目标 " + goalMinutes + " 分钟", today.Seconds / 60.0 / goalMinutes);
            AddGoalCard(290, "今日字数", TextTools.FormatChars(today.Chars) + " 字",
                "目标 " + TextTools.FormatWords(settings.DailyGoalWords) + " 字", (double)today.Chars / settings.DailyGoalWords);

            Label streak = UI.Text("连续阅读 " + stats.Streak + " 天", 11f, P.Fg, true);
            streak.Location = new Point(30, 158);
            Content.Controls.Add(streak);

            Label head = UI.Text("最近 7 天（分钟）", 9f, P.Muted, false);
            head.Location = new Point(30, 196);
            Content.Controls.Add(head);

            Panel chart = new Panel();
            chart.BackColor = P.Bg;
            chart.SetBounds(30, 222, 500, 160);
            chart.Paint += DrawChart;
            Content.Controls.Add(chart);

            PillButton close = new PillButton("关闭", 34);
            close.Accent = true;
            close.AutoWidth = false;
            close.SetBounds(450, 400, 80, 34);
            close.Click += delegate { Close(); };
            Content.Controls.Add(close);
        }

        private void AddGoalCard(int x, string title, string value, string goal, double share)
        {
            Palette P = Palette.Current;
            int pct = (int)Math.Round(share * 100);
            CardPanel card = new CardPanel();
            card.Radius = 12;
            card.BackColor = P.Panel;
            card.SetBounds(x, 16, 240, 124);
            Content.Controls.Add(card);

            Label titleLabel = UI.Text(title, 9f, P.Muted, false);
            titleLabel.BackColor = P.Panel;
            titleLabel.Location = new Point(16, 12);
            card.Controls.Add(titleLabel);

            Label valueLabel = UI.Text(value, 17f, P.Fg, true);
            valueLabel.BackColor = P.Panel;
            valueLabel.Location = new Point(14, 34);
            card.Controls.Add(valueLabel);

            Label goalLabel = UI.Text(goal + " · 完成 " + pct + "%" + (pct >= 100 ? " ✓" : ""), 8.5f, pct >= 100 ? P.Accent : P.Muted, false);
            goalLabel.BackColor = P.Panel;
            goalLabel.Location = new Point(16, 76);
            card.Controls.Add(goalLabel);

            ProgressLine bar = new ProgressLine();
            bar.BackColor = P.Panel;
            bar.Value = Math.Min(100, pct);
            bar.SetBounds(16, 102, 208, 6);
            card.Controls.Add(bar);
        }

        private void DrawChart(object sender, PaintEventArgs e)
        {
            Palette P = Palette.Current;
            Control c = (Control)sender;
            Graphics gr = e.Graphics;
            int[] minutes = new int[7];
            int max = goalMinutes;
            for (int i = 0; i < 7; i++)
            {
                DayStat d = stats.Find(DateTime.Today.AddDays(i - 6));
                minutes[i] = d == null ? 0 : d.Seconds / 60;
                max = Math.Max(max, minutes[i]);
            }
            // Bars share one scale with the goal line, so a day that met the goal reaches it.
            int top = 20, bottom = c.Height - 24, slot = c.Width / 7;
            using (Font f = new Font("微软雅黑", 8.5f))
            using (Brush muted = new SolidBrush(P.Muted))
            using (Brush accent = new SolidBrush(P.Accent))
            using (Brush faint = new SolidBrush(UI.Blend(P.Panel, P.Accent, 0.35)))
            using (Pen goal = new Pen(P.Border) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center })
            {
                int goalY = bottom - (bottom - top) * goalMinutes / max;
                gr.DrawLine(goal, 0, goalY, c.Width, goalY);
                for (int i = 0; i < 7; i++)
                {
                    DateTime day = DateTime.Today.AddDays(i - 6);
                    int h = (bottom - top) * minutes[i] / max;
                    Rectangle r = new Rectangle(i * slot + slot / 2 - 16, bottom - h, 32, Math.Max(h, 2));
                    gr.FillRectangle(minutes[i] >= goalMinutes ? accent : faint, r);
                    gr.DrawString(minutes[i].ToString(), f, muted, new RectangleF(i * slot, r.Y - 18, slot, 18), sf);
                    string label = i == 6 ? "今天" : day.ToString("ddd", new CultureInfo("zh-CN"));
                    gr.DrawString(label, f, muted, new RectangleF(i * slot, bottom + 4, slot, 18), sf);
                }
            }
        }
    }
}
