/*
 * Gives context menus one themed look. The renderer reads Palette.Current each time it paints, so
 * item text and submenu arrows follow a palette change. Create and Item store their colors once,
 * when the menu or item is built.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EldaBex
{
    public class ThemedMenuRenderer : ToolStripProfessionalRenderer
    {
        public ThemedMenuRenderer() : base(new ThemedColorTable()) { }
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            var p = Palette.Current;
            // Disabled items get the muted palette color instead of the renderer's default grey.
            e.TextColor = e.Item.Enabled ? p.Fg : p.Muted;
            base.OnRenderItemText(e);
        }
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = Palette.Current.Muted;
            base.OnRenderArrow(e);
        }
    }

    public static class MenuStyle
    {
        public static ContextMenuStrip Create()
        {
            var p = Palette.Current;
            return new ContextMenuStrip
            {
                Renderer = new ThemedMenuRenderer(),
                BackColor = p.Panel,
                ForeColor = p.Fg,
                Font = new Font("微软雅黑", 9.5f),
                ShowImageMargin = false,
                ShowCheckMargin = false,
                Padding = new Padding(2, 4, 2, 4)
            };
        }

        public static ToolStripMenuItem Item(string text, Keys shortcut, EventHandler onClick = null)
        {
            var item = new ToolStripMenuItem(text);
            item.ForeColor = Palette.Current.Fg;
            item.BackColor = Color.Transparent;
            // Only the display text is set, not ShortcutKeys, so the shortcut is shown but
            // pressing it does not click the item through the menu.
            if (shortcut != Keys.None) item.ShortcutKeyDisplayString = KeysText(shortcut);
            if (onClick != null) item.Click += onClick;
            item.Padding = new Padding(2, 2, 2, 2);
            return item;
        }

        public static string KeysText(Keys k)
        {
            string s = "";
            if ((k & Keys.Control) == Keys.Control) s += "Ctrl+";
            if ((k & Keys.Alt) == Keys.Alt) s += "Alt+";
            if ((k & Keys.Shift) == Keys.Shift) s += "Shift+";
            // Masking with Keys.KeyCode drops the modifier bits, so Control|Shift|S gives
            // "Ctrl+Shift+S".
            Keys kc = k & Keys.KeyCode;
            s += kc.ToString();
            return s;
        }
    }
}
