using System;
using System.Net.Http;
using System.Windows.Forms;

namespace EldaBex
{
    /// <summary>网页章节抓取模式。</summary>
    public enum WebMode
    {
        /// <summary>只抓当前这一页。</summary>
        Single,
        /// <summary>把当前页当目录，抓全部章节。</summary>
        Whole,
        /// <summary>从当前页开始，顺着「下一章」走到底。</summary>
        Follow
    }
}
