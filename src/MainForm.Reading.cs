/*
 * Implements the reading side of the main window: paging, chapter and percent jumps, the status
 * bar, saved progress, search with highlighting, bookmarks, reading statistics, auto-scroll,
 * re-parsing edited text and the chapter side panel. The full text lives in bookText and all saved
 * positions are book-wide indices. In paged view the reader holds only bookText from viewStart up
 * to viewEnd, so reader positions are turned into book positions by adding viewStart. Most
 * movement ends by calling UpdateStatus and setting stableIndex to the start of the current line,
 * which is the position SaveProgress and RememberBook store.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace EldaBex {
  // ======== 阅读主窗体 ========
  public partial class MainForm : Form, IMessageFilter {
                    #region === 阅读状态 ===
    /// <summary>
    /// Works only in paged view and only when a later segment exists; returns true when it switched
    /// segments, so callers skip their own scrolling.
    /// </summary>
    bool LoadNextSegment() { if (!pagedView || viewSegment + 1 >= segments.Count) return false; LoadSegment(viewSegment + 1); ScrollToIndex(viewStart); return true; }
    /// <summary>
    /// Scrolls to the last character of the newly loaded segment, then back one screen so the last
    /// page of that segment is shown rather than a single line. A failure of that extra scroll is
    /// ignored.
    /// </summary>
    bool LoadPrevSegment() { if (!pagedView || viewSegment <= 0) return false; LoadSegment(viewSegment - 1); ScrollToIndex(Math.Max(viewStart, viewEnd - 1)); try { Native.ScrollLines(reader.Handle, -VisibleLines()); } catch { } UpdateStatus(); stableIndex = LineStartOf(CurrentIndex()); return true; }
    /// <summary>
    /// At the bottom of a segment in paged view, crossing into the next segment replaces the normal
    /// one-screen scroll.
    /// </summary>
    internal void PageNext() { if (!hasBook) return; StopSmoothScroll(); if (pagedView && AtViewBottom() && LoadNextSegment()) return; Native.ScrollLines(reader.Handle, VisibleLines()); UpdateStatus(); stableIndex = LineStartOf(CurrentIndex()); }
    /// <summary>
    /// Unlike PageNext, this also resets lastPos, so the next StatTick measures forward reading
    /// from the new, earlier position.
    /// </summary>
    internal void PagePrev() { if (!hasBook) return; StopSmoothScroll(); if (pagedView && AtViewTop() && LoadPrevSegment()) return; Native.ScrollLines(reader.Handle, -VisibleLines()); UpdateStatus(); lastPos = CurrentIndex(); stableIndex = LineStartOf(lastPos); }
    #endregion

    #region === 章节 ===
    /// <summary>
    /// Out-of-range indices and the no-book state are ignored. The toast shows the 1-based chapter
    /// number and a title cut to 24 characters.
    /// </summary>
    internal void JumpToChapter(int index) {
      if (!hasBook || index < 0 || index >= chapters.Count) return;
      ScrollToIndex(chapters[index].Start);
      ActiveControl = null;
      ShowToast("第 " + (index + 1) + " 章 · " + TextTools.Truncate(chapters[index].Title, 24));
    }
    /// <summary>
    /// Finds the chapter around the current position; on the first chapter it jumps back to that
    /// chapter's start, and nothing happens when no chapter is found.
    /// </summary>
    internal void GoPrevChapter() { if (!hasBook) return; Chapter c = TextTools.FindChapter(chapters, CurrentIndex()); if (c == null) return; int i = chapters.IndexOf(c); JumpToChapter(i > 0 ? i - 1 : 0); }
    /// <summary>
    /// On the last chapter the index is clamped, so it re-jumps to the last chapter's start.
    /// </summary>
    internal void GoNextChapter() { if (!hasBook) return; Chapter c = TextTools.FindChapter(chapters, CurrentIndex()); if (c == null) return; int i = chapters.IndexOf(c); JumpToChapter(i + 1 < chapters.Count ? i + 1 : chapters.Count - 1); }
    /// <summary>
    /// Prefills the prompt with the current percent; a null answer is a cancel. Input is clamped to
    /// 0–100, so with a 200000-character book an answer of 37.5 scrolls to index 75000 and 150 is
    /// treated as 100.
    /// </summary>
    internal void GoToPercent() {
      if (!hasBook) return;
      string input = PromptDialog.Ask(this, "跳转进度", "输入 0 - 100 之间的百分比", Math.Round(Percent()).ToString("0"));
      if (input == null) return; double pct;
      if (!double.TryParse(input, out pct)) { ShowToast("请输入数字"); return; }
      pct = Math.Max(0, Math.Min(100, pct));
      ScrollToIndex((int)(bookText.Length * pct / 100.0));
      ShowToast("已跳转到 " + pct.ToString("0.0") + "%");
    }

    #endregion
    #region === 状态栏 ===
    /// <summary>
    /// Returns early before the status labels exist. When no book is open it resets the text and
    /// progress bar only.
    /// </summary>
    internal void UpdateStatus() {
      if (lblStatusLeft == null) return;
      if (!hasBook) { lblStatusLeft.Text = "就绪"; lblStatusRight.Text = ""; progressPermille = 0; if (statusBar != null && statusBar.Visible) statusBar.Invalidate(); return; }
      int idx = CurrentIndex();
      double pct = bookText.Length > 0 ? idx * 100.0 / bookText.Length : 0;
      // progressPermille is kept in tenths of a percent. For example, 37.46% is stored as 375.
      progressPermille = (int)Math.Round(pct * 10);
      Chapter cur = TextTools.FindChapter(chapters, idx);
      // cidx is -1 when no chapter holds the position, which shows as chapter 0 of N.
      int cidx = cur != null ? chapters.IndexOf(cur) : -1;
      lblStatusLeft.Text = "第 " + (cidx + 1) + "/" + chapters.Count + " 章 · " + pct.ToString("0.0") + "%";
      DayStat ds = Stats.Today; int todayMin = ds.Seconds / 60;
      // 近期读速：阅读满 45 秒后，按“本次打开以来读过的字”折算
      string speed = "";
      // For example 3000 characters read in 120 seconds shows as 1500 字/分; nothing is shown during
      // the first 45 seconds.
      int elapsedSec = (int)(DateTime.Now - sessionStart).TotalSeconds;
      if (elapsedSec > 45 && sessionChars > 0) { int wpm = (int)(sessionChars * 60.0 / elapsedSec); if (wpm > 0) speed = " · " + wpm + " 字/分"; }
      lblStatusRight.Text = "本章 " + TextTools.FormatWords(cur != null ? cur.Words : 0) +
        " 字 · 全书 " + TextTools.FormatWords(totalWords) + " 字 · 今日 " + todayMin + " 分钟" + speed + " · " + bookEncodingName;
      lblChapterTop.Text = cur != null ? cur.Title : "";
      // The chapter list is touched only when the chapter changes. It is repainted so its
      // owner-drawn current marker moves, and chapterViewMap turns the chapter index into a row of
      // the possibly filtered list.
      if (cidx != currentChapterIndex) {
        currentChapterIndex = cidx;
        // Scrolls only when the row lies outside the top row plus seven; for example row 20 with
        // TopIndex 5 sets TopIndex to 18, two rows above the current chapter.
        if (chaptersList != null) { chaptersList.Invalidate(); int vidx = chapterViewMap.IndexOf(cidx); if (vidx >= 0) { int top = chaptersList.TopIndex; if (vidx < top || vidx > top + 7) chaptersList.TopIndex = Math.Max(0, vidx - 2); } }
      }
      if (statusBar != null && statusBar.Visible) statusBar.Invalidate();
      if (rail != null && rail.Visible) rail.Invalidate();
    }
    #endregion

    #region === 进度保存 ===
    /// <summary>
    /// Creates or updates the library entry for the open book, moves it to the front as most
    /// recent, and saves both the library and the settings.
    /// </summary>
    internal void RememberBook() {
      if (!hasBook) return;
      BookRecord rec = Library.Find(bookPath); bool isNew = (rec == null);
      if (isNew) { rec = new BookRecord(); rec.Path = bookPath; }
      rec.Title = Path.GetFileNameWithoutExtension(bookPath);
      try { rec.Size = new FileInfo(bookPath).Length; } catch { }
      rec.Chars = totalChars; rec.Words = totalWords;
      rec.Index = stableIndex;
      rec.Percent = bookText.Length > 0 ? stableIndex * 100.0 / bookText.Length : 0;
      rec.ChapterTitle = TextTools.ChapterAt(chapters, rec.Index);
      rec.LastRead = DateTime.Now;
      // Remove then Insert moves an existing entry to the front; for a new record Remove finds
      // nothing. Entries past 60 are dropped from the end, the least recently read.
      Library.Books.Remove(rec); Library.Books.Insert(0, rec);
      while (Library.Books.Count > 60) Library.Books.RemoveAt(Library.Books.Count - 1);
      S.LastBook = bookPath;
      Store.SaveLibrary(Library); Store.SaveSettings(S);
    }
    /// <summary>
    /// Does nothing when the book file no longer exists on disk.
    /// </summary>
    internal void SaveProgress() {
      if (!hasBook || !File.Exists(bookPath)) return;
      // 用行首索引保存
      if (Visible && WindowState != FormWindowState.Minimized && reader != null && reader.Visible && reader.TextLength > 0) {
        // In paged view the reader's top can sit at the segment start while stableIndex already
        // points inside the segment. For example viewStart 10000, viewEnd 20000, cur 10000 and
        // stableIndex 12000 keep 12000 instead of moving back to 10000.
        try { int cur = CurrentIndex(); bool preserveDirect = pagedView && cur <= viewStart && stableIndex > viewStart && stableIndex < viewEnd; if (preserveDirect) cur = stableIndex; stableIndex = preserveDirect ? cur : LineStartOf(cur); } catch { }
      }
      // With no library entry yet, RememberBook creates and saves a full record; otherwise only
      // the position fields are updated and only the library is saved.
      BookRecord rec = Library.Find(bookPath); if (rec == null) { RememberBook(); return; }
      rec.Index = stableIndex;
      rec.Percent = bookText.Length > 0 ? stableIndex * 100.0 / bookText.Length : 0;
      rec.ChapterTitle = TextTools.ChapterAt(chapters, rec.Index);
      rec.LastRead = DateTime.Now; rec.Words = totalWords; rec.Chars = totalChars;
      Store.SaveLibrary(Library);
    }
    #endregion

    #region === 搜索 ===
    /// <summary>
    /// Returns when the search list has not been built. Each run clears the previous hits and
    /// selection first, and an empty query just clears the info text.
    /// </summary>
    internal void RunSearch(string query, bool useRegex) {
      if (searchResults == null) return;
      searchHits.Clear(); searchIndex = -1; searchResults.Items.Clear();
      if (!hasBook || string.IsNullOrEmpty(query)) { searchInfo.Text = ""; return; }
      Regex rx = null;
      // An invalid pattern shows an error instead of throwing.
      if (useRegex) { try { rx = new Regex(query, RegexOptions.IgnoreCase | RegexOptions.Multiline); } catch { searchInfo.Text = "正则表达式有误"; return; } }
      string s = bookText; int pos = 0; const int limit = 800; bool full = false;
      while (true) {
        int st; int len;
        // A zero-length regex match moves pos one character forward and records nothing, which
        // keeps patterns such as ^ from looping forever. Each hit resumes at its end, so hits
        // never overlap.
        if (rx != null) { Match m = rx.Match(s, pos); if (!m.Success) break; st = m.Index; len = m.Length; if (len <= 0) { pos = st + 1; if (pos >= s.Length) break; continue; } pos = st + len; }
        else { st = s.IndexOf(query, pos, StringComparison.OrdinalIgnoreCase); if (st < 0) break; len = query.Length; pos = st + len; }
        SearchHit h = new SearchHit(); h.Index = st; h.Length = len;
        // The snippet covers 16 characters before the hit and 36 after its end, clipped to the
        // text, with line breaks turned into spaces.
        int from = Math.Max(0, st - 16), to = Math.Min(s.Length, st + len + 36);
        h.Snippet = s.Substring(from, to - from).Replace("\r", " ").Replace("\n", " ").Trim();
        h.Chapter = TextTools.ChapterAt(chapters, st); searchHits.Add(h);
        // Stops at 800 hits, and the info text then reads "处以上" to show the count is a lower
        // bound.
        if (searchHits.Count >= limit) { full = true; break; }
      }
      searchResults.BeginUpdate(); try { foreach (SearchHit h in searchHits) searchResults.Items.Add(h); } finally { searchResults.EndUpdate(); }
      searchInfo.Text = searchHits.Count == 0 ? "没有找到" : "共 " + searchHits.Count + (full ? " 处以上" : " 处");
      // The first hit is selected and shown at once; with no hits any old highlight is removed.
      if (searchHits.Count > 0) { searchIndex = 0; searchResults.SelectedIndex = 0; JumpToHit(0); } else ClearHighlight();
    }
    /// <summary>
    /// dir is added to the current index and wraps at both ends; with 5 hits, moving +1 from index
    /// 4 goes to 0 and moving -1 from 0 goes to 4.
    /// </summary>
    internal void SearchNext(int dir) {
      if (searchHits.Count == 0) return;
      int i = searchIndex + dir; if (i < 0) i = searchHits.Count - 1; if (i >= searchHits.Count) i = 0;
      searchIndex = i; searchResults.SelectedIndex = i; JumpToHit(i);
    }
    /// <summary>
    /// Ignores indices outside the hit list. Scrolls, highlights and saves the hit's line as the
    /// stable position.
    /// </summary>
    internal void JumpToHit(int i) {
      if (i < 0 || i >= searchHits.Count) return;
      StopSmoothScroll();
      SearchHit h = searchHits[i]; searchIndex = i;
      ScrollToIndex(h.Index); HighlightRange(h.Index, h.Length); UpdateStatus(); stableIndex = LineStartOf(CurrentIndex());
    }
    /// <summary>
    /// index and length are book-wide. In paged view a hit not wholly inside the loaded segment is
    /// scrolled to first, then the index is made local by subtracting viewStart.
    /// </summary>
    void HighlightRange(int index, int length) {
      ClearHighlight();
      if (pagedView && (index < viewStart || index + length > viewEnd)) ScrollToIndex(index);
      int local = pagedView ? index - viewStart : index;
      if (local < 0 || local >= reader.TextLength) return;
      // The range gets a background blended from the accent and page colours, then the selection
      // is collapsed to a caret so only the colour remains. hlStart and hlLength keep the
      // book-wide range for ClearHighlight.
      try { int len = Math.Min(length, reader.TextLength - local); reader.Select(local, len); reader.SelectionBackColor = UI.Blend(Palette.Current.Accent, Palette.Current.Bg, 0.55); reader.Select(local, 0); hlStart = index; hlLength = length; } catch { }
    }
    /// <summary>
    /// hlStart below zero means nothing is highlighted.
    /// </summary>
    internal void ClearHighlight() {
      if (hlStart < 0) return;
      // If the highlighted text is no longer in the loaded segment it is simply forgotten.
      // Otherwise its background is reset to the transparency key colour in transparent mode, or
      // the page colour, with the range clipped to the reader text.
      try { if (pagedView && (hlStart < viewStart || hlStart >= viewEnd)) { hlStart = -1; return; } int local=pagedView ? hlStart - viewStart : hlStart; int s=Math.Min(local, reader.TextLength); int n=Math.Min(hlLength, Math.Max(0, reader.TextLength - s)); reader.Select(s, n); reader.SelectionBackColor = transparentActive ? transparentKeyColor : Palette.Current.Bg; reader.Select(s, 0); } catch { }
      hlStart = -1;
    }
    #endregion
    #region === 书签 ===
    internal void AddBookmark() {
      if (!hasBook) return;
      // 选中文字优先作为标题，否则取当前位置附近的文字
      int idx = reader.SelectionLength > 0 ? reader.SelectionStart + (pagedView ? viewStart : 0) : CurrentIndex();
      string sel = reader.SelectedText != null ? reader.SelectedText.Trim() : "";
      Chapter ch = TextTools.FindChapter(chapters, idx);
      Bookmark b = new Bookmark(); b.BookPath = bookPath; b.BookTitle = Path.GetFileNameWithoutExtension(bookPath);
      b.Index = idx; b.Chapter = ch != null ? ch.Title : "";
      string title = sel;
      // Without a selection, the title comes from up to 48 characters starting at the bookmark
      // position.
      if (title.Length == 0 && bookText.Length > idx) {
        int len = Math.Min(48, bookText.Length - idx);
        title = bookText.Substring(idx, len).Replace("\r", " ").Replace("\n", " ").Trim();
        // 去掉开头重复的章节标题和页码，突出当前段落
        if (ch != null && title.StartsWith(ch.Title, StringComparison.Ordinal)) title = title.Substring(ch.Title.Length).Trim(' ', '，', '。', '、', '：', ':');
        // Removes a leading page marker such as "（第 3/12 页）" from the title.
        title = Regex.Replace(title, @"^\s*[\(（]\s*第?\s*\d+\s*[/／]\s*\d+\s*页?\s*[\)）]\s*", "");
      }
      // Falls back to the chapter title, then to "书签", and cuts the title to 30 characters.
      b.Title = TextTools.Truncate(title.Length > 0 ? title : (ch != null ? ch.Title : "书签"), 30);
      b.Created = DateTime.Now;
      Bookmarks.Items.Add(b); Store.SaveBookmarks(Bookmarks); RefreshBookmarks();
      ShowToast("已添加书签：" + b.Title);
    }
    /// <summary>
    /// Copies from the current position to the character near the reader's bottom-left corner. If
    /// that end is not after the start, up to 1200 characters are copied instead; any failure is
    /// shown in a toast.
    /// </summary>
    internal void CopyCurrentPage() {
      if (!hasBook) return;
      try {
        int from = CurrentIndex();
        int bottom = reader.GetCharIndexFromPosition(new Point(3, Math.Max(4, reader.ClientSize.Height - 6)));
        int to = pagedView ? viewStart + bottom : bottom;
        if (to <= from) to = Math.Min(bookText.Length, from + 1200);
        to = Math.Min(to, bookText.Length);
        string text = bookText.Substring(from, Math.Max(0, to - from)).Trim();
        if (text.Length == 0) return;
        Clipboard.SetText(text); ShowToast("已复制本页文字");
      } catch (Exception ex) { ShowToast("复制失败：" + ex.Message); }
    }
    /// <summary>
    /// Saves and refreshes the list immediately after removing the bookmark.
    /// </summary>
    internal void DeleteBookmark(Bookmark b) {
      if (b == null) return; Bookmarks.Items.Remove(b); Store.SaveBookmarks(Bookmarks); RefreshBookmarks(); ShowToast("已删除书签");
    }
    /// <summary>
    /// Paths are compared case-insensitively. A bookmark from another book opens that book first,
    /// and a missing file stops with a toast.
    /// </summary>
    internal void JumpToBookmark(Bookmark b) {
      if (b == null) return;
      if (!hasBook || !string.Equals(b.BookPath, bookPath, StringComparison.OrdinalIgnoreCase)) {
        if (File.Exists(b.BookPath)) OpenBook(b.BookPath, null); else { ShowToast("原文件已不存在"); return; }
      }
      ScrollToIndex(b.Index); ShowToast("已跳转到：" + TextTools.Truncate(b.Title, 24));
    }
    #endregion

    #region === 阅读统计 ===
    /// <summary>
    /// Each call adds one second to today's reading time, so it must be called once per second for
    /// the minutes shown to be right.
    /// </summary>
    internal void StatTick() {
      // While no book is open, the window is hidden or the app is inactive, only lastPos follows
      // the position, so movement during that time is never counted as reading.
      if (!hasBook || !Visible) { lastPos = CurrentIndex(); return; }
      if (!ContainsFocus && ActiveForm != this) { lastPos = CurrentIndex(); return; }
      DayStat d = Stats.Today; d.Seconds++;
      int idx = CurrentIndex(); int delta = idx - lastPos;
      // Only forward moves under 2000 characters count as read; scrolling 350 characters adds 350,
      // while a 5000-character chapter jump or any move backward adds nothing.
      if (delta > 0 && delta < 2000) { d.Chars += delta; sessionChars += delta; }
      // Uses the same paged-view rule as SaveProgress, so a stableIndex inside the segment
      // survives while the reader sits at the segment start.
      if (!pagedView || idx > viewStart || stableIndex <= viewStart || stableIndex >= viewEnd) stableIndex = LineStartOf(idx); lastPos = idx;
      UpdateStatus();
    }
    #endregion
    #region === 自动滚动 ===
    /// <summary>
    /// Each tick adds AutoScrollSpeed × 0.0125 lines and scrolls only whole lines, keeping the
    /// fraction; at speed 10 that is one line every 8 ticks.
    /// </summary>
    internal void AutoScrollTick() {
      if (!hasBook) return;
      autoAccum += S.AutoScrollSpeed * 0.0125; int lines = (int)autoAccum;
      if (lines <= 0) return;
      autoAccum -= lines;
      // Lines due at a segment bottom are dropped when the next segment loads.
      if (pagedView && AtViewBottom() && LoadNextSegment()) return;
      Native.ScrollLines(reader.Handle, lines); UpdateStatus();
      stableIndex = LineStartOf(CurrentIndex());
    }
    /// <summary>
    /// Stopping works even with no book open. Starting resets the accumulator so a leftover
    /// fraction is not carried into the new run.
    /// </summary>
    internal void ToggleAutoScroll() {
      if (autoTimer.Enabled) { autoTimer.Stop(); ShowToast("自动滚动已停止"); return; }
      if (!hasBook) return; autoAccum = 0; autoTimer.Start();
      ShowToast("自动滚动进行中（" + AutoSpeedText() + "），按 Esc 或再点一次停止");
    }
    /// <summary>
    /// 9.375 is 0.0125 × 750, so the shown rate takes 750 ticks a minute; speed 10 shows as 约 93
    /// 行/分.
    /// </summary>
    internal string AutoSpeedText() { double perMin = S.AutoScrollSpeed * 9.375; return "约 " + Math.Max(1, (int)perMin) + " 行/分"; }
    #endregion

    #region === 重新识别章节 ===
    /// <summary>
    /// Takes text edited in the reader back into bookText, then re-parses chapters and counts and
    /// rebuilds the view at the same place.
    /// </summary>
    internal void SyncEditedText() {
      if (!hasBook) return;
      string s = reader.Text; int restore = 0;
      // Unchanged text returns early. The restore position is the character at the reader's
      // top-left corner.
      if (!pagedView) { if (s == bookText) return; restore = reader.GetCharIndexFromPosition(new Point(3,3)); bookText = s; }
      else { restore = viewStart + Math.Min(reader.GetCharIndexFromPosition(new Point(3,3)), s.Length); string merged = bookText.Substring(0, viewStart) + s + bookText.Substring(viewEnd); if (merged == bookText) return; bookText = merged; }
      chapters = TextTools.ParseChapters(bookText);
      totalWords = TextTools.CountWords(bookText, 0, bookText.Length); totalChars = TextTools.CountVisibleChars(bookText);
      // Segments are rebuilt before looking up the segment that holds the restore position, since
      // their bounds depend on the new text. The position is clamped to the last character, and to
      // 0 for empty text.
      BuildSegments(); if (pagedView) LoadSegment(FindSegmentIndex(Math.Max(0, Math.Min(restore, bookText.Length - 1)))); else reader.Text = bookText; ApplyReaderStyle();
      ScrollToIndex(Math.Max(0, Math.Min(restore, bookText.Length - 1)));
      RefreshChapters(); UpdateStatus();
      ShowToast("已重新识别章节：" + chapters.Count + " 章");
    }
    #endregion
    #region === 侧栏构建 ===
    /// <summary>
    /// Builds the side panel with a 54-pixel header of three tabs, which open views 0, 1 and 2, and
    /// a close button, above a content area holding the three views.
    /// </summary>
    internal void BuildSidePanel() {
      var pal = Palette.Current;
      sidePanel = new EdgeHostPanel(this); sidePanel.BackColor = pal.Panel; sidePanel.Visible = false;

      Panel head = new Panel(); head.BackColor = pal.Panel; head.SetBounds(0, 0, 330, 54);
      head.Paint += delegate(object s, PaintEventArgs e) { using (Pen pen = new Pen(Palette.Current.Border)) e.Graphics.DrawLine(pen, 0, head.Height - 1, head.Width, head.Height - 1); };
      tabChapters = new PillButton("目录", 30); tabChapters.Subtle = true; tabChapters.AutoWidth = false; tabChapters.SetBounds(14, 12, 60, 30); tabChapters.Click += delegate { OpenSide(0); };
      tabBookmarks = new PillButton("书签", 30); tabBookmarks.Subtle = true; tabBookmarks.AutoWidth = false; tabBookmarks.SetBounds(78, 12, 60, 30); tabBookmarks.Click += delegate { OpenSide(1); };
      tabSearch = new PillButton("搜索", 30); tabSearch.Subtle = true; tabSearch.AutoWidth = false; tabSearch.SetBounds(142, 12, 60, 30); tabSearch.Click += delegate { OpenSide(2); };
      btnSideClose = new PillButton("✕", 26); btnSideClose.Subtle = true; btnSideClose.Danger = true; btnSideClose.AutoWidth = false; btnSideClose.Radius = 13; btnSideClose.SetBounds(288, 14, 26, 26); btnSideClose.Click += delegate { CloseSide(); };
      head.Controls.Add(tabChapters); head.Controls.Add(tabBookmarks); head.Controls.Add(tabSearch); head.Controls.Add(btnSideClose);

      sideContent = new Panel(); sideContent.BackColor = pal.Panel; sideContent.SetBounds(0, 54, 330, 400);
      sidePanel.Controls.Add(head); sidePanel.Controls.Add(sideContent);

      btnContinueHere = new PillButton("从此处继续", 30); btnContinueHere.Accent = true; btnContinueHere.AutoWidth = false; btnContinueHere.SetBounds(14, 0, 140, 30); btnContinueHere.Visible = false;
      // Also sets lastPos so this position change is not counted by StatTick, then saves at once.
      btnContinueHere.Click += delegate { stableIndex = LineStartOf(CurrentIndex()); lastPos = stableIndex; SaveProgress(); ShowToast("已设为此处继续阅读"); };
      sidePanel.Controls.Add(btnContinueHere);

      sidePanel.MouseLeave += delegate { ArmHideTimer(); };
      // On resize the header and content follow the new width and the close button stays 42 pixels
      // from the right edge.
      sidePanel.Resize += delegate { int w = sidePanel.ClientSize.Width, h = sidePanel.ClientSize.Height; head.SetBounds(0, 0, w, 54); sideContent.SetBounds(0, 54, w, h - 54); if (btnSideClose != null) btnSideClose.Left = Math.Max(0, w - 42); LayoutSideViews(); };
      // The views are built after sideContent exists because each one adds itself to it.
      BuildChaptersView(); BuildBookmarksView(); BuildSearchView(); LayoutSideViews();
      Controls.Add(sidePanel); WireResizeCursor(sidePanel);
    }
    /// <summary>
    /// The filter box sits in a rounded card with a label over it used as a placeholder; the label
    /// hides while the box has text and gives focus to the box when clicked.
    /// </summary>
    void BuildChaptersView() {
      var pal = Palette.Current;
      chaptersView = new Panel(); chaptersView.BackColor = pal.Panel; chaptersView.Dock = DockStyle.Fill; chaptersView.Visible = false;
      CardPanel filterCard = new CardPanel(); filterCard.Radius = 9; filterCard.BackColor = pal.Bg;
      chapterFilterBox = new TextBox(); chapterFilterBox.BorderStyle = BorderStyle.None; chapterFilterBox.BackColor = pal.Bg; chapterFilterBox.ForeColor = pal.Fg;
      chapterFilterBox.Font = new Font("微软雅黑", 10.5f);
      chapterFilterBox.TextChanged += delegate { UpdateChapterFilterHint(); RebuildChapterView(); };
      chapterFilterBox.KeyDown += delegate(object sender, KeyEventArgs e) {
        // Enter opens the selected row, or the first filtered row when none is selected.
        if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; if (chaptersList.SelectedIndex >= 0) JumpToChapterView(chaptersList.SelectedIndex); else if (chapterViewMap.Count > 0) JumpToChapterView(0); }
        else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; if (chapterFilterBox.Text.Length > 0) chapterFilterBox.Clear(); else CloseSide(); }
      };
      filterCard.Controls.Add(chapterFilterBox);
      chapterFilterHint = new Label();
      chapterFilterHint.AutoSize = true; chapterFilterHint.ForeColor = pal.Muted;
      chapterFilterHint.Font = new Font("微软雅黑", 9.5f);
      chapterFilterHint.Text = "筛选章节名 / 章节号";
      chapterFilterHint.Cursor = Cursors.IBeam;
      chapterFilterHint.Click += delegate { chapterFilterBox.Focus(); };
      filterCard.Controls.Add(chapterFilterHint);
      chapterFilterHint.BringToFront();

      // These buttons move by chapter and then resync the list to the chapter now being read.
      btnChapterPrev = new PillButton("上一章", 28); btnChapterPrev.Subtle = true; btnChapterPrev.DrawBorder = true; btnChapterPrev.AutoWidth = false; btnChapterPrev.SetBounds(14, 54, 70, 28); btnChapterPrev.Click += delegate { GoPrevChapter(); SyncChapterViewToCurrent(); };
      btnChapterNext = new PillButton("下一章", 28); btnChapterNext.Subtle = true; btnChapterNext.DrawBorder = true; btnChapterNext.AutoWidth = false; btnChapterNext.SetBounds(90, 54, 70, 28); btnChapterNext.Click += delegate { GoNextChapter(); SyncChapterViewToCurrent(); };
      btnChapterCurrent = new PillButton("当前章", 28); btnChapterCurrent.Subtle = true; btnChapterCurrent.DrawBorder = true; btnChapterCurrent.AutoWidth = false; btnChapterCurrent.SetBounds(166, 54, 82, 28); btnChapterCurrent.Click += delegate { if (chapterFilterBox.Text.Length > 0) chapterFilterBox.Clear(); SyncChapterViewToCurrent(); };

      chaptersList = new ListBox();
      chaptersList.DrawMode = DrawMode.OwnerDrawFixed; chaptersList.ItemHeight = 62; chaptersList.BorderStyle = BorderStyle.None;
      chaptersList.BackColor = pal.Panel; chaptersList.ForeColor = pal.Fg; chaptersList.IntegralHeight = false;
      chaptersList.DrawItem += ChaptersDrawItem;
      // Rows are list positions in the possibly filtered view, so they go through
      // JumpToChapterView rather than JumpToChapter.
      chaptersList.MouseClick += delegate(object sender, MouseEventArgs e) { int i = chaptersList.IndexFromPoint(e.Location); if (i >= 0) JumpToChapterView(i); };
      chaptersList.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Return && chaptersList.SelectedIndex >= 0) { JumpToChapterView(chaptersList.SelectedIndex); e.Handled = true; } };
      chaptersInfo = new Label(); chaptersInfo.AutoSize = false; chaptersInfo.ForeColor = pal.Muted; chaptersInfo.Font = fSmall; chaptersInfo.TextAlign = ContentAlignment.MiddleLeft; chaptersInfo.Padding = new Padding(16, 0, 0, 0);
      Label hint = new Label(); hint.AutoSize = false; hint.ForeColor = pal.Muted; hint.Font = new Font("微软雅黑", 8.5f); hint.Text = "单击跳转"; hint.TextAlign = ContentAlignment.MiddleRight; hint.SetBounds(256, 54, 122, 28);
      chaptersView.Controls.Add(filterCard); chaptersView.Controls.Add(btnChapterPrev); chaptersView.Controls.Add(btnChapterNext); chaptersView.Controls.Add(btnChapterCurrent); chaptersView.Controls.Add(hint); chaptersView.Controls.Add(chaptersList); chaptersView.Controls.Add(chaptersInfo);
      chaptersView.Resize += delegate { LayoutChaptersView(); };
      sideContent.Controls.Add(chaptersView);
      LayoutChaptersView();
    }
    /// <summary>
    /// Lays out, from top to bottom, the filter card, the button row, the list from y 92 and a
    /// 30-pixel info line; at height 400 the list is 278 pixels tall. The card is found as the
    /// first CardPanel child.
    /// </summary>
    void LayoutChaptersView() {
      if (chaptersView == null) return;
      int w = chaptersView.ClientSize.Width, h = chaptersView.ClientSize.Height;
      CardPanel card = null;
      foreach (Control c in chaptersView.Controls) if (c is CardPanel) { card = (CardPanel)c; break; }
      if (card != null) {
        card.SetBounds(14, 12, Math.Max(80, w - 28), 36);
        if (chapterFilterBox != null) chapterFilterBox.SetBounds(12, 8, Math.Max(40, w - 28 - 24), 22);
        if (chapterFilterHint != null) chapterFilterHint.Location = new Point(13, 9);
      }
      chaptersList.SetBounds(0, 92, w, Math.Max(0, h - 92 - 30));
      chaptersInfo.SetBounds(0, Math.Max(0, h - 30), w, 30);
    }
    void UpdateChapterFilterHint() { if (chapterFilterHint != null && chapterFilterBox != null) chapterFilterHint.Visible = chapterFilterBox.Text.Length == 0; }
    /// <summary>
    /// A chapter matches when its title contains the filter, ignoring case, or when the filter
    /// equals its 1-based number; "12" matches chapter 12 and every title containing "12".
    /// </summary>
    void RebuildChapterView() {
      if (chaptersList == null) return;
      string filter = chapterFilterBox == null ? "" : chapterFilterBox.Text.Trim();
      // chapterViewMap is rebuilt together with the items, so list row i always shows
      // chapters[chapterViewMap[i]].
      chapterViewMap.Clear();
      chaptersList.BeginUpdate();
      try {
        chaptersList.Items.Clear();
        for (int i = 0; i < chapters.Count; i++) {
          Chapter ch = chapters[i];
          bool match = filter.Length == 0 || ch.Title.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 || (i + 1).ToString() == filter;
          if (match) { chaptersList.Items.Add(ch); chapterViewMap.Add(i); }
        }
      } finally { chaptersList.EndUpdate(); }
      if (filter.Length == 0) chaptersInfo.Text = "共 " + chapters.Count + " 章 · " + TextTools.FormatWords(totalWords) + " 字";
      else chaptersInfo.Text = "筛选 " + chapterViewMap.Count + " / " + chapters.Count + " 章";
      // Re-selects the chapter being read when it survives the filter and scrolls it to two rows
      // below the top.
      if (currentChapterIndex >= 0) {
        int vidx = chapterViewMap.IndexOf(currentChapterIndex);
        if (vidx >= 0) { chaptersList.SelectedIndex = vidx; chaptersList.TopIndex = Math.Max(0, vidx - 2); }
      }
      chaptersList.Invalidate();
    }
    #endregion
  }
}
