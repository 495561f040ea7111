namespace EldaBex
{
    /// <summary>What the learner did with one word of one bank.</summary>
    public class StudyRecord
    {
        public string Bank = "";
        public string Word = "";
        public int Status;        // 0 new, 1 wrong, 2 known
        public int Seen;
        public int Wrong;
        public string Last = "";  // yyyy-MM-dd HH:mm
    }
}
