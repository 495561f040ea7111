namespace EldaBex
{
    /// <summary>One search result: where it is in the book, a snippet around it and its chapter.</summary>
    public class SearchHit
    {
        public int Index;
        public int Length;
        public string Snippet = "";
        public string Chapter = "";
    }
}
