using System.Net.Http;

namespace EldaBex
{
    /// <summary>
    /// Settings for saving web chapters. DelayMs is the pause between requests and Retries the
    /// number of further attempts after a page fails.
    /// </summary>
    public class WebOptions
    {
        public string Url = "";
        public string OutDir = "";
        public WebMode Mode = WebMode.Follow;
        public int DelayMs = 2000;
        public int Retries = 3;
    }

    /// <summary>
    /// Progress reported while saving: pages done, total expected, and characters gathered so far.
    /// </summary>
    public class WebProgress
    {
        public int Pages;
        public int Total;
        public long Chars;
        public string Message = "";
    }

    /// <summary>
    /// Outcome of a finished save: pages, characters and the path of the written text file.
    /// </summary>
    public class WebResult
    {
        public int Pages;
        public long Chars;
        public string FilePath = "";
    }

    public class WebLink
    {
        public string Url = "";
        public string Text = "";
    }

    class WebChapter
    {
        public string Title = "";
        public string Text = "";
    }

    // 一页章节正文
    class WebPage
    {
        public string Url = "";
        public string Html = "";
        public string Title = "";
        public string BookTitle = "";
        public string Text = "";
        public string NextUrl = "";
    }
}
