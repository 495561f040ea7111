/*
 * Runs a built-in regression check over the reader's text, web-to-TXT, lot-drawing, alarm, hotkey
 * and XML persistence helpers, writing one PASS or FAIL line per check into a single report. Run
 * feeds fixed inputs (the embedded SampleText, small hand-written HTML snippets and temporary
 * files) into those helpers and compares the results with expected values through one shared
 * recorder that counts passes and failures. Any exception stops the remaining checks and counts as
 * one extra failure. The report gets a summary header, is written as UTF-8 with a BOM, and Run
 * returns 0 only when nothing failed.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Media;
using System.Speech.Synthesis;

namespace EldaBex
{
    /// <summary>
    /// Holds a built-in four-chapter sample novel, used here as known input for chapter parsing,
    /// word counting and the large-file timing test.
    /// </summary>
    internal static class SampleText
    {
        /// <summary>
        /// Chapter headings sit alone on lines between blank lines, and paragraphs start with two
        /// U+3000 ideographic spaces, so the parser meets realistic layout.
        /// </summary>
        public static readonly string Body =
            "山间小札\n\n" +
            "第一章 进山\n\n" +
            "\u3000\u3000清晨的雾还没有散，山路像一条被谁随手搭在坡上的白布，弯弯曲曲地伸进林子里。我背着一只旧帆布包，包里塞着一本翻烂的笔记、两支铅笔和半块干粮，脚下的石阶被露水打湿，踩上去发出细微的声响。\n" +
            "\u3000\u3000上一次进山是很多年前的事了。那时我还不懂得慢下来，总想着赶在天黑之前爬到山顶，结果什么也没看清，只记得自己喘得厉害。这一次我给自己定了规矩：不赶路，走到哪儿算哪儿，遇见好看的树就停下来，遇见好听的水声就多坐一会儿。\n" +
            "\u3000\u3000半山腰有一片杉木林，树干笔直，阳光从缝隙里落下来，被切成一条一条的。风穿过林子的时候，声音是低的，像有人在很远的地方翻书。我在一块石头上坐下，把笔记摊开，写下第一行字：山里的时间，是按叶子落的节奏走的。\n\n" +
            "第二章 溪边\n\n" +
            "\u3000\u3000午后的溪水很浅，石头被冲得圆润，水面上浮着几片不知名的叶子。我脱了鞋，把脚放进水里，凉意顺着脚踝一直爬上来，暑气便退了大半。\n" +
            "\u3000\u3000溪边有一户人家，屋檐下挂着晒干的玉米，门口蹲着一只黄狗。主人是个上了年纪的妇人，见我坐着，便端了一碗凉茶出来，说山里没什么好招待的，茶是自己采的野茶。茶有一点苦，回甘却长，我喝得很慢。\n" +
            "\u3000\u3000她指着对岸说，从前那里有一片桃林，春天开起来像一片云，后来修路，砍了大半，只剩几棵还在。我顺着她指的方向看过去，果然看见几株矮矮的树，叶子绿得发暗，安安静静地立在那里，像几个不肯搬走的老人。\n" +
            "\u3000\u3000傍晚的时候，溪面上起了雾，蝉声一层一层地退下去。我把脚从水里收回来，脚趾被泡得发白，心里却踏实得很。\n\n" +
            "第三章 夜宿\n\n" +
            "\u3000\u3000山里的夜来得快。太阳一落，天就暗了，暗得干干净净，没有城市里那种拖泥带水的黄昏。\n" +
            "\u3000\u3000我借住在山腰的一间空屋里。屋主下山去了，只留下一盏煤油灯和一张木板床。灯芯有点潮，点了几次才着，火苗很小，把墙上的影子拉得很长。\n" +
            "\u3000\u3000推开窗，能看见满天星星。这里的星星比城里密，也比城里亮，像是有人把一整袋碎银子倒在了黑布上。我靠在窗边听了很久，听见虫鸣、风声，还有远处不知什么鸟偶尔叫一声，短促而清亮。\n" +
            "\u3000\u3000睡前我翻了翻笔记，发现今天只写了三行字，却走了十几里路。原来不急着记录的时候，记得反而更清楚。\n\n" +
            "第四章 下山\n\n" +
            "\u3000\u3000下山的路比上山好走，也可能是心里轻了。晨雾再一次漫上来，把远处的山脊藏得只剩一个轮廓，像一幅没有画完的画。\n" +
            "\u3000\u3000路过那片杉木林时，我停下来，把口袋里剩下的一点干粮掰碎，放在石头上。不知道是留给鸟，还是留给下一次来的自己。\n" +
            "\u3000\u3000走到山脚，公路的声音忽然涌过来，车声、人声、喇叭声，热热闹闹的，像是另一个世界。我站在路口等车，回头看那座山，它安安静静地立在那里，什么也没说。\n" +
            "\u3000\u3000车来的时候，我把笔记塞回包里。这一趟没有爬到山顶，也没有拍到什么了不起的照片，但我知道，有些东西已经装进去了。等哪一天城里太吵，我就再把它翻出来，听一听山里的风。\n\n" +
            "（示例文本完 · 你可以按 Ctrl+O 打开自己的 TXT 小说）\n";
    }

    /// <summary>
    /// Self-check entry point that needs no UI; it writes its results to a report file instead of
    /// showing them.
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// args[1], when present, is the report path, and args[2], when it names an existing file,
        /// adds an extra regression pass over that text. Returns 0 when every check passed and 1
        /// otherwise.
        /// </summary>
        public static int Run(string[] args)
        {
            // The counters are shared with the ok delegate below, so they must be declared before
            // it and are read once all checks have run.
            int pass = 0, fail = 0;
            StringBuilder sb = new StringBuilder();
            // Records one check: it appends a PASS or FAIL line named after the check and bumps
            // the matching counter. A check that throws never reaches here; the catch block below
            // handles it.
            Action<string, bool> ok = delegate(string name, bool cond)
            {
                sb.AppendLine((cond ? "PASS  " : "FAIL  ") + name);
                if (cond) pass++; else fail++;
            };

            // One try covers every check, so the first exception skips all the checks after it
            // rather than only the one that threw.
            try
            {
                // Newlines are normalized before parsing so the chapter checks see the same line
                // endings that ParseChapters gets for real files.
                string body = TextTools.NormalizeNewlines(SampleText.Body);
                List<Chapter> chs = TextTools.ParseChapters(body);
                ok("章节解析：示例文本识别 >= 4 章", chs.Count >= 4);
                bool hasFirst = false;
                // Matches on a substring because the parsed title may carry text after the chapter
                // number.
                foreach (Chapter cp in chs) if (cp.Title.IndexOf("第一章") >= 0) hasFirst = true;
                ok("章节解析：识别「第一章」标题", hasFirst);
                int sum = 0;
                foreach (Chapter cp in chs) sum += cp.Words;
                // Equality means every counted character falls into exactly one chapter, including
                // the book-title line before the first heading; a gap or an overlap between
                // chapters would break it.
                ok("章节解析：章节字数之和 = 全书字数", sum == TextTools.CountWords(body, 0, body.Length));

                // 多页标题合并、去重
                string paged = "第一章 测试 (第1/2页)\r\n内容一\r\n第一章 测试 (第2/2页)\r\n内容二\r\n第二章 结束\r\n内容三";
                // Two headings for the same chapter that differ only in their page suffix,
                // followed by a second chapter, should give 2 chapters, not 3.
                List<Chapter> pagedChs = TextTools.ParseChapters(paged);
                ok("目录：分页标题去重合并", pagedChs.Count == 2);
                // The merged title must be the bare heading with the page marker and the space
                // before it removed; checking Count > 0 first keeps the index from throwing.
                ok("目录：分页标记已清理", pagedChs.Count > 0 && pagedChs[0].Title == "第一章 测试" && pagedChs[0].Title.IndexOf("页") < 0);

                // 网页 → TXT 转换
                string exPage = "<html><head><title>书名_第1章 测试</title></head>" +
                                "<body><div id='content'><p>第一段正文。</p><script>alert(1)</script><p>第二段正文。</p></div>" +
                                "<a href='/next.html'>下一章</a></body></html>";
                // The result must keep both paragraphs and drop the script body that sits between
                // them.
                string converted = WebText.HtmlToText(WebText.ExtractContent(exPage));
                ok("网页转TXT：提取正文", converted.IndexOf("第一段正文") >= 0 && converted.IndexOf("第二段正文") >= 0);
                ok("网页转TXT：过滤脚本", converted.IndexOf("alert") < 0);
                // The root-relative href is resolved against the page URL, so the expected result
                // replaces the whole path, not just the last segment.
                ok("网页转TXT：解析下一章", WebText.FindNext(exPage, "http://example.com/a/1.html") == "http://example.com/next.html");
                // The page title carries the book name plus a chapter part after an underscore;
                // only the book name should remain.
                ok("网页转TXT：书名清理", WebText.ExtractBookTitle(exPage) == "书名");
                ok("网页转TXT：文件名过滤", WebText.SafeFileName("a/b:c").IndexOf('/') < 0);

                // 字体颜色设置 / 热门推荐等网站固定区块应被过滤
                string chromePage = "<html><body><div id='content'>" +
                                    "<p>第一段正文，足够长，用来判断正文是否被保留。</p>" +
                                    "<div class='font-toolbar'>字体 启体 宋体</div>" +
                                    "<div>颜色 默认 暗紫 藻绿 深灰</div>" +
                                    "<div>青灰 栗色 青蓝 玫褐 黄褐</div>" +
                                    "<div>米色 雾白</div>" +
                                    "<p>第二段正文，继续阅读。</p>" +
                                    "<div>热门推荐：死神：开局契约宇</div>" +
                                    "<div>智波全族亡魂 病娇仙子们重生后，都想独占我！</div>" +
                                    "</div></body></html>";
                // Checks ExtractContent on its own, before any HTML-to-text step, so the site
                // toolbar text must already be gone from the raw extract.
                string chromeClean = WebText.ExtractContent(chromePage);
                // Each colour word comes from a different toolbar div, so all three rows of the
                // colour panel have to be removed, not only the first one.
                ok("网页转TXT：过滤字体颜色设置面板", chromeClean.IndexOf("启体") < 0 && chromeClean.IndexOf("暗紫") < 0 &&
                   chromeClean.IndexOf("米色") < 0 && chromeClean.IndexOf("青灰") < 0);
                // The recommendation block spans two divs, and only the first says it is a
                // recommendation; the second line must be removed as well.
                ok("网页转TXT：过滤热门推荐整段", chromeClean.IndexOf("热门推荐") < 0 &&
                   chromeClean.IndexOf("死神") < 0 && chromeClean.IndexOf("病娇") < 0);
                ok("网页转TXT：过滤后正文仍在", chromeClean.IndexOf("第一段正文") >= 0 && chromeClean.IndexOf("第二段正文") >= 0);

                // 字号列表（px）不应混进正文
                string sizedPage = "<html><body><div id='content'>" +
                                   "<p>第1章 一巴掌扇飞挑战者</p>" +
                                   "<div>大小 默认 16px 18px 20px 22px 24px 26px 28px 30px 32px</div>" +
                                   "<p>正文第一段，主角终于站到了挑战者面前，周围的人都安静下来。</p>" +
                                   "</div></body></html>";
                // A run of pixel sizes, not only named labels, has to count as toolbar noise.
                string sizedClean = WebText.ExtractContent(sizedPage);
                ok("网页转TXT：过滤字号 px 列表", sizedClean.IndexOf("16px") < 0 && sizedClean.IndexOf("32px") < 0);
                ok("网页转TXT：字号列表后正文仍在", sizedClean.IndexOf("正文第一段") >= 0);

                // 正文前有推荐区，推荐区后的正文须保留
                string noisyLead = "<html><body><div id='content'>" +
                                   "<div>热门推荐：死神：开局契约宇</div>" +
                                   "<div>智波全族亡魂 病娇仙子们重生后，都想独占我！</div>" +
                                   "<p>正文从这里开始，主角推开门，看到桌上放着一封没有署名的信。</p>" +
                                   "<p>他拆开信，里面只有一句话：今晚不要回头。</p>" +
                                   "</div></body></html>";
                // Noise placed before the body is the harder case: filtering must not treat the
                // first paragraph after it as noise too.
                string leadClean = WebText.ExtractContent(noisyLead);
                ok("网页转TXT：正文前的热门推荐也过滤", leadClean.IndexOf("热门推荐") < 0 && leadClean.IndexOf("死神") < 0 && leadClean.IndexOf("病娇") < 0);
                ok("网页转TXT：推荐区后的正文保留", leadClean.IndexOf("主角推开门") >= 0 && leadClean.IndexOf("今晚不要回头") >= 0);

                // 「下壹章」写法也要识别
                string chineseNextDigit = "<html><body><a href='/next.html'>下壹章</a></body></html>";
                // The formal numeral form of "one" must also count as a next-chapter label.
                ok("网页转TXT：识别「下壹章」", WebText.FindNext(chineseNextDigit, "http://example.com/a/1.html") == "http://example.com/next.html");

                // 目录列表里写「第壹章」也能识别
                string chineseDigitToc = "<a href='/a'>第壹章 开始</a><a href='/b'>第二章 继续</a>";
                // Both links count only if the formal-numeral heading is recognized along with the
                // plain one.
                ok("网页转TXT：识别「第壹章」目录", WebText.FindChapterLinks(chineseDigitToc, "http://example.com/").Count == 2);
                ok("章节解析：识别「第壹章」", TextTools.LooksLikeChapter("第壹章 测试"));

                string spacedNext = "<a href='/n'>下 一 章</a>";
                // Spaces inside the link text must be ignored when matching the label.
                ok("网页转TXT：下一章中间有空格", WebText.FindNext(spacedNext, "http://example.com/a/1.html") == "http://example.com/n");
                string relNext = "<a rel='next' href='/n'>›</a>";
                // A rel='next' attribute alone marks the link, even though its visible text is
                // just an arrow.
                ok("网页转TXT：rel=next", WebText.FindNext(relNext, "http://example.com/a/1.html") == "http://example.com/n");
                string jsNext = "<a href=\"javascript:;\" onclick=\"location.href='/n'\">下一章</a>";
                // The real target is only in the onclick handler; the javascript: href has to be
                // skipped in favor of the URL found in the script.
                ok("网页转TXT：JS 跳转下一章", WebText.FindNext(jsNext, "http://example.com/a/1.html") == "http://example.com/n");
                string prevOnly = "<a href='/p'>上一章</a>";
                // A page with only a previous-chapter link must give null, not a wrong link.
                ok("网页转TXT：不把上一章当下一章", WebText.FindNext(prevOnly, "http://example.com/a/1.html") == null);
                string titleNext = "<a href='/n' title='下一章'>›</a>";
                // A title attribute can stand in for the link text.
                ok("网页转TXT：title=下一章", WebText.FindNext(titleNext, "http://example.com/a/1.html") == "http://example.com/n");

                // This page has both a next-page link and a next-chapter link; only the next-page
                // one leads to the next part of a directory.
                string dirTocPage = "<a href='/b/index_2.html'>下一页</a><a href='/b/9.html'>下一章</a>";
                ok("网页转TXT：目录翻页", WebText.FindNextDirectoryPage(dirTocPage, "https://x/b/") == "https://x/b/index_2.html");
                string dirMorePage = "<a href='/b/index_1.html'>查看更多章节...</a>";
                // A "see more chapters" link also counts as directory paging.
                ok("网页转TXT：更多章节翻页", WebText.FindNextDirectoryPage(dirMorePage, "https://x/b/") == "https://x/b/index_1.html");
                string noDirNext = "<a href='/b/9.html'>下一章</a>";
                // With only a next-chapter link there is no next directory page, so the result
                // must be null.
                ok("网页转TXT：目录翻页不认下一章", WebText.FindNextDirectoryPage(noDirNext, "https://x/b/") == null);

                // 同章多页：下一页 / 脚本里的隐藏链接是同章分页，下一章不是
                ok("网页转TXT：同章分页 _1", WebText.FindNextPage(
                    "<script>var kkehvov='/b/1_1.html';</script>",
                    "https://x/b/", "https://x/b/1.html") == "https://x/b/1_1.html");
                // Moving from page _1 to page _2 of chapter 1 counts as paging within the same
                // chapter.
                ok("网页转TXT：同章分页 _2", WebText.FindNextPage(
                    "<a href='/b/1_2.html'>下一页</a>",
                    "https://x/b/", "https://x/b/1_1.html") == "https://x/b/1_2.html");
                // A link labeled as the next chapter leads to chapter 2, so same-chapter paging
                // must give null even though the URL has the _1 page pattern.
                ok("网页转TXT：不把下一章当同章分页", WebText.FindNextPage(
                    "<a href='/b/2_1.html'>下一章</a>",
                    "https://x/b/", "https://x/b/1_2.html") == null);

                // base64 编码在脚本里的正文
                string obfDoc = "<p>禾城，北溪山庄别墅区。</p><p>他推开门，看到桌上放着一封信。</p>";
                // The body is UTF-8 bytes turned into Base64 and wrapped in a script call, so it
                // cannot be seen as plain HTML text.
                string obfB64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(obfDoc));
                string obfPage = "<html><body><script>document.writeln(qsbs.bb('" + obfB64 + "'));</script>" +
                                 "<p>请关闭浏览器阅读模式后查看本章节，否则将出现无法翻页或章节内容丢失等现象。</p></body></html>";
                string obfClean = WebText.ExtractContent(obfPage);
                // Passes only if the decoded body shows up and the script call around it is gone.
                ok("网页转TXT：解码 base64 正文脚本", obfClean.IndexOf("禾城") >= 0 && obfClean.IndexOf("qsbs") < 0);

                // 广告/无正文页须识别
                string mobileHead = "<html><body><h1>第1章</h1>" +
                                    "<p>请关闭浏览器阅读模式后查看本章节，否则将出现无法翻页或章节内容丢失等现象。</p>" +
                                    "<div>相邻推荐：某某小说 某某全文阅读</div></body></html>";
                // The page has a heading, a notice asking the reader to turn off reading mode, and
                // a recommendation line, but no real body; it must be flagged as ad-only.
                ok("网页转TXT：识别广告/无正文页", WebText.IsLikelyAdOnly(mobileHead, WebText.HtmlToText(mobileHead)));
                // A single ordinary sentence of body text must not be flagged.
                ok("网页转TXT：正常正文不误判广告", !WebText.IsLikelyAdOnly("<p>他推开门，看到桌上放着一封信。</p>", "他推开门，看到桌上放着一封信。"));

                // 正文后有标签区，不应混进导出 TXT
                string tailNoise = "<html><body><div id='content'><p>正文第一段，有句号。</p>" +
                                   "<div>最新标签：某某小说 某某全文阅读</div></div></body></html>";
                // The tag list is a sibling div inside the content container, so extraction has to
                // cut it off after the body.
                string tailClean = WebText.ExtractContent(tailNoise);
                ok("网页转TXT：正文后的标签区截断", tailClean.IndexOf("正文第一段") >= 0 && tailClean.IndexOf("最新标签") < 0);

                // 下一章线索判断
                ok("网页转TXT：无下一章线索时跳过浏览器", !WebText.MayHaveNextHint("<p>这是最后一章正文。</p>"));
                ok("网页转TXT：有下一章线索时才开浏览器", WebText.MayHaveNextHint("<a href='/n'>下一章</a>"));

                // 靠目录页补下一章
                string bqgToc = "<a href='/123_123220/54972003.html'>第1章 我是来退婚的</a>" +
                                "<a href='/123_123220/54972008.html'>第2章 另一个</a>" +
                                "<a href='/123_123220/54972013.html'>第3章 第三个</a>";
                // The next chapter is taken from the chapter list: the link after the current
                // chapter's URL, here the second entry.
                ok("网页转TXT：目录页补下一章", WebText.FindNextInChapterList(
                    bqgToc, "https://www.biquga.com/123_123220/",
                    "https://www.biquga.com/123_123220/54972003.html") == "https://www.biquga.com/123_123220/54972008.html");
                // 同编号章节出现两次时仍按正序取下一章
                List<WebLink> mergedToc = new List<WebLink>();
                // Chapter 1113 appears twice, with 1112 between; taking the link right after the
                // first 1113 would give 1112, so the expected 1114 shows that chapter-number order
                // decides.
                mergedToc.Add(new WebLink { Url = "https://x/b/1113.html", Text = "第1113章 最新" });
                mergedToc.Add(new WebLink { Url = "https://x/b/1112.html", Text = "第1112章 更早" });
                mergedToc.Add(new WebLink { Url = "https://x/b/1113.html", Text = "第1113章 正文" });
                mergedToc.Add(new WebLink { Url = "https://x/b/1114.html", Text = "第1114章 下一章" });
                ok("网页转TXT：目录页重复章节取正序下一章", WebText.FindNextInLinks(mergedToc, "https://x/b/1113.html") == "https://x/b/1114.html");

                // 章节目录排序：顺序 3,2,1,4 须排成 1,2,3,4
                string scrambled = "<a href='/b/3.html'>第3章 C</a><a href='/b/2.html'>第2章 B</a>" +
                                   "<a href='/b/1.html'>第1章 A</a><a href='/b/4.html'>第4章 D</a>";
                // Links given as 3, 2, 1, 4 must come back sorted by chapter number; only the
                // first and last entries are checked.
                List<WebLink> sortedLinks = WebText.OrderChapterLinks(WebText.FindChapterLinks(scrambled, "https://x/b/"));
                ok("网页转TXT：整本目录按章节号排序", sortedLinks.Count == 4
                    && sortedLinks[0].Text.IndexOf("第1章") >= 0 && sortedLinks[3].Text.IndexOf("第4章") >= 0);
                string zhNums = "<a href='/b/2.html'>第二章 B</a><a href='/b/1.html'>第一章 A</a>";
                List<WebLink> zhLinks = WebText.OrderChapterLinks(WebText.FindChapterLinks(zhNums, "https://x/b/"));
                // Chinese-numeral headings are sorted by their numeric value, so chapter one comes
                // before chapter two although it is listed second.
                ok("网页转TXT：中文数字章节排序", zhLinks.Count == 2 && zhLinks[0].Text.IndexOf("第一章") >= 0);

                // 抽签逻辑
                ok("抽签：七级权重合计 = 1000", FortuneLogic.TotalWeight == 1000);
                string birthText; int birthMonth, birthDay;
                // The parser returns the normalized text along with separate month and day values;
                // all three are checked.
                ok("抽签：生日 11-04 解析", FortuneLogic.TryParseBirthday("11-04", out birthText, out birthMonth, out birthDay)
                   && birthText == "11-04" && birthMonth == 11 && birthDay == 4);
                // The three dates sit at or near sign boundaries: March 21 counts as Aries and
                // December 22 as Capricorn.
                ok("抽签：星座边界", FortuneLogic.ZodiacName(11, 4) == "天蝎座"
                   && FortuneLogic.ZodiacName(3, 21) == "白羊座" && FortuneLogic.ZodiacName(12, 22) == "摩羯座");
                FortuneResult frA = FortuneLogic.Draw(new DateTime(2026, 11, 4), "11-04");
                FortuneResult frB = FortuneLogic.Draw(new DateTime(2026, 11, 4), "11-04");
                // Two draws for the same date and birthday must give the same non-empty level, so
                // the result is deterministic per day.
                ok("抽签：同一天结果固定", frA.Level == frB.Level && frA.Level.Length > 0);

                // 闹钟的时间格式（必须是 HH:MM）
                string alarmTime;
                // A single-digit hour is padded to two digits: "7:30" becomes "07:30".
                ok("闹钟：时间 7:30 归一化", AlarmSetupForm.TryParseTime("7:30", out alarmTime) && alarmTime == "07:30");

                // 字数统计：中英混排
                string mixed = "你好，世界！Hello world 123";
                // The expected 7 matches counting each of the four Han characters once and each of
                // the three Latin or digit runs once, with the full-width punctuation not counted.
                ok("字数统计：中英数混排 = 7", TextTools.CountWords(mixed, 0, mixed.Length) == 7);

                // 章节识别不能吃掉长「第X章」正文句子
                ok("章节解析：句末带句号的「第一章」不误判", !TextTools.LooksLikeChapter("他翻到第一章。"));
                // The heading prefix is valid, but 60 extra characters make the line too long to
                // be a title.
                ok("章节解析：超长标题行不误判", !TextTools.LooksLikeChapter("第一章 " + new string('长', 60)));

                // 编码识别：GBK / UTF-8 解码
                string tmp = Path.Combine(Path.GetTempPath(), "obvelor_selftest");
                // Falls back to a folder under the app data directory when the temp path cannot be
                // created.
                try { Directory.CreateDirectory(tmp); } catch { tmp = Path.Combine(Paths.DataDir, "selftest_tmp"); Directory.CreateDirectory(tmp); }
                string gbkFile = Path.Combine(tmp, "gbk.txt");
                // Code page 936 is GBK; the file gets raw GBK bytes with no BOM, so ReadText has
                // to detect the encoding from the content.
                Encoding gbk = Encoding.GetEncoding(936);
                File.WriteAllBytes(gbkFile, gbk.GetBytes("第一章 测试\r\n你好，世界。"));
                Encoding usedEnc; string readError;
                string gbkTxt = TextTools.ReadText(gbkFile, null, out usedEnc, out readError);
                // Either 936 or its superset 54936 counts as correct detection.
                ok("编码识别：GBK 正确解码", gbkTxt.IndexOf("你好，世界") >= 0 && (usedEnc.CodePage == 936 || usedEnc.CodePage == 54936));
                string u8File = Path.Combine(tmp, "u8.txt");
                File.WriteAllText(u8File, "第一章 测试\r\n你好，世界。", new UTF8Encoding(true));
                string u8Txt = TextTools.ReadText(u8File, null, out usedEnc, out readError);
                // With a UTF-8 BOM the detected encoding must be code page 65001.
                ok("编码识别：UTF-8 BOM 正确解码", u8Txt.IndexOf("你好，世界") >= 0 && usedEnc.CodePage == 65001);

                // 大文件耗时统计
                StringBuilder big = new StringBuilder();
                while (big.Length < 2000000) big.Append(SampleText.Body).Append("\r\n");
                // Repeating the sample until it passes 2,000,000 characters gives many copies of
                // its chapters, hence the expected count above 100.
                string bigBody = TextTools.NormalizeNewlines(big.ToString());
                // Timing starts after the text is built and normalized, so only ParseChapters and
                // CountWords are measured; DateTime.Now gives wall-clock time.
                DateTime bigStart = DateTime.Now;
                List<Chapter> bigChs = TextTools.ParseChapters(bigBody);
                int bigW = TextTools.CountWords(bigBody, 0, bigBody.Length);
                double ms = (DateTime.Now - bigStart).TotalMilliseconds;
                ok("大文件：2MB 文本解析出章节", bigChs.Count > 100);
                ok("大文件：解析 + 字数统计 < 3 秒（" + (int)ms + " ms）", ms < 3000);
                // Extra info line, indented to line up under the PASS/FAIL labels and not counted
                // in the totals.
                sb.AppendLine("       大文件：章节数=" + bigChs.Count + "，字数=" + bigW + "，文本长度=" + bigBody.Length);
                // 设置往返
                AppSettings s = new AppSettings();
                // Sets three fields of different types, so the round-trip covers strings and a
                // float.
                s.Theme = "paper"; s.FontSize = 21f; s.BossHotkey = "Ctrl+Shift+F12";
                string setPath = Path.Combine(tmp, "settings.xml");
                XmlSerializer sx = new XmlSerializer(typeof(AppSettings));
                using (FileStream sfw = File.Create(setPath)) sx.Serialize(sfw, s);
                AppSettings s2;
                using (FileStream sfr = File.OpenRead(setPath)) s2 = (AppSettings)sx.Deserialize(sfr);
                // The float is compared within a tolerance instead of by exact equality.
                ok("设置：XML 保存 / 读取一致", s2.Theme == "paper" && Math.Abs(s2.FontSize - 21f) < 0.01 && s2.BossHotkey == "Ctrl+Shift+F12");

                // 书架往返
                LibraryData lb = new LibraryData();
                BookRecord br = new BookRecord();
                br.Path = "C:\\demo.txt"; br.Title = "演示"; br.Percent = 42.5; br.Words = 12345;
                // Touch must add a new record, since the check expects exactly one book after
                // reloading.
                lb.Touch(br);
                string libPath = Path.Combine(tmp, "lib.xml");
                XmlSerializer lsx = new XmlSerializer(typeof(LibraryData));
                using (FileStream lfw = File.Create(libPath)) lsx.Serialize(lfw, lb);
                LibraryData lb2;
                using (FileStream lfr = File.OpenRead(libPath)) lb2 = (LibraryData)lsx.Deserialize(lfr);
                // The book's title and percentage are checked after a reload through
                // XmlSerializer.
                ok("书架：XML 往返", lb2.Books.Count == 1 && lb2.Books[0].Title == "演示" && Math.Abs(lb2.Books[0].Percent - 42.5) < 0.001);

                // 统计往返 + 连续天数
                StatsData sd = new StatsData();
                sd.Today.Seconds = 125; sd.Today.Chars = 1200;
                // A fresh StatsData with activity recorded today must report a streak of at least
                // 1.
                ok("统计：今日累计与连续天数", sd.Today.Seconds == 125 && sd.Streak >= 1);
                string statsPath = Path.Combine(tmp, "stats.xml");
                XmlSerializer tsx = new XmlSerializer(typeof(StatsData));
                using (FileStream tfw = File.Create(statsPath)) tsx.Serialize(tfw, sd);
                StatsData sd2;
                using (FileStream tfr = File.OpenRead(statsPath)) sd2 = (StatsData)tsx.Deserialize(tfr);
                ok("统计：XML 往返", sd2.Today.Seconds == 125 && sd2.Today.Chars == 1200);

                // 全局快捷键解析
                int mod; Keys key;
                // Modifier flags come back as a Win.MOD_* bitmask, with the key as a separate Keys
                // value.
                ok("快捷键：Alt+W 解析", Hotkeys.TryParse("Alt+W", out mod, out key) && mod == Win.MOD_ALT && key == Keys.W);
                // A bare key without a modifier is rejected.
                ok("快捷键：无修饰键无效", !Hotkeys.TryParse("W", out mod, out key));
                ok("快捷键：Ctrl+Shift+F12 解析", Hotkeys.TryParse("Ctrl+Shift+F12", out mod, out key) && key == Keys.F12);

                // 文本工具
                ok("换行归一化", TextTools.NormalizeNewlines("a\nb\rc").IndexOf("\r\nb") >= 0);
                // 123456 divided by 10000 is 12.3456, shown to one decimal place with the
                // ten-thousands unit.
                ok("字数格式化", TextTools.FormatWords(123456) == "12.3 万");
                ok("数据目录可用", Directory.Exists(Paths.DataDir));

                // 命令行可指定一个 txt 作额外回归
                if (args.Length > 2 && File.Exists(args[2]))
                {
                    // The timing here covers reading, decoding, parsing and counting the external
                    // file.
                    DateTime t0 = DateTime.Now;
                    Encoding enc;
                    string error;
                    string bodyX = TextTools.ReadText(args[2], null, out enc, out error);
                    List<Chapter> chsX = TextTools.ParseChapters(bodyX);
                    int wX = TextTools.CountWords(bodyX, 0, bodyX.Length);
                    double msX = (DateTime.Now - t0).TotalMilliseconds;
                    sb.AppendLine("       外部文件：" + Path.GetFileName(args[2])
                        + "，" + bodyX.Length + " 字符，" + chsX.Count + " 章，" + wX + " 字，" + (int)msX + " ms");
                    // Any readable file with text should give at least one chapter.
                    ok("外部文件：可打开并解析", bodyX.Length > 0 && chsX.Count >= 1);

                    // A title still holding a page marker, with either an ASCII or a full-width
                    // closing parenthesis, means page merging did not clean the heading.
                    bool hasPager = false;
                    foreach (Chapter cc in chsX)
                        if (cc.Title.IndexOf("页)") >= 0 || cc.Title.IndexOf("页）") >= 0) hasPager = true;
                    ok("外部文件：目录标题不带分页标记", !hasPager);
                }
            }
            catch (Exception ex)
            {
                // The full exception text goes into the report, and it counts as one failure so
                // the result cannot come out as a pass.
                sb.AppendLine("EXCEPTION  " + ex.ToString());
                fail++;
            }

            // The header goes in last, at the start of the report, because the totals are known
            // only after every check has run.
            sb.Insert(0, "墨月自检 2.2.2 · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n"
                      + "结果：" + pass + " 通过 / " + fail + " 失败\r\n\r\n");
            // Report write errors are swallowed, so the return value still reflects the checks
            // even when no report file could be written.
            try { File.WriteAllText(args.Length > 1 ? args[1] : Paths.Of("selftest.txt"), sb.ToString(), new UTF8Encoding(true)); }
            catch { }
            // 0 means every recorded check passed; 1 means at least one failure or an exception.
            return fail == 0 ? 0 : 1;
        }
    }
}
