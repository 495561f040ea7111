/*
 * Builds and runs the reader's side panel, which holds three views that share one host: a chapter
 * list, a bookmark list and a full-text search view. OpenSide shows one view by mode number (0
 * chapters, 1 bookmarks, 2 search) and fills it, and CloseSide hides the panel and resets the
 * tabs. The three owner-draw handlers paint the list rows from the book text, the current chapter
 * index, the bookmark store and the current search hit. The form's own event handlers pass size,
 * color, focus and visibility changes on to the layout, timer and progress-saving routines.
 */
#nullable enable
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EldaBex
{
    public partial class MainForm
    {
        // ------------------------------ chapters view glue
        private void SyncChapterViewToCurrent()
        {
            // chapterViewMap maps each visible list row to a chapter index in the book, so IndexOf
            // turns the book's current chapter into a list row, or -1 if the filter hides it.
            if (chaptersList == null || currentChapterIndex < 0) return;
            int viewIndex = chapterViewMap.IndexOf(currentChapterIndex);
            // If the filter hides the current chapter, the filter is cleared and the lookup is
            // repeated, so the map must already show the unfiltered list by the time Clear
            // returns.
            if (viewIndex < 0 && chapterFilterBox != null && chapterFilterBox.Text.Length > 0)
            {
                chapterFilterBox.Clear();
                viewIndex = chapterViewMap.IndexOf(currentChapterIndex);
            }
            if (viewIndex >= 0)
            {
                chaptersList.SelectedIndex = viewIndex;
                // Leaves up to two rows visible above the selection: row 10 scrolls so row 8 is at
                // the top, and rows 0 and 1 clamp to 0.
                chaptersList.TopIndex = Math.Max(0, viewIndex - 2);
                chaptersList.Invalidate();
            }
            chaptersList.Focus();
        }

        private void JumpToChapterView(int viewIndex)
        {
            if (viewIndex < 0 || viewIndex >= chapterViewMap.Count) return;
            JumpToChapter(chapterViewMap[viewIndex]);
            // Takes focus off the chapter list after the jump, so later keys go to the form and
            // not to the list.
            ActiveControl = null;
        }

        // ------------------------------ bookmarks view
        private void BuildBookmarksView()
        {
            Palette pal = Palette.Current;
            // The panel starts hidden; OpenSide(1) shows it. It fills sideContent alongside the
            // other two views.
            bookmarksView = new Panel();
            bookmarksView.BackColor = pal.Panel;
            bookmarksView.Dock = DockStyle.Fill;
            bookmarksView.Visible = false;

            bookmarksList = new ListBox();
            bookmarksList.DrawMode = DrawMode.OwnerDrawFixed;
            bookmarksList.ItemHeight = 64;
            bookmarksList.BorderStyle = BorderStyle.None;
            bookmarksList.BackColor = pal.Panel;
            bookmarksList.ForeColor = pal.Fg;
            bookmarksList.IntegralHeight = false;
            bookmarksList.DrawItem += BookmarksDrawItem;
            bookmarksList.SelectedIndexChanged += (s, e) => UpdateBookmarkButtons();
            // Double-click, Enter and the jump button all call JumpToBookmark, but only when the
            // selected item really is a Bookmark.
            bookmarksList.MouseDoubleClick += (s, e) =>
            {
                if (bookmarksList.SelectedItem is Bookmark bm) JumpToBookmark(bm);
            };
            bookmarksList.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return && bookmarksList.SelectedItem is Bookmark toJump)
                {
                    JumpToBookmark(toJump);
                    // Handled stops the list from acting on the key itself once it has jumped or
                    // deleted.
                    e.Handled = true;
                    return;
                }
                if (e.KeyCode == Keys.Delete && bookmarksList.SelectedItem is Bookmark toDelete)
                {
                    DeleteBookmark(toDelete);
                    e.Handled = true;
                }
            };

            // This label sits over the list with the same bounds, and RefreshBookmarks shows it
            // only when the list is empty.
            bookmarksEmpty = new Label();
            bookmarksEmpty.AutoSize = false;
            bookmarksEmpty.BackColor = pal.Panel;
            bookmarksEmpty.ForeColor = pal.Muted;
            bookmarksEmpty.Font = new Font("微软雅黑", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            bookmarksEmpty.Text = "还没有书签\n按 Ctrl+B，或点下面的「添加书签」\n保存当前阅读位置";
            bookmarksEmpty.TextAlign = ContentAlignment.MiddleCenter;
            bookmarksEmpty.Visible = false;

            Panel footer = new Panel();
            footer.BackColor = pal.Panel;

            btnGoBookmark = new PillButton("跳转", 34);
            btnGoBookmark.Accent = true;
            btnGoBookmark.AutoWidth = false;
            btnGoBookmark.SetBounds(14, 12, 72, 34);
            btnGoBookmark.Enabled = false;
            btnGoBookmark.Click += (s, e) =>
            {
                if (bookmarksList.SelectedItem is Bookmark bm) JumpToBookmark(bm);
            };

            btnAddBookmark = new PillButton("添加书签", 34);
            btnAddBookmark.Subtle = true;
            btnAddBookmark.DrawBorder = true;
            btnAddBookmark.AutoWidth = false;
            btnAddBookmark.SetBounds(94, 12, 94, 34);
            btnAddBookmark.Click += (s, e) => AddBookmark();

            btnDelBookmark = new PillButton("删除", 34);
            btnDelBookmark.Subtle = true;
            btnDelBookmark.DrawBorder = true;
            btnDelBookmark.AutoWidth = false;
            btnDelBookmark.SetBounds(196, 12, 64, 34);
            btnDelBookmark.Enabled = false;
            btnDelBookmark.Click += (s, e) =>
            {
                if (bookmarksList.SelectedItem is Bookmark bm) DeleteBookmark(bm);
            };

            Label hint = new Label();
            hint.AutoSize = false;
            hint.BackColor = pal.Panel;
            hint.ForeColor = pal.Muted;
            hint.Font = new Font("微软雅黑", 8.5f, FontStyle.Regular, GraphicsUnit.Point);
            hint.Text = "双击跳转";
            hint.TextAlign = ContentAlignment.MiddleRight;
            hint.SetBounds(270, 12, 108, 34);

            footer.Controls.Add(btnGoBookmark);
            footer.Controls.Add(btnAddBookmark);
            footer.Controls.Add(btnDelBookmark);
            footer.Controls.Add(hint);

            bookmarksView.Controls.Add(bookmarksEmpty);
            bookmarksView.Controls.Add(bookmarksList);
            bookmarksView.Controls.Add(footer);
            // The footer keeps a fixed height of 62 at the bottom and the list fills the rest;
            // Math.Max keeps heights from going negative while the panel is shorter than 62.
            bookmarksView.Resize += (s, e) =>
            {
                int w = bookmarksView.ClientSize.Width;
                int h = bookmarksView.ClientSize.Height;
                bookmarksList.SetBounds(0, 0, w, Math.Max(0, h - 62));
                bookmarksEmpty.SetBounds(0, 0, w, Math.Max(0, h - 62));
                footer.SetBounds(0, Math.Max(0, h - 62), w, 62);
            };
            sideContent.Controls.Add(bookmarksView);
        }

        private void UpdateBookmarkButtons()
        {
            // Both buttons need a selected Bookmark, so they are greyed out while the list is
            // empty or nothing is selected.
            bool hasSelection = bookmarksList != null && bookmarksList.SelectedItem is Bookmark;
            if (btnGoBookmark != null) btnGoBookmark.Enabled = hasSelection;
            if (btnDelBookmark != null) btnDelBookmark.Enabled = hasSelection;
        }

        // ------------------------------ search view
        private void BuildSearchView()
        {
            Palette pal = Palette.Current;
            searchView = new Panel();
            searchView.BackColor = pal.Panel;
            searchView.Dock = DockStyle.Fill;
            searchView.Visible = false;

            // The text box has no border and sits inside a rounded card in the same back color, so
            // the card draws the visible frame.
            searchWrap = new CardPanel();
            searchWrap.Radius = 9;
            searchWrap.BackColor = pal.Bg;
            searchWrap.SetBounds(14, 14, 320, 36);

            searchBox = new TextBox();
            searchBox.BorderStyle = BorderStyle.None;
            searchBox.BackColor = pal.Bg;
            searchBox.ForeColor = pal.Fg;
            searchBox.Font = new Font("微软雅黑", 10.5f, FontStyle.Regular, GraphicsUnit.Point);
            searchBox.SetBounds(12, 8, 288, 22);
            // Debounce: each change restarts the 350 ms timer, so three keys typed 100 ms apart
            // cause one search 350 ms after the last key.
            searchBox.TextChanged += (s, e) =>
            {
                UpdateSearchWatermark();
                if (searchTimer != null)
                {
                    searchTimer.Stop();
                    searchTimer.Start();
                }
            };
            searchBox.KeyDown += (s, e) =>
            {
                // Enter stops the pending timer and searches at once, so the same text is not
                // searched twice.
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    searchTimer.Stop();
                    RunSearch(searchBox.Text.Trim(), btnRegex.Checked);
                    return;
                }
                // Escape first clears a non-empty box; only a second Escape on an empty box closes
                // the side panel.
                if (e.KeyCode == Keys.Escape)
                {
                    if (searchBox.Text.Length > 0) searchBox.Clear();
                    else CloseSide();
                    e.SuppressKeyPress = true;
                }
            };
            searchBox.Enter += (s, e) => UpdateSearchWatermark();
            searchBox.Leave += (s, e) => UpdateSearchWatermark();

            // The hint label is placed over the text box and shown only while the box is empty;
            // clicking it moves focus into the box beneath.
            searchWatermark = new Label();
            searchWatermark.AutoSize = true;
            searchWatermark.ForeColor = pal.Muted;
            searchWatermark.Font = new Font("微软雅黑", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            searchWatermark.Text = "搜索全书，回车确认";
            searchWatermark.Location = new Point(13, 9);
            searchWatermark.Cursor = Cursors.IBeam;
            searchWatermark.Click += (s, e) => searchBox.Focus();

            searchWrap.Controls.Add(searchWatermark);
            searchWrap.Controls.Add(searchBox);
            // Keeps the hint above the text box, which was added after it and would otherwise
            // cover it.
            searchWatermark.BringToFront();

            btnSearchPrev = new PillButton("上一处", 28);
            btnSearchPrev.Subtle = true;
            btnSearchPrev.DrawBorder = true;
            btnSearchPrev.AutoWidth = false;
            btnSearchPrev.SetBounds(14, 58, 68, 28);
            btnSearchPrev.Click += (s, e) => SearchNext(-1);

            btnSearchNext = new PillButton("下一处", 28);
            btnSearchNext.Subtle = true;
            btnSearchNext.DrawBorder = true;
            btnSearchNext.AutoWidth = false;
            btnSearchNext.SetBounds(86, 58, 68, 28);
            btnSearchNext.Click += (s, e) => SearchNext(1);

            btnRegex = new PillButton("正则", 28);
            btnRegex.Subtle = true;
            btnRegex.AutoWidth = false;
            btnRegex.SetBounds(158, 58, 52, 28);
            // Flipping regex mode reruns the current query straight away, but only if the trimmed
            // box is not empty.
            btnRegex.Click += (s, e) =>
            {
                btnRegex.Checked = !btnRegex.Checked;
                if (searchBox.Text.Trim().Length > 0) RunSearch(searchBox.Text.Trim(), btnRegex.Checked);
            };

            searchInfo = new Label();
            searchInfo.AutoSize = false;
            searchInfo.ForeColor = pal.Muted;
            searchInfo.Font = fSmall;
            searchInfo.TextAlign = ContentAlignment.MiddleRight;
            searchInfo.SetBounds(212, 58, 122, 28);

            searchResults = new ListBox();
            searchResults.DrawMode = DrawMode.OwnerDrawFixed;
            searchResults.ItemHeight = 58;
            searchResults.BorderStyle = BorderStyle.None;
            searchResults.BackColor = pal.Panel;
            searchResults.ForeColor = pal.Fg;
            searchResults.IntegralHeight = false;
            searchResults.DrawItem += SearchDrawItem;
            searchResults.MouseClick += (s, e) =>
            {
                // IndexFromPoint returns a negative value for a click below the last row, so empty
                // space does nothing.
                int hit = searchResults.IndexFromPoint(e.Location);
                if (hit >= 0) JumpToHit(hit);
            };
            searchResults.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return && searchResults.SelectedIndex >= 0)
                {
                    JumpToHit(searchResults.SelectedIndex);
                    e.Handled = true;
                }
            };

            searchView.Controls.Add(searchWrap);
            searchView.Controls.Add(btnSearchPrev);
            searchView.Controls.Add(btnSearchNext);
            searchView.Controls.Add(btnRegex);
            searchView.Controls.Add(searchInfo);
            searchView.Controls.Add(searchResults);
            searchView.Resize += (s, e) => LayoutSearchView();
            sideContent.Controls.Add(searchView);

            // A Windows Forms timer, so Tick runs on the UI thread and can read the text box
            // directly.
            searchTimer = new Timer();
            searchTimer.Interval = 350;
            searchTimer.Tick += (s, e) =>
            {
                searchTimer.Stop();
                RunSearch(searchBox.Text.Trim(), btnRegex.Checked);
            };
        }

        /// <summary>
        /// Gives all three views the full size of sideContent and then lays out each one's
        /// children, because hidden views do not keep their inner layout up to date on their own.
        /// </summary>
        private void LayoutSideViews()
        {
            if (sideContent == null) return;
            int w = sideContent.ClientSize.Width;
            int h = sideContent.ClientSize.Height;
            if (chaptersView != null)
            {
                chaptersView.SetBounds(0, 0, w, h);
                LayoutChaptersView();
            }
            if (bookmarksView != null)
            {
                bookmarksView.SetBounds(0, 0, w, h);
                bookmarksList.SetBounds(0, 0, w, Math.Max(0, h - 62));
                if (bookmarksEmpty != null) bookmarksEmpty.SetBounds(0, 0, w, Math.Max(0, h - 62));
                // The footer is not kept in a field, so it is found as the first child Panel of
                // the bookmarks view; the empty label is a Label, so the list's own rows are never
                // moved.
                if (bookmarksList.Parent != null && bookmarksList.Parent.Controls.Count > 2)
                {
                    foreach (Control c in bookmarksList.Parent.Controls)
                    {
                        if (c is Panel && c != bookmarksEmpty)
                        {
                            c.SetBounds(0, Math.Max(0, h - 62), w, 62);
                            break;
                        }
                    }
                }
            }
            if (searchView != null)
            {
                searchView.SetBounds(0, 0, w, h);
                LayoutSearchView();
            }
        }

        private void LayoutSearchView()
        {
            if (searchView == null) return;
            int w = searchView.ClientSize.Width;
            int h = searchView.ClientSize.Height;
            // Search card and box keep 14 px outer margins. At width 340 the card is 312 wide and
            // the box 288 wide from x 12, ending 12 px inside the card; the minimums 80 and 40
            // apply on very narrow panels.
            searchWrap.SetBounds(14, 14, Math.Max(80, w - 28), 36);
            searchBox.SetBounds(12, 8, Math.Max(40, w - 28 - 24), 22);
            btnSearchPrev.SetBounds(14, 58, 68, 28);
            btnSearchNext.SetBounds(86, 58, 68, 28);
            btnRegex.SetBounds(158, 58, 52, 28);
            // The result count is right-aligned near the edge, but never moves left of x 216, so
            // it cannot overlap the regex button that ends at 210.
            // Its width shrinks so the right edge stays 14 pixels inside a panel narrower than 352.
            searchInfo.SetBounds(Math.Max(216, w - 136), 58, Math.Max(0, Math.Min(122, w - 230)), 28);
            // Results start below the button row at y 96 and take the remaining height, which is
            // never negative.
            searchResults.SetBounds(0, 96, w, Math.Max(0, h - 96));
        }

        private void UpdateSearchWatermark()
        {
            if (searchWatermark == null || searchBox == null) return;
            // The hint is shown only for an empty box, whether or not the box has focus; Enter and
            // Leave call this again as well.
            searchWatermark.Visible = searchBox.Text.Length == 0;
            if (searchWrap != null) searchWrap.Invalidate();
        }

        // ------------------------------ side panel open/close
        internal void OpenSide(int mode)
        {
            // Asking again for the mode that is already open works as a toggle and closes the
            // panel.
            if (sideMode == mode && sidePanel.Visible)
            {
                CloseSide();
                return;
            }
            sideMode = mode;
            sidePanel.Visible = true;
            chaptersView.Visible = mode == 0;
            bookmarksView.Visible = mode == 1;
            searchView.Visible = mode == 2;
            tabChapters.Checked = mode == 0;
            tabBookmarks.Checked = mode == 1;
            tabSearch.Checked = mode == 2;
            // Layout and a synchronous Update run before the lists are filled, so the panel
            // appears at its final size before the slower rebuild below.
            LayoutSideViews();
            DoLayout();
            sidePanel.Invalidate(true);
            Invalidate(true);
            Update();
            if (mode == 0)
            {
                // Chapters always open unfiltered; clearing first lets SyncChapterViewToCurrent
                // find the current chapter without clearing it again itself.
                if (chapterFilterBox != null && chapterFilterBox.Text.Length > 0) chapterFilterBox.Clear();
                RebuildChapterView();
                UpdateChapterFilterHint();
                SyncChapterViewToCurrent();
                chaptersList.Focus();
                return;
            }
            if (mode == 1)
            {
                RefreshBookmarks();
                bookmarksList.Focus();
                return;
            }
            if (mode == 2)
            {
                searchBox.Focus();
                // Selects the previous query, so typing replaces it and Enter reruns it.
                searchBox.SelectAll();
            }
        }

        internal void CloseSide()
        {
            // Doing nothing while the panel is hidden makes repeated Escape or toggle calls
            // harmless.
            if (sidePanel == null || !sidePanel.Visible) return;
            // Search highlights in the text belong to the search view and are cleared only when
            // that view closes.
            if (sideMode == 2) ClearHighlight();
            sidePanel.Visible = false;
            // -1 means no view is open, so the next OpenSide with any mode opens instead of
            // toggling.
            sideMode = -1;
            tabChapters.Checked = false;
            tabBookmarks.Checked = false;
            tabSearch.Checked = false;
            DoLayout();
            ActiveControl = null;
            // returnToCompact is a one-shot flag: it is reset first, and compact mode comes back
            // only if it is still wanted, a book is loaded and the form is not already compact.
            if (returnToCompact)
            {
                returnToCompact = false;
                if (!compactMode && S.Compact && hasBook) SetCompact(true);
            }
        }

        internal void RefreshChapters()
        {
            if (chaptersList == null) return;
            // Resets the current chapter to none, so SyncChapterViewToCurrent does nothing until a
            // new current chapter is set.
            currentChapterIndex = -1;
            // The continue button is shown only for a loaded book with at most one chapter.
            if (btnContinueHere != null) btnContinueHere.Visible = hasBook && chapters.Count <= 1;
            RebuildChapterView();
            UpdateStatus();
        }

        internal void RefreshBookmarks()
        {
            if (bookmarksList == null) return;
            // BeginUpdate/EndUpdate stop the list from redrawing on each add; finally makes sure
            // redrawing resumes even if a store read throws.
            bookmarksList.BeginUpdate();
            try
            {
                bookmarksList.Items.Clear();
                foreach (Bookmark bm in Bookmarks.Items)
                {
                    // With no book loaded the loop stops at once, so the list stays empty and the
                    // empty-state label shows.
                    if (!hasBook) break;
                    // Only bookmarks for the open file are listed, matching the path without
                    // regard to case.
                    if (string.Equals(bm.BookPath, bookPath, StringComparison.OrdinalIgnoreCase))
                        bookmarksList.Items.Add(bm);
                }
            }
            finally
            {
                bookmarksList.EndUpdate();
            }
            if (bookmarksEmpty != null) bookmarksEmpty.Visible = bookmarksList.Items.Count == 0;
            if (bookmarksEmpty != null && bookmarksList.Items.Count == 0) bookmarksEmpty.BringToFront();
            // Selects the first bookmark after a refresh, so the jump and delete buttons are
            // usable at once.
            if (bookmarksList.Items.Count > 0 && bookmarksList.SelectedIndex < 0) bookmarksList.SelectedIndex = 0;
            UpdateBookmarkButtons();
        }

        // ------------------------------ owner-draw
        private void ChaptersDrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= chaptersList.Items.Count) return;
            Palette pal = Palette.Current;
            Chapter chapter = (Chapter)chaptersList.Items[e.Index];
            // Rows are filter positions, so the book index comes from the map; with the filter
            // showing row 0 as book chapter 11, the number drawn is 12.
            int bookIndex = e.Index < chapterViewMap.Count ? chapterViewMap[e.Index] : e.Index;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            bool current = bookIndex == currentChapterIndex;
            // The current chapter's tint wins over the selection color, so it stays marked while
            // the selection moves.
            Color back = current ? UI.Blend(pal.Accent, pal.Panel, 0.86) : selected ? pal.Hover : pal.Panel;
            using (SolidBrush brush = new SolidBrush(back))
                e.Graphics.FillRectangle(brush, e.Bounds);
            if (current)
            {
                using (SolidBrush bar = new SolidBrush(pal.Accent))
                    e.Graphics.FillRectangle(bar, e.Bounds.X + 6, e.Bounds.Y + 9, 3, e.Bounds.Height - 18);
            }
            Color muted = pal.IsDark ? UI.Blend(pal.Fg, pal.Bg, 0.26) : pal.Muted;
            const TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

            Rectangle numberRect = new Rectangle(e.Bounds.X + 15, e.Bounds.Y + 8, 34, 22);
            TextRenderer.DrawText(e.Graphics, (bookIndex + 1).ToString(), fSmall, numberRect, current ? pal.Accent : muted, flags);

            string title = TextTools.Truncate(chapter.Title, 30);
            // The title box leaves 68 px on the right for the percent column and is never narrower
            // than 20 px.
            Rectangle titleRect = new Rectangle(e.Bounds.X + 50, e.Bounds.Y + 7, Math.Max(20, e.Bounds.Width - 50 - 68), 24);
            TextRenderer.DrawText(e.Graphics, title, fChapter, titleRect, pal.Fg, flags | TextFormatFlags.EndEllipsis);

            string words = TextTools.FormatWords(chapter.Words) + " 字";
            Rectangle wordsRect = new Rectangle(e.Bounds.X + 50, e.Bounds.Y + 35, 170, 17);
            TextRenderer.DrawText(e.Graphics, words, fSmall, wordsRect, muted, flags);

            // Position is the chapter's start offset as a share of the text: 25000 of 100000
            // characters shows 25.0%; an empty text shows 0 and avoids dividing by zero.
            double percent = bookText.Length > 0 ? chapter.Start * 100d / bookText.Length : 0d;
            Rectangle percentRect = new Rectangle(e.Bounds.Right - 68, e.Bounds.Y + 35, 54, 17);
            TextRenderer.DrawText(e.Graphics, percent.ToString("0.0") + "%", fSmall, percentRect, muted, flags | TextFormatFlags.Right);
        }

        private void BookmarksDrawItem(object sender, DrawItemEventArgs e)
        {
            // Bookmarks mark the selected row with a bar and have no separate current state.
            if (e.Index < 0 || e.Index >= bookmarksList.Items.Count) return;
            Palette pal = Palette.Current;
            Bookmark bm = (Bookmark)bookmarksList.Items[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            Color back = selected ? pal.Hover : pal.Panel;
            using (SolidBrush brush = new SolidBrush(back))
                e.Graphics.FillRectangle(brush, e.Bounds);
            Color muted = pal.IsDark ? UI.Blend(pal.Fg, pal.Bg, 0.26) : pal.Muted;
            if (selected)
            {
                using (SolidBrush bar = new SolidBrush(pal.Accent))
                    e.Graphics.FillRectangle(bar, e.Bounds.X + 6, e.Bounds.Y + 10, 3, e.Bounds.Height - 20);
            }
            const TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

            Rectangle titleRect = new Rectangle(e.Bounds.X + 18, e.Bounds.Y + 6, e.Bounds.Width - 140, 24);
            TextRenderer.DrawText(e.Graphics, TextTools.Truncate(bm.Title, 28), fChapter, titleRect, pal.Fg, flags | TextFormatFlags.EndEllipsis);

            Rectangle timeRect = new Rectangle(e.Bounds.Right - 96, e.Bounds.Y + 8, 80, 20);
            TextRenderer.DrawText(e.Graphics, bm.Created.ToString("MM-dd HH:mm"), fSmall, timeRect, muted, flags | TextFormatFlags.Right);

            string chapterName = bm.Chapter;
            // A chapter name equal to the bookmark title, ignoring case, is dropped so it is not
            // shown twice.
            if (string.Equals(chapterName, bm.Title, StringComparison.OrdinalIgnoreCase)) chapterName = "";
            double percent = bookText.Length > 0 ? bm.Index * 100d / bookText.Length : 0d;
            // For example "Chapter 3  ·  12.5%", or just "12.5%" once the chapter name has been
            // dropped.
            string detail = (chapterName.Length > 0 ? TextTools.Truncate(chapterName, 22) + "  ·  " : "") + percent.ToString("0.0") + "%";
            Rectangle detailRect = new Rectangle(e.Bounds.X + 18, e.Bounds.Y + 36, e.Bounds.Width - 120, 18);
            TextRenderer.DrawText(e.Graphics, detail, fSmall, detailRect, muted, flags | TextFormatFlags.EndEllipsis);
        }

        private void SearchDrawItem(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= searchResults.Items.Count) return;
            Palette pal = Palette.Current;
            SearchHit hit = (SearchHit)searchResults.Items[e.Index];
            bool selected = (e.State & DrawItemState.Selected) != 0;
            // searchIndex is the hit most recently jumped to, painted apart from the list
            // selection.
            bool current = e.Index == searchIndex;
            Color back = current ? UI.Blend(pal.Accent, pal.Panel, 0.86) : selected ? pal.Hover : pal.Panel;
            using (SolidBrush brush = new SolidBrush(back))
                e.Graphics.FillRectangle(brush, e.Bounds);
            const TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

            Rectangle snippetRect = new Rectangle(e.Bounds.X + 14, e.Bounds.Y + 7, e.Bounds.Width - 28, 21);
            TextRenderer.DrawText(e.Graphics, TextTools.Truncate(hit.Snippet, 42), fChapter, snippetRect, pal.Fg, flags);

            Rectangle chapterRect = new Rectangle(e.Bounds.X + 14, e.Bounds.Y + 30, e.Bounds.Width - 28, 16);
            TextRenderer.DrawText(e.Graphics, TextTools.Truncate(hit.Chapter, 22), fSmall, chapterRect, pal.Muted, flags);
        }

        // ------------------------------ anchor pill / layout glue
        private void anchorButton_Click(object sender, EventArgs e) => ContinueFromAnchor();
        private void anchorTimer_Tick(object sender, EventArgs e)
        {
            // One-shot: the anchor pill hides once per timer start.
            anchorTimer.Stop();
            if (anchorButton != null) anchorButton.Visible = false;
        }

        private void MainForm_ClientSizeChanged(object sender, EventArgs e)
        {
            DoLayout();
            // Both a resize and activation call ArmTransparentContrast, so it runs again whenever
            // the visible area or the focus changes.
            ArmTransparentContrast();
        }

        private void MainForm_SystemColorsChanged(object sender, EventArgs e)
        {
            ScheduleTaskbarSync();
        }

        private void MainForm_Activated(object sender, EventArgs e)
        {
            ArmTransparentContrast();
        }

        private void MainForm_Paint(object sender, PaintEventArgs e)
        {
            // The accent outline is drawn only in resize mode; width and height less 1 keep the 1
            // px pen inside the client area.
            if (!resizeMode) return;
            using (Pen pen = new Pen(Palette.Current.Accent, 1))
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        private void MainForm_VisibleChanged(object sender, EventArgs e)
        {
            // Saves reading progress on every show and hide while a book is open.
            if (hasBook) SaveProgress();
            if (S.HideOnMouseLeave) ArmHideTimer();
        }

        private void MainForm_MouseLeave(object sender, EventArgs e)
        {
            ArmHideTimer();
        }

        private void hideTimer_Tick(object sender, EventArgs e)
        {
            hideTimer.Stop();
            // Puts TopMost back on in compact mode if the settings call for it and something has
            // turned it off.
            if (compactMode && S.AlwaysOnTop && !TopMost) TopMost = true;
            // If the live position has drifted more than 200 from stableIndex, for example 5300
            // against 5000, the view scrolls back to stableIndex.
            if (hasBook && S.ReadOnly && stableIndex > 0)
            {
                int live = CurrentIndex();
                if (Math.Abs(live - stableIndex) > 200) ScrollToIndex(stableIndex);
            }
        }

        private void OnHookLeftButtonDown()
        {
            // Left-button presses can arrive after the form is disposed, so they are ignored then.
            if (IsDisposed) return;
            Activate();
            BringToFront();
            if (S.CompactDrag && compactMode)
            {
                hookDragging = true;
                // Releasing capture and sending a caption-area button-down makes Windows start its
                // own window move, so dragging anywhere in compact mode moves the form.
                Native.ReleaseCapture();
                Native.SendMessage(Handle, Win.WM_NCLBUTTONDOWN, new IntPtr(Win.HTCAPTION), IntPtr.Zero);
            }
        }

        private sealed partial class EdgeHostPanel : Panel
        {
            private readonly MainForm owner;
            public EdgeHostPanel(MainForm form)
            {
                owner = form;
                // Double buffering stops this host panel from flickering when it is repainted.
                SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            }
        }
    }
}
