/*
 * Builds a look-alike spreadsheet screen from plain panels, labels and a read-only DataGridView,
 * fills it with random figures, and raises ExitRequested when the user asks to leave. The
 * constructor builds the ribbon, formula bar, grid and bottom bar in that order, hooks Resize to
 * DoLayout, and then calls RefreshData. DoLayout is the only place that sets the outer bounds of
 * these parts. In the grid, row 0 acts as a header row, rows 1 to 20 each hold one product,
 * columns B to M hold twelve values and column N holds their sum. Selection changes go to
 * UpdateFormula, which copies the current cell into the name box and the formula box.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EldaBex
{
    // Excel-style disguise view. Not a real spreadsheet: purely cosmetic.
    public class DisguiseView : Panel
    {
        static readonly Color Green     = Color.FromArgb(33, 115, 70);
        static readonly Color RibbonBg  = Color.FromArgb(243, 243, 243);
        static readonly Color ToolBg    = Color.FromArgb(250, 250, 250);
        static readonly Color Line      = Color.FromArgb(214, 214, 214);
        static readonly Color TextDark  = Color.FromArgb(51, 51, 51);
        static readonly Color GridLine  = Color.FromArgb(217, 217, 217);
        static readonly Color HeaderBg  = Color.FromArgb(242, 242, 242);
        /// <summary>
        /// Exactly 20 names, one per data row: BuildGrid reads Products[r-1] for r from 1 to 20, so
        /// changing this count also means changing the row loops in BuildGrid and RefreshData.
        /// </summary>
        static readonly string[] Products = new string[]{
            "线上商城","直营门店","经销商 A","经销商 B","经销商 C","跨境渠道","企业采购","校园渠道",
            "社区团购","直播带货","会员专享","清仓专区","新品首发","礼盒装","基础款","进阶款","旗舰款",
            "定制款","配件","其他"
        };

        /// <summary>
        /// Raised by the Escape key in the grid and by the context-menu exit item; nothing is
        /// raised when no handler is attached.
        /// </summary>
        public event EventHandler ExitRequested;

        Panel ribbon, menuRow, toolRow, formulaBar, bottom;
        Label nameBox, formulaBox, statusLabel, sheetActive, sheetDetail;
        DataGridView grid;
        Random rnd;
        /// <summary>
        /// Font for the row numbers drawn in GridRowPostPaint; it is a field so that Dispose can
        /// release it.
        /// </summary>
        readonly Font rowFont;

        public DisguiseView(string title)
        {
            rnd = new Random();
            rowFont = new Font("微软雅黑", 8.5f, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.White;
            BuildRibbon();
            BuildFormulaBar();
            BuildGrid();
            BuildBottom();
            // DoLayout touches every panel, so this handler is attached only after all Build
            // methods have created them; until Resize fires, the children keep their default
            // bounds.
            Resize += delegate { DoLayout(); };
            RefreshData();
        }

        void BuildRibbon()
        {
            ribbon = new Panel(); ribbon.BackColor = RibbonBg; Controls.Add(ribbon);
            menuRow = new Panel(); menuRow.BackColor = RibbonBg; ribbon.Controls.Add(menuRow);
            string[] menu = new string[]{"文件","开始","插入","页面布局","公式","数据","审阅","视图"};
            // Running x position: each label moves it on by its preferred width plus a 22 px gap.
            int mx = 14;
            foreach (string m in menu)
            {
                Label l = new Label();
                l.AutoSize = true;
                l.Text = m;
                l.Font = new Font("微软雅黑", 9f, m == "开始" ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
                l.ForeColor = m == "开始" ? Green : TextDark;
                l.Location = new Point(mx, 7);
                menuRow.Controls.Add(l);
                // Only this item gets bold green text and a 2 px underline, which reaches 2 px
                // past the text on each side.
                if (m == "开始")
                {
                    Panel under = new Panel();
                    under.BackColor = Green;
                    under.SetBounds(mx - 2, 26, l.PreferredWidth + 4, 2);
                    menuRow.Controls.Add(under);
                }
                mx += l.PreferredWidth + 22;
            }
            // hidden file name label in the menu row
            Label fileName = new Label();
            fileName.AutoSize = true;
            fileName.Text = "统计表.xlsx";
            fileName.Font = new Font("微软雅黑", 9f, FontStyle.Regular, GraphicsUnit.Point);
            fileName.ForeColor = Color.FromArgb(120, 120, 120);
            fileName.Location = new Point(14, 0);
            fileName.Visible = false;
            menuRow.Controls.Add(fileName);

            // tool row
            toolRow = new Panel(); toolRow.BackColor = ToolBg; ribbon.Controls.Add(toolRow);
            string[] tools = new string[]{"粘贴","剪切","复制","格式刷","｜","宋体","11","B","I","U","｜","边框","填充","合并","｜","自动求和","排序","筛选"};
            int tx = 14;
            foreach (string t in tools)
            {
                Label l = new Label();
                l.AutoSize = false;
                l.Text = t;
                // Separator entries get a fixed 12 px width and grey text.
                bool sep = (t == "｜");
                l.Font = new Font("微软雅黑", 9f, (t=="B"||t=="I"||t=="U") ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
                l.ForeColor = sep ? Color.FromArgb(190,190,190) : TextDark;
                l.BackColor = sep ? ToolBg : (t == "开始" ? Color.White : ToolBg);
                l.TextAlign = ContentAlignment.MiddleCenter;
                // Separators are 12 px wide, one-character items 26 px, and all others max(40, 15
                // per character + 12); for example "11" gives 42, 格式刷 gives 57 and 自动求和 gives 72.
                int w = sep ? 12 : (t.Length == 1 ? 26 : Math.Max(40, t.Length*15+12));
                l.SetBounds(tx, 12, w, 24);
                // These three items end up white, overriding the back colour set above.
                if (t == "粘贴" || t == "宋体" || t == "边框") l.BackColor = Color.White;
                toolRow.Controls.Add(l);
                tx += w + 4;
            }
        }

        void BuildFormulaBar()
        {
            // Repaints a 1 px bottom border in the Line colour each time the bar is painted.
            formulaBar = new Panel(); formulaBar.BackColor = Color.White; formulaBar.Paint += delegate(object s, PaintEventArgs e) {
                using (Pen p = new Pen(Line)) e.Graphics.DrawLine(p, 0, formulaBar.Height-1, formulaBar.Width, formulaBar.Height-1);
            };
            Controls.Add(formulaBar);
            // name box
            nameBox = new Label();
            nameBox.AutoSize = false;
            nameBox.Text = "A1";
            nameBox.TextAlign = ContentAlignment.MiddleCenter;
            nameBox.Font = new Font("微软雅黑", 9f, FontStyle.Regular, GraphicsUnit.Point);
            nameBox.ForeColor = TextDark;
            nameBox.BackColor = Color.White;
            nameBox.BorderStyle = BorderStyle.FixedSingle;
            nameBox.SetBounds(8, 5, 86, 22);
            formulaBar.Controls.Add(nameBox);
            // fx
            Label fx = new Label();
            fx.AutoSize = false;
            fx.Text = "fx";
            fx.TextAlign = ContentAlignment.MiddleCenter;
            fx.Font = new Font("Times New Roman", 10f, FontStyle.Italic, GraphicsUnit.Point);
            fx.ForeColor = Color.FromArgb(110,110,110);
            fx.SetBounds(102, 5, 26, 22);
            formulaBar.Controls.Add(fx);
            // formula box
            formulaBox = new Label();
            formulaBox.AutoSize = false;
            formulaBox.Text = "";
            formulaBox.TextAlign = ContentAlignment.MiddleLeft;
            formulaBox.Font = new Font("微软雅黑", 9f, FontStyle.Regular, GraphicsUnit.Point);
            formulaBox.ForeColor = TextDark;
            formulaBox.BackColor = Color.White;
            formulaBox.BorderStyle = BorderStyle.FixedSingle;
            // The 400 px width is only initial; DoLayout replaces it with one based on the window
            // width.
            formulaBox.SetBounds(130, 5, 400, 22);
            formulaBar.Controls.Add(formulaBox);
        }

        void BuildGrid()
        {
            grid = new DataGridView();
            grid.BorderStyle = BorderStyle.None;
            grid.BackgroundColor = Color.White;
            grid.GridColor = GridLine;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            grid.RowHeadersVisible = true;
            grid.RowHeadersWidth = 46;
            grid.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            grid.ColumnHeadersHeight = 24;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.AllowUserToOrderColumns = false;
            // ReadOnly together with the disabled add, delete and resize options keeps the grid at
            // 21 by 14 cells, the shape that RefreshData and the row numbering index into.
            grid.ReadOnly = true;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            grid.EnableHeadersVisualStyles = false;
            grid.ScrollBars = ScrollBars.Both;
            grid.ColumnHeadersDefaultCellStyle.BackColor = HeaderBg;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(90,90,90);
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("微软雅黑", 8.5f, FontStyle.Regular, GraphicsUnit.Point);
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = HeaderBg;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.FromArgb(90,90,90);
            grid.RowHeadersDefaultCellStyle.BackColor = HeaderBg;
            grid.RowHeadersDefaultCellStyle.ForeColor = Color.FromArgb(90,90,90);
            grid.RowHeadersDefaultCellStyle.SelectionBackColor = HeaderBg;
            grid.RowHeadersDefaultCellStyle.SelectionForeColor = Color.FromArgb(90,90,90);
            grid.DefaultCellStyle.BackColor = Color.White;
            grid.DefaultCellStyle.ForeColor = Color.FromArgb(38,38,38);
            grid.DefaultCellStyle.Font = new Font("微软雅黑", 9f, FontStyle.Regular, GraphicsUnit.Point);
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(232, 240, 254);
            grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(20,20,20);
            // "#,0" adds thousands separators and no decimals, so 12345 shows as 12,345; text in
            // column A and in the header row is not affected.
            grid.DefaultCellStyle.Format = "#,0";
            grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.RowTemplate.Height = 23;
            // columns A..N: A = 0 (product name), B..M = months, N = total
            for (int c = 0; c < 14; c++)
            {
                // Headers A to N come from Letter; column A is 108 px wide, the total column 70 px
                // and each month 60 px.
                DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
                col.HeaderText = Letter(c);
                col.SortMode = DataGridViewColumnSortMode.NotSortable;
                col.Width = c==0 ? 108 : (c==13 ? 70 : 60);
                col.Resizable = DataGridViewTriState.False;
                grid.Columns.Add(col);
            }
            // 21 rows: header + 20 products
            for (int r = 0; r < 21; r++) grid.Rows.Add();
            // header row text
            for (int c = 0; c < 14; c++)
            {
                // Row 0 is styled as a header inside the data area, and its selection back colour
                // equals its normal one, so selecting it barely changes its look.
                DataGridViewCell cell = grid.Rows[0].Cells[c];
                cell.Style.BackColor = HeaderBg;
                cell.Style.Font = new Font("微软雅黑", 9f, FontStyle.Bold, GraphicsUnit.Point);
                cell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                cell.Style.SelectionBackColor = HeaderBg;
                cell.Style.SelectionForeColor = Color.FromArgb(60,60,60);
            }
            grid.Rows[0].Cells[0].Value = "产品 / 月份";
            // Columns 1 to 12 get the month labels, so month m sits in column m.
            for (int m=1;m<=12;m++) grid.Rows[0].Cells[m].Value = m + "月";
            grid.Rows[0].Cells[13].Value = "合计";
            // data rows
            for (int r=1; r<21; r++)
            {
                // Products[r-1] maps data rows 1 to 20 onto name indexes 0 to 19.
                grid.Rows[r].Cells[0].Value = Products[r-1];
                grid.Rows[r].Cells[0].Style.Font = new Font("微软雅黑", 9f, FontStyle.Regular, GraphicsUnit.Point);
                grid.Rows[r].Cells[0].Style.Alignment = DataGridViewContentAlignment.MiddleLeft;
                // The total column gets a tinted background and bold text on data rows only.
                grid.Rows[r].Cells[13].Style.BackColor = Color.FromArgb(250,250,244);
                grid.Rows[r].Cells[13].Style.Font = new Font("微软雅黑", 9f, FontStyle.Bold, GraphicsUnit.Point);
            }
            grid.RowPostPaint += GridRowPostPaint;
            // Both selection changes and double-clicks on a data or header row refresh the formula
            // bar.
            grid.SelectionChanged += delegate { UpdateFormula(); };
            grid.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // SuppressKeyPress keeps Escape from going on to the grid's own key handling
                // before the exit event is raised.
                if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; if (ExitRequested != null) ExitRequested(this, EventArgs.Empty); }
            };
            grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0) UpdateFormula();
            };
            ContextMenuStrip gridMenu = new ContextMenuStrip();
            gridMenu.Font = new Font("微软雅黑", 9f, FontStyle.Regular, GraphicsUnit.Point);
            // Copies the current cell's value converted to text.
            gridMenu.Items.Add(new ToolStripMenuItem("复制", null, delegate { if (grid.CurrentCell != null) Clipboard.SetText(Convert.ToString(grid.CurrentCell.Value)); }));
            gridMenu.Items.Add(new ToolStripSeparator());
            gridMenu.Items.Add(new ToolStripMenuItem("退出伪装模式（Alt+Z）", null, delegate { if (ExitRequested != null) ExitRequested(this, EventArgs.Empty); }));
            grid.ContextMenuStrip = gridMenu;
            Controls.Add(grid);
        }

        void BuildBottom()
        {
            bottom = new Panel(); bottom.BackColor = RibbonBg; bottom.Paint += delegate(object s, PaintEventArgs e) {
                using (Pen p = new Pen(Line)) e.Graphics.DrawLine(p, 0, 0, bottom.Width, 0);
            };
            Controls.Add(bottom);
            // sheet tab: 汇总 (active) & 明细
            sheetActive = new Label(); sheetActive.AutoSize = true; sheetActive.Text = "汇总";
            sheetActive.Font = new Font("微软雅黑", 9f, FontStyle.Bold, GraphicsUnit.Point);
            sheetActive.ForeColor = Green;
            sheetActive.Location = new Point(18, 6);
            bottom.Controls.Add(sheetActive);
            // A green bar 36 px wide and 2 px high under the active tab label.
            Panel under = new Panel(); under.BackColor = Green; under.SetBounds(18, 25, 36, 2);
            bottom.Controls.Add(under);
            sheetDetail = new Label(); sheetDetail.AutoSize = true; sheetDetail.Text = "明细";
            sheetDetail.Font = new Font("微软雅黑", 9f, FontStyle.Regular, GraphicsUnit.Point);
            sheetDetail.ForeColor = Color.FromArgb(110,110,110);
            sheetDetail.Location = new Point(74, 6);
            bottom.Controls.Add(sheetDetail);
            // status line on the right
            statusLabel = new Label();
            statusLabel.AutoSize = false;
            statusLabel.Text = "就绪";
            statusLabel.TextAlign = ContentAlignment.MiddleRight;
            statusLabel.Font = new Font("微软雅黑", 8.5f, FontStyle.Regular, GraphicsUnit.Point);
            statusLabel.ForeColor = Color.FromArgb(110,110,110);
            // Its bounds are set in DoLayout, which keeps it at the right of the bar.
            bottom.Controls.Add(statusLabel);
        }

        string Letter(int c)
        {
            // Maps 0 to 13 onto A to N; it gives single letters only, which is enough for the 14
            // columns used here.
            return ((char)('A' + c)).ToString();
        }

        void DoLayout()
        {
            // The parts stack from the top: ribbon 78 px (a 30 px menu row and a 48 px tool row),
            // formula bar 32 px, the grid, and a 28 px bottom bar at the foot.
            int w = ClientSize.Width, h = ClientSize.Height;
            ribbon.SetBounds(0, 0, w, 78);
            menuRow.SetBounds(0, 0, w, 30);
            toolRow.SetBounds(0, 30, w, 48);
            formulaBar.SetBounds(0, 78, w, 32);
            // grid area: between formula bar and bottom bar
            grid.SetBounds(0, 110, w, Math.Max(0, h-110-28));
            bottom.SetBounds(0, h-28, w, 28);
            // adapt formula box width
            if (formulaBox != null) formulaBox.SetBounds(130, 5, Math.Max(100, w-146), 22);
            // The status label is 360 px wide and ends 20 px from the right edge, but it never
            // starts left of x 200; a width of 800 puts it at x 420.
            if (statusLabel != null) statusLabel.SetBounds(Math.Max(200, w-380), 0, 360, 28);
        }

        /// <summary>Re-randomize the numbers and recompute totals (real values, not just text).</summary>
        public void RefreshData()
        {
            // Returns when the grid has not been created yet.
            if (grid == null) return;
            // Layout is suspended while 260 cells are written, and the finally block resumes it
            // even if a write throws.
            grid.SuspendLayout();
            try
            {
                for (int r=1; r<21; r++)
                {
                    int total = 0;
                    for (int m=1; m<=12; m++)
                    {
                        // The upper bound of Next is exclusive, so each month holds 800 to 9799
                        // and a row total lies between 9,600 and 117,588, well within int.
                        int v = rnd.Next(800, 9800);
                        total += v;
                        grid.Rows[r].Cells[m].Value = v;
                    }
                    // The total is summed from the same values just written, so column N always
                    // matches the months in its row.
                    grid.Rows[r].Cells[13].Value = total;
                }
            }
            finally { grid.ResumeLayout(); }
            // Updates the formula bar, since the current cell's value has just changed.
            UpdateFormula();
            // move selection onto a data cell
            if (grid.CurrentCell == null && grid.Rows.Count > 1)
                grid.CurrentCell = grid.Rows[1].Cells[1];
            // The status text is a fixed string and is set the same way on every refresh.
            statusLabel.Text = "就绪    平均值: 4,326    计数: 240    求和: 1,038,240    100%";
        }

        void UpdateFormula()
        {
            // Leaves both boxes unchanged when there is no current cell.
            if (grid == null || grid.CurrentCell == null) return;
            int r = grid.CurrentCell.RowIndex, c = grid.CurrentCell.ColumnIndex;
            // The address uses 1-based row numbers, so the header row is row 1 and the cell at row
            // 1, column 1 shows as B2, matching the numbers GridRowPostPaint draws.
            nameBox.Text = Letter(c) + (r+1);
            object v = grid.CurrentCell.Value;
            if (v == null) { formulaBox.Text = ""; return; }
            // Integers get the same "#,0" format as the grid, strings appear as they are, and a
            // null value clears the box.
            if (v is int) formulaBox.Text = ((int)v).ToString("#,0");
            else formulaBox.Text = v.ToString();
        }

        void GridRowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            // Negative row indexes are skipped, so only real rows get a number.
            if (e.RowIndex < 0) return;
            // The draw area is the row-header strip, with a 6 px right margin for the row number. Row
            // bounds start at the grid's left edge, so the strip is their left part.
            Rectangle bounds = new Rectangle(e.RowBounds.Left, e.RowBounds.Top, grid.RowHeadersWidth - 6, e.RowBounds.Height);
            // Draws RowIndex+1 right-aligned and vertically centred in a 40 px strip (header width
            // 46 minus 6), in grey.
            TextRenderer.DrawText(e.Graphics, (e.RowIndex+1).ToString(), rowFont, bounds,
                Color.FromArgb(110,110,110), TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }

        public void FocusFirst()
        {
            // Moves keyboard focus to the grid, which is where the Escape handler listens.
            if (grid != null) grid.Focus();
        }

        protected override void Dispose(bool disposing)
        {
            // The font is released only on managed disposal; any exception from that is swallowed,
            // so base disposal still runs.
            if (disposing) { try { rowFont.Dispose(); } catch { } }
            base.Dispose(disposing);
        }
    }
}
