using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EldaBex
{
    /// <summary>网页转 TXT：单页、整本目录、顺着下一章抓取，写成 UTF-8 TXT。</summary>
    public class WebConverter
    {
        private static readonly Regex MetaCharsetRe = new Regex("(?i)<meta\\b[^>]*charset\\s*=\\s*[\"']?([\\w-]+)");
        private static readonly Regex ContentsLinkRe = new Regex(
            "(?is)<a\\b[^>]*href\\s*=\\s*[\"']([^\"']+)[\"'][^>]*>\\s*(?:返回|章节)?(?:目录|列表)\\s*</a>");

        /// <summary>停止或失败时已抓部分写成的文件；没抓到章节时为 null。</summary>
        public string LastPartialPath;

        private readonly List<WebChapter> chapters = new List<WebChapter>();
        private readonly HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private WebOptions opt;
        private CancellationToken token;
        private IProgress<WebProgress> progress;
        private Action<string> log;
        private HttpClient http;
        private string bookTitle;
        private long chars;
        private int total, requests;

        public async Task<WebResult> RunAsync(WebOptions options, CancellationToken token, IProgress<WebProgress> progress, Action<string> log)
        {
            opt = options; this.token = token; this.progress = progress; this.log = log;
            LastPartialPath = null; bookTitle = null; chars = 0; total = 0; requests = 0;
            chapters.Clear(); seen.Clear();
            using (http = new HttpClient())
            {
                // Many novel sites refuse requests that carry no browser user agent.
                http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
                try
                {
                    if (opt.Mode == WebMode.Whole) await RunWhole();
                    else await RunFollow();
                }
                catch
                {
                    if (chapters.Count > 0) LastPartialPath = Save(opt.OutDir, bookTitle, chapters);
                    throw;
                }
            }
            var path = Save(opt.OutDir, bookTitle, chapters);
            Report("完成");
            return new WebResult { Pages = chapters.Count, Chars = chars, FilePath = path };
        }

        /// <summary>浏览器另存的网页：同样的正文提取，不联网。</summary>
        public static WebResult ConvertHtmlFile(string htmlPath, string outDir)
        {
            var page = Parse(htmlPath, Decode(File.ReadAllBytes(htmlPath), null));
            var list = new List<WebChapter> { new WebChapter { Title = page.Title, Text = page.Text } };
            return new WebResult { Pages = 1, Chars = page.Text.Length, FilePath = Save(outDir, page.BookTitle, list) };
        }

        private async Task RunWhole()
        {
            var links = new List<WebLink>();
            for (var url = opt.Url; url != null && seen.Add(WebText.CanonicalUrl(url)); )
            {
                var html = await Fetch(url);
                if (bookTitle == null) bookTitle = WebText.ExtractBookTitle(html);
                links.AddRange(WebText.FindChapterLinks(html, url));
                url = WebText.FindNextDirectoryPage(html, url);
            }
            links = WebText.OrderChapterLinks(links);
            total = links.Count;
            foreach (var link in links) await AddChapter(link.Url);
        }

        private async Task RunFollow()
        {
            string url = opt.Url, tocUrl = null, tocHtml = null;
            while (url != null && seen.Add(WebText.CanonicalUrl(url)))
            {
                var last = await AddChapter(url);
                if (opt.Mode == WebMode.Single) break;
                var next = WebText.FindNext(last.Html, last.Url);
                if (next == null && tocHtml == null)
                {
                    // The last chapters of a site often lack a next link while the contents page
                    // already lists newer ones.
                    var m = ContentsLinkRe.Match(last.Html);
                    if (m.Success)
                    {
                        tocUrl = new Uri(new Uri(last.Url), WebUtility.HtmlDecode(m.Groups[1].Value)).AbsoluteUri;
                        tocHtml = await Fetch(tocUrl);
                    }
                }
                if (next == null && tocHtml != null) next = WebText.FindNextInChapterList(tocHtml, tocUrl, url);
                url = next;
            }
        }

        // Fetches a chapter with its follow-up pages and returns the last page, whose links lead on.
        private async Task<WebPage> AddChapter(string url)
        {
            var page = Parse(url, await Fetch(url));
            if (bookTitle == null) bookTitle = page.BookTitle;
            var ch = new WebChapter { Title = page.Title };
            var added = false;
            while (true)
            {
                if (WebText.IsLikelyAdOnly(page.Html, page.Text)) log("跳过（无正文）：" + page.Url);
                else
                {
                    if (added) ch.Text += "\n";
                    else { chapters.Add(ch); added = true; }
                    ch.Text += page.Text;
                    chars += page.Text.Length;
                }
                Report(ch.Title);
                var more = opt.Mode == WebMode.Single ? null : WebText.FindNextPage(page.Html, page.Url, page.Url);
                if (more == null || !seen.Add(WebText.CanonicalUrl(more))) return page;
                page = Parse(more, await Fetch(more));
            }
        }

        private async Task<string> Fetch(string url)
        {
            var tries = 1 + Math.Max(0, opt.Retries);
            for (var i = 1; ; i++)
            {
                token.ThrowIfCancellationRequested();
                if (requests++ > 0 && opt.DelayMs > 0) await Task.Delay(opt.DelayMs, token);
                try
                {
                    using (var resp = await http.GetAsync(url, token))
                    {
                        resp.EnsureSuccessStatusCode();
                        var data = await resp.Content.ReadAsByteArrayAsync();
                        var type = resp.Content.Headers.ContentType;
                        log("已抓取：" + url);
                        return Decode(data, type == null ? null : type.CharSet);
                    }
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    log("失败（第 " + i + "/" + tries + " 次）：" + url + "  " + ex.Message);
                    // Wrapped so an HttpClient timeout is not mistaken for the user's stop.
                    if (i >= tries) throw new HttpRequestException("抓取失败：" + url + "（" + ex.Message + "）", ex);
                }
            }
        }

        private void Report(string message)
        {
            progress.Report(new WebProgress { Pages = chapters.Count, Total = total, Chars = chars, Message = message });
        }

        private static WebPage Parse(string url, string html)
        {
            return new WebPage
            {
                Url = url, Html = html,
                Title = WebText.CleanTitle(WebText.ExtractTitle(html)),
                BookTitle = WebText.ExtractBookTitle(html),
                Text = WebText.HtmlToText(WebText.ExtractContent(html))
            };
        }

        private static string Decode(byte[] data, string charset)
        {
            if (string.IsNullOrEmpty(charset))
            {
                var m = MetaCharsetRe.Match(Encoding.ASCII.GetString(data, 0, Math.Min(data.Length, 4096)));
                if (m.Success) charset = m.Groups[1].Value;
            }
            Encoding enc = null;
            if (!string.IsNullOrEmpty(charset))
                try { enc = Encoding.GetEncoding(charset.Trim('"', '\'', ' ')); } catch (ArgumentException) { }
            if (enc == null) TextTools.TryDetectEncoding(data, out enc);
            return enc.GetString(data);
        }

        private static string Save(string outDir, string title, List<WebChapter> list)
        {
            Directory.CreateDirectory(outDir);
            var name = WebText.SafeFileName(title);
            var path = Path.Combine(outDir, name + ".txt");
            for (var n = 2; File.Exists(path); n++) path = Path.Combine(outDir, name + " (" + n + ").txt");
            var sb = new StringBuilder();
            foreach (var c in list) sb.Append(c.Title).Append("\n\n").Append(c.Text).Append("\n\n");
            File.WriteAllText(path, TextTools.NormalizeNewlines(sb.ToString().TrimEnd()), new UTF8Encoding(true));
            return path;
        }
    }
}
