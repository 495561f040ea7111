namespace EldaBex
{
    /// <summary>One chapter of the open book: its title and where it lies in the text.</summary>
    public class Chapter
    {
        public string Title = "";
        public int Start;
        public int Length;
        public int Words;
    }
}
