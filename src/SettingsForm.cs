/*
 * Builds a scrolling settings dialog that edits a private copy of the caller's AppSettings and
 * hands it back only when the user confirms. BuildBody lays rows top to bottom with a shared y
 * cursor. Each row wires its control to a getter and setter on the copy, and registers a refresher
 * that re-reads the copy into the control. Changes made in code (presets, screen picking, font
 * sampling, Reset) call RefreshAll so every row shows the new state. The hotkey buttons enter a
 * capture mode that KeyDown completes. Save validates the three hotkeys before exposing the copy
 * through Result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EldaBex
{
    /// <summary>
    /// Settings dialog with a fixed footer (Reset, Cancel, Done) under a scrolling body of setting
    /// rows.
    /// </summary>
    public class SettingsForm : ThemedDialog
    {
        /// <summary>
        /// Null until Save succeeds, then the same object as s. Cancel and closing the window leave
        /// it null, so the caller's settings stay untouched.
        /// </summary>
        public AppSettings Result;
        /// <summary>
        /// Working copy that every row reads and writes. Reset replaces it with a new instance,
        /// which is why the getters and setters always go through the field and never hold the old
        /// object.
        /// </summary>
        private AppSettings s;
        private Panel body, footer;
        /// <summary>
        /// Which hotkey is being captured ("boss", "disguise" or anything else, meaning exit). Null
        /// means no capture is running and SettingsKeyDown ignores keys.
        /// </summary>
        private string captureKind;

        public SettingsForm(AppSettings current) : base("阅读设置", 760, 600)
        {
            // Clone first so edits made in the dialog never reach the caller's object unless Save
            // hands the copy back.
            s = current.Clone();
            BuildBody();
            BuildFooter();
            KeyDown += SettingsKeyDown;
            // Keeps the 66 px footer pinned to the bottom and lets the body fill the rest whenever
            // the content area changes size. The immediate call below applies the same layout once
            // at startup.
            Content.Resize += delegate { LayoutFooter(); };
            LayoutFooter();
        }

        /// <summary>
        /// Read on each use, so colors come from whatever palette is current while the controls are
        /// being built.
        /// </summary>
        private Palette P { get { return Palette.Current; } }

        // ------------------------------------------------------------------ 构建
        private void BuildBody()
        {
            body = new Panel();
            body.BackColor = P.Bg;
            // AutoScroll together with AutoScrollMinSize (set at the end of BuildBody) lets the
            // rows extend past the 484 px visible area.
            body.AutoScroll = true;
            body.SetBounds(0, 0, 760, 484);
            Content.Controls.Add(body);

            Label intro = UI.Text("所有修改在点击「完成」后生效；Ctrl + 鼠标滚轮可随时调字号。", 8.5f, P.Muted);
            intro.Location = new Point(30, 6);
            body.Controls.Add(intro);
            // y is the shared layout cursor: each Section and Add*Row places its controls at y,
            // then advances it by the row height.
            y = 30;

            Section("伪装配色（避免被发现）");
            AddToggleRow("自定义配色", () => s.CustomColors, v => s.CustomColors = v,
                "把背景改成和身后窗口一样，小窗就像文档的一部分；配合 100% 不透明度最自然");
            // Two rows follow: background first, then text. AddColorRow stores each row's swatch
            // panel in swatchBg or swatchFg for RefreshColorSwatches to use.
            AddColorRow(true);
            AddColorRow(false);
            // The bounds set here are partly overridden by AddRow, which moves the panel to (152,
            // y) once the presets are added.
            FlowLayoutPanel colorFlow = new FlowLayoutPanel();
            colorFlow.AutoSize = false; colorFlow.BackColor = P.Bg; colorFlow.WrapContents = false;
            colorFlow.SetBounds(152, y, 600, 34);
            // Colors are given as 0xRRGGBB and split by Rgb. For example, 0xFBF8F0 becomes R 251,
            // G 248, B 240, with full alpha.
            AddColorPreset(colorFlow, "文档白", 0xFFFFFF, 0x262626);
            AddColorPreset(colorFlow, "记事本", 0xFFFFFF, 0x111111);
            AddColorPreset(colorFlow, "Word 米色", 0xFBF8F0, 0x333333);
            AddColorPreset(colorFlow, "深色 IDE", 0x1E1E1E, 0xD4D4D4);
            AddColorPreset(colorFlow, "护眼绿", 0xCCE8CF, 0x233326);
            // Each entry in refreshers re-reads the current s into a control. RefreshAll runs
            // them all after any change made in code, such as presets, Reset or screen picking.
            refreshers.Add(delegate { RefreshColorSwatches(); });
            // Runs once now so the swatches show the cloned colors before any change is made.
            RefreshColorSwatches();
            AddRow("一键配色", colorFlow, 40);
            Label colorHint = UI.Text("「屏幕取色」会暂时隐藏窗口，点一下要匹配的窗口或桌面即可吸取背景色；文字色可以点「自动反色」。",
                8.0f, P.Muted);
            colorHint.AutoSize = false; colorHint.SetBounds(30, y, 730, 20);
            body.Controls.Add(colorHint); y += 28;

            Section("隐蔽增强");
            AddToggleRow("背景全透明", () => s.TransparentBg, v => s.TransparentBg = v,
                "仅小巧窗口生效；没有底色、只剩文字，空白处的点击会穿透到后面的窗口，滚轮在文字上滚动或按 PageDown");
            AddToggleRow("任务栏标题伪装", () => s.FakeTitle, v => s.FakeTitle = v,
                "任务栏和 Alt+Tab 里显示为「新建文本文档.txt」，不暴露书名");
            AddToggleRow("防截图隐藏", () => s.CaptureProtect, v => s.CaptureProtect = v,
                "录屏、共享屏幕、截图里看不到这个窗口（Windows 10 2004 及以上）");
            AddToggleRow("隐藏任务栏按钮", () => s.HideTaskbarIcon, v => s.HideTaskbarIcon = v,
                "只保留托盘图标（通常在 ^ 里），Alt+Tab 也不显示；可在任务栏设置里调整托盘位置");
            Label hint = UI.Text("Alt+W 隐藏 / Alt+Z 伪装成表格；透明模式请把文字色改成与桌面反差大的颜色（浅底黑字、深底白字）。",
                8.0f, P.Muted);
            hint.AutoSize = false; hint.SetBounds(30, y, 730, 20); body.Controls.Add(hint); y += 28;

            Section("窗口形态（默认小巧）");
            AddToggleRow("小巧阅读窗口", () => s.Compact, v => s.Compact = v,
                "默认只有一个无边框小窗浮在桌面，拖动正文即可移动；目录、搜索会临时展开成完整界面");
            AddSizeRow();
            AddSliderRow("小窗字号", 10, 30, () => (int)Math.Round(s.CompactFontSize), v => s.CompactFontSize = v,
                v => v + " pt", null);
            AddSliderRow("小窗不透明度", 40, 100, () => s.CompactOpacity, v => s.CompactOpacity = v,
                v => v + " %", "越低越透明，70% 左右比较隐蔽");
            AddSliderRow("小窗行距", 0, 260, () => s.CompactLineSpacing, v => s.CompactLineSpacing = v,
                v => v == 0 ? "0（不额外加高）" : v + " %", "只影响小窗；0 = 不额外增加行高");
            AddSliderRow("小窗段距", -20, 30, () => s.CompactParagraphSpacing, v => s.CompactParagraphSpacing = v,
                v => v + " px", "只影响小窗");
            AddToggleRow("拖动正文移动窗口", () => s.CompactDrag, v => s.CompactDrag = v,
                "关闭后正文可以正常选字；按住 Alt 拖动仍可移动小窗");

            Section("外观与排版");
            FlowLayoutPanel themes = new FlowLayoutPanel();
            themes.AutoSize = false; themes.BackColor = P.Bg; themes.WrapContents = false;
            themes.SetBounds(152, y, 600, 34);
            // Adds one button per palette, in Palette.All order. RefreshThemeButtons depends on
            // that order to match button i to palette i.
            foreach (Palette pal in Palette.All)
            {
                string id = pal.Id;
                PillButton tb = new PillButton(pal.Name, 30);
                tb.AutoWidth = false; tb.Width = 86; tb.Subtle = true; tb.DrawBorder = true;
                tb.Margin = new Padding(0, 0, 8, 0);
                // Choosing a theme switches custom colors off so the palette's own colors apply.
                // Only the theme buttons are refreshed here.
                tb.Click += delegate { s.Theme = id; s.CustomColors = false; RefreshThemeButtons(themes); };
                themes.Controls.Add(tb);
            }
            refreshers.Add(delegate { RefreshThemeButtons(themes); });
            AddRow("阅读主题", themes, 40);

            // 字体：选择 / 预设 / 模仿页面
            PillButton fontBtn = new PillButton("选择字体…", 30);
            fontBtn.AutoWidth = false; fontBtn.Width = 110; fontBtn.Subtle = true; fontBtn.DrawBorder = true;
            // Edits the compact-window font or the full-view font, depending on the Compact toggle
            // at the moment of the click.
            fontBtn.Click += delegate
            {
                using (FontDialog dlg = new FontDialog())
                {
                    float cur = s.Compact ? s.CompactFontSize : s.FontSize;
                    // Building the starting Font can throw when the stored name or size is
                    // unusable. The dialog then opens on a fixed fallback face at the same size.
                    try { dlg.Font = new Font(s.Compact ? s.CompactFontName : s.FontName, cur, s.FontBold ? FontStyle.Bold : FontStyle.Regular); }
                    catch { dlg.Font = new Font("微软雅黑", cur); }
                    dlg.ShowEffects = false;
                    dlg.FontMustExist = true;
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        s.FontBold = dlg.Font.Bold;
                        // Clamps to 10–60 pt. The compact font is capped again at 40 below; a 72
                        // pt pick becomes 60 for the full view, or 40 for the compact window.
                        float sz = Math.Max(10, Math.Min(60, dlg.Font.SizeInPoints));
                        if (s.Compact) { s.CompactFontName = dlg.Font.Name; s.CompactFontSize = Math.Min(40, sz); }
                        else { s.FontName = dlg.Font.Name; s.FontSize = sz; }
                        RefreshFontLabel(); RefreshAll();
                    }
                }
            };
            // Placed at x 272 on the same row, to the right of the 110 px font button that AddRow
            // puts at x 152. It is added before AddRow so y is still the row's top.
            fontLabel = UI.Text("", 9f, P.Muted);
            fontLabel.AutoSize = false; fontLabel.SetBounds(272, y + 5, 300, 22);
            fontLabel.TextAlign = ContentAlignment.MiddleLeft;
            refreshers.Add(delegate { RefreshFontLabel(); });
            body.Controls.Add(fontLabel);
            AddRow("正文字体", fontBtn, 40);
            RefreshFontLabel();

            FlowLayoutPanel fonts = new FlowLayoutPanel();
            fonts.AutoSize = false; fonts.BackColor = P.Bg; fonts.WrapContents = false;
            fonts.SetBounds(152, y, 600, 34);
            string[] fontNames = { "微软雅黑", "宋体", "等线", "楷体", "仿宋" };
            foreach (string fn in fontNames)
            {
                PillButton fb = new PillButton(fn, 30);
                fb.AutoWidth = false; fb.Width = 86; fb.Subtle = true; fb.DrawBorder = true;
                fb.Margin = new Padding(0, 0, 8, 0);
                fb.Click += delegate
                {
                    // Presets change only the face. Size and bold are kept, and Compact chooses
                    // which name is written.
                    if (s.Compact) s.CompactFontName = fn; else s.FontName = fn;
                    RefreshFontLabel(); RefreshAll();
                };
                fonts.Controls.Add(fb);
            }
            AddRow("字体预设", fonts, 40);
            PillButton matchBtn = new PillButton("模仿页面字体/颜色…", 30);
            matchBtn.AutoWidth = false; matchBtn.Width = 160; matchBtn.Subtle = true; matchBtn.DrawBorder = true;
            matchBtn.Click += delegate
            {
                // A null result means nothing was sampled. The user is told, and settings stay as
                // they were.
                FontSample sample = FontPicker.Pick(this, Owner);
                if (sample == null)
                {
                    MessageBox.Show(this, "没有读到目标文字。可以先用「选择字体…」手动指定。",
                                    "模仿页面", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The font is applied only when both a name and a positive size were read. Sizes
                // are clamped the same way as in the font dialog: 10–40 compact, 10–60 full.
                bool hasText = sample.Name.Length > 0 && sample.Size > 0;
                if (hasText)
                {
                    if (s.Compact) s.CompactFontName = sample.Name; else s.FontName = sample.Name;
                    s.FontBold = sample.Bold;
                    if (s.Compact) s.CompactFontSize = Math.Max(10, Math.Min(40, sample.Size));
                    else s.FontSize = Math.Max(10, Math.Min(60, sample.Size));
                }
                // Color.Empty marks a color that could not be read. Each color that was read goes
                // through SetCustomColor, which also turns on custom colors and sets compact
                // opacity to 100.
                bool hasColors = sample.Foreground != Color.Empty || sample.Background != Color.Empty;
                if (sample.Background != Color.Empty) SetCustomColor(true, sample.Background);
                if (sample.Foreground != Color.Empty) SetCustomColor(false, sample.Foreground);
                if (hasColors) s.AutoTransparentColor = false;
                RefreshFontLabel(); RefreshAll(); RefreshColorSwatches();
                // Tells the user about a partial result: colors were copied but no font was
                // available.
                if (!hasText && hasColors)
                    MessageBox.Show(this, "已模仿文字色和背景色；目标应用没有公开字体，可再用「选择字体…」手动指定。",
                                    "模仿页面", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            AddRow("页面字体", matchBtn, 40);
            // The setter also updates the font summary label, which shows the bold suffix.
            AddToggleRow("字体加粗", () => s.FontBold, v => { s.FontBold = v; RefreshFontLabel(); },
                "透明模式下如果字符看起来过粗，关掉它；模仿页面字体时会自动判断");
            AddSliderRow("完整界面字号", 10, 40, () => (int)Math.Round(s.FontSize), v => s.FontSize = v,
                v => v + " pt", null);
            AddSliderRow("行距", 40, 260, () => s.LineSpacing, v => s.LineSpacing = v,
                v => v + " %", "100% 为紧凑，160% 适合长时间阅读");
            AddSliderRow("段间距", -20, 30, () => s.ParagraphSpacing, v => s.ParagraphSpacing = v,
                v => v + " px", null);
            AddSliderRow("字间距", 0, 10, () => s.CharSpacing, v => s.CharSpacing = v,
                v => v == 0 ? "默认" : v + " 级", null);
            AddSliderRow("完整界面不透明度", 40, 100, () => s.OpacityPercent, v => s.OpacityPercent = v,
                v => v + " %", "降低后可以透出后面的窗口");
            AddToggleRow("小窗置顶", () => s.AlwaysOnTop, v => s.AlwaysOnTop = v,
                "仅小窗阅读模式置顶；主页和完整界面允许被其他窗口覆盖");
            AddToggleRow("鼠标离开后隐藏", () => s.HideOnMouseLeave, v => s.HideOnMouseLeave = v,
                "鼠标移出窗口一会儿自动进入老板键状态");
            AddToggleRow("显示底部状态栏", () => s.ShowStatusBar, v => s.ShowStatusBar = v, null);

            Section("阅读行为");
            AddWheelModeRow();
            AddSliderRow("滚轮行数", 1, 12, () => s.WheelSpeed, v => s.WheelSpeed = v,
                v => v + " 行/格", "顺滑 / 逐行时，一格滚轮滚多少行；整页模式忽略此项");
            // The label estimates lines per minute as v × 9.375. At speed 4 that is (int)37.5 =
            // 37.
            AddSliderRow("自动滚动", 1, 10, () => s.AutoScrollSpeed, v => s.AutoScrollSpeed = v,
                v => "约 " + (int)(v * 9.375) + " 行/分", "菜单「⋯ → 自动滚动」开启");
            AddToggleRow("CapsLock 翻页（全局）", () => s.CapsLockPage, v => s.CapsLockPage = v,
                "在其他程序里按 CapsLock 也能翻一页");
            AddToggleRow("只读浏览", () => s.ReadOnly, v => s.ReadOnly = v,
                "关闭后可编辑正文，按 Ctrl+E 切回并重新识别章节");

            Section("全局快捷键");
            // Each button starts a capture for its own kind. The lambda refers to the field, which
            // is assigned before any click can happen.
            btnBoss = HotkeyButton(delegate { StartCapture("boss", btnBoss); });
            AddRow("老板键（显示 / 隐藏）", btnBoss, 40);
            refreshers.Add(delegate { btnBoss.Text = s.BossHotkey; });
            btnDisguise = HotkeyButton(delegate { StartCapture("disguise", btnDisguise); });
            AddRow("伪装成表格", btnDisguise, 40);
            refreshers.Add(delegate { btnDisguise.Text = s.DisguiseHotkey; });
            btnExit = HotkeyButton(delegate { StartCapture("exit", btnExit); });
            AddRow("退出程序", btnExit, 40);
            refreshers.Add(delegate { btnExit.Text = s.ExitHotkey; });
            // Replaces the placeholder text set by HotkeyButton with the stored hotkeys.
            btnBoss.Text = s.BossHotkey; btnDisguise.Text = s.DisguiseHotkey; btnExit.Text = s.ExitHotkey;
            captureHint = UI.Text("点击上面的按钮后按下新的组合键（至少包含 Ctrl / Alt / Shift 之一），Esc 取消。",
                                  8.2f, P.Muted);
            captureHint.AutoSize = false; captureHint.SetBounds(30, y, 720, 20);
            body.Controls.Add(captureHint); y += 30;

            Section("每日阅读目标");
            AddSliderRow("阅读时长", 5, 180, () => s.DailyGoalMinutes, v => s.DailyGoalMinutes = v,
                v => v + " 分钟", null);
            AddSliderRow("阅读字数", 500, 20000, () => s.DailyGoalWords, v => s.DailyGoalWords = v,
                v => TextTools.FormatWords(v) + " 字", null);

            Section("数据");
            AddToggleRow("打开 TXT 时收入书库", () => s.AutoImportBooks, v => s.AutoImportBooks = v,
                "复制到数据目录的 books 文件夹，之后从书架直接打开；原文件移到别处也不影响");
            Label pathLabel = UI.Text(Paths.DataDir, 8.5f, P.Muted);
            pathLabel.AutoSize = false; pathLabel.SetBounds(152, y + 6, 470, 22);
            pathLabel.TextAlign = ContentAlignment.MiddleLeft;
            body.Controls.Add(pathLabel);
            body.Controls.Add(LabelAt("保存位置", 30, y + 6));
            PillButton folderBtn = new PillButton("打开目录", 30);
            folderBtn.AutoWidth = false; folderBtn.Width = 86; folderBtn.Subtle = true; folderBtn.DrawBorder = true;
            folderBtn.SetBounds(632, y, 86, 30);
            folderBtn.Click += delegate
            {
                // Opens the data folder in Explorer, quoting the path so spaces survive. Any
                // failure to start the process is ignored.
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + Paths.DataDir + "\""); }
                catch { }
            };
            body.Controls.Add(folderBtn);
            y += 48;
            Label storeLabel = UI.Text("设置、书架、书签与阅读统计都以 XML 形式保存在该目录，可直接备份或迁移。",
                8.2f, P.Muted);
            storeLabel.Location = new Point(30, y);
            body.Controls.Add(storeLabel);
            y += 30;
            // Tells the body how tall its content is, so the scroll range reaches the last row
            // plus 20 px.
            body.AutoScrollMinSize = new Size(0, y + 20);
        }

        /// <summary>
        /// Left-column caption, 118 px wide, at the given position. Row controls start at x 152,
        /// leaving a gap after the caption.
        /// </summary>
        private Label LabelAt(string text, int x, int y)
        {
            Label l = UI.Text(text, 9.5f, P.Fg);
            l.AutoSize = false; l.SetBounds(x, y, 118, 22); l.TextAlign = ContentAlignment.MiddleLeft;
            return l;
        }

        /// <summary>
        /// Width and style shared by the three hotkey buttons. The text is a placeholder that is
        /// overwritten right after creation.
        /// </summary>
        private PillButton HotkeyButton(EventHandler onClick)
        {
            PillButton b = new PillButton("Alt+W", 30);
            b.AutoWidth = false; b.Width = 170; b.Subtle = true; b.DrawBorder = true;
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// Starting value only. BuildBody resets it to 30 below the intro line before adding rows.
        /// </summary>
        private int y = 10;
        /// <summary>
        /// Actions that copy the current s into their controls. RefreshAll runs them in the order
        /// they were added.
        /// </summary>
        private List<Action> refreshers = new List<Action>();

        /// <summary>
        /// Adds 8 px of space, a bold heading and a 1 px divider. The divider sits 6 px above the
        /// next row, because y has already advanced by 26.
        /// </summary>
        private void Section(string title)
        {
            y += 8;
            Label l = UI.Text(title, 9f, P.Accent, true);
            l.Font = new Font("微软雅黑", 9f, FontStyle.Bold, GraphicsUnit.Point);
            l.Location = new Point(30, y);
            body.Controls.Add(l);
            y += 26;
            Panel line = new Panel(); line.BackColor = P.Border; line.SetBounds(30, y - 6, 730, 1);
            body.Controls.Add(line);
        }

        /// <summary>
        /// Moves the control to the row position (152, y), adds a caption to its left 4 px lower to
        /// center it, and advances y by the given height.
        /// </summary>
        private void AddRow(string label, Control ctrl, int height)
        {
            ctrl.Location = new Point(152, y);
            body.Controls.Add(ctrl);
            body.Controls.Add(LabelAt(label, 30, y + 4));
            y += height;
        }

        /// <summary>
        /// Slider with a value label to its right and an optional hint underneath. get and set read
        /// and write s, and display formats the number for the label.
        /// </summary>
        private void AddSliderRow(string label, int min, int max, Func<int> get, Action<int> set, Func<int, string> display, string hint)
        {
            int top = y;
            Slider sl = new Slider();
            // The stored value is clamped into range for display only. For example, a stored 300
            // on a 40–260 slider shows 260, and s changes only if the slider later raises
            // ValueChanged.
            sl.Minimum = min; sl.Maximum = max; sl.Value = Math.Max(min, Math.Min(max, get()));
            sl.SetBounds(152, top, 300, 30);
            Label value = UI.Text(display(sl.Value), 8.5f, P.Muted);
            value.AutoSize = false; value.SetBounds(460, top + 5, 120, 22);
            value.TextAlign = ContentAlignment.MiddleLeft;
            Label hintLabel = null;
            if (!string.IsNullOrEmpty(hint))
            {
                hintLabel = UI.Text(hint, 7.8f, P.Muted);
                hintLabel.AutoSize = false; hintLabel.SetBounds(152, top + 26, 460, 16);
            }
            // Every movement writes straight to s. There is no separate apply step before Save.
            sl.ValueChanged += delegate { set(sl.Value); value.Text = display(sl.Value); };
            refreshers.Add(delegate
            {
                int cur = Math.Max(min, Math.Min(max, get()));
                // Assigns only when the value differs, so refreshing does not raise ValueChanged
                // and write the same value back.
                if (sl.Value != cur) sl.Value = cur;
                value.Text = display(cur);
            });
            body.Controls.Add(sl); body.Controls.Add(value);
            if (hintLabel != null) body.Controls.Add(hintLabel);
            body.Controls.Add(LabelAt(label, 30, top + 5));
            // A row with a hint takes 48 px, a row without one takes 40 px.
            y += hintLabel != null ? 48 : 40;
        }

        private void AddWheelModeRow()
        {
            FlowLayoutPanel flow = new FlowLayoutPanel();
            flow.AutoSize = false; flow.BackColor = P.Bg; flow.WrapContents = false;
            flow.SetBounds(152, y, 600, 34);
            string[] modes = { "顺滑", "逐行", "整页" };
            for (int i = 0; i < modes.Length; i++)
            {
                // Copies the loop index so each button's click stores its own mode (0, 1 or 2) and
                // not the loop's final value.
                int mode = i;
                PillButton b = new PillButton(modes[i], 30);
                b.AutoWidth = false; b.Width = 76; b.Subtle = true; b.DrawBorder = true;
                b.Margin = new Padding(0, 0, 8, 0);
                b.Click += delegate { s.WheelMode = mode; RefreshWheelModeButtons(flow); };
                flow.Controls.Add(b);
            }
            refreshers.Add(delegate { RefreshWheelModeButtons(flow); });
            RefreshWheelModeButtons(flow);
            AddRow("滚轮方式", flow, 40);
        }

        /// <summary>
        /// Checks button i when WheelMode equals i. At most three buttons are examined, and each is
        /// repainted only when its checked state changes.
        /// </summary>
        private void RefreshWheelModeButtons(Control flow)
        {
            for (int i = 0; i < 3 && i < flow.Controls.Count; i++)
            {
                PillButton b = flow.Controls[i] as PillButton;
                if (b != null)
                {
                    bool c = s.WheelMode == i;
                    if (b.Checked != c) { b.Checked = c; b.Invalidate(); }
                }
            }
        }

        /// <summary>
        /// Swatch, a "pick color" button and one extra action. For background the action samples a
        /// color from the screen; for text it picks an automatic contrasting color.
        /// </summary>
        private void AddColorRow(bool background)
        {
            FlowLayoutPanel row = new FlowLayoutPanel();
            row.AutoSize = false; row.BackColor = P.Bg; row.WrapContents = false;
            row.SetBounds(152, y, 600, 34);
            Panel sw = new Panel();
            sw.Size = new Size(28, 28);
            sw.Margin = new Padding(0, 2, 8, 0);
            sw.BorderStyle = BorderStyle.FixedSingle;
            row.Controls.Add(sw);
            if (background) swatchBg = sw; else swatchFg = sw;

            PillButton pick = new PillButton("选择颜色…", 30);
            pick.AutoWidth = false; pick.Width = 98; pick.Subtle = true; pick.DrawBorder = true;
            pick.Margin = new Padding(0, 0, 8, 0);
            pick.Click += delegate
            {
                // Custom colors are stored as ARGB ints and turned back into Color for the
                // dialog's starting value.
                Color start = Color.FromArgb(background ? s.CustomBg : s.CustomFg);
                Color c = PickColor(start);
                if (c != Color.Empty) SetCustomColor(background, c);
            };
            row.Controls.Add(pick);

            PillButton extra = new PillButton(background ? "屏幕取色" : "自动反色", 30);
            extra.AutoWidth = false; extra.Width = 90; extra.Subtle = true; extra.DrawBorder = true;
            extra.Margin = new Padding(0, 0, 8, 0);
            if (background)
                extra.Click += delegate
                {
                    Color? c = ScreenPicker.Pick(this, Owner);
                    if (c.HasValue) SetCustomColor(true, c.Value);
                };
            else
                extra.Click += delegate
                {
                    Color bg = Color.FromArgb(s.CustomBg);
                    // Rec. 601 brightness of the background, 0–255. White gives 255, which is
                    // above 140, so the text becomes dark gray 0x1E1E1E; a background like
                    // 0x1E1E1E gives 30, so the text becomes white.
                    int luma = (bg.R * 299 + bg.G * 587 + bg.B * 114) / 1000;
                    SetCustomColor(false, luma > 140 ? Color.FromArgb(0x1e, 0x1e, 0x1e) : Color.White);
                };
            row.Controls.Add(extra);
            AddRow(background ? "背景色" : "文字色", row, 40);
        }

        /// <summary>
        /// Preset button that sets both custom colors, turns custom colors on and sets compact
        /// opacity to 100.
        /// </summary>
        private void AddColorPreset(FlowLayoutPanel flow, string name, int bg, int fg)
        {
            PillButton b = new PillButton(name, 30);
            b.AutoWidth = false; b.Width = 86; b.Subtle = true; b.DrawBorder = true;
            b.Margin = new Padding(0, 0, 8, 0);
            b.Click += delegate
            {
                // Rgb forces alpha to 255, so the stored preset colors are always opaque.
                s.CustomBg = Rgb(bg).ToArgb();
                s.CustomFg = Rgb(fg).ToArgb();
                s.CustomColors = true;
                s.CompactOpacity = 100;
                RefreshColorSwatches(); RefreshAll();
            };
            flow.Controls.Add(b);
        }

        /// <summary>
        /// Every color change made in code goes through here. It turns custom colors on, clears
        /// AutoTransparentColor, sets compact opacity to 100, then refreshes all rows.
        /// </summary>
        private void SetCustomColor(bool background, Color c)
        {
            if (background) s.CustomBg = c.ToArgb(); else s.CustomFg = c.ToArgb();
            s.CustomColors = true;
            s.AutoTransparentColor = false;
            s.CompactOpacity = 100;
            RefreshColorSwatches(); RefreshAll();
        }

        private Label fontLabel, captureHint;
        private PillButton captureButton;
        private Panel swatchBg, swatchFg;

        /// <summary>
        /// Shows face, size and bold for the font set that Compact selects. Sizes are formatted
        /// with at most one decimal, so 10.5 shows as "10.5" and 12.0 as "12".
        /// </summary>
        private void RefreshFontLabel()
        {
            if (fontLabel == null) return;
            float size = s.Compact ? s.CompactFontSize : s.FontSize;
            fontLabel.Text = (s.Compact ? s.CompactFontName : s.FontName) + " · " + size.ToString("0.#") + " pt"
                           + (s.FontBold ? " · 粗体" : "");
        }

        /// <summary>
        /// Null checks cover calls made before both color rows exist.
        /// </summary>
        private void RefreshColorSwatches()
        {
            if (swatchBg != null) swatchBg.BackColor = Color.FromArgb(s.CustomBg);
            if (swatchFg != null) swatchFg.BackColor = Color.FromArgb(s.CustomFg);
        }

        /// <summary>
        /// Returns Color.Empty when the dialog is cancelled. Callers treat that as "no change".
        /// </summary>
        private Color PickColor(Color start)
        {
            using (ColorDialog dlg = new ColorDialog())
            {
                dlg.FullOpen = true;
                dlg.Color = start;
                if (dlg.ShowDialog(this) == DialogResult.OK) return dlg.Color;
            }
            return Color.Empty;
        }

        /// <summary>
        /// Splits 0xRRGGBB into its channels with alpha 255. For example, 0x1E1E1E gives (255, 30,
        /// 30, 30).
        /// </summary>
        private static Color Rgb(int v) { return Color.FromArgb(255, (v >> 16) & 0xff, (v >> 8) & 0xff, v & 0xff); }

        /// <summary>
        /// Four preset sizes plus a custom entry. Picking any size also switches the compact window
        /// on.
        /// </summary>
        private void AddSizeRow()
        {
            FlowLayoutPanel flow = new FlowLayoutPanel();
            flow.AutoSize = false; flow.BackColor = P.Bg; flow.WrapContents = false;
            flow.SetBounds(152, y, 600, 34);
            // RefreshSizeButtons keeps its own copy of these arrays. Both must list the same sizes
            // in the same order for the checked button to match.
            int[] ws = { 280, 320, 420, 540 }; int[] hs = { 160, 200, 280, 340 };
            for (int i = 0; i < 4; i++)
            {
                int w = ws[i], h = hs[i];
                PillButton b = new PillButton(w + "×" + h, 30);
                b.AutoWidth = false; b.Width = 92; b.Subtle = true; b.DrawBorder = true;
                b.Margin = new Padding(0, 0, 8, 0);
                b.Click += delegate { s.CompactW = w; s.CompactH = h; s.Compact = true; RefreshAll(); };
                flow.Controls.Add(b);
            }
            PillButton custom = new PillButton("自定义…", 30);
            custom.AutoWidth = false; custom.Width = 92; custom.Subtle = true; custom.DrawBorder = true;
            custom.Margin = new Padding(0, 0, 8, 0);
            custom.Click += delegate
            {
                // A null answer means the prompt was cancelled, and nothing changes.
                string input = PromptDialog.Ask(this, "小窗尺寸", "输入宽 × 高，例如 420x280", s.CompactW + "x" + s.CompactH);
                if (input == null) return;
                // Accepts "420x280", "420 X 280" or "420×280". The input is lower-cased, × becomes
                // x, and spaces are removed before splitting. Anything that does not give exactly
                // two integers is ignored.
                string[] parts = input.ToLowerInvariant().Replace("×", "x").Replace(" ", "").Split('x');
                int nw, nh;
                if (parts.Length == 2 && int.TryParse(parts[0], out nw) && int.TryParse(parts[1], out nh))
                {
                    // Clamps to 280–1400 wide and 160–1000 high. For example, "2000x100" is stored
                    // as 1400×160.
                    s.CompactW = Math.Max(280, Math.Min(1400, nw));
                    s.CompactH = Math.Max(160, Math.Min(1000, nh));
                    s.Compact = true;
                    RefreshAll();
                }
            };
            flow.Controls.Add(custom);
            refreshers.Add(delegate { RefreshSizeButtons(flow); });
            RefreshSizeButtons(flow);
            AddRow("小窗尺寸", flow, 40);
        }

        /// <summary>
        /// Checks the preset whose width and height both equal the stored size. The custom button
        /// sits at index 4, outside the loop, so it is never checked.
        /// </summary>
        private void RefreshSizeButtons(Control flow)
        {
            int[] ws = { 280, 320, 420, 540 }, hs = { 160, 200, 280, 340 };
            for (int i = 0; i < ws.Length && i < flow.Controls.Count; i++)
            {
                PillButton b = flow.Controls[i] as PillButton;
                if (b != null)
                {
                    bool c = s.CompactW == ws[i] && s.CompactH == hs[i];
                    if (b.Checked != c) { b.Checked = c; b.Invalidate(); }
                }
            }
        }

        /// <summary>
        /// On/off switch with an optional hint line below. get and set read and write s.
        /// </summary>
        private void AddToggleRow(string label, Func<bool> get, Action<bool> set, string hint)
        {
            int top = y;
            ToggleSwitch t = new ToggleSwitch();
            t.SetBounds(152, top + 3, 46, 26);
            t.Checked = get();
            // Fires for user clicks and also for assignments made by the refresher. The refresher
            // then writes back the value that get just returned.
            t.CheckedChanged += delegate { set(t.Checked); };
            refreshers.Add(delegate { t.Checked = get(); });
            Label l = null;
            if (!string.IsNullOrEmpty(hint))
            {
                l = UI.Text(hint, 7.8f, P.Muted);
                l.AutoSize = false; l.SetBounds(152, top + 32, 610, 16);
            }
            body.Controls.Add(t);
            if (l != null) body.Controls.Add(l);
            body.Controls.Add(LabelAt(label, 30, top + 6));
            // A row with a hint takes 54 px, a row without one takes 40 px.
            y += l != null ? 54 : 40;
        }

        /// <summary>
        /// Checks the button whose palette Id equals s.Theme. It relies on the buttons and
        /// Palette.All being in the same order.
        /// </summary>
        private void RefreshThemeButtons(Control parent)
        {
            for (int i = 0; i < parent.Controls.Count && i < Palette.All.Length; i++)
            {
                PillButton b = parent.Controls[i] as PillButton;
                if (b != null)
                {
                    bool c = Palette.All[i].Id == s.Theme;
                    if (b.Checked != c) { b.Checked = c; b.Invalidate(); }
                }
            }
        }

        private void RefreshAll()
        {
            // Each refresher runs in its own try, so one that throws does not stop the rest from
            // updating.
            foreach (Action a in refreshers) { try { a(); } catch { } }
        }

        // ------------------------------------------------------------------ 底部
        private void BuildFooter()
        {
            // Starting bounds are temporary. LayoutFooter moves the footer to the bottom of
            // Content as soon as the constructor calls it.
            footer = new Panel();
            footer.BackColor = P.Bg;
            footer.SetBounds(0, 604, 800, 66);
            footer.Paint += delegate(object sender, PaintEventArgs e)
            {
                using (Pen pen = new Pen(P.Border))
                    e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
            };
            Content.Controls.Add(footer);

            PillButton reset = new PillButton("恢复默认", 36);
            reset.Subtle = true; reset.DrawBorder = true; reset.AutoWidth = false;
            reset.SetBounds(24, 16, 92, 36);
            reset.Click += delegate
            {
                // Replaces the working copy with fresh defaults. The version is kept but never
                // goes below 6. Nothing is saved until Done is clicked.
                int ver = s.Version;
                s = new AppSettings();
                s.Version = Math.Max(6, ver);
                s.Normalize();
                RefreshAll();
                captureHint.Text = "已恢复默认设置，点击「完成」保存。";
            };
            footer.Controls.Add(reset);

            PillButton cancel = new PillButton("取消", 36);
            cancel.Subtle = true; cancel.DrawBorder = true; cancel.AutoWidth = false;
            cancel.SetBounds(600, 16, 80, 36);
            // Leaves Result null, so the caller keeps its original settings.
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            footer.Controls.Add(cancel);

            PillButton save = new PillButton("完成", 36);
            save.Accent = true; save.AutoWidth = false;
            save.SetBounds(690, 16, 88, 36);
            save.Click += delegate { Save(); };
            footer.Controls.Add(save);
        }

        /// <summary>
        /// Puts the footer in the bottom 66 px and gives the body everything above it. The early
        /// return covers calls made before the footer exists.
        /// </summary>
        private void LayoutFooter()
        {
            if (footer == null || Content == null) return;
            footer.SetBounds(0, Content.ClientSize.Height - 66, Content.ClientSize.Width, 66);
            body.SetBounds(0, 0, Content.ClientSize.Width, Content.ClientSize.Height - 66);
            foreach (Control c in footer.Controls)
            {
                PillButton btn = c as PillButton;
                if (btn == null) continue;
                // Done and Cancel are found by their captions and kept at fixed offsets from the
                // right edge. Reset stays at its left position.
                if (btn.Text == "完成") btn.Left = footer.Width - 102;
                else if (btn.Text == "取消") btn.Left = footer.Width - 190;
            }
        }

        // ------------------------------------------------------------------ 快捷键捕获
        private void StartCapture(string kind, PillButton b)
        {
            // Remembers what is being captured and which button to un-highlight when capture ends.
            // The form takes focus so the next key press reaches SettingsKeyDown.
            captureKind = kind;
            captureButton = b;
            b.Checked = true; b.Invalidate();
            captureHint.Text = "请按下新的组合键…（Esc 取消）";
            captureHint.ForeColor = P.Accent;
            SuppressEscape = true;
            Focus();
        }

        /// <summary>
        /// Outside a capture, keys pass through untouched. During a capture every key press is
        /// consumed here.
        /// </summary>
        private void SettingsKeyDown(object sender, KeyEventArgs e)
        {
            if (captureKind == null) return;
            e.SuppressKeyPress = true;
            e.Handled = true;
            if (e.KeyCode == Keys.Escape) { EndCapture(false); return; }
            // A bare modifier key or Win key does not end the capture. The handler waits for the
            // non-modifier key of the combination.
            if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.Menu
                || e.KeyCode == Keys.LWin || e.KeyCode == Keys.RWin || e.KeyCode == Keys.None) return;
            // Translates the held modifiers into the flags used by Win, so Ctrl+Alt+K gives
            // MOD_CONTROL | MOD_ALT together with Keys.K.
            int mods = 0;
            if (e.Control) mods |= Win.MOD_CONTROL;
            if (e.Alt) mods |= Win.MOD_ALT;
            if (e.Shift) mods |= Win.MOD_SHIFT;
            // A key with no Ctrl, Alt or Shift is rejected. Capture stays active so the user can
            // try again.
            if (mods == 0) { captureHint.Text = "快捷键必须包含 Ctrl / Alt / Shift 中的至少一个。"; return; }
            string desc = Hotkeys.Describe(mods, e.KeyCode);
            // Any kind other than "boss" or "disguise" writes the exit hotkey.
            if (captureKind == "boss") s.BossHotkey = desc;
            else if (captureKind == "disguise") s.DisguiseHotkey = desc;
            else s.ExitHotkey = desc;
            EndCapture(true);
        }

        /// <summary>
        /// Ends capture mode after success or Esc. It clears the button highlight and restores the
        /// hint, and the button texts are reloaded from s.
        /// </summary>
        private void EndCapture(bool ok)
        {
            if (captureButton != null) { captureButton.Checked = false; captureButton.Invalidate(); }
            captureKind = null;
            SuppressEscape = false;
            captureHint.ForeColor = P.Muted;
            captureHint.Text = ok ? "已设置，点击「完成」保存。" : "点击按钮后按下新的组合键，Esc 取消。";
            if (btnBoss != null) btnBoss.Text = s.BossHotkey;
            if (btnDisguise != null) btnDisguise.Text = s.DisguiseHotkey;
            if (btnExit != null) btnExit.Text = s.ExitHotkey;
        }

        private PillButton btnBoss, btnDisguise, btnExit;

        /// <summary>
        /// Normalizes the copy, then rejects it when any hotkey fails to parse or two hotkeys are
        /// the same. On rejection the dialog stays open with a red hint.
        /// </summary>
        private void Save()
        {
            s.Normalize();
            // 校验快捷键能否配出有效组合键
            int mods; Keys key;
            // mods and key are only needed for the parse check here; their values are discarded.
            if (!Hotkeys.TryParse(s.BossHotkey, out mods, out key) ||
                !Hotkeys.TryParse(s.DisguiseHotkey, out mods, out key) ||
                !Hotkeys.TryParse(s.ExitHotkey, out mods, out key))
            {
                captureHint.Text = "快捷键格式有误，请重新设置。";
                captureHint.ForeColor = Color.FromArgb(220, 100, 80);
                return;
            }
            // Compares the stored description strings exactly, so two hotkeys count as duplicates
            // only when their text is identical.
            if (s.BossHotkey == s.DisguiseHotkey || s.BossHotkey == s.ExitHotkey || s.DisguiseHotkey == s.ExitHotkey)
            {
                captureHint.Text = "三个快捷键不能重复，请修改。";
                captureHint.ForeColor = Color.FromArgb(220, 100, 80);
                return;
            }
            // Result is set only after both checks pass, so a caller that sees OK always gets a
            // copy that passed validation.
            Result = s;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
