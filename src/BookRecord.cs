using System;
using System.Xml.Serialization;

namespace EldaBex
{
    /// <summary>A book on the shelf with the place it was last read at.</summary>
    public class BookRecord
    {
        public string Path = "";
        public string Title = "";
        public string ChapterTitle = "";
        public int Index;
        public int Words;
        public int Chars;
        public double Percent;
        public long Size;
        public DateTime LastRead;

        // Asked each time, so a book moved or deleted since it was read shows as missing.
        [XmlIgnore]
        public bool FileExists { get { return !string.IsNullOrEmpty(Path) && System.IO.File.Exists(Path); } }
    }
}
