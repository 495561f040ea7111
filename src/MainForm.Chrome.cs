/*
 * Builds and arranges the form's custom chrome: a painted title bar with pill buttons, a status
 * bar with a thin progress line, and a reading area that hosts the ReaderBox with a progress rail
 * on its right. The reading area also holds a centered welcome card and a toast, and a disguise
 * view is kept hidden over the form. BuildUI creates and wires the controls, and DoLayout later
 * gives them their final bounds; DoLayout returns at once while titleBar is still null. DoLayout
 * chooses a layout from the mode flags and calls LayoutHeader, which places the header buttons
 * from right to left according to the bar's width. Reader wheel input goes through ScrollByWheel,
 * which either scrolls at once with Native.ScrollLines or queues lines for a 12 ms timer in
 * StartSmoothScroll. The rail draws its thumb from the reader's visible character range and
 * Percent(), and dragging the rail maps the mouse Y back to a character index.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace EldaBex
{
    public partial class MainForm
    {
        /// <summary>
        /// Creates every chrome control and wires its events, but sets only starting bounds;
        /// DoLayout decides the final positions and which controls are visible.
        /// </summary>
        private void BuildUI()
        {
            Palette p = Palette.Current;

            // The two title labels on this bar get the same drag and double-click handlers as the
            // bar, so pressing on the text acts like pressing on the bar itself.
            titleBar = new EdgeHostPanel(this);
            titleBar.BackColor = p.Bg;
            titleBar.Paint += TitleBarPaint;
            titleBar.MouseDown += TitleMouseDown;
            titleBar.DoubleClick += delegate { ToggleMaximize(); };

            lblBook = new Label();
            lblBook.AutoSize = false;
            lblBook.AutoEllipsis = true;
            lblBook.ForeColor = p.Fg;
            lblBook.Font = new Font("微软雅黑", 11.5f, FontStyle.Bold);
            lblBook.Text = "墨月";
            lblBook.TextAlign = ContentAlignment.MiddleLeft;
            lblBook.BackColor = p.Bg;
            lblBook.SetBounds(22, 8, 420, 24);
            lblBook.MouseDown += TitleMouseDown;
            lblBook.DoubleClick += delegate { ToggleMaximize(); };
            titleBar.Controls.Add(lblBook);

            lblChapterTop = new Label();
            lblChapterTop.AutoSize = false;
            lblChapterTop.AutoEllipsis = true;
            lblChapterTop.ForeColor = p.Muted;
            lblChapterTop.Font = new Font("微软雅黑", 8.5f);
            lblChapterTop.Text = "把 TXT 拖进来，或按 Ctrl+O 打开";
            lblChapterTop.TextAlign = ContentAlignment.MiddleLeft;
            lblChapterTop.BackColor = p.Bg;
            lblChapterTop.SetBounds(23, 31, 420, 17);
            lblChapterTop.MouseDown += TitleMouseDown;
            lblChapterTop.DoubleClick += delegate { ToggleMaximize(); };
            titleBar.Controls.Add(lblChapterTop);

            // Each button's click runs one form method; OpenSide gets 0 from the directory button,
            // 1 from bookmarks and 2 from search.
            btnDir = HeaderButton("目录", delegate { OpenSide(0); });
            btnHome = HeaderButton("首页", delegate { ShowHome(); });
            btnShelf = HeaderButton("书架", delegate { ShowLibrary(); });
            btnSearch = HeaderButton("搜索", delegate { OpenSide(2); });
            btnBm = HeaderButton("书签", delegate { OpenSide(1); });
            btnStats = HeaderButton("统计", delegate { ShowStats(); });
            btnWeb = HeaderButton("转TXT", delegate { ShowWebConvert(); });
            btnStudy = HeaderButton("学习", delegate { ShowStudy(); });
            btnStudy.Accent = true;
            btnMore = HeaderButton("⋯", delegate { ShowMoreMenu(); });
            btnHide = HeaderButton("隐藏", delegate { HideToTray(); });
            // The minimize button saves progress before minimizing, but only while a book is
            // loaded.
            btnMin = HeaderButton("—", delegate { if (hasBook) SaveProgress(); WindowState = FormWindowState.Minimized; });
            btnClose = HeaderButton("✕", delegate { Close(); });
            btnClose.Danger = true;
            // All twelve buttons are added here with x at 0; LayoutHeader later sets their bounds
            // and shows or hides them by the bar's width.
            titleBar.Controls.Add(btnDir);
            titleBar.Controls.Add(btnHome);
            titleBar.Controls.Add(btnShelf);
            titleBar.Controls.Add(btnSearch);
            titleBar.Controls.Add(btnBm);
            titleBar.Controls.Add(btnStats);
            titleBar.Controls.Add(btnWeb);
            titleBar.Controls.Add(btnStudy);
            titleBar.Controls.Add(btnMore);
            titleBar.Controls.Add(btnHide);
            titleBar.Controls.Add(btnMin);
            titleBar.Controls.Add(btnClose);

            statusBar = new EdgeHostPanel(this);
            statusBar.BackColor = p.Bg;
            statusBar.Paint += StatusBarPaint;
            lblStatusLeft = new Label();
            lblStatusLeft.AutoSize = false;
            lblStatusLeft.AutoEllipsis = true;
            lblStatusLeft.ForeColor = p.Muted;
            lblStatusLeft.Font = new Font("微软雅黑", 8.5f);
            lblStatusLeft.Text = "就绪";
            lblStatusLeft.TextAlign = ContentAlignment.MiddleLeft;
            lblStatusLeft.BackColor = p.Bg;
            lblStatusLeft.SetBounds(22, 0, 360, 30);
            statusBar.Controls.Add(lblStatusLeft);
            lblStatusRight = new Label();
            lblStatusRight.AutoSize = false;
            lblStatusRight.AutoEllipsis = true;
            lblStatusRight.ForeColor = p.Muted;
            lblStatusRight.Font = new Font("微软雅黑", 8.5f);
            lblStatusRight.TextAlign = ContentAlignment.MiddleRight;
            lblStatusRight.BackColor = p.Bg;
            lblStatusRight.SetBounds(300, 0, 640, 30);
            statusBar.Controls.Add(lblStatusRight);

            // textHost holds the reader, which fills it, and the rail, welcome panel and toast are
            // layered above the reader inside the same host.
            textHost = new EdgeHostPanel(this);
            textHost.BackColor = p.Bg;
            reader = new ReaderBox();
            reader.Dock = DockStyle.Fill;
            reader.BackColor = p.Bg;
            reader.ForeColor = p.Fg;
            reader.WheelLines = S.WheelSpeed;
            reader.TabStop = false;
            reader.AllowDrop = true;
            reader.DragEnter += FormDragEnter;
            reader.DragDrop += FormDragDrop;
            // Both the VScroll event and the reader's own Scrolled event refresh the status, so
            // either kind of scroll updates it.
            reader.VScroll += delegate { UpdateStatus(); };
            reader.Scrolled += delegate { UpdateStatus(); };
            reader.ZoomWheel += delegate(int d) { ZoomFont(d); };
            reader.WheelTurn += delegate(int d) { ScrollByWheel(d); };
            reader.MouseDown += ReaderMouseDown;
            reader.MouseUp += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Right) ShowReaderMenu(Cursor.Position); };
            // Leaving any of the four surfaces (reader, title bar, status bar, text host) arms the
            // hide timer.
            reader.MouseLeave += delegate { ArmHideTimer(); };
            titleBar.MouseLeave += delegate { ArmHideTimer(); };
            statusBar.MouseLeave += delegate { ArmHideTimer(); };
            textHost.MouseLeave += delegate { ArmHideTimer(); };
            // textHost is wired to the same mouse handlers as the reader, so clicks in its padding
            // behave like clicks on the text.
            textHost.MouseDown += ReaderMouseDown;
            textHost.MouseUp += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Right) ShowReaderMenu(Cursor.Position); };
            textHost.Controls.Add(reader);

            // 阅读区右侧进度条
            rail = new Panel();
            rail.Width = 14;
            rail.BackColor = p.Bg;
            rail.Cursor = Cursors.Hand;
            rail.Paint += RailPaint;
            // A drag starts only while a book is open; MouseMove keeps jumping while railDrag is
            // set, and MouseUp clears it and repaints so the thumb goes back to its idle color.
            rail.MouseDown += delegate(object s, MouseEventArgs e) { if (!hasBook) return; railDrag = true; RailJump(e.Y); };
            rail.MouseMove += delegate(object s, MouseEventArgs e) { if (railDrag) RailJump(e.Y); };
            rail.MouseUp += delegate { railDrag = false; rail.Invalidate(); };
            rail.MouseEnter += delegate { rail.Invalidate(); };
            rail.MouseLeave += delegate { rail.Invalidate(); };
            textHost.Controls.Add(rail);

            // The welcome panel is brought to the front so it covers the reader inside textHost.
            BuildWelcome();
            textHost.Controls.Add(welcomePanel);
            welcomePanel.BringToFront();

            Controls.Add(textHost);
            Controls.Add(statusBar);
            Controls.Add(titleBar);
            // The resize-cursor wiring is applied to the three chrome surfaces that fill the
            // client area.
            WireResizeCursor(titleBar);
            WireResizeCursor(statusBar);
            WireResizeCursor(textHost);

            // The toast is added after the welcome panel and brought to the front, so it shows
            // above the welcome panel.
            toast = new Toast();
            textHost.Controls.Add(toast);
            toast.BringToFront();

            // The disguise view starts hidden; DoLayout sizes it to the whole client area and
            // brings it to the front in disguise mode.
            disguise = new DisguiseView(S.DisguiseTitle);
            disguise.ExitRequested += delegate { SetDisguise(false); };
            disguise.Visible = false;
            Controls.Add(disguise);
            AllowDrop = true;
        }

        /// <summary>
        /// Every header button is 28 px tall at y = 14 and subtle; its x stays 0 until LayoutHeader
        /// places it. A null handler is allowed and leaves the button with no click handler.
        /// </summary>
        private PillButton HeaderButton(string text, EventHandler onClick)
        {
            PillButton b = new PillButton(text, 28);
            b.Subtle = true;
            b.Location = new Point(0, 14);
            if (onClick != null) b.Click += onClick;
            return b;
        }

        /// <summary>
        /// Builds the welcome panel and card from scratch and keeps references to its parts in
        /// fields; the muted labels are also added to welcomeMuted.
        /// </summary>
        internal void BuildWelcome()
        {
            Palette p = Palette.Current;
            welcomePanel = new Panel();
            welcomePanel.Dock = DockStyle.Fill;
            welcomePanel.BackColor = p.Bg;
            welcomeCard = new CardPanel();
            welcomeCard.Radius = 16;
            welcomeCard.BackColor = p.Panel;
            welcomeCard.SetBounds(0, 0, 480, 300);
            welcomePanel.Controls.Add(welcomeCard);

            Label title = UI.Text("墨月", 24, p.Fg, true);
            title.Font = new Font("微软雅黑", 24f, FontStyle.Bold);
            title.Location = new Point(40, 26);
            welcomeCard.Controls.Add(title);
            welcomeTitle = title;
            Label dot = UI.Text("·", 26, p.Accent, true);
            dot.Font = new Font("微软雅黑", 27f, FontStyle.Bold);
            // The dot is placed 4 px after the measured width of the title text and 6 px higher
            // than the title to allow for its larger font; for example, a title measuring 100 px
            // puts the dot at x = 144.
            dot.Location = new Point(40 + TextRenderer.MeasureText("墨月", title.Font).Width + 4, 20);
            welcomeCard.Controls.Add(dot);
            welcomeDot = dot;
            Label sub = UI.Text("沉浸式阅读与学习工具", 10.5f, p.Muted, false);
            sub.Location = new Point(42, 72);
            welcomeCard.Controls.Add(sub); welcomeMuted.Add(sub);
            Label sub2 = UI.Text("老板键隐身 · 伪装表格 · 章节搜索 · 网页转 TXT · 背单词 · 今日抽签", 8.5f, p.Muted, false);
            sub2.Location = new Point(42, 94);
            welcomeCard.Controls.Add(sub2); welcomeMuted.Add(sub2);

            PillButton open = new PillButton("打开 TXT 文件", 42);
            open.Accent = true;
            open.AutoWidth = false;
            open.Font = new Font("微软雅黑", 10f);
            open.SetBounds(40, 128, 140, 38);
            open.Click += delegate { OpenFileDialog(); };
            welcomeCard.Controls.Add(open);
            wOpen = open;
            PillButton samp = new PillButton("打开示例", 42);
            samp.Subtle = true;
            samp.DrawBorder = true;
            samp.AutoWidth = false;
            samp.Font = new Font("微软雅黑", 10f);
            samp.SetBounds(188, 128, 112, 38);
            samp.Click += delegate { OpenSample(); };
            welcomeCard.Controls.Add(samp);
            wSample = samp;
            PillButton shelf = new PillButton("书架", 42);
            shelf.Subtle = true;
            shelf.DrawBorder = true;
            shelf.AutoWidth = false;
            shelf.Font = new Font("微软雅黑", 10f);
            shelf.SetBounds(308, 128, 90, 38);
            shelf.Click += delegate { ShowLibrary(); };
            welcomeCard.Controls.Add(shelf);
            // The bookshelf and fortune buttons are brought to the front so they sit above their
            // sibling controls on the card.
            shelf.BringToFront();
            wShelf = shelf;

            // 今日抽签
            PillButton fortune = new PillButton("今日抽签", 28);
            fortune.Subtle = true;
            fortune.DrawBorder = true;
            fortune.AutoWidth = false;
            fortune.Font = new Font("微软雅黑", 9f);
            fortune.SetBounds(338, 244, 102, 28);
            fortune.Click += delegate { ShowFortune(); };
            welcomeCard.Controls.Add(fortune);
            fortune.BringToFront();
            wFortune = fortune;

            Panel line = new Panel();
            line.BackColor = p.Border;
            line.SetBounds(40, 190, 400, 1);
            welcomeCard.Controls.Add(line);
            welcomeLine = line;
            Label hint1 = UI.Text("把 .txt 文件直接拖进窗口也能打开", 9, p.Muted, false);
            hint1.Location = new Point(42, 204);
            welcomeCard.Controls.Add(hint1); welcomeMuted.Add(hint1);
            Label hint = UI.Text("Alt+W 隐藏 · Alt+Z 伪装 · PageDown 翻页 · Ctrl+F 搜索", 9, p.Muted, false);
            hint.Location = new Point(42, 226);
            welcomeCard.Controls.Add(hint); welcomeMuted.Add(hint);
            Label ver = UI.Text("v2.2.2 · 支持 UTF-8 / GBK / UTF-16 自动识别", 8.5f, p.Muted, false);
            ver.Location = new Point(42, 248);
            welcomeCard.Controls.Add(ver); welcomeMuted.Add(ver);

            // Every resize of the welcome panel re-centers the card.
            welcomePanel.Resize += delegate { CenterWelcome(); };
        }

        /// <summary>
        /// Centers the card and lifts it 10 px above true center, with both coordinates clamped at
        /// 0. For example, a panel of 800×600 with a 480×300 card gives x = 160 and y = 140; a
        /// panel 400 px wide gives x = 0, so the card overflows to the right instead of moving off
        /// the left edge.
        /// </summary>
        private void CenterWelcome()
        {
            if (welcomePanel == null || welcomeCard == null) return;
            int x = Math.Max(0, (welcomePanel.ClientSize.Width - welcomeCard.Width) / 2);
            int y = Math.Max(0, (welcomePanel.ClientSize.Height - welcomeCard.Height) / 2 - 10);
            welcomeCard.Location = new Point(x, y);
        }

        /// <summary>
        /// Draws one 1 px border line along the bottom edge of the title bar.
        /// </summary>
        private void TitleBarPaint(object sender, PaintEventArgs e)
        {
            Palette p = Palette.Current;
            using (Pen pen = new Pen(p.Border))
                e.Graphics.DrawLine(pen, 0, titleBar.Height - 1, titleBar.Width, titleBar.Height - 1);
        }

        private void StatusBarPaint(object sender, PaintEventArgs e)
        {
            Palette p = Palette.Current;
            int w = statusBar.Width;
            using (SolidBrush b = new SolidBrush(p.Border))
                e.Graphics.FillRectangle(b, 0, 0, w, 1);
            // progressPermille is on a 0–1000 scale, so 500 fills half the width; e.g. w=900 and
            // 500 gives 450 px. Fills of 0 or 1 px are skipped so an empty bar draws only the
            // border line.
            int filled = (int)(w * (progressPermille / 1000.0));
            if (filled > 1)
                using (SolidBrush b = new SolidBrush(p.Accent))
                    e.Graphics.FillRectangle(b, 0, 0, filled, 2);
        }

        /// <summary>
        /// Returns at once before BuildUI has run or after the form is disposed. A visible modeHost
        /// takes the whole client area, hides all chrome and returns before any other branch runs.
        /// </summary>
        internal void DoLayout()
        {
            if (titleBar == null || IsDisposed) return;
            int w = ClientSize.Width, h = ClientSize.Height;
            if (modeHost != null && modeHost.Visible)
            {
                modeHost.SetBounds(0, 0, w, h);
                if (titleBar != null) titleBar.Visible = false;
                if (statusBar != null) statusBar.Visible = false;
                if (sidePanel != null) sidePanel.Visible = false;
                if (rail != null) rail.Visible = false;
                if (anchorButton != null) anchorButton.Visible = false;
                modeHost.BringToFront();
                Invalidate();
                return;
            }
            // The side panel gets its 330 px only when it is visible and minimal mode is off; the
            // status bar needs the setting turned on and neither minimal nor disguise mode.
            int sideW = (sidePanel != null && sidePanel.Visible && !minimalMode) ? 330 : 0;
            bool showStatus = S.ShowStatusBar && !minimalMode && !disguiseMode;
            int statusH = showStatus ? 30 : 0;

            // The disguise view is sized to the full client area in every branch below, whether or
            // not it is showing.
            if (disguise != null) disguise.SetBounds(0, 0, w, h);

            // Compact mode wins over minimal mode unless disguise mode is on, and it uses fixed
            // padding instead of the configured values.
            if (compactMode && !disguiseMode)
            {
                titleBar.Visible = false;
                statusBar.Visible = false;
                if (sidePanel != null) sidePanel.Visible = false;
                if (rail != null) rail.Visible = false;
                textHost.SetBounds(0, 0, w, h);
                textHost.Padding = new Padding(14, 10, 20, 8);
            }
            else if (minimalMode || disguiseMode)
            {
                // In minimal and disguise modes the text takes the whole area, with 16 px of extra
                // top padding added to the configured padding.
                titleBar.Visible = false;
                statusBar.Visible = false;
                if (sidePanel != null) sidePanel.Visible = false;
                textHost.SetBounds(0, 0, w, h);
                textHost.Padding = new Padding(S.PaddingLeft, S.PaddingTop + 16, 30, 20);
            }
            else
            {
                // In the normal layout the title bar is 56 px tall at the top, the status bar is
                // 30 px at the bottom when shown, and the side panel sits on the right between
                // them.
                titleBar.Visible = true;
                titleBar.SetBounds(0, 0, w, 56);
                statusBar.Visible = showStatus;
                if (showStatus) statusBar.SetBounds(0, h - statusH, w, statusH);
                if (sidePanel != null)
                {
                    // A hidden panel keeps its 330 px and only moves past the right edge. Under Mono
                    // a panel opened from zero width can be left with its children laid out at
                    // that width, when the X server's late replies for the narrow window arrive.
                    sidePanel.SetBounds(w - sideW, 56, 330, h - 56 - statusH);
                    if (btnContinueHere != null)
                    {
                        // The continue button stays pinned 38 px above the bottom of the side
                        // panel, so it follows the panel's height.
                        btnContinueHere.SetBounds(14, sidePanel.Height - 38, 140, 30);
                        btnContinueHere.BringToFront();
                    }
                    sidePanel.Visible = sideW > 0;
                }
                // The text host fills the space that remains; for example, w = 1200 and h = 800
                // with the side panel and status bar shown gives a host 870 px wide and 714 px
                // high at y = 56.
                textHost.SetBounds(0, 56, w - sideW, h - 56 - statusH);
                textHost.Padding = new Padding(S.PaddingLeft, S.PaddingTop, 30, 8);
            }
            // Compact mode skips header layout because the title bar is hidden there.
            if (!compactMode) LayoutHeader();
            if (showStatus && statusBar.Visible)
            {
                // The left label takes 30% of the width, but at least 120 px. The right label gets
                // the rest minus 80 px, clamped to 240–760 px, and is right-aligned 16 px from the
                // edge. For example, w = 1000 gives a left label 300 px wide and a right label 620
                // px wide at x = 364.
                lblStatusLeft.SetBounds(22, 0, Math.Max(120, (int)(w * 0.30)), statusH);
                int rw = Math.Min(760, Math.Max(240, w - lblStatusLeft.Width - 80));
                lblStatusRight.SetBounds(w - rw - 16, 0, rw, statusH);
            }
            if (welcomePanel != null && welcomePanel.Visible) CenterWelcome();
            if (rail != null)
            {
                // Rail visibility is worked out again here for every mode, including the compact
                // branch above. The rail sits 18 px from the right edge of the host's client area,
                // is 14 px wide, and is at least 20 px high.
                rail.Visible = hasBook && !disguiseMode && !minimalMode && !compactMode;
                rail.SetBounds(textHost.ClientSize.Width - 18, 6, 14, Math.Max(20, textHost.ClientSize.Height - 12));
            }
            if (toast != null && toast.Visible) ToastReposition();
            // The disguise view is brought to the front last, so it covers everything laid out
            // before it.
            if (disguiseMode && disguise != null) disguise.BringToFront();
            Invalidate();
        }

        /// <summary>
        /// Returns null when the resource is missing or cannot be read, so callers must allow for a
        /// missing icon.
        /// </summary>
        private static Icon LoadIconResource(string name)
        {
            try
            {
                Assembly asm = typeof(MainForm).Assembly;
                Stream s = asm.GetManifestResourceStream(name);
                // The resource is looked up first by its bare name, then under the EldaBex
                // namespace prefix. Any load failure yields null instead of throwing.
                if (s == null) s = asm.GetManifestResourceStream("EldaBex." + name);
                if (s != null)
                    using (s)
                        return new Icon(s);
            }
            catch { }
            return null;
        }

        // ---------- 标题栏 ----------
        private void LayoutHeader()
        {
            // Uses two width thresholds: 800 px or more shows every button, 660 px or more shows
            // search and directory, and below that only close, minimize, hide and the more button
            // remain.
            if (titleBar == null) return;
            int w = titleBar.ClientSize.Width;
            bool full = w >= 800;
            bool medium = w >= 660;
            btnBm.Visible = full;
            btnStats.Visible = full;
            btnWeb.Visible = full;
            btnSearch.Visible = medium;
            btnDir.Visible = medium;
            btnHome.Visible = full;
            btnShelf.Visible = full;
            btnStudy.Visible = full;
            btnStudy.Text = "学习";

            // Buttons are placed from 12 px inside the right edge moving left, with an extra 6 px
            // of space on each side of the more button.
            int right = w - 12;
            int y = 14, gap = 4;
            Place(btnClose, ref right, 30, y, gap);
            Place(btnMin, ref right, 30, y, gap);
            Place(btnHide, ref right, 54, y, gap);
            right -= 6;
            Place(btnMore, ref right, 30, y, gap);
            right -= 6;
            if (full)
            {
                Place(btnWeb, ref right, 62, y, gap);
                Place(btnStats, ref right, 54, y, gap);
                Place(btnBm, ref right, 54, y, gap);
            }
            if (medium)
            {
                Place(btnSearch, ref right, 54, y, gap);
                Place(btnDir, ref right, 54, y, gap);
            }
            if (full)
            {
                Place(btnShelf, ref right, 50, y, gap);
                Place(btnHome, ref right, 50, y, gap);
            }
            if (full)
            {
                Place(btnStudy, ref right, 54, y, gap);
            }

            // The title labels get what is left, minus 34 px, and never less than 80 px. For
            // example, w = 1000 leaves right at 352 after the study button, so both labels are 318
            // px wide.
            int textW = Math.Max(80, right - 34);
            lblBook.Width = textW;
            lblChapterTop.Width = textW;
        }

        /// <summary>
        /// Places the control with its right edge at the cursor, 28 px tall, then moves the cursor
        /// left by the width plus the gap.
        /// </summary>
        private void Place(Control c, ref int right, int width, int y, int gap)
        {
            c.SetBounds(right - width, y, width, 28);
            right -= width + gap;
        }

        // ---------- Toast ----------
        private void ToastReposition()
        {
            // Centers the toast horizontally in its parent, at least 8 px from the left, and 12 px
            // from the top.
            if (toast == null || toast.Parent == null) return;
            toast.Left = Math.Max(8, (toast.Parent.ClientSize.Width - toast.Width) / 2);
            toast.Top = 12;
        }

        // ---------- 阅读区右侧滚动条 ----------
        private void RailPaint(object sender, PaintEventArgs e)
        {
            // Draws nothing when the rail is under 30 px tall, no book is open or the reader is
            // empty. Otherwise it draws a 2 px track and a rounded thumb over it.
            Palette p = Palette.Current;
            int w = rail.Width, h = rail.Height;
            if (h < 30 || !hasBook || reader.TextLength == 0) return;
            int cx = w / 2 - 1;
            using (SolidBrush track = new SolidBrush(UI.Blend(p.Bg, p.Muted, 0.45)))
                e.Graphics.FillRectangle(track, cx, 6, 2, h - 12);
            // The visible range runs from the characters at the reader's top-left and bottom-left
            // corners. When that range is empty or reversed, it falls back to 800 characters from
            // the first one.
            int first = Math.Max(0, reader.GetCharIndexFromPosition(new Point(3, 3)));
            int last = reader.GetCharIndexFromPosition(new Point(3, Math.Max(4, reader.ClientSize.Height - 4)));
            if (last <= first) last = Math.Min(reader.TextLength, first + 800);
            // The thumb's share of the track is the visible fraction of the text, clamped to
            // 3–100%, and the thumb is at least 30 px tall. For example, with h = 412 the track is
            // 400 px; 2000 of 10000 characters visible gives an 80 px thumb, and Percent() = 50
            // puts its top at y = 166.
            double frac = Math.Min(1.0, Math.Max(0.03, (double)(last - first) / Math.Max(1, reader.TextLength)));
            int barH = h - 12;
            int thumbH = Math.Max(30, (int)(barH * frac));
            double pos = Percent() / 100.0;
            int y = 6 + (int)((barH - thumbH) * pos);
            // While the rail is dragged the thumb uses the full accent color; otherwise the accent
            // is blended toward the background.
            Color c = railDrag ? p.Accent : UI.Blend(p.Accent, p.Bg, 0.2);
            using (GraphicsPath gp = UI.Rounded(new Rectangle(cx - 1, y, 4, thumbH), 2))
            using (SolidBrush sb = new SolidBrush(c))
                e.Graphics.FillPath(sb, gp);
        }

        /// <summary>
        /// Maps y, minus the 6 px top margin, over the track height, clamps the result to 0–1, and
        /// scrolls to that fraction of bookText. For example, a 412 px rail clicked at y = 206
        /// scrolls to the middle of the text.
        /// </summary>
        private void RailJump(int y)
        {
            if (!hasBook) return;
            int barH = Math.Max(20, rail.Height - 12);
            double pos = (y - 6) / (double)barH;
            pos = Math.Max(0, Math.Min(1, pos));
            ScrollToIndex((int)(bookText.Length * pos));
            rail.Invalidate();
        }

        /// <summary>
        /// The toast is repositioned after Show, so the centering uses its size after Show has run.
        /// </summary>
        internal void ShowToast(string text)
        {
            if (toast == null) return;
            toast.Show(text);
            ToastReposition();
        }

        /// <summary>
        /// One notch is 120 units of delta. A smaller non-zero delta, such as 60, still counts as
        /// one notch in its direction. A negative delta scrolls down.
        /// </summary>
        internal void ScrollByWheel(int delta)
        {
            if (!hasBook || delta == 0) return;
            int notches = delta / 120;
            if (notches == 0) notches = delta > 0 ? 1 : -1;
            // In paged view, a wheel turn at the bottom or top first tries to load the next or
            // previous segment, and it is used up only if that load succeeds.
            if (pagedView)
            {
                if (delta < 0 && AtViewBottom() && LoadNextSegment()) return;
                if (delta > 0 && AtViewTop() && LoadPrevSegment()) return;
            }
            // Wheel mode 2 scrolls one visible page per notch. Both instant modes stop any smooth
            // scroll first so the timer does not keep moving the text, and they record stableIndex
            // at the start of the current line.
            if (S.WheelMode == 2)
            {
                StopSmoothScroll();
                Native.ScrollLines(reader.Handle, -notches * VisibleLines());
                UpdateStatus();
                stableIndex = LineStartOf(CurrentIndex());
                return;
            }
            // For example, delta -240 with WheelSpeed 3 gives notches = -2 and lines = 6, which
            // scrolls down six lines.
            int lines = -notches * Math.Max(1, S.WheelSpeed);
            if (S.WheelMode == 1)
            {
                StopSmoothScroll();
                Native.ScrollLines(reader.Handle, lines);
                UpdateStatus();
                stableIndex = LineStartOf(CurrentIndex());
            }
            else
            {
                StartSmoothScroll(lines);
            }
        }

        /// <summary>
        /// Queues lines for a timer that moves one line every 12 ms. A request in the opposite
        /// direction drops what is left; for example, 6 lines pending and then -3 leaves -3. The
        /// timer is created once, on first use.
        /// </summary>
        internal void StartSmoothScroll(int lines)
        {
            if (lines == 0) return;
            if (smoothRemaining != 0 && Math.Sign(smoothRemaining) != Math.Sign(lines)) smoothRemaining = 0;
            smoothRemaining += lines;
            if (smoothTimer == null)
            {
                smoothTimer = new Timer();
                smoothTimer.Interval = 12;
                smoothTimer.Tick += delegate
                {
                    // The timer stops when nothing is left or the book has closed, and stableIndex
                    // is recorded only when a run finishes.
                    if (!hasBook || smoothRemaining == 0)
                    {
                        smoothTimer.Stop();
                        return;
                    }
                    int step = smoothRemaining > 0 ? 1 : -1;
                    Native.ScrollLines(reader.Handle, step);
                    smoothRemaining -= step;
                    UpdateStatus();
                    if (smoothRemaining == 0)
                    {
                        smoothTimer.Stop();
                        stableIndex = LineStartOf(CurrentIndex());
                    }
                };
            }
            // The timer is started only when it is idle, so quick wheel notches extend the current
            // run instead of restarting it.
            if (!smoothTimer.Enabled) smoothTimer.Start();
        }

        internal void StopSmoothScroll()
        {
            // Clearing the count means a later start does not pick up lines left over from an
            // earlier run.
            smoothRemaining = 0;
            if (smoothTimer != null) smoothTimer.Stop();
        }

        /// <summary>
        /// Custom colors take precedence over the selected theme. This only updates Palette; it
        /// does not recolor any controls.
        /// </summary>
        internal void ApplyPalette()
        {
            if (S.CustomColors) Palette.ApplyCustom(S.CustomBg, S.CustomFg);
            else Palette.Apply(S.Theme);
        }
    }
}
