/*
 * Runs a vocabulary drill in a dialog. It switches the global palette to white while open and
 * restores it on close. The constructor builds the controls, then LoadBanks fills the bank combo
 * and calls SelectBank, which builds a round queue and shows the first word through ShowCurrent.
 * Reveal shows the meaning and enables the answer buttons, and Answer records the result, saves
 * progress and advances qi. The fields bank, queue, qi and revealed carry the round state between
 * these methods, and ProcessCmdKey maps Space, 1, 2 and Enter onto the same calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EldaBex {
public class StudyForm : ThemedDialog {
    /// <summary>
    /// Persisted progress records keyed by bank name and word; Status is read as 0 or no record for
    /// new, 1 for marked unknown, and 2 for known.
    /// </summary>
    StudyData data;
    List<StudyBank> banks;
    StudyBank bank;
    /// <summary>
    /// The current round's words; qi indexes the word on screen, and qi == queue.Count means the
    /// round is finished.
    /// </summary>
    List<StudyWord> queue;
    int qi;
    /// <summary>
    /// Answer refuses to record until this is true, so a word must be revealed before it can be
    /// judged.
    /// </summary>
    bool revealed;
    /// <summary>
    /// Set while LoadBanks repopulates the combo, so the SelectedIndexChanged handler does not call
    /// SelectBank mid-update.
    /// </summary>
    bool loadingCombo;
    Palette oldPalette;
    internal MainForm Main;
    /// <summary>
    /// When set, OnHandleCreated skips the screen-capture exclusion.
    /// </summary>
    internal static bool PreviewMode;
    ComboBox combo;
    Label progress, word, phonetic, meaning, example, status, today, title, desc, footerNote;
    PillButton show, know, unknown, import, reset, order, topBack, floating;
    Panel card;
    Label[] tabs;

    StudyData Data { get { return data; } }

    public StudyForm() : base("学习板块", 860, 620) {
        // Save the caller's palette before switching to white; p is read after the switch, so
        // every colour below comes from the white palette.
        oldPalette = Palette.Current;
        Palette.Current = Palette.Get("white");
        var p = Palette.Current;
        BackColor = p.Bg; Header.BackColor = p.Bg; Content.BackColor = p.Bg;
        TitleText.ForeColor = p.Fg;
        // Restores the saved palette and asks the main form to reapply its settings; Main is
        // preferred, with Owner cast to MainForm as the fallback.
        FormClosed += delegate {
            Palette.Current = oldPalette;
            var mainForm = Main ?? Owner as MainForm;
            if (mainForm != null) mainForm.ApplySettings();
        };
        data = Store.LoadStudy();
        banks = StudyBank.LoadAll();

        var titleMain = UI.Text("学习", 18, p.Fg, true);
        titleMain.Font = new Font("微软雅黑", 18f, FontStyle.Bold);
        titleMain.SetBounds(24, 10, 120, 34);
        Content.Controls.Add(titleMain);
        string[] tabNames = { "背单词", "听力", "阅读", "语法", "错词复习" };
        this.tabs = new Label[tabNames.Length];
        for (int i = 0; i < tabNames.Length; i++) {
            string tab = tabNames[i];
            var l = UI.Text(tab, 9.5f, i == 0 ? p.Accent : p.Muted, i == 0);
            l.AutoSize = false;
            l.TextAlign = ContentAlignment.MiddleCenter;
            l.Cursor = Cursors.Hand;
            // The closure captures the per-iteration local tab rather than i, so each label
            // reports its own name; only the first tab does nothing on click.
            l.Click += delegate {
                if (tab != "背单词")
                    MessageBox.Show(this, "「" + tab + "」正在规划中。\n先把背单词做好，后续会作为学习板块里的独立子板块加入。",
                        "学习板块", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            Content.Controls.Add(l);
            this.tabs[i] = l;
        }
        topBack = new PillButton("← 娱乐", 30); topBack.Subtle = true; topBack.DrawBorder = true; topBack.AutoWidth = false; topBack.Accent = true;
        topBack.Click += delegate { Close(); };
        Content.Controls.Add(topBack);
        floating = new PillButton("摸鱼浮窗", 30); floating.Subtle = true; floating.DrawBorder = true; floating.AutoWidth = false;
        floating.Click += delegate { OpenOverlay(); };
        Content.Controls.Add(floating);

        title = UI.Text("背单词", 17, p.Fg, true); title.Font = new Font("微软雅黑", 17f, FontStyle.Bold);
        Content.Controls.Add(title);
        desc = UI.Text("考研英语核心词库 · 本地学习 · 不联网 · 单独保存进度", 9f, p.Muted); desc.AutoSize = false; desc.AutoEllipsis = true;
        Content.Controls.Add(desc);

        combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
        combo.BackColor = p.Panel; combo.ForeColor = p.Fg; combo.Font = new Font("微软雅黑", 9.5f);
        combo.SelectedIndexChanged += delegate { if (!loadingCombo) SelectBank(combo.SelectedIndex); };
        Content.Controls.Add(combo);
        import = new PillButton("导入词库…", 30); import.Subtle = true; import.DrawBorder = true; import.AutoWidth = false;
        import.Click += delegate { ImportBank(); }; Content.Controls.Add(import);
        reset = new PillButton("重置进度", 30); reset.Subtle = true; reset.DrawBorder = true; reset.AutoWidth = false;
        reset.Click += delegate { ResetBank(); }; Content.Controls.Add(reset);
        // The initial caption reflects the saved RandomOrder flag; ToggleOrder keeps it in sync
        // afterwards.
        order = new PillButton(data.RandomOrder ? "乱序" : "顺序", 30); order.Subtle = true; order.DrawBorder = true; order.AutoWidth = false;
        order.Click += delegate { ToggleOrder(); }; Content.Controls.Add(order);

        progress = UI.Text("", 9f, p.Muted); progress.AutoSize = false; progress.AutoEllipsis = true;
        Content.Controls.Add(progress);
        card = new Panel { BackColor = p.Panel, BorderStyle = BorderStyle.FixedSingle };
        Content.Controls.Add(card);
        status = UI.Text("", 8.5f, p.Muted); status.AutoSize = false; card.Controls.Add(status);
        word = UI.Text("", 34, p.Fg, true); word.Font = new Font("微软雅黑", 34f, FontStyle.Bold);
        word.AutoSize = false; word.TextAlign = ContentAlignment.MiddleCenter; card.Controls.Add(word);
        phonetic = UI.Text("", 12f, p.Muted); phonetic.AutoSize = false; phonetic.TextAlign = ContentAlignment.MiddleCenter; card.Controls.Add(phonetic);
        meaning = UI.Text("点击「显示释义」开始", 13f, p.Fg); meaning.AutoSize = false; meaning.TextAlign = ContentAlignment.MiddleCenter; card.Controls.Add(meaning);
        example = UI.Text("", 9f, p.Muted); example.AutoSize = false; example.TextAlign = ContentAlignment.MiddleCenter; card.Controls.Add(example);

        show = new PillButton("显示释义  空格", 34); show.Accent = true; show.AutoWidth = false; show.Click += delegate { Reveal(); };
        unknown = new PillButton("不认识  1", 34); unknown.Subtle = true; unknown.DrawBorder = true; unknown.AutoWidth = false;
        unknown.Click += delegate { Answer(false); };
        know = new PillButton("认识  2", 34); know.Accent = true; know.AutoWidth = false; know.Click += delegate { Answer(true); };
        Content.Controls.Add(show); Content.Controls.Add(unknown); Content.Controls.Add(know);

        today = UI.Text("", 9f, p.Muted); today.AutoSize = false; today.AutoEllipsis = true;
        Content.Controls.Add(today);
        footerNote = UI.Text("下一阶段：听力、阅读、语法、错词复习，会作为独立板块加入。", 8.5f,
            Color.FromArgb(120, p.Muted)); footerNote.AutoSize = false; footerNote.AutoEllipsis = true;
        Content.Controls.Add(footerNote);
        // Called only after every card label and button exists, because SelectBank ends in
        // ShowCurrent, which writes to all of them.
        LoadBanks();
        Content.Resize += delegate { LayoutStudy(); };
        LayoutStudy();
    }
    void LayoutStudy() {
        // Returns early while the fields are still null, for example if a resize arrives before
        // the constructor has built them.
        if (Content == null || combo == null || card == null) return;
        int w = Content.ClientSize.Width, h = Content.ClientSize.Height;
        // Below 300×260 the previous bounds are kept rather than laid out into negative sizes.
        if (w < 300 || h < 260) return;
        // The top-right buttons are placed from the right edge leftwards: topBack sits 16 px from
        // the edge, and floating sits 4 px to its left.
        int right = w - 16; topBack.SetBounds(right - 96, 10, 96, 30);  right -= 100;
        floating.SetBounds(right - 104, 10, 104, 30);
        // Tabs start at x=150 and must end before limit. At w=860, floating starts at 640, so
        // limit is 628 and all five tabs fit, the last ending at 508.
        int limit = floating.Left - 12; int x = 150;
        for (int i = 0; i < tabs.Length; i++) {
            int tabW = i == 0 ? 66 : (i == tabs.Length - 1 ? 84 : 64);
            bool visible = x + tabW <= limit;
            // The first tab stays visible even when it does not fit, but then keeps its earlier
            // bounds.
            tabs[i].Visible = visible || i == 0;
            if (visible) { tabs[i].SetBounds(x, 16, tabW, 24); x += tabW + 4; }
        }

        title.SetBounds(24, 50, 300, 28);
        desc.SetBounds(24, 80, w - 48, 20);
        // Combo width is clamped to 180..250: w=860 gives 470, so 250; w=500 gives 110, so 180.
        int comboW = Math.Max(180, Math.Min(250, w - 390));
        combo.SetBounds(24, 106, comboW, 28);
        import.SetBounds(combo.Right + 8, 105, 104, 30);
        reset.SetBounds(import.Right + 8, 105, 92, 30);
        order.SetBounds(reset.Right + 8, 105, 80, 30);
        progress.SetBounds(24, 138, Math.Max(200, w - 48), 20);

        int top = 166;
        // The card takes the remaining height, leaving 106 px below it for the button row, today
        // line and footer, with a minimum of 180.
        int cardH = Math.Max(180, h - top - 106);
        card.SetBounds(24, top, w - 48, cardH);
        int cw = card.ClientSize.Width, ch = card.ClientSize.Height;
        status.SetBounds(24, 12, Math.Max(80, cw - 48), 20);
        word.SetBounds(24, 42, Math.Max(120, cw - 48), 58);
        phonetic.SetBounds(24, 102, Math.Max(120, cw - 48), 24);
        // The meaning label fills the card height between the phonetic line and the example, which
        // is anchored 64 px above the card bottom but never above y=160.
        meaning.SetBounds(36, 136, Math.Max(120, cw - 72), Math.Max(40, ch - 212));
        example.SetBounds(36, Math.Max(160, ch - 64), Math.Max(120, cw - 72), 54);

        // The button row is 130+12+100+12+100 = 354 px wide and is centred under the card; on a
        // narrow card it starts at the card's left edge.
        int actionW = 354, actionX = card.Left + Math.Max(0, (card.Width - actionW) / 2), actionY = card.Bottom + 14;
        show.SetBounds(actionX, actionY, 130, 34);
        unknown.SetBounds(actionX + 142, actionY, 100, 34);
        know.SetBounds(actionX + 254, actionY, 100, 34);
        today.SetBounds(24, actionY + 46, w - 48, 22);
        footerNote.SetBounds(24, actionY + 70, w - 48, 20);
        // The footer is hidden when its bottom edge, at actionY+90, would fall outside the content
        // area.
        footerNote.Visible = actionY + 90 <= h;
    }
    protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutStudy(); }

    /// <summary>
    /// While the combo has focus, keys pass through so it keeps its own keyboard handling.
    /// Otherwise the handled keys return true, so Space does not also click a focused button.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        if (ActiveControl != combo && combo != null) {
            if (keyData == Keys.Space) {
                if (bank == null) return true;
                // Space at the end of a round starts a new one by reselecting the current bank;
                // once a word is revealed, Space does nothing.
                if (qi >= queue.Count) SelectBank(combo.SelectedIndex);
                else if (!revealed) Reveal();
                return true;
            } else if (keyData == Keys.D1 || keyData == Keys.NumPad1) {
                // Answer checks for no bank, a finished round and an unrevealed word itself, so
                // the digit keys need no guards here.
                Answer(false); return true;
            } else if (keyData == Keys.D2 || keyData == Keys.NumPad2) {
                Answer(true); return true;
            } else if (keyData == Keys.Return) {
                if (bank != null && qi < queue.Count && !revealed) Reveal();
                return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        try {
            // Setting the tool-window style and clearing the app-window style keeps this dialog
            // off the taskbar.
            int ex = Native.GetWindowLong(Handle, Native.GWL_EXSTYLE);
            ex |= Native.WS_EX_TOOLWINDOW; ex &= ~Native.WS_EX_APPWINDOW;
            Native.SetWindowLong(Handle, Native.GWL_EXSTYLE, ex);
            // The flags keep size, position and z-order and skip activation; frame-changed makes
            // Windows apply the changed extended style now.
            Native.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_FRAMECHANGED);
            // This affinity excludes the window from screen capture. PreviewMode skips it so that
            // preview captures still show the window. Errors from any of these native calls are
            // swallowed, so the window opens either way.
            if (!PreviewMode && Store.LoadSettings().CaptureProtect)
                Native.SetWindowDisplayAffinity(Handle, Native.WDA_EXCLUDEFROMCAPTURE);
        } catch { }
    }

    /// <summary>
    /// Hands off to the main form's overlay and then closes this dialog; without a main form,
    /// nothing happens.
    /// </summary>
    void OpenOverlay() {
        var mainForm = Main ?? Owner as MainForm;
        if (mainForm == null) return;
        mainForm.ShowStudyOverlay();
        Close();
    }

    /// <summary>
    /// The selection becomes the last bank whose name matches CurrentBank case-insensitively, else
    /// index 0. SelectBank is then called directly, so it runs even when the index did not change.
    /// </summary>
    void LoadBanks() {
        loadingCombo = true;
        combo.Items.Clear();
        foreach (var b in banks) combo.Items.Add(b.Name + "  (" + b.Words.Count + " 词)");
        int idx = 0;
        for (int i = 0; i < banks.Count; i++)
            if (string.Equals(banks[i].Name, data.CurrentBank, StringComparison.OrdinalIgnoreCase)) idx = i;
        if (combo.Items.Count > 0) combo.SelectedIndex = idx;
        loadingCombo = false;
        if (combo.Items.Count > 0) SelectBank(idx);
    }

    void SelectBank(int index) {
        // A combo index of -1, meaning no selection, lands here and is ignored.
        if (index < 0 || index >= banks.Count) return;
        bank = banks[index];
        data.CurrentBank = bank.Name;
        Store.SaveStudy(data);
        // The queue takes words with no record or a status other than 2, which means new words and
        // words marked unknown.
        queue = new List<StudyWord>();
        // 没学过的和之前标记「不认识」的（复习）进入队列，掌握了的跳过
        foreach (var w in bank.Words) {
            var rec = data.Find(bank.Name, w.Word);
            if (rec == null || rec.Status != 2) queue.Add(w);
        }
        // If every word is already known, the whole bank is queued, so a mastered bank still gives
        // a full round.
        if (queue.Count == 0) queue = new List<StudyWord>(bank.Words);
        if (data.RandomOrder) Shuffle(queue);
        qi = 0;
        ShowCurrent();
    }
    /// <summary>
    /// Fisher–Yates shuffle in place: each position from the end swaps with a random index at or
    /// below it.
    /// </summary>
    static void Shuffle(List<StudyWord> list) {
        var rnd = new Random();
        for (int i = list.Count - 1; i > 0; i--) { int j = rnd.Next(i + 1); var t = list[i]; list[i] = list[j]; list[j] = t; }
    }
    void ToggleOrder() {
        data.RandomOrder = !data.RandomOrder; Store.SaveStudy(data);
        if (order != null) order.Text = data.RandomOrder ? "乱序" : "顺序";
        // Reloading restarts the round at qi 0 in the new order, so progress within the current
        // round is dropped; the saved records are kept.
        LoadBanks();
    }
    void ShowCurrent() {
        if (bank == null) {
            word.Text = "没有词库"; status.Text = ""; meaning.Text = "请先导入一个词库。";
            show.Enabled = false; know.Enabled = false; unknown.Enabled = false; return;
        }
        if (qi >= queue.Count) {
            status.Text = "本轮完成"; word.Text = "✓"; phonetic.Text = "";
            meaning.Text = "本词库这一轮已经过完，可以再来一轮，或导入新的词库。";
            // At the end of a round, the show button becomes "再来一轮" and stays enabled, while both
            // answer buttons are disabled until Reveal restarts the round.
            example.Text = ""; revealed = true;
            show.Text = "再来一轮  空格"; show.Enabled = true; know.Enabled = false; unknown.Enabled = false;
            UpdateStats(); return;
        }
        var w = queue[qi];
        var rec = data.Find(bank.Name, w.Word);
        // The label falls to "已掌握" for any status other than null, 0 or 1, which happens for known
        // words requeued after the whole bank was mastered.
        status.Text = rec == null || rec.Status == 0 ? "新词" : (rec.Status == 1 ? "复习 · 之前标记过不认识" : "已掌握");
        word.Text = w.Word;
        phonetic.Text = w.Phonetic;
        meaning.Text = "按空格或点「显示释义」开始"; example.Text = "";
        revealed = false;
        show.Text = "显示释义  空格"; show.Enabled = true; know.Enabled = false; unknown.Enabled = false;
        UpdateStats();
    }
    void Reveal() {
        if (bank == null) return;
        // At the end of a round, the show button and Space both land here and start a fresh round
        // for the selected bank.
        if (qi >= queue.Count) { SelectBank(combo.SelectedIndex); return; }
        if (revealed) return;
        var w = queue[qi];
        meaning.Text = w.Meaning; example.Text = w.Example;
        revealed = true;
        show.Text = "释义已显示"; show.Enabled = false; know.Enabled = true; unknown.Enabled = true;
    }
    /// <summary>
    /// Answering a word unknown twice and then known leaves Status 2, Seen 3 and Wrong 2; Status
    /// always reflects only the latest answer.
    /// </summary>
    void Answer(bool known) {
        if (bank == null || qi >= queue.Count) return;
        if (!revealed) { status.Text = "先按空格显示释义，再用 1 / 2 选择"; return; }
        var w = queue[qi];
        var r = data.Ensure(bank.Name, w.Word);
        r.Status = known ? 2 : 1; r.Seen++; if (!known) r.Wrong++;
        r.Last = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        // TouchToday runs before TodayCount is incremented, and the data is saved on every answer,
        // so closing mid-round loses nothing already answered.
        data.TouchToday(); data.TodayCount++; Store.SaveStudy(data);
        qi++; ShowCurrent();
    }
    void UpdateStats() {
        if (bank == null) { progress.Text = ""; today.Text = ""; return; }
        int known = data.Known(bank.Name);
        // The remaining count is queue.Count - qi, floored at 0; for example, a queue of 40 with
        // qi 12 shows 28.
        progress.Text = "已掌握 " + known + " / " + bank.Words.Count + " 词 · 本轮剩余 " + Math.Max(0, queue.Count - qi);
        data.TouchToday();
        today.Text = "今日学习 " + data.TodayCount + " 词 · 当前词库 " + bank.Words.Count + " 词 · 快捷键：空格显示释义，1 不认识，2 认识";
    }

    void ImportBank() {
        using (var d = new OpenFileDialog()) {
            d.Title = "导入单词库";
            d.Filter = "词库文件|*.txt;*.csv|所有文件|*.*";
            if (d.ShowDialog(this) != DialogResult.OK) return;
            string msg;
            // On failure Import returns null and explains why in msg; an empty msg falls back to a
            // generic failure text.
            var b = StudyBank.Import(d.FileName, out msg);
            if (b == null) {
                MessageBox.Show(this, (msg.Length > 0 ? msg : "导入失败。") + "\n\n格式：每行 单词<Tab>中文释义，也支持 word|meaning 或 word,meaning。",
                    "导入词库", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The bank list is reread, and CurrentBank is set to the new name, so LoadBanks
            // selects the imported bank and starts a round in it.
            banks = StudyBank.LoadAll();
            data.CurrentBank = b.Name;
            LoadBanks();
            MessageBox.Show(this, "已导入「" + b.Name + "」，共 " + b.Words.Count + " 个单词。\n文件已复制到应用的数据目录，原文件删掉也不影响。",
                "导入词库", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
    void ResetBank() {
        if (bank == null) return;
        if (MessageBox.Show(this, "确定清空「" + bank.Name + "」的学习进度？单词本身不会删除。", "重置进度",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Records whose bank matches case-insensitively are removed, so every word counts as new
        // again; the word list itself is untouched.
        data.Records.RemoveAll(r => string.Equals(r.Bank, bank.Name, StringComparison.OrdinalIgnoreCase));
        Store.SaveStudy(data);
        // Rebuilding from the combo index restarts the round, which now queues every word in the
        // bank.
        SelectBank(combo.SelectedIndex);
    }
}
}
