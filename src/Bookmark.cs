/*
 * Describes one bookmark and BookmarkStore, a single list holding the bookmarks of every book
 * together, where each entry names its book by path and title.
 */
using System;
using System.Collections.Generic;

namespace EldaBex
{
    public class Bookmark
    {
        public string BookPath = "";
        public string BookTitle = "";
        public string Chapter = "";
        public string Title = "";
        public int Index;
        public DateTime Created;
    }

    /// <summary>All bookmarks of all books, saved together as bookmarks.xml.</summary>
    public class BookmarkStore
    {
        public List<Bookmark> Items = new List<Bookmark>();
    }
}
