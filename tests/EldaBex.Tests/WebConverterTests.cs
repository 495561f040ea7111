/*
 * Runs WebConverter end to end against an HttpListener on a free loopback port that serves a fixed
 * map of pages and counts requests per path. Each test instance gets its own server and a unique
 * temp output directory, and Dispose closes the server and deletes the directory. The "/book/"
 * site has its contents out of order, a chapter split over two pages and a GBK page whose charset
 * appears only in its meta tag. The "/two/" site spreads its contents over two numbered index
 * pages. The tests cover Whole, Follow and Single modes, cancellation with a partial file, retries
 * on a failing page, and conversion of a saved HTML file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EldaBex;
using Xunit;

// Job 19 / 25 (网页转 TXT, --webconvert): WebConverter against a small site served on 127.0.0.1.
public class WebConverterTests : IDisposable
{
    /// <summary>
    /// Reports on the calling thread, unlike Progress&lt;T&gt;, so Last is already set when Report
    /// returns and On can cancel the run between pages.
    /// </summary>
    class SyncProgress : IProgress<WebProgress>
    {
        /// <summary>
        /// Starts as a no-op so Report never invokes a null delegate.
        /// </summary>
        public Action<WebProgress> On = delegate { };
        public WebProgress Last;
        public void Report(WebProgress p) { Last = p; On(p); }
    }

    readonly HttpListener server = new HttpListener();
    readonly Dictionary<string, byte[]> pages = new Dictionary<string, byte[]>();
    readonly Dictionary<string, int> hits = new Dictionary<string, int>();
    readonly string root, dir = Path.Combine(Path.GetTempPath(), "webconv" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Every title is "测试书_" plus the heading, and the tests expect the output file to be named
    /// 测试书.txt. Every page also links back to the /book/ contents.
    /// </summary>
    static string Page(string charset, string h1, string body, string links) =>
        "<html><head><meta charset=\"" + charset + "\"><title>测试书_" + h1 + "</title></head><body><h1>" + h1 +
        "</h1><div id=\"content\"><p>" + body + "</p></div>" + links + "<a href=\"/book/\">目录</a></body></html>";

    public WebConverterTests()
    {
        // Port 0 makes the OS choose a free port. The probe is stopped so HttpListener can bind
        // the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        var utf8 = Encoding.UTF8;
        // Contents out of order; chapter 1 has no next link, so Follow must consult the contents.
        pages["/book/"] = utf8.GetBytes("<html><head><title>测试书_目录</title></head><body><a href=\"3.html\">第3章 终局</a>" +
            "<a href=\"1.html\">第1章 开端</a><a href=\"2.html\">第2章 中途</a></body></html>");
        pages["/book/1.html"] = utf8.GetBytes(Page("utf-8", "第1章 开端", "甲文：他推开门，看见桌上放着一封信。", ""));
        pages["/book/2.html"] = utf8.GetBytes(Page("utf-8", "第2章 中途", "乙文上：雨下了一整夜，街上没有行人。", "<a href=\"2_1.html\">下一页</a>"));
        pages["/book/2_1.html"] = utf8.GetBytes(Page("utf-8", "第2章 中途", "乙文下：天亮时，雨终于停了。", "<a href=\"3.html\">下一章</a>"));
        // Encoded with code page 936 (GBK), as its meta charset declares.
        pages["/book/3.html"] = Encoding.GetEncoding(936).GetBytes(Page("gbk", "第3章 终局", "丙文：故事到这里就结束了，再见。", ""));
        // Contents in two pages behind a numbered bar; chapter 2's second page is named _2.
        for (var i = 1; i <= 2; i++)
            pages["/two/index_" + i + ".html"] = utf8.GetBytes("<html><head><title>二号书_目录</title></head><body><a href=\"" + i + ".html\">第" + i +
                "章 第" + i + "页</a><a href=\"index_1.html\">1</a><a href=\"index_2.html\">2</a></body></html>");
        pages["/two/1.html"] = utf8.GetBytes(Page("utf-8", "第1章 第1页", "丁文：风从山口吹进来，灯火摇了一下。", ""));
        pages["/two/2.html"] = utf8.GetBytes(Page("utf-8", "第2章 第2页", "戊文上：她在窗前坐了很久，没有说话。", "<a href=\"2_2.html\">下一页</a>"));
        pages["/two/2_2.html"] = utf8.GetBytes(Page("utf-8", "第2章 第2页", "戊文下：直到钟声响起，她才站起身来。", ""));
        server.Prefixes.Add(root);
        server.Start();
        // A background thread, so the serve loop never keeps the test process alive.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (true)
        {
            HttpListenerContext c;
            // GetContext throws once Dispose closes the server, which ends the loop.
            try { c = server.GetContext(); } catch { return; }
            var path = c.Request.Url.AbsolutePath;
            // Every request is counted, failing ones included, so tests can check how many fetches
            // and retries took place.
            lock (hits) hits[path] = hits.TryGetValue(path, out var n) ? n + 1 : 1;
            if (pages.TryGetValue(path, out var body))
            {
                // The GBK page names its charset only in its meta tag.
                c.Response.ContentType = path == "/book/3.html" ? "text/html" : "text/html; charset=utf-8";
                c.Response.OutputStream.Write(body, 0, body.Length);
            }
            else c.Response.StatusCode = 500;
            c.Response.Close();
        }
    }

    public void Dispose()
    {
        server.Close();
        // Errors are ignored because a test may end without the directory having been created.
        try { Directory.Delete(dir, true); } catch { }
    }

    /// <summary>
    /// DelayMs 0 keeps the runs fast. Retries defaults to 3 unless a test passes its own value.
    /// </summary>
    Task<WebResult> Run(WebConverter conv, WebMode mode, string path, SyncProgress p, CancellationToken token = default(CancellationToken), int retries = 3) =>
        conv.RunAsync(new WebOptions { Url = root + path, OutDir = dir, Mode = mode, DelayMs = 0, Retries = retries }, token, p, delegate { });

    /// <summary>
    /// Checks that each part occurs after the previous one. IndexOf finds the first occurrence, so
    /// for "abab" with parts "b","a" the positions are 1 then 0 and the assertion on "a" fails.
    /// </summary>
    static void InOrder(string text, params string[] parts)
    {
        var at = -1;
        foreach (var s in parts) { var i = text.IndexOf(s, StringComparison.Ordinal); Assert.True(i > at, s); at = i; }
    }

    [Fact]
    public async Task Whole_WritesChaptersInOrderIntoBookFile_NumberedWhenTaken()
    {
        var p = new SyncProgress();
        var res = await Run(new WebConverter(), WebMode.Whole, "book/", p);
        Assert.Equal(Path.Combine(dir, "测试书.txt"), res.FilePath);
        Assert.Equal(3, res.Pages);
        var bytes = File.ReadAllBytes(res.FilePath);
        // The book file must start with the UTF-8 byte order mark EF BB BF.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, new[] { bytes[0], bytes[1], bytes[2] });
        var text = File.ReadAllText(res.FilePath);
        // Chapters come out in number order although the contents list 3, 1, 2, and chapter 2's
        // second page follows its first.
        InOrder(text, "第1章 开端", "甲文", "第2章 中途", "乙文上", "乙文下", "第3章 终局", "丙文：故事到这里就结束了");
        Assert.Equal(res.Chars, p.Last.Chars);
        Assert.Equal(3, p.Last.Total);
        Assert.Equal("完成", p.Last.Message);
        // A second run into the same directory gets " (2)" instead of overwriting.
        var again = await Run(new WebConverter(), WebMode.Whole, "book/", p);
        Assert.Equal(Path.Combine(dir, "测试书 (2).txt"), again.FilePath);
        // Starting from index_1, the converter must also reach index_2 through the numbered bar to
        // find both chapters.
        var two = await Run(new WebConverter(), WebMode.Whole, "two/index_1.html", p);
        Assert.Equal(2, two.Pages);
        InOrder(File.ReadAllText(two.FilePath), "丁文", "戊文上", "戊文下");
    }

    [Fact]
    public async Task Follow_ReachesLastChapterAndStops_SingleTakesOnePage()
    {
        var res = await Run(new WebConverter(), WebMode.Follow, "book/1.html", new SyncProgress());
        Assert.Equal(3, res.Pages);
        InOrder(File.ReadAllText(res.FilePath), "甲文", "乙文上", "乙文下", "丙文");
        // Chapter 3 is fetched exactly once, so Follow stops at the last chapter instead of
        // looping back through the contents.
        Assert.Equal(1, hits["/book/3.html"]);

        var single = await Run(new WebConverter(), WebMode.Single, "book/2.html", new SyncProgress());
        var text = File.ReadAllText(single.FilePath);
        Assert.Equal(1, single.Pages);
        Assert.Contains("乙文上", text);
        // Single mode ignores the "下一页" link to the second page.
        Assert.DoesNotContain("乙文下", text);
    }

    [Fact]
    public async Task StopAndFailure_KeepPartialFile_ErrorNamesPage()
    {
        var cts = new CancellationTokenSource();
        var conv = new WebConverter();
        // Cancels as soon as the first page is reported, so the partial file holds chapter 1 only.
        var p = new SyncProgress { On = x => { if (x.Pages == 1) cts.Cancel(); } };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Run(conv, WebMode.Whole, "book/", p, cts.Token));
        // LastPartialPath still points at the file written before cancellation.
        var part = File.ReadAllText(conv.LastPartialPath);
        Assert.Contains("甲文", part);
        Assert.DoesNotContain("乙文", part);

        var failing = new WebConverter();
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => Run(failing, WebMode.Single, "bad.html", new SyncProgress(), retries: 2));
        Assert.Contains(root + "bad.html", ex.Message);
        // Retries of 2 means one attempt plus two retries, so the failing path is hit 3 times.
        Assert.Equal(3, hits["/bad.html"]);
        // A run that fails before writing any page leaves no partial path.
        Assert.Null(failing.LastPartialPath);
    }

    [Fact]
    public void ConvertHtmlFile_ConvertsSavedGbkPage()
    {
        Directory.CreateDirectory(dir);
        var html = Path.Combine(dir, "saved.html");
        File.WriteAllBytes(html, pages["/book/3.html"]);
        // No server is involved; the encoding has to come from the file's own meta tag.
        var res = WebConverter.ConvertHtmlFile(html, Path.Combine(dir, "out"));
        Assert.Equal(Path.Combine(dir, "out", "测试书.txt"), res.FilePath);
        InOrder(File.ReadAllText(res.FilePath), "第3章 终局", "丙文：故事到这里就结束了，再见。");
    }
}
