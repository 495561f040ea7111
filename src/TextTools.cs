/*
 * Turns the bytes of a text file into a navigable book: ReadText picks an encoding with
 * TryDetectEncoding (unless one is forced), drops any byte-order mark and converts all line breaks
 * to CRLF. ParseChapters then scans that text line by line and keeps the lines that
 * LooksLikeChapter accepts. It strips page markers with CleanChapterTitle, folds consecutive
 * same-titled paged lines together via TitleKey, and fills each chapter's offset, length and
 * CountWords total. ChapterAt and FindChapter map a character offset back to its chapter, relying
 * on the ascending Start order that ParseChapters produces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace EldaBex
{
    /// <summary>文本编码识别、章节解析、字数统计与格式化（全部为纯函数）。</summary>
    public static class TextTools
    {
        // 中文章节标题：第N章 / 第N回 / 第N节 / 第N卷 / 第N部 / 第N篇 / 第N集 / 序章 / 楔子 / 后记 / 尾声 / 终章 / 大结局 / 番外 / 外传 …（行首，1~46 字，不含句末标点）
        // 可选的「正文」前缀：例如「正文第1372章 还是一样强」
        private static readonly Regex ChapterRe = new Regex(
            @"^(?:(?:正文)[ \t\u3000]*)?(?:(?:第[ \t\u3000]*[0-9０-９零〇一二三四五六七八九十百千万两壹贰叁肆伍陆柒捌玖拾佰仟]{1,9}[ \t\u3000]*[章回节集卷部篇季话])|序章|序言|楔子|前言|引子|引言|后记|尾声|终章|大结局|番外|外传|Chapter[ \t]*\d{1,4})",
            RegexOptions.Compiled);

        /// <summary>
        /// A line containing any of these is rejected as a heading, so prose that mentions a
        /// chapter marker and ends with 。 or ！ is not taken for a title.
        /// </summary>
        private static readonly char[] TitleBadChars = new char[] { '。', '！', '？', '!', '?', '；', ';' };

        // 章节名尾部自带的页码标记：（1/150）、(1/150)、第1/150页
        private static readonly Regex PageSuffixRe = new Regex(
            @"\s*(?:[\(（]\s*(?:第\s*)?\d+\s*[/／]\s*\d+\s*页?\s*[\)）]|第\s*\d+\s*[/／]\s*\d+\s*页)\s*$",
            RegexOptions.Compiled);

        /// <summary>清理章节名尾部的页码数字 —— 例如「第一章 重生（1/300）」→「第一章 重生」。
        /// 只影响判定与目录中的显示名称；章节定位始终按字符偏移，不依赖名称。</summary>
        public static string CleanChapterTitle(string title)
        {
            if (title == null) return "";
            // Only a trailing marker is removed because the pattern is anchored at the end: "第一章
            // 重生（1/300）" becomes "第一章 重生", but a marker in mid-title stays.
            return PageSuffixRe.Replace(title, "").Trim();
        }

        /// <summary>章节名的规范化键：仅用于「的确相同」的判等（去掉其中的空白）。</summary>
        private static string TitleKey(string title)
        {
            if (title == null) return "";
            var sb = new StringBuilder(title.Length);
            foreach (char ch in title)
            {
                // Dropping ASCII, tab, ideographic and no-break spaces makes "第一章 重生" and "第一章重生"
                // compare equal when paged lines are merged.
                if (ch == ' ' || ch == '\t' || ch == '\u3000' || ch == '\u00A0') continue; // 空白不参与判等
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>把各种换行统一为 \r\n。</summary>
        public static string NormalizeNewlines(string text)
        {
            if (text == null) return "";
            // CRLF must collapse first, or the lone-CR pass would double it; "a\r\nb\rc\n" ends as
            // "a\r\nb\r\nc\r\n".
            text = text.Replace("\r\n", "\n").Replace('\r', '\n');
            return text.Replace("\n", "\r\n");
        }

        /// <summary>探测文本编码：BOM 优先 → BOM-less UTF-16（零字节频率判定）→ UTF-8 严格校验 → 常见中文编码 GB18030 → 系统本地编码。</summary>
        public static bool TryDetectEncoding(byte[] data, out Encoding enc)
        {
            enc = null;
            // Every path returns true with a non-null encoding; empty input is treated as UTF-8
            // without BOM.
            if (data == null || data.Length == 0) { enc = new UTF8Encoding(false); return true; }

            // 1. 字节顺序标记（BOM）
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) { enc = new UTF8Encoding(true); return true; }
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
            {
                // 注意：UTF-16 LE 的 BOM 是 FF FE，而 UTF-32 LE 的 BOM 是 FF FE 00 00。
                if (data.Length >= 4 && data[2] == 0x00 && data[3] == 0x00) enc = new UTF32Encoding(false, true);
                else enc = new UnicodeEncoding(false, true);
                return true;
            }
            if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF) { enc = new UnicodeEncoding(true, true); return true; }

            // 2. BOM-less UTF-16：西文/ASCII 字符在奇数位（LE）或偶数位（BE）频繁出现 0x00 即可判定
            //    （纯中文 UTF-16 无法以此区分）。
            int scanLen = Math.Min(data.Length, 4000);
            int evenNulls = 0, oddNulls = 0;
            for (int i = 0; i < scanLen; i++)
            {
                if (data[i] == 0) { if ((i & 1) == 0) evenNulls++; else oddNulls++; }
            }
            if (oddNulls > scanLen / 4 && oddNulls > evenNulls * 3) { enc = new UnicodeEncoding(false, false); return true; } // UTF-16 LE（无 BOM）
            if (evenNulls > scanLen / 4 && evenNulls > oddNulls * 3) { enc = new UnicodeEncoding(true,  false); return true; } // UTF-16 BE（无 BOM）

            // 3. UTF-8 严格校验（UTF8 编码器抛 DecoderFallbackException 即为非 UTF-8）。
            //    但 GBK/GB2312 字节也可能「凑巧」通过 UTF-8 校验，
            //    此时解码结果会出现大量拉丁扩展/西里尔等非中文字符，
            //    命中即回落到 GB18030。
            try
            {
                var utf8 = new UTF8Encoding(false, true);
                // The decoder built with throwOnInvalid true rejects invalid sequences, but the
                // encoding returned on success does not throw, so later decoding substitutes
                // instead.
                string txt = utf8.GetString(data);
                if (!LooksLikeGbkMisread(txt)) { enc = new UTF8Encoding(false); return true; }
            }
            catch (DecoderFallbackException) { } // 交给常见中文编码判定

            // 4. 常见中文编码：GB18030（含 GB2312/GBK），回退到系统本地编码
            try { enc = Encoding.GetEncoding(54936); } // GB18030
            catch
            {
                try { enc = Encoding.GetEncoding(936); } // GBK / GB2312
                catch { enc = Encoding.Default; }
            }
            return true;
        }

        /// <summary>文本是否呈现「GBK 字节误读为 UTF-8」的典型模式。
        /// 非 ASCII 字符少于 4 个时不判定；没有任何 CJK 字符却有拉丁扩展等字符时判为误读；
        /// 否则拉丁扩展/希腊/西里尔/希伯来/阿拉伯/泰文字符占非 ASCII 字符 ≥30% 时判为误读。</summary>
        private static bool LooksLikeGbkMisread(string text)
        {
            // Ideographs, CJK punctuation, fullwidth forms, kana and Hangul count as evidence of
            // real text. Latin letters from U+00C0 up, Greek, Cyrillic, Hebrew, Arabic, Thai and
            // neighbouring blocks count against it, and any other non-ASCII character only raises
            // nonAscii.
            int cjkCount = 0, latinCount = 0, nonAscii = 0;
            foreach (char ch in text)
            {
                if (ch < 0x80) continue;
                nonAscii++;
                if ((ch >= 0x4E00 && ch <= 0x9FFF) || (ch >= 0x3400 && ch <= 0x4DBF) ||
                    (ch >= 0x3000 && ch <= 0x303F) || (ch >= 0xFF00 && ch <= 0xFFEF) ||
                    (ch >= 0x3040 && ch <= 0x30FF) || (ch >= 0xAC00 && ch <= 0xD7AF))
                {
                    cjkCount++;
                }
                else if ((ch >= 0xC0 && ch <= 0x24F) || (ch >= 0x370 && ch <= 0x3FF) ||
                         (ch >= 0x400 && ch <= 0x5FF) || (ch >= 0x590 && ch <= 0x6FF) ||
                         (ch >= 0xE00 && ch <= 0xEFF))
                {
                    latinCount++;
                }
            }
            if (nonAscii < 4) return false;       // 非 ASCII 字符太少，证据不足
            if (cjkCount == 0 && latinCount > 0) return true; // 无任何 CJK 字符却有拉丁扩展等字符，几乎必是乱码
            // Integer percentage: 3 such characters out of 10 non-ASCII give 30 and count as
            // misread; 2 out of 10 give 20 and pass.
            return (latinCount * 100) / nonAscii >= 30;          // UTF-8 中文正文：拉丁占比远低于 30%
        }

        /// <summary>高兼容读取文本文件：自动探测编码（可用 forced 强制指定），剥离 BOM，统一换行。</summary>
        public static string ReadText(string path, Encoding forced, out Encoding used, out string error)
        {
            used = null; error = null;
            try
            {
                byte[] data = File.ReadAllBytes(path);
                Encoding enc = forced;
                // The BOM stripping below looks only at the bytes, not at enc, so a forced
                // encoding still has a leading recognised mark removed.
                if (enc == null) TryDetectEncoding(data, out enc);
                if (enc == null) enc = Encoding.Default;
                used = enc;

                int skip = 0;
                // The four-byte FF FE 00 00 test must precede the two-byte FF FE test, or UTF-32
                // LE text would lose only two bytes.
                if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) skip = 3;
                else if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xFE && data[2] == 0x00 && data[3] == 0x00) skip = 4;
                else if (data.Length >= 2 && ((data[0] == 0xFF && data[1] == 0xFE) || (data[0] == 0xFE && data[1] == 0xFF))) skip = 2; // UTF-16 LE/BE BOM（UTF-32 BOM：FF FE 00 00 → 4 字节）

                // ParseChapters normalizes again, which leaves this all-CRLF text unchanged, so
                // its chapter offsets index this returned string directly.
                return NormalizeNewlines(enc.GetString(data, skip, data.Length - skip));
            }
            catch (Exception ex)
            {
                // used stays null when reading the file failed, but is already set when decoding
                // failed.
                error = ex.Message;
                return "";
            }
        }

        /// <summary>判断一行是否是「章节标题」。</summary>
        public static bool LooksLikeChapter(string line)
        {
            // The 46-character limit applies to the trimmed line; ParseChapters separately skips
            // raw lines longer than 80 characters.
            if (line.Length == 0 || line.Length > 46) return false;
            if (line.IndexOfAny(TitleBadChars) >= 0) return false;
            // The pattern is anchored only at the start, so in "第十二章 归来" the prefix matches and
            // the rest is free text.
            return ChapterRe.IsMatch(line);
        }

        /// <summary>解析章节目录（上限 6000 章，防止恶意/畸形文本卡死扫描）。</summary>
        public static List<Chapter> ParseChapters(string text)
        {
            var all = new List<Chapter>();
            if (text == null) text = "";
            text = NormalizeNewlines(text);

            int pos = 0, n = text.Length;
            // The 6000 cap counts raw headings before the output list is built, and that list may
            // gain one extra "开篇" entry.
            while (pos < n && all.Count < 6000)
            {
                // Searching for CRLF is valid because of the normalization above; nl + 2 steps
                // over both characters.
                int nl = text.IndexOf("\r\n", pos, StringComparison.Ordinal);
                int lineEnd = nl < 0 ? n : nl;
                int lineLen = lineEnd - pos;
                if (lineLen > 0 && lineLen <= 80)
                {
                    string raw = text.Substring(pos, lineLen);
                    // U+FEFF is trimmed too, so a mark left at the start of decoded text does not
                    // hide the first heading.
                    string line = raw.Trim(new char[] { ' ', '\t', '\u3000', '\uFEFF' });
                    if (LooksLikeChapter(line))
                    {
                        // 章节名自带页码后缀（例如逐页写「（1/150）」）
                        bool hadPageSuffix = PageSuffixRe.IsMatch(line);
                        string title = CleanChapterTitle(line);

                        bool skip = false;
                        // A title that cleans to nothing is passed over like body text.
                        if (title.Length == 0) { pos = nl < 0 ? n : nl + 2; continue; }
                        if (all.Count > 0)
                        {
                            Chapter prev = all[all.Count - 1];
                            // 只合并「连续且名称完全一致」的相邻章节——
                            // 绝不能按「已合并过就吸收所有同名重复」，否则小说里反复出现的「第一章 相逢」会把其余几十处吞掉
                            if (hadPageSuffix && TitleKey(prev.Title) == TitleKey(title)
                                && pos - prev.Start < 50000)
                            {
                                skip = true; // 同名相邻页码行：视为同一章的翻页，合并为同一章
                            }
                        }
                        if (!skip)
                        {
                            int titleStart = pos;
                            // Start skips leading spaces, tabs and ideographic spaces of the raw
                            // line, so it points at the heading's first visible character.
                            for (int j = 0; j < raw.Length && (raw[j] == ' ' || raw[j] == '\t' || raw[j] == '\u3000'); j++) titleStart++;
                            var ch = new Chapter();
                            ch.Title = title;
                            ch.Start = titleStart;
                            all.Add(ch);
                        }
                    }
                }
                pos = nl < 0 ? n : nl + 2;
            }

            var list = new List<Chapter>();
            // With no headings the whole text becomes a single chapter titled "全文".
            if (all.Count == 0)
            {
                var ch = new Chapter(); ch.Title = "全文"; ch.Start = 0; ch.Length = n; ch.Words = CountWords(text, 0, n);
                list.Add(ch);
                return list;
            }
            int first = all[0].Start;
            if (first > 0)
            {
                string pre = text.Substring(0, first);
                // Text before the first heading becomes "开篇" only if it holds more than
                // whitespace; otherwise no chapter covers it, and ChapterAt still maps those
                // offsets to the first entry.
                if (pre.Trim().Length > 0)
                {
                    var ch = new Chapter(); ch.Title = "开篇"; ch.Start = 0; ch.Length = first; ch.Words = CountWords(text, 0, first);
                    list.Add(ch);
                }
            }
            for (int i = 0; i < all.Count; i++)
            {
                Chapter ch = all[i];
                // Each chapter runs to the next one's start and the last runs to the end; starts
                // of 120 and 5000 in 9000 characters give lengths of 4880 and 4000.
                int end = i + 1 < all.Count ? all[i + 1].Start : n;
                ch.Length = Math.Max(0, end - ch.Start);
                ch.Words = CountWords(text, ch.Start, ch.Length);
                list.Add(ch);
            }
            return list;
        }

        /// <summary>统计字数（近似「字符」体感）：每个汉字算 1；每段连续英文字母算 1 个「词」；每段连续数字算 1。</summary>
        public static int CountWords(string text, int start, int length)
        {
            if (text == null) return 0;
            // The end is clamped to the text, so a start beyond the text counts 0.
            int end = Math.Min(text.Length, start + length);
            int count = 0;
            bool inLatin = false;
            bool inDigit = false;
            for (int i = start; i < end; i++)
            {
                char ch = text[i];
                // Basic, Extension A and compatibility ideographs count one each, and the next
                // branch counts any valid surrogate pair as one, emoji included.
                if ((ch >= 0x4E00 && ch <= 0x9FFF) || (ch >= 0x3400 && ch <= 0x4DBF) || (ch >= 0xF900 && ch <= 0xFAFF))
                {
                    count++;
                    inLatin = false; inDigit = false;
                }
                else if (char.IsHighSurrogate(ch) && i + 1 < end && char.IsLowSurrogate(text[i + 1]))
                {
                    count++; i++; // 生僻字（Ext-B 等）按 1 个字
                    inLatin = false; inDigit = false;
                }
                else if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= 0xC0 && ch <= 0x24F))
                {
                    // A switch between letters and digits starts a new run: "abc123" counts 2, and
                    // "Hello世界123 ok" counts 5.
                    if (!inLatin) { count++; inLatin = true; }
                    inDigit = false;
                }
                else if (char.IsDigit(ch))
                {
                    if (!inDigit) { count++; inDigit = true; }
                    inLatin = false;
                }
                else
                {
                    inLatin = false; inDigit = false;
                }
            }
            return count;
        }

        /// <summary>统计「非空白」字符数（含标点），较为客观的可见字符数。</summary>
        public static int CountVisibleChars(string text)
        {
            if (text == null) return 0;
            int count = 0;
            foreach (char ch in text)
            {
                if (!char.IsWhiteSpace(ch)) count++;
            }
            return count;
        }

        public static string FormatWords(int words)
        {
            // From 10000 up the value is shown in units of 万 with one decimal, so 123456 gives
            // "12.3 万"; below that it gets group separators, so 9876 gives "9,876", both formatted
            // with the current culture.
            if (words >= 10000) return (words / 10000.0).ToString("0.0") + " 万";
            return words.ToString("#,0");
        }

        public static string FormatChars(int chars)
        {
            return FormatWords(chars); // 中文语境下「字」即字符数
        }

        /// <summary>把秒数格式化为 “X 小时 X 分”。</summary>
        public static string FormatDuration(long seconds)
        {
            // Leftover seconds are dropped once a minute is reached: 3725 seconds is 62 minutes,
            // which gives "1 小时 2 分", and 7200 gives "2 小时".
            if (seconds < 60) return seconds + " 秒";
            long minutes = seconds / 60;
            if (minutes < 60) return minutes + " 分钟";
            long hours = minutes / 60;
            minutes = minutes % 60;
            if (minutes == 0) return hours + " 小时";
            return hours + " 小时 " + minutes + " 分";
        }

        /// <summary>格式化为 mm:ss。</summary>
        public static string FormatClock(long seconds)
        {
            if (seconds < 0) seconds = 0;
            // Minutes are not wrapped into hours, so 3725 gives "62:05".
            long m = seconds / 60, s = seconds % 60;
            return m.ToString() + ":" + s.ToString("00");
        }

        public static string Truncate(string s, int max)
        {
            if (s == null) return "";
            // Line breaks become spaces before the length is measured; the ellipsis is added
            // beyond max, so the result can be max + 1 long.
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            if (s.Length <= max) return s;
            return s.Substring(0, max) + "…";
        }

        /// <summary>把 Windows 非法文件名字符替换为下划线。</summary>
        public static string SafeFileName(string name)
        {
            // Each invalid character is replaced one for one, so the length is unchanged; on
            // Windows "a:b?c" becomes "a_b_c".
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name;
        }

        /// <summary>根据字符索引查找所属章节名（返回最后一个起始位置 ≤ index 的章节）。</summary>
        public static string ChapterAt(List<Chapter> chapters, int index)
        {
            if (chapters == null || chapters.Count == 0) return "";
            Chapter found = chapters[0];
            // This assumes ascending Start order; the scan stops at the first chapter past index,
            // and an index before every start still yields the first chapter.
            foreach (Chapter c in chapters)
            {
                if (c.Start > index) break;
                found = c;
            }
            return found.Title;
        }

        /// <summary>返回 index 处所属章节。</summary>
        public static Chapter FindChapter(List<Chapter> chapters, int index)
        {
            // This is the same lookup as ChapterAt, but it returns the chapter itself, or null for
            // an empty list.
            if (chapters == null || chapters.Count == 0) return null;
            Chapter found = chapters[0];
            foreach (Chapter c in chapters)
            {
                if (c.Start > index) break;
                found = c;
            }
            return found;
        }
    }
}
