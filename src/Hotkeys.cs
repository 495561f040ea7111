/*
 * Converts hotkey text such as "Ctrl+Alt+F12" into a modifier bit mask plus a Keys value, and back
 * again; Describe writes modifiers in a fixed order, so a parse followed by Describe gives one
 * canonical spelling.
 */
using System;
using System.Windows.Forms;

namespace EldaBex
{
    /// <summary>全局老板键的「组合键文本 ⇄ 修饰键+按键枚举」的双向、宽松解析。</summary>
    public static class Hotkeys
    {
        /// <summary>
        /// Each modifier is its own bit, so repeating one in the text leaves the mask unchanged.
        /// </summary>
        private const int ModAlt = 0x1;
        private const int ModControl = 0x2;
        private const int ModShift = 0x4;
        private const int ModWin = 0x8;

        /// <summary>解析形如 "Ctrl+Alt+F12" 的文本；支持修饰符 Ctrl/Control、Alt、Shift、Win/Windows，最后一段为主键（字母不区分大小写）。</summary>
        public static bool TryParse(string text, out int mods, out Keys key)
        {
            mods = 0; key = Keys.None;
            if (string.IsNullOrEmpty(text)) return false;
            // RemoveEmptyEntries lets "Ctrl++A" parse, while "Ctrl+" leaves key as None and fails
            // below.
            string[] parts = text.Split(new char[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return false;
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim();
                string up = p.ToUpperInvariant();
                if (up == "ALT") mods |= ModAlt;
                else if (up == "CTRL" || up == "CONTROL") mods |= ModControl;
                else if (up == "SHIFT") mods |= ModShift;
                else if (up == "WIN" || up == "WINDOWS") mods |= ModWin;
                else
                {
                    if (i != parts.Length - 1) return false; // 主键必须是最后一段
                    // Any Keys member name is accepted, ignoring case; an unknown name throws and
                    // becomes failure.
                    try { key = (Keys)Enum.Parse(typeof(Keys), up, true); }
                    catch { return false; }
                }
            }
            // A bare key such as "F12" fails here because its mask is 0.
            if (mods == 0 || key == Keys.None) return false; // 必须带修饰键
            return true;
        }

        public static string Describe(int mods, Keys key)
        {
            string s = "";
            // "Alt+Ctrl+F12" is written back as "Ctrl+Alt+F12".
            if ((mods & ModControl) != 0) s += "Ctrl+";
            if ((mods & ModAlt) != 0) s += "Alt+";
            if ((mods & ModShift) != 0) s += "Shift+";
            if ((mods & ModWin) != 0) s += "Win+";
            return s + key.ToString();
        }
    }
}
