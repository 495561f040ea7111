namespace EldaBex
{
    /// <summary>A slice of a large book that is loaded into the reader on its own.</summary>
    public class TextSegment
    {
        public int Start;
        public int Length;
        public string Title = "";
        public int End { get { return Start + Length; } }
    }
}
