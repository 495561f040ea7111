using System;
using System.Drawing;
using System.Windows.Forms;

namespace EldaBex
{
    /// <summary>One-line text question in a themed dialog; null means cancelled.</summary>
    public static class PromptDialog
    {
        public static string Ask(IWin32Window owner, string title, string prompt, string initial)
        {
            using (var f = new ThemedDialog(title, 400, 206))
            {
                var p = Palette.Current;
                var label = UI.Text(prompt, 9.5f, p.Muted);
                label.Location = new Point(24, 12);
                var card = new CardPanel { Radius = 8, BackColor = p.Panel };
                card.SetBounds(24, 42, 352, 38);
                var box = new TextBox
                {
                    BorderStyle = BorderStyle.None, BackColor = p.Panel, ForeColor = p.Fg,
                    Font = new Font("微软雅黑", 10.5f), Text = initial
                };
                box.SetBounds(12, 8, 328, 22);
                card.Controls.Add(box);
                var ok = new PillButton("确定", 32) { Accent = true, AutoWidth = false };
                ok.SetBounds(296, 100, 80, 32);
                ok.Click += delegate { f.DialogResult = DialogResult.OK; };
                var cancel = new PillButton("取消", 32) { Subtle = true, DrawBorder = true, AutoWidth = false };
                cancel.SetBounds(206, 100, 80, 32);
                cancel.Click += delegate { f.DialogResult = DialogResult.Cancel; };
                // Esc is already handled by ThemedDialog, which closes the form as a cancel.
                box.KeyDown += (s, e) =>
                {
                    if (e.KeyCode != Keys.Return) return;
                    e.SuppressKeyPress = true;
                    f.DialogResult = DialogResult.OK;
                };
                f.Content.Controls.AddRange(new Control[] { label, card, ok, cancel });
                f.Shown += delegate { box.Focus(); box.SelectAll(); };
                return f.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
            }
        }
    }
}
