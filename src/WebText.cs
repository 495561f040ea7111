/*
 * Turns fetched HTML pages of web novels into plain chapter text and finds the links for moving on
 * to the next page, chapter or directory page. ExtractContent runs the page through RemoveNoise,
 * picks the longest likely body block from FindBlocks, renders it with HtmlToText (which drops UI
 * lines through IsJunkLine) and trims leading and trailing site material in CleanArticle. The
 * navigation helpers (FindNext, FindNextPage, FindNextDirectoryPage, FindChapterLinks with
 * OrderChapterLinks and FindNextInLinks) all turn raw hrefs into absolute http/https URLs through
 * Resolve. The class holds no state besides read-only patterns and a word list, so its methods can
 * be called in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace EldaBex
{
    /// <summary>网页转TXT 用到的 HTML 清洗、正文提取、翻页。</summary>
    public static class WebText
    {
        /// <summary>
        /// The href may be double-quoted, single-quoted or bare, and all three forms land in the
        /// same named group. The link text is taken lazily up to the nearest closing tag.
        /// </summary>
        private static readonly Regex AnchorRe = new Regex(
            "(?is)<a\\b[^>]*\\bhref\\s*=\\s*(?:\"(?<href>[^\"]*)\"|'(?<href>[^']*)'|(?<href>[^\\s>]+))[^>]*>(?<text>.*?)</a>",
            RegexOptions.Compiled);

        /// <summary>
        /// Not anchored, so it finds a heading anywhere in a line. The number may be Arabic,
        /// full-width or Chinese numerals, including the formal forms; for example "第 12 章" and
        /// "第一百零三回" both match.
        /// </summary>
        private static readonly Regex ChapterTitleRe = new Regex(
            "第\\s*[0-9０-９一二三四五六七八九十百千万零两壹贰叁肆伍陆柒捌玖拾佰仟]+\\s*[章节回卷]",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches only a whole line made of one or more nav phrases run together, such as
        /// "上一章目录下一章". IsJunkLine removes whitespace before testing it.
        /// </summary>
        private static readonly Regex NavLineRe = new Regex(
            "^(?:(?:上一章|下一章|上壹章|下壹章|上一页|下一页|上壹页|下壹页|上一頁|下一頁|上壹頁|下壹頁|上一节|下一节|上壹节|下壹节|目录|返回目录|章节目录|章节列表|保存书签|加入书签|投推荐票|返回列表|首页|尾页))+$",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches the whole whitespace-free line. The last alternative catches breadcrumbs of two
        /// to six segments joined by '&gt;', such as "首页&gt;玄幻&gt;书名". Its atomic group keeps the
        /// regex from backtracking into segments it has already matched.
        /// </summary>
        private static readonly Regex JunkLineRe = new Regex(
            "^(?:字体|字号|默认|黑体|楷体|雅黑|启体|宋体|仿宋|微软雅黑|颜色|大小|夜间模式|推荐本书|←|→|暗紫|藻绿|深灰|青灰|栗色|青蓝|玫褐|黄褐|米色|雾白|白雪|漆黑|明黄|淡绿|草绿|红粉|茶色|银色|背景|护眼|加入书签|投推荐票|上一[章页]|下一[章页]|目录|返回目录|章节报错|举报|最新网址|手机版|扫码|广告|请关闭浏览器阅读模式|请勿开启浏览器阅读模式|请关闭阅读模式|请勿开启阅读模式|否则将导致章节内容缺失|本站|请记住本站|笔趣阁|TXT下载|下载TXT|全集下载|网页TXT|页TXT|首页TXT|TXT阅读|www\\..*|https?://.*|\\d+\\s*px|[^>]{1,30}(?>\\s*>\\s*[^>]{1,30}){1,5})$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Tested against an opening tag only. Keywords are substrings of the id or class value, so
        /// class="maincontent" passes, and so does any value that merely contains one of the words.
        /// </summary>
        private static readonly Regex ContentAttrRe = new Regex(
            "(?i)(?:id|class)\\s*=\\s*[\"'][^\"']*(?:content|chapter|read|article|text|body|main|novel|book|showtxt|txt)[^\"']*[\"']",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches just the opening tag. The tag group tells SliceElement which element name to
        /// balance when it cuts out the whole container.
        /// </summary>
        private static readonly Regex JunkContainerRe = new Regex(
            "(?is)<(?<tag>div|section|aside|footer|header|nav|ul|ol)\\b[^>]*(?:id|class)\\s*=\\s*[\"'][^\"']*(?:recommend|tuijian|related|rank|sidebar|footer|header|nav|menu|toolbar|breadcrumb|booklist|chapterlist|advert|ads|banner|comment|qrcode|share|hotlist|hot-list|hot_recommend|hotrecommend|tags|tag-list|taglist|keywords|hotwords|hot-words|sitemap|seo)[^\"']*[\"'][^>]*>",
            RegexOptions.Compiled);

        /// <summary>
        /// Anchored only at the start, with an optional colon, so a line like "猜你喜欢：某书" also
        /// counts. IsRecommendHeader adds the length limit.
        /// </summary>
        private static readonly Regex RecommendHeaderRe = new Regex(
            "^(?:热门推荐|相关推荐|猜你喜欢|推荐阅读|本站推荐|更多推荐|编辑推荐|热门小说|热门作品|最新推荐|相关小说|同类推荐|友情链接|合作伙伴|最新章节|最新网址|其它作品|其他作品|更多精彩|返回顶部|返回首页|手机阅读|扫码阅读|关注公众号|微信公众号|加入书架|投推荐票|月票|打赏|广告|章节报错|内容举报)[:：]?",
            RegexOptions.Compiled);

        /// <summary>
        /// Longer words come before the shorter words they contain, for example 微软雅黑 before 雅黑.
        /// Because LooksLikeUiPalette removes them in array order, the long form is taken out whole
        /// first.
        /// </summary>
        private static readonly string[] UiPaletteWords = new[] {
            "微软雅黑","夜间模式","阅读设置","字体","字号","颜色","背景","默认","启体","宋体","黑体","楷体","雅黑","仿宋",
            "暗紫","藻绿","深灰","青灰","栗色","青蓝","玫褐","黄褐","米色","雾白","雪白","漆黑","明黄","淡绿","草绿","红粉","茶色","银色",
            "护眼","亮度","主题","大小"
        };

        public static string StripTags(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";
            // Tags become spaces rather than nothing, so words from adjacent elements do not run
            // together. Entities are decoded only after this step, so an escaped "&lt;b&gt;"
            // survives as text.
            var s = Regex.Replace(html, "(?s)<[^>]*>", " ");
            s = WebUtility.HtmlDecode(s);
            // Newlines are collapsed too, so the result is always a single line.
            return Regex.Replace(s, "\\s+", " ").Trim();
        }

        public static string CleanTitle(string title)
        {
            if (string.IsNullOrEmpty(title)) return "";
            var s = StripTags(title);
            // Full-width spaces are turned into plain ones so the suffix patterns below see them
            // as whitespace.
            s = s.Replace("　", " ").Trim();
            // Drops a trailing run of "_segment" or "|segment" parts of up to 24 characters each;
            // "第一章 开始_某书_某站" becomes "第一章 开始".
            s = Regex.Replace(s, "(?:\\s*[_|]\\s*[^_|]{1,24})+$", "").Trim();
            // A dash suffix is removed only when there is whitespace on both sides of the dash:
            // "书名 - 站名" loses " - 站名", but "上-下" is kept.
            s = Regex.Replace(s, "\\s+-\\s+[^-]{1,24}$", "").Trim();
            return s.Trim();
        }

        /// <summary>
        /// Matches a whole script element whose only statement writes qsbs.bb('...') and captures
        /// the quoted argument.
        /// </summary>
        private static readonly Regex QsbsRe = new Regex(
            "(?is)<script[^>]*>\\s*document\\.writeln\\(\\s*qsbs\\.bb\\(\\s*['\"]([^'\"]+)['\"]\\s*\\)\\s*\\)\\s*;?\\s*</script>",
            RegexOptions.Compiled);

        private static string DecodeObfuscatedHtml(string html)
        {
            // A cheap ordinal search skips the regex on pages that never make this call.
            if (string.IsNullOrEmpty(html) || html.IndexOf("qsbs.bb", StringComparison.Ordinal) < 0) return html;
            return QsbsRe.Replace(html, delegate(Match m) {
                try {
                    // The argument is read as Base64 and decoded as UTF-8. On any failure the
                    // script is kept as is, and RemoveNoise then deletes it with the other
                    // scripts.
                    return Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value));
                } catch { return m.Value; }
            });
        }

        private static string RemoveNoise(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";
            // This must run before script removal. Otherwise the scripts that carry the page text
            // would be deleted along with the rest.
            var s = DecodeObfuscatedHtml(html);
            // Comments go first, so any script or style tag text inside a comment cannot pair with
            // a real closing tag below.
            s = Regex.Replace(s, "(?is)<!--.*?-->", " ");
            s = Regex.Replace(s, "(?is)<script\\b.*?</script>", " ");
            s = Regex.Replace(s, "(?is)<style\\b.*?</style>", " ");
            s = Regex.Replace(s, "(?is)<noscript\\b.*?</noscript>", " ");
            s = Regex.Replace(s, "(?is)<iframe\\b.*?</iframe>", " ");
            s = Regex.Replace(s, "(?is)<svg\\b.*?</svg>", " ");
            // Containers are cut out last, after scripts and styles, so tags inside script text
            // cannot throw off the depth counting in SliceElement.
            s = RemoveJunkContainers(s);
            return s;
        }

        private static string RemoveJunkContainers(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";
            // Copies the text between junk containers and puts one space in place of each removed
            // container.
            var sb = new StringBuilder(html.Length);
            var pos = 0;
            foreach (Match m in JunkContainerRe.Matches(html)) {
                // A match that starts inside a container already removed is nested junk and is
                // skipped.
                if (m.Index < pos) continue;
                var block = SliceElement(html, m.Index, m.Groups["tag"].Value);
                // A slice no longer than the opening tag holds nothing more, so it is left in
                // place.
                if (block.Length <= m.Length) continue;
                sb.Append(html, pos, m.Index - pos);
                sb.Append(' ');
                pos = m.Index + block.Length;
            }
            // Nothing was removed, so the input string is returned unchanged.
            if (pos == 0) return html;
            sb.Append(html, pos, html.Length - pos);
            return sb.ToString();
        }

        private static bool LooksLikeSizeList(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            // Needs at least two CSS sizes; "12px 14px 16px" gives three.
            var hits = Regex.Matches(line, "(?i)\\d+(?:\\.\\d+)?\\s*(?:px|pt|em|rem|%)");
            if (hits.Count < 2) return false;
            var leftover = Regex.Replace(line, "(?i)\\d+(?:\\.\\d+)?\\s*(?:px|pt|em|rem|%)", "");
            leftover = Regex.Replace(leftover, "[\\s\\u3000·、,，;；/|｜\\\\\\-—_:：.。()（）\\[\\]【】]+", "");
            // After sizes and separators are stripped, at most 8 characters may remain. "字号：14px
            // 16px" leaves "字号" (2 characters), so it counts as a size list.
            return leftover.Length <= 8;
        }

        private static bool LooksLikeUiPalette(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            // Sizes and separators are stripped the same way as in LooksLikeSizeList.
            var stripped = Regex.Replace(line, "(?i)\\d+(?:\\.\\d+)?\\s*(?:px|pt|em|rem|%)", "");
            stripped = Regex.Replace(stripped, "[\\s\\u3000·、,，;；/|｜\\\\\\-—_:：.。()（）\\[\\]【】]+", "");
            // Very short or long leftovers are rejected at once, which keeps real prose lines from
            // the word loop.
            if (stripped.Length < 4 || stripped.Length > 96) return false;
            var palette = 0;
            foreach (var word in UiPaletteWords) {
                int idx;
                // Each occurrence is removed as it is counted. "字体：宋体 黑体 楷体" strips to "字体宋体黑体楷体",
                // takes out four words and leaves "", so it is a palette.
                while ((idx = stripped.IndexOf(word, StringComparison.Ordinal)) >= 0) {
                    palette++;
                    stripped = stripped.Remove(idx, word.Length);
                    // This stops only the inner loop for the current word; the foreach still goes
                    // on to the next word.
                    if (palette > 30) break;
                }
            }
            return palette >= 2 && stripped.Length <= 2;
        }

        private static bool IsJunkLine(string line)
        {
            // Empty or whitespace-only lines count as junk. Callers that need blank lines check
            // for them before calling this.
            if (string.IsNullOrEmpty(line)) return true;
            var s = Regex.Replace(line, "\\s+", "");
            if (s.Length == 0) return true;
            if (NavLineRe.IsMatch(s)) return true;
            if (JunkLineRe.IsMatch(s)) return true;
            // The palette and size checks get the original line because they do their own
            // stripping.
            if (LooksLikeUiPalette(line)) return true;
            if (LooksLikeSizeList(line)) return true;
            return Regex.IsMatch(s, "^\\d+px$");
        }

        private static bool LooksLikeProse(string line)
        {
            // Lines under 8 characters are never prose, and neither is anything IsJunkLine
            // rejects.
            if (line == null || line.Length < 8) return false;
            if (IsJunkLine(line)) return false;
            // Ends with a full stop, ellipsis or closing quote or bracket.
            if (Regex.IsMatch(line, "[。…】”』」]$")) return true;
            // Exclamation or question endings count only on lines of at least 40 characters, so
            // short shouted UI labels are not taken for prose.
            if (line.Length >= 40 && Regex.IsMatch(line, "[！？!?]$")) return true;
            var punct = 0;
            foreach (var c in line) if (c == '。' || c == '！' || c == '？' || c == '，' || c == '、' || c == '；' || c == '：') punct++;
            // Otherwise a line of at least 50 characters with two or more of the counted marks
            // passes; for example, a 60-character line with two '，' does.
            return line.Length >= 50 && punct >= 2;
        }

        private static bool IsRecommendHeader(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            var s = Regex.Replace(line, "\\s+", "");
            // The 60-character limit stops a long prose line that happens to start with a word
            // like 月票 from being taken for a header.
            if (s.Length == 0 || s.Length > 60) return false;
            return RecommendHeaderRe.IsMatch(s);
        }

        // 最新标签 / 网站地图 / 相邻推荐 / 广告声明
        private static bool IsSiteTail(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            var s = Regex.Replace(line, "\\s+", "");
            // Matched as a prefix on the whitespace-free line; lines over 200 characters are
            // treated as content.
            if (s.Length == 0 || s.Length > 200) return false;
            return Regex.IsMatch(s,
                "^(?:最新标签|网站地图|本站所有内容|相邻推荐|已完结热门小说推荐|热门小说推荐|更多精彩|友情链接|合作伙伴|请关闭浏览器阅读模式|请勿开启浏览器阅读模式|请关闭阅读模式|请勿开启阅读模式|否则将导致章节内容缺失)");
        }

        /// <summary>把一段 HTML 还原成纯文本：保留段落感、去掉脚本样式 UI 噪声。</summary>
        public static string HtmlToText(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";
            var s = RemoveNoise(html);
            // Line breaks and block closing tags become newlines before the other tags are
            // stripped, so paragraph boundaries survive.
            s = Regex.Replace(s, "(?i)<br\\s*/?>", "\n");
            s = Regex.Replace(s, "(?i)</(p|div|section|article|h[1-6]|li|tr|blockquote|pre|table|ul|ol)>", "\n");
            s = Regex.Replace(s, "(?is)<[^>]+>", " ");
            s = WebUtility.HtmlDecode(s);
            // All line-end styles, no-break spaces and full-width spaces are normalised, so the
            // line filtering below sees one form.
            s = s.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u00A0', ' ').Replace("　", " ");
            var sb = new StringBuilder(s.Length);
            var lines = s.Split('\n');
            // Starting as true means leading blank lines produce nothing, and each run of blank
            // lines produces at most one blank line.
            var lastBlank = true;
            foreach (var raw in lines) {
                var line = Regex.Replace(raw, "[ \\t]+", " ").Trim();
                if (line.Length == 0) {
                    if (!lastBlank && sb.Length > 0) sb.AppendLine();
                    lastBlank = true;
                    continue;
                }
                // A junk line leaves lastBlank as it was, so junk between two blank runs does not
                // cause a double blank line.
                if (IsJunkLine(line)) continue;
                sb.AppendLine(line);
                lastBlank = false;
            }
            // The final Trim removes the trailing blank line that the last AppendLine or a closing
            // blank run leaves behind.
            return sb.ToString().Trim();
        }

        public static string FirstTagText(string html, string tag)
        {
            if (string.IsNullOrEmpty(html)) return "";
            // The tag name is put into the pattern as is. Only the first element is used, up to
            // its nearest closing tag.
            var m = Regex.Match(html, "(?is)<" + tag + "\\b[^>]*>(.*?)</" + tag + ">");
            // The inner HTML goes through HtmlToText, so a title made only of a junk phrase such
            // as "目录" comes back empty.
            return m.Success ? HtmlToText(m.Groups[1].Value) : "";
        }

        public static string ExtractTitle(string html)
        {
            // The page title is used directly only if it contains a chapter heading.
            var title = CleanTitle(FirstTagText(html, "title"));
            if (title.Length > 0 && ChapterTitleRe.IsMatch(title)) return title;
            foreach (Match m in Regex.Matches(html ?? "", "(?is)<h1\\b[^>]*>(.*?)</h1>")) {
                // The test for logo, site, brand or nav covers the opening tag and the start of
                // its contents, up to 180 characters.
                var head = m.Value.Substring(0, Math.Min(180, m.Value.Length));
                if (Regex.IsMatch(head, "(?i)(logo|site|brand|nav)")) continue;
                var h1 = CleanTitle(StripTags(m.Groups[1].Value));
                if (h1.Length > 0) return h1;
            }
            // Without a chapter-like title or a usable h1, the plain title is used, and a fixed
            // placeholder name when even that is empty.
            return title.Length > 0 ? title : "未命名章节";
        }

        public static string ExtractBookTitle(string html)
        {
            var title = CleanTitle(FirstTagText(html, "title"));
            if (title.Length == 0) title = ExtractTitle(html);
            // A failed Match also has Index 0, so a title with no heading stays whole. For "某书 第十章
            // 标题", headingAt is 3 and the title becomes "某书 ".
            var headingAt = ChapterTitleRe.Match(title).Index;
            // The part from the chapter heading onward is cut off. headingAt must be above 1, so a
            // heading at position 0 or 1 leaves the title whole rather than empty.
            if (headingAt > 1) title = title.Substring(0, headingAt);
            // Separators left at either end by the cut are trimmed.
            title = title.Trim(new[] { ' ', '-', '_', '|', '—', '·', ':', '：', '/', '\\' });
            // Everything from the first site marker word onward is dropped, such as "最新章节".
            title = Regex.Replace(title, "\\s*(最新章节|全文阅读|无弹窗|笔趣阁|小说网|文学网|顶点小说|章节列表).*$", "").Trim();
            return title.Length > 0 ? title : "网页转TXT";
        }

        private static string SliceElement(string html, int start, string tag)
        {
            // Counts opening and closing tags of this one name from start, skipping tags that end
            // in "/>".
            var tagRe = new Regex("(?is)</?" + tag + "\\b[^>]*>", RegexOptions.Compiled);
            var m = tagRe.Match(html, start);
            var depth = 0;
            // If no closing tag brings the depth back to zero, end stays at the string's end and
            // the rest of the string is returned.
            var end = html.Length;
            while (m.Success) {
                if (m.Value.StartsWith("</", StringComparison.Ordinal)) {
                    depth--;
                    // The closing tag that returns the depth to zero ends the slice, with the tag
                    // included.
                    if (depth == 0) { end = m.Index + m.Length; break; }
                } else if (!m.Value.TrimEnd().EndsWith("/>", StringComparison.Ordinal)) {
                    depth++;
                }
                // The scan stops once a tag lies more than 3,000,000 characters past start; end
                // then keeps its default.
                if (m.Index - start > 3000000) break;
                m = m.NextMatch();
            }
            return end > start ? html.Substring(start, end - start) : "";
        }

        private static List<string> FindBlocks(string html, string tag, bool requireContentAttr)
        {
            var list = new List<string>();
            var opens = Regex.Matches(html, "(?is)<" + tag + "\\b[^>]*>");
            var seen = 0;
            foreach (Match m in opens) {
                // At most 300 opening tags are examined, counting the ones the attribute filter
                // rejects.
                if (++seen > 300) break;
                if (requireContentAttr && !ContentAttrRe.IsMatch(m.Value)) continue;
                // Nested matching elements each give their own block, so an outer block and an
                // inner block can both be listed.
                var b = SliceElement(html, m.Index, tag);
                if (b.Length > 0) list.Add(b);
            }
            return list;
        }

        /// <summary>优先取正文块，移除脚本 / 样式 / 导航等噪声之后再还原文本。</summary>
        public static string ExtractContent(string html)
        {
            if (string.IsNullOrEmpty(html)) return "";
            string rawBody = "";
            // The body's inner HTML is the fallback candidate; the whole page is used when there
            // is no body element.
            var bm = Regex.Match(html, "(?is)<body\\b[^>]*>(.*?)</body>");
            if (bm.Success) rawBody = bm.Groups[1].Value;
            if (rawBody.Length == 0) rawBody = html;
            var cleanSrc = RemoveNoise(html);

            string best = "";
            var bestLen = 0;
            // Article elements need no content-like attribute. Div and section elements need one.
            // Because the comparison is strict, the first block wins a tie.
            foreach (var blk in FindBlocks(cleanSrc, "article", false)) {
                var t = HtmlToText(blk);
                if (t.Length > bestLen) { best = blk; bestLen = t.Length; }
            }
            foreach (var tag in new[] { "div", "section" }) {
                foreach (var blk in FindBlocks(cleanSrc, tag, true)) {
                    var t = HtmlToText(blk);
                    if (t.Length > bestLen) { best = blk; bestLen = t.Length; }
                }
            }
            var bodyText = HtmlToText(rawBody);
            // A block with at least 300 characters of text wins outright.
            if (bestLen >= 300) return CleanArticle(HtmlToText(best));
            // A block of 120 characters or more also wins if it has at least a third of the body
            // text. With best at 150, a body of 400 gives 133, so the block wins; a body of 600
            // gives 200, so the longer body text wins below.
            if (bestLen >= 120 && bestLen >= bodyText.Length / 3) return CleanArticle(HtmlToText(best));
            // 取更长的那份：整页 body 或某个 div
            return CleanArticle(bodyText.Length >= bestLen ? bodyText : HtmlToText(best));
        }

        private static string CleanArticle(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Works line by line. Before the first real line it skips titles and UI; once real
            // text has started, a site tail or recommendation header ends the output.
            var lines = text.Replace("\r", "").Split('\n');
            var sb = new StringBuilder();
            var started = false;
            var inRecommend = false;
            int recommendLines = 0;
            foreach (var raw in lines) {
                var line = raw.Trim();
                // Once text has started, a site tail line ends the output, along with everything
                // after it.
                if (started && IsSiteTail(line)) break;  // 相邻推荐 / 最新标签 / 站点公告后面开始全是列表，直接截断
                if (IsRecommendHeader(line)) {
                    // A recommendation header after real text also ends the output. Before real
                    // text, it starts a skip mode instead.
                    if (started) break;
                    inRecommend = true;
                    recommendLines = 0;
                    continue;
                }
                if (inRecommend) {
                    if (line.Length == 0) continue;
                    // A short chapter heading ends skip mode and is itself dropped.
                    if (ChapterTitleRe.IsMatch(line) && line.Length < 80) { inRecommend = false; continue; }
                    // A prose line ends skip mode and is then processed normally. Up to 12 other
                    // lines are dropped; the 13th falls through and is processed normally.
                    if (LooksLikeProse(line)) inRecommend = false;
                    else { recommendLines++; if (recommendLines <= 12) continue; inRecommend = false; }
                }
                if (!started) {
                    if (line.Length == 0) continue;
                    // Before text starts, lines of four characters or fewer, junk lines and
                    // chapter headings shorter than 80 characters are dropped, which removes the
                    // leading title line.
                    if (line.Length <= 4 || IsJunkLine(line) || (ChapterTitleRe.IsMatch(line) && line.Length < 80)) continue;
                    started = true;
                } else if (IsJunkLine(line)) {
                    continue;
                }
                if (line.Length == 0 && sb.Length == 0) continue;
                sb.AppendLine(line);
            }
            return sb.ToString().Trim();
        }

        private static string Resolve(string baseUrl, string href)
        {
            if (string.IsNullOrEmpty(href)) return null;
            // Entities are decoded first, so an href containing "&amp;" resolves with a plain '&'.
            href = WebUtility.HtmlDecode(href).Trim();
            // Empty hrefs, fragment-only hrefs and javascript: links have no page to go to.
            if (href.Length == 0 || href.StartsWith("#") || href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)) return null;
            try {
                var ub = new Uri(baseUrl);
                // A relative href is resolved against the base. For example, "2_2.html" on a page
                // at /book/2.html gives /book/2_2.html on the same host.
                var u = new Uri(ub, href);
                // Only http and https results are kept. Any exception, such as from an invalid
                // base URL, also gives null.
                if (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) return u.AbsoluteUri;
            } catch {}
            return null;
        }

        /// <summary>找下一章链接。link rel=next 优先，其次包含“下一”的锚文本，最后是按钮上的 data-url / 跳转脚本。</summary>
        public static string FindNext(string html, string baseUrl)
        {
            if (string.IsNullOrEmpty(html)) return null;
            // A link element with rel=next is checked first, with the value quoted or unquoted.
            var relNext = Regex.Match(html, "(?is)<link\\b[^>]*\\brel\\s*=\\s*[\"']?next[\"']?[^>]*>");
            if (relNext.Success) {
                var href = AttrValue(relNext.Value, "href");
                var u = Resolve(baseUrl, href);
                if (u != null) return u;
            }

            string pageNext = null;
            foreach (Match m in AnchorRe.Matches(html)) {
                var raw = m.Value;
                var text = StripTags(m.Groups["text"].Value);
                // Whitespace and zero-width characters are removed before the keyword tests.
                var flat = Regex.Replace(text, "[\\s\\u3000\\u200B\\u200C\\u200D\\uFEFF]+", "");
                if (flat.Length == 0) continue;
                var hasPrev = flat.IndexOf("上一", StringComparison.Ordinal) >= 0 || flat.IndexOf("上壹", StringComparison.Ordinal) >= 0;
                // Chapter links need 下一 or 下壹 together with a unit character. For example, "下一章"
                // sets isChapter, while "下一页" sets only isPage.
                var isChapter = (flat.IndexOf("下一", StringComparison.Ordinal) >= 0 || flat.IndexOf("下壹", StringComparison.Ordinal) >= 0)
                    && (flat.IndexOf("章", StringComparison.Ordinal) >= 0 || flat.IndexOf("节", StringComparison.Ordinal) >= 0 || flat.IndexOf("回", StringComparison.Ordinal) >= 0 || flat.IndexOf("话", StringComparison.Ordinal) >= 0 || flat.IndexOf("話", StringComparison.Ordinal) >= 0);
                var isPage = flat.IndexOf("下一页", StringComparison.Ordinal) >= 0 || flat.IndexOf("下壹页", StringComparison.Ordinal) >= 0
                    || flat.IndexOf("下一頁", StringComparison.Ordinal) >= 0 || flat.IndexOf("下壹頁", StringComparison.Ordinal) >= 0
                    || Regex.IsMatch(flat, "(?i)^next$");
                var relNextTag = Regex.IsMatch(raw, "(?i)\\brel\\s*=\\s*[\"']?[^\"'>]*\\bnext\\b");
                var idClassNext = Regex.IsMatch(raw, "(?i)(?:id|class)\\s*=\\s*[\"'][^\"']*(?:next|nextchapter|next_chapter)[^\"']*[\"']");
                var titleNext = Regex.IsMatch(raw, "(?i)(?:title|aria-label)\\s*=\\s*[\"'][^\"']*(?:下一|下壹|next)[^\"']*[\"']");
                // Link text alone or an attribute (rel, id/class or title/aria-label) can mark an
                // anchor as a next link.
                var strongNext = isChapter || isPage || relNextTag || idClassNext || titleNext;
                if (!strongNext) continue;
                // 首页/目录常见“上一下一章(APP阅读)”，绝不能当成续读
                if (hasPrev && !relNextTag && !idClassNext && !titleNext) continue;
                // The URL comes from href first, then from data attributes, then from an onclick
                // script.
                var u = Resolve(baseUrl, m.Groups["href"].Value);
                if (u == null) u = DataUrl(raw, baseUrl);
                if (u == null) u = JsUrl(raw, baseUrl);
                if (u == null) continue;
                // A chapter-level or attribute-marked link is returned at once. A page-only link
                // is remembered the first time and returned only if nothing better turns up,
                // including in the button scan below.
                if (isChapter || relNextTag || idClassNext || titleNext) return u;
                if (isPage && pageNext == null) pageNext = u;
            }

            foreach (Match bm in Regex.Matches(html, "(?is)<button\\b[^>]*>.*?</button>")) {
                // Buttons qualify with 下一 anywhere in their text, and their URL must come from a
                // data attribute or a script.
                var flat = Regex.Replace(StripTags(bm.Value), "[\\s\\u3000\\u200B\\u200C\\u200D\\uFEFF]+", "");
                if (flat.IndexOf("下一", StringComparison.Ordinal) < 0) continue;
                var u = DataUrl(bm.Value, baseUrl);
                if (u == null) u = JsUrl(bm.Value, baseUrl);
                if (u != null) return u;
            }

            return pageNext;
        }

        /// <summary>页面像站点推广或「请关闭阅读模式」提示，而不是章节正文。</summary>
        public static bool IsLikelyAdOnly(string html, string text)
        {
            var h = html ?? "";
            var t = text ?? "";
            var punct = 0;
            // 、 is not counted here, unlike in LooksLikeProse.
            foreach (var ch in t) if (ch == '。' || ch == '！' || ch == '？' || ch == '，' || ch == '；' || ch == '：') punct++;
            // Text of 200 characters or more with two or more punctuation marks is treated as a
            // chapter before any notice is checked. This keeps a real chapter that also carries a
            // reading-mode notice.
            if (t.Length >= 200 && punct >= 2) return false;
            if (h.IndexOf("请关闭浏览器阅读模式", StringComparison.Ordinal) >= 0
                || h.IndexOf("请勿开启浏览器阅读模式", StringComparison.Ordinal) >= 0
                || h.IndexOf("章节内容缺失", StringComparison.Ordinal) >= 0)
                return true;
            var siteTail = t.IndexOf("最新标签", StringComparison.Ordinal) >= 0
                || t.IndexOf("相邻推荐", StringComparison.Ordinal) >= 0
                || t.IndexOf("网站地图", StringComparison.Ordinal) >= 0
                || t.IndexOf("本站所有内容", StringComparison.Ordinal) >= 0;
            // Site tail words count as ad-only only when the text has no punctuation at all.
            if (siteTail && punct == 0) return true;
            if (punct == 0 && (t.IndexOf("全文阅读", StringComparison.Ordinal) >= 0
                || t.IndexOf("gltxt", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("TXT下载", StringComparison.OrdinalIgnoreCase) >= 0))
                return true;
            return false;
        }

        /// <summary>疑难站是否值得再挖一次。</summary>
        public static bool MayHaveNextHint(string html)
        {
            if (string.IsNullOrEmpty(html)) return false;
            // Whitespace is removed from the whole page first, so both "下 一 章" and rel = "next"
            // still match.
            var flat = Regex.Replace(html, "\\s+", "");
            if (Regex.IsMatch(flat, "下[一壹][章页頁节節回话話]")) return true;
            return Regex.IsMatch(flat, "(?i)(nextchapter|next_chapter|next-page|nextpage|rel=\"next\"|rel='next')");
        }

        public static List<WebLink> OrderChapterLinks(List<WebLink> links)
        {
            if (links == null || links.Count == 0) return new List<WebLink>();
            var ordered = new List<OrderedLink>();
            var anyNum = false;
            for (var i = 0; i < links.Count; i++) {
                // The sort key comes from the chapter number in the link text when at least one
                // link has one. Links without a number then keep 0 and sort ahead of the numbered
                // ones.
                var n = ChapterNumber(links[i].Text);
                if (n > 0) anyNum = true;
                ordered.Add(new OrderedLink { Link = links[i], Number = n, Original = i, SortId = n });
            }
            if (!anyNum) {
                var anyId = false;
                foreach (var o in ordered) {
                    // If no link text has a number, the key is the trailing digits of the URL's
                    // file name.
                    var id = NumericId(o.Link.Url);
                    if (id > 0) { o.SortId = id; anyId = true; }
                }
                if (!anyId) foreach (var o in ordered) o.SortId = 0;
            }
            // Ties on SortId fall back to input position, so links with equal or zero keys keep
            // their original order.
            ordered.Sort(delegate(OrderedLink a, OrderedLink b) {
                var c = a.SortId.CompareTo(b.SortId);
                return c != 0 ? c : a.Original.CompareTo(b.Original);
            });
            var result = new List<WebLink>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in ordered) {
                // Duplicates are matched on canonical URL, so query strings and fragments are
                // ignored, and the first link after sorting is kept. Links with an empty URL are
                // dropped.
                var key = CanonicalUrl(o.Link.Url);
                if (key.Length == 0 || !seen.Add(key)) continue;
                result.Add(o.Link);
            }
            return result;
        }

        /// <summary>
        /// Original is the input index that breaks ties; SortId is the key being sorted on.
        /// </summary>
        private class OrderedLink { public WebLink Link; public int Number; public int Original; public long SortId; }

        private static int ChapterNumber(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            var flat = Regex.Replace(text, "\\s+", "");
            // Arabic or full-width digits are converted to ASCII digit by digit: "第１２章" gives "12"
            // and so 12.
            var m = Regex.Match(flat, "第([0-9０-９]+)[章节回话話]");
            if (m.Success) {
                var d = "";
                foreach (var ch in m.Groups[1].Value) {
                    if (ch >= '０' && ch <= '９') d += (char)('0' + (ch - '０'));
                    else d += ch;
                }
                int v;
                // If the number is too big for int, the Chinese-numeral form is tried next, and
                // the result is usually 0.
                if (int.TryParse(d, out v)) return v;
            }
            m = Regex.Match(flat, "第([零〇一二两三四五六七八九十百千万]+)[章节回话話]");
            if (!m.Success) return 0;
            // "第一百零三章" passes "一百零三" to ChineseNumber, which returns 103.
            return ChineseNumber(m.Groups[1].Value);
        }

        private static int ChineseNumber(string s)
        {
            // digit holds the pending digit, section the running value below ten thousand, and
            // result everything already multiplied by 万.
            int result = 0, section = 0, digit = 0;
            foreach (var ch in s) {
                int d = -1;
                if (ch == '零' || ch == '〇') d = 0;
                else if (ch == '一') d = 1;
                else if (ch == '二' || ch == '两') d = 2;
                else if (ch == '三') d = 3;
                else if (ch == '四') d = 4;
                else if (ch == '五') d = 5;
                else if (ch == '六') d = 6;
                else if (ch == '七') d = 7;
                else if (ch == '八') d = 8;
                else if (ch == '九') d = 9;
                // Characters that are neither digits nor units change nothing.
                if (d >= 0) { digit = d; continue; }
                int u = 0;
                if (ch == '十') u = 10;
                else if (ch == '百') u = 100;
                else if (ch == '千') u = 1000;
                else if (ch == '万') u = 10000;
                // 万 multiplies the section plus the pending digit and moves it into result. For
                // "两万三千", 两 sets digit 2, 万 puts 20000 into result, then 三千 adds 3000, so the
                // result is 23000.
                if (u == 10000) { section = (section + digit) * u; result += section; section = 0; digit = 0; }
                else if (u > 0) { if (digit == 0) digit = 1; section += digit * u; digit = 0; }
            }
            return result + section + digit;
        }

        public static string FindNextDirectoryPage(string html, string baseUrl)
        {
            if (string.IsNullOrEmpty(html)) return null;
            const string pageRe = "(?i)(?:index|page|list|chapter)[_-]?(\\d+)\\.html?";
            // The page number of the current URL, if it has one, is the floor that numbered links
            // must pass.
            var here = Regex.Match(baseUrl ?? "", pageRe);
            foreach (Match m in AnchorRe.Matches(html)) {
                var text = Regex.Replace(StripTags(m.Groups["text"].Value), "\\s+", "");
                if (text.Length == 0) continue;
                // Labelled links such as 下一页 or 更多章节 are accepted whatever number their href
                // carries.
                var pageLabel = Regex.IsMatch(text, "^(?:下一页|下页|下一頁|查看更多章节|查看更多章节\\.{0,3}|更多章节|查看全部章节|全部章节|下一頁目錄|下一页目录)$");
                var pageNum = Regex.IsMatch(text, "^\\d{1,3}$");
                if (!pageLabel && !pageNum) continue;
                var href = m.Groups["href"].Value;
                if (string.IsNullOrEmpty(href) || href.StartsWith("#") || href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)) continue;
                // A bare 1–3 digit anchor counts only when its href looks like
                // index_N/page_N/list_N/chapter_N.html, so page number bars in the text are
                // ignored, and only when N is past the page being read, so the bar's first or
                // current page is not taken for the next one.
                var hrefPage = Regex.Match(href, pageRe);
                if (!pageLabel && !hrefPage.Success) continue;
                if (!pageLabel && here.Success && long.Parse(hrefPage.Groups[1].Value) <= long.Parse(here.Groups[1].Value)) continue;
                // The first anchor that passes all the tests decides the result.
                return Resolve(baseUrl, href);
            }
            return null;
        }

        public static string FindNextPage(string html, string baseUrl, string currentUrl)
        {
            if (string.IsNullOrEmpty(html) || string.IsNullOrEmpty(currentUrl)) return null;
            // For "/book/123.html", cur is 0; for "/book/123_2.html", cur is 2 and want is 3.
            var cur = PageIndex(currentUrl);
            // PageIndex is 0 for a URL without _N.html, so the first follow-up page looked for is
            // _1, or _2 where the site counts the page without a suffix as the first.
            var want = cur + 1;
            string second = null;
            // Candidate URLs come from href, src, data-url and value attributes, and from JS
            // variable assignments, as long as they end in _N.html.
            var rx = new Regex("(?is)(?:href|src|data-url|value)\\s*=\\s*['\"]([^'\"]+_\\d+\\.html)['\"]|var\\s+\\w+\\s*=\\s*['\"]([^'\"]+_\\d+\\.html)['\"]", RegexOptions.Compiled);
            foreach (Match m in rx.Matches(html)) {
                var href = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                var u = Resolve(baseUrl, href);
                if (u == null) continue;
                var n = PageIndex(u);
                // Only the wanted page is accepted, or page 2 when the current URL has no suffix.
                if (n != want && !(cur == 0 && n == 2)) continue;
                // The candidate must have the same path stem, so a _2 page of another chapter is
                // ignored.
                if (!SameChapterStem(currentUrl, u)) continue;
                // An exact match to the wanted page returns at once. Otherwise the first _2
                // candidate is returned after the scan.
                if (n == want) return u;
                if (second == null) second = u;
            }
            return second;
        }

        private static int PageIndex(string url)
        {
            try {
                var p = new Uri(url).AbsolutePath;
                // Takes the trailing _N before .html or .htm, ignoring case. The method returns 0
                // when there is no suffix, when the URL is invalid or when the number overflows.
                var m = Regex.Match(p, "_(\\d+)\\.html?$", RegexOptions.IgnoreCase);
                int n;
                if (m.Success && int.TryParse(m.Groups[1].Value, out n)) return n;
            } catch {}
            return 0;
        }

        private static bool SameChapterStem(string a, string b)
        {
            try {
                // Removes an optional _N and the .html or .htm extension from the path, so
                // /book/123_3.html and /book/123.html both give /book/123. Hosts are not compared.
                var stemA = Regex.Replace(new Uri(a).AbsolutePath, "(?:_\\d+)?\\.html?$", "", RegexOptions.IgnoreCase);
                var stemB = Regex.Replace(new Uri(b).AbsolutePath, "(?:_\\d+)?\\.html?$", "", RegexOptions.IgnoreCase);
                return string.Equals(stemA, stemB, StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }

        public static string FindNextInChapterList(string html, string baseUrl, string currentUrl)
        {
            // The chapter links are taken in page order, without OrderChapterLinks.
            return FindNextInLinks(FindChapterLinks(html, baseUrl), currentUrl);
        }

        public static string FindNextInLinks(List<WebLink> links, string currentUrl)
        {
            if (links == null || links.Count == 0) return null;
            // The current URL is matched on its canonical form, so its query and fragment do not
            // matter.
            var norm = CanonicalUrl(currentUrl);
            var curId = NumericId(norm);
            for (var i = 0; i < links.Count; i++) {
                if (!string.Equals(CanonicalUrl(links[i].Url), norm, StringComparison.OrdinalIgnoreCase)) continue;
                // When the current URL is the last entry, there is no next link.
                if (i + 1 >= links.Count) return null;
                var next = links[i + 1].Url;
                if (curId <= 0) return next;
                var nid = NumericId(next);
                // When the current URL has a numeric id, the next link must have a larger one. For
                // 105.html followed by 106.html the next link is returned; if 104.html follows
                // instead, the search goes on to any later entry with the same canonical URL.
                if (nid > curId) return next;
            }
            return null;
        }

        public static string CanonicalUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            try {
                var u = new Uri(url);
                // Keeps the scheme, host, port and path, and drops the query and fragment. A
                // trailing slash is trimmed so "/book/" and "/book" compare equal.
                return u.GetLeftPart(UriPartial.Path).TrimEnd('/');
            } catch {
                // Relative or invalid strings make the Uri constructor throw, and then only the
                // trailing slash is trimmed from the raw string.
                return url.TrimEnd('/');
            }
        }

        private static long NumericId(string url)
        {
            try {
                var path = Path.GetFileNameWithoutExtension(new Uri(url).AbsolutePath);
                // The trailing digits of the file name without its extension: "12.html" gives 12,
                // and "12_3.html" gives 3, the page suffix.
                var m = Regex.Match(path, "(\\d+)$");
                long n;
                if (m.Success && long.TryParse(m.Groups[1].Value, out n)) return n;
            } catch {}
            return 0;
        }

        private static string AttrValue(string tag, string name)
        {
            // Returns the first match in double-quoted, single-quoted or bare form. The result is
            // null when the attribute is absent and "" when its value is empty.
            var m = Regex.Match(tag, "(?i)\\b" + name + "\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))");
            if (!m.Success) return null;
            if (m.Groups[1].Success) return m.Groups[1].Value;
            if (m.Groups[2].Success) return m.Groups[2].Value;
            return m.Groups[3].Value;
        }

        private static string DataUrl(string raw, string baseUrl)
        {
            // The attributes are tried in the order data-href, data-url, data-next, and the first
            // non-empty one is the one resolved.
            var data = AttrValue(raw, "data-href");
            if (string.IsNullOrEmpty(data)) data = AttrValue(raw, "data-url");
            if (string.IsNullOrEmpty(data)) data = AttrValue(raw, "data-next");
            if (!string.IsNullOrEmpty(data)) return Resolve(baseUrl, data);
            return null;
        }

        /// <summary>onclick="location.href='../x/27039666_2.html'" 等</summary>
        private static string JsUrl(string raw, string baseUrl)
        {
            // Covers assignments to location, location.href and the window.location forms, and
            // window.open calls; the first quoted URL found is used.
            var m = Regex.Match(raw, "(?i)(?:location(?:\\.href)?|window\\.location(?:\\.href)?|window\\.open)\\s*[=(]\\s*[\"']([^\"']+)[\"']");
            if (!m.Success) return null;
            return Resolve(baseUrl, m.Groups[1].Value);
        }

        /// <summary>从章节目录页提取所有像章节的链接（去重，保持顺序）。</summary>
        public static List<WebLink> FindChapterLinks(string html, string baseUrl)
        {
            var list = new List<WebLink>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(html)) return list;
            foreach (Match m in AnchorRe.Matches(html)) {
                var text = StripTags(m.Groups["text"].Value);
                // Text longer than 80 characters is taken as prose rather than a link label.
                if (text.Length == 0 || text.Length > 80) continue;
                // A link counts when its text has a chapter heading, or when it contains 正文 and is
                // at most 12 characters long.
                var isChapter = ChapterTitleRe.IsMatch(text) || text.IndexOf("正文", StringComparison.Ordinal) >= 0 && text.Length <= 12;
                if (!isChapter) continue;
                var href = Resolve(baseUrl, m.Groups["href"].Value);
                // Duplicates are found by resolved absolute URL, ignoring case. A link to the base
                // URL itself is skipped by exact string comparison.
                if (href == null || !seen.Add(href) || href == baseUrl) continue;
                list.Add(new WebLink { Url = href, Text = text });
                if (list.Count >= 3000) break;  // 防超大目录拖死
            }
            return list;
        }

        public static string SafeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) name = "网页转TXT";
            // Every character the platform does not allow in file names becomes '_'.
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = name.Trim().TrimEnd('.');
            // Names longer than 80 characters are cut to 80 and trimmed again. The fixed fallback
            // name is used if nothing is left.
            if (name.Length > 80) name = name.Substring(0, 80).Trim();
            return name.Length == 0 ? "网页转TXT" : name;
        }
    }
}
