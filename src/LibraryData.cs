using System;
using System.Collections.Generic;

namespace EldaBex
{
    /// <summary>The bookshelf, most recently read first.</summary>
    public class LibraryData
    {
        public List<BookRecord> Books = new List<BookRecord>();

        // Windows paths are case-insensitive, so the same file opened with other casing is one book.
        public BookRecord Find(string path)
        {
            foreach (BookRecord b in Books)
                if (string.Equals(b.Path, path, StringComparison.OrdinalIgnoreCase)) return b;
            return null;
        }

        /// <summary>Puts the record at the front, replacing the entry of the same path.</summary>
        public void Touch(BookRecord rec)
        {
            BookRecord old = Find(rec.Path);
            if (old != null) Books.Remove(old);
            Books.Insert(0, rec);
        }
    }
}
