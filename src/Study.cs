/*
 * Keeps per-word study progress and loads word banks from an embedded resource, a Data folder and
 * an optional mirror folder. StudyData holds the saved state: Ensure creates a record the first
 * time a bank/word pair is seen, Known counts records with Status 2, and TouchToday resets the
 * daily counter when the date changes. StudyBank.LoadAll collects banks in the order built-in,
 * Data folder, mirror folder, and drops any bank whose name case-insensitively matches one already
 * collected. Every loader turns its text into words through Parse, and Import copies a file into
 * the wordbanks folders so LoadAll finds it later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace EldaBex
{
    /// <summary>
    /// XmlSerializer writes and reads the public fields, so these fields make up the saved state.
    /// </summary>
    [XmlRoot("StudyData")]
    public class StudyData
    {
        public int Version = 1;
        public string CurrentBank = "";
        public int TodayCount;
        public string Today = "";                 // yyyy-MM-dd that TodayCount refers to
        public bool RandomOrder;
        public int FontScale = 100;
        public string FontName = "微软雅黑";        // family name
        public List<StudyRecord> Records = new List<StudyRecord>();

        /// <summary>
        /// Linear scan that returns the first record whose Bank and Word both match, ignoring case,
        /// or null when there is none.
        /// </summary>
        public StudyRecord Find(string bank, string word)
        {
            foreach (StudyRecord r in Records)
                if (string.Equals(r.Bank, bank, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(r.Word, word, StringComparison.OrdinalIgnoreCase))
                    return r;
            return null;
        }

        /// <summary>
        /// Appends a record only when Find matches nothing, so Ensure never adds a second record
        /// for a pair Find already matches.
        /// </summary>
        public StudyRecord Ensure(string bank, string word)
        {
            StudyRecord r = Find(bank, word);
            if (r == null)
            {
                r = new StudyRecord();
                r.Bank = bank;
                r.Word = word;
                Records.Add(r);
            }
            return r;
        }

        /// <summary>How many words of this bank are already mastered.</summary>
        public int Known(string bank)
        {
            int n = 0;
            // Bank names are compared ignoring case, the same way Find compares them.
            foreach (StudyRecord r in Records)
                if (string.Equals(r.Bank, bank, StringComparison.OrdinalIgnoreCase) &&
                    r.Status == 2)
                    n++;
            return n;
        }

        /// <summary>
        /// Compares the stored date string with the local date, so a count left from an earlier day
        /// is discarded the first time this runs on a new day.
        /// </summary>
        public void TouchToday()
        {
            string now = DateTime.Now.ToString("yyyy-MM-dd");
            if (!string.Equals(Today, now, StringComparison.Ordinal))
            {
                Today = now;
                TodayCount = 0;
            }
        }
    }

    /// <summary>
    /// Parse only produces words with a non-empty Word and Meaning.
    /// </summary>
    public class StudyWord
    {
        public string Word = "";
        public string Phonetic = "";   // empty if the bank has no phonetics
        public string Meaning = "";
        public string Example = "";    // may be empty
    }

    /// <summary>A loaded (or parsed) word bank.</summary>
    public class StudyBank
    {
        public string Name = "";
        public string SourcePath = "";
        public List<StudyWord> Words = new List<StudyWord>();

        // Load the built-in bank plus every *.txt / *.csv word bank in the
        // Data folder and the mirror folder. Later sources never overwrite
        // earlier ones.
        public static List<StudyBank> LoadAll()
        {
            List<StudyBank> banks = new List<StudyBank>();
            StudyBank builtIn = LoadBuiltIn();
            if (builtIn != null) banks.Add(builtIn);
            // The built-in bank is added first, so a file whose name matches its Name is skipped
            // as a duplicate.
            LoadDir(Path.Combine(Paths.DataDir, "wordbanks"), banks);
            if (!string.IsNullOrEmpty(Paths.MirrorDir))
                LoadDir(Path.Combine(Paths.MirrorDir, "wordbanks"), banks);
            return banks;
        }

        /// <summary>
        /// Creates the folder if it is missing and skips non-txt/csv files and files yielding no
        /// words. Any exception stops the rest of the folder silently, but banks already added stay
        /// in the list.
        /// </summary>
        private static void LoadDir(string dir, List<StudyBank> banks)
        {
            try
            {
                Directory.CreateDirectory(dir);
                foreach (string file in Directory.GetFiles(dir))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext != ".txt" && ext != ".csv") continue;
                    StudyBank b = LoadFile(file);
                    if (b == null || b.Words.Count == 0) continue;
                    bool dup = false;
                    foreach (StudyBank existing in banks)
                        if (string.Equals(existing.Name, b.Name, StringComparison.OrdinalIgnoreCase))
                        { dup = true; break; }
                    if (!dup) banks.Add(b);
                }
            }
            catch { }
        }

        /// <summary>Word list embedded in the exe as a resource.</summary>
        public static StudyBank LoadBuiltIn()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string resName = null;
                // Takes the first resource whose name ends with the file name, because manifest
                // resource names carry a namespace prefix.
                foreach (string name in asm.GetManifestResourceNames())
                    if (name.EndsWith("kaoyan_words.txt", StringComparison.OrdinalIgnoreCase))
                    { resName = name; break; }
                if (resName == null) return null;
                using (Stream stream = asm.GetManifestResourceStream(resName))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    StudyBank b = new StudyBank();
                    b.Name = "考研英语核心（内置）";
                    b.SourcePath = "@builtin";
                    b.Words = Parse(reader.ReadToEnd());
                    // Returns null for an empty list, the same as having no resource at all.
                    return b.Words.Count > 0 ? b : null;
                }
            }
            catch { return null; }
        }

        public static StudyBank LoadFile(string path)
        {
            try
            {
                byte[] raw = File.ReadAllBytes(path);
                Encoding enc;
                // Falls back to UTF-8 when detection fails.
                if (!TextTools.TryDetectEncoding(raw, out enc)) enc = Encoding.UTF8;
                // GetString keeps a byte-order mark, which would stick to the first word.
                string text = enc.GetString(raw).TrimStart('\uFEFF');
                // The bank name is the file name without extension, so a.txt and a.csv in one
                // folder collide and only the first one listed is kept.
                return new StudyBank
                {
                    Name = Path.GetFileNameWithoutExtension(path),
                    SourcePath = path,
                    Words = Parse(text)
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Accepts tab-separated lines (word, meaning[, phonetic] or
        /// word, phonetic, meaning, example) and word|meaning or
        /// word,meaning lines. Lines starting with # are skipped.
        /// </summary>
        public static List<StudyWord> Parse(string text)
        {
            List<StudyWord> list = new List<StudyWord>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Normalises CRLF and lone CR to LF so all line-ending styles split the same way.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (string raw in lines)
            {
                string ln = raw.Trim();
                if (ln.Length == 0 || ln.StartsWith("#")) continue;
                string[] parts = ln.Split('\t');
                // Without a tab, the line splits at the first '|', or else at the first ','. For
                // "run|to move, fast" this gives Word "run" and Meaning "to move, fast", because
                // later commas stay in the meaning.
                if (parts.Length < 2)
                {
                    int idx = ln.IndexOf('|');
                    if (idx < 0) idx = ln.IndexOf(',');
                    if (idx < 0) continue;
                    parts = new string[] { ln.Substring(0, idx), ln.Substring(idx + 1) };
                }
                StudyWord w = new StudyWord();
                w.Word = parts[0].Trim();
                // Four or more columns are read as word, phonetic, meaning, example, and extra
                // columns are ignored. Two or three columns are read as word, meaning, phonetic.
                if (parts.Length >= 4)
                {
                    w.Phonetic = parts[1].Trim();
                    w.Meaning = parts[2].Trim();
                    w.Example = parts[3].Trim();
                }
                else
                {
                    w.Meaning = parts[1].Trim();
                    if (parts.Length >= 3) w.Phonetic = parts[2].Trim();
                }
                if (w.Word.Length == 0 || w.Meaning.Length == 0) continue;
                // A repeated word, ignoring case, is dropped, so the first occurrence wins.
                if (!seen.Add(w.Word)) continue;
                list.Add(w);
            }
            return list;
        }

        /// <summary>Copies a word bank into the user's Data folder so it
        /// survives moving the portable drive.</summary>
        public static StudyBank Import(string source, out string error)
        {
            // The error text stays empty on success and is set whenever null is returned.
            error = "";
            try
            {
                StudyBank b = LoadFile(source);
                if (b == null || b.Words.Count == 0)
                { error = "没有解析到单词，请检查文件格式。"; return null; }
                string dir = Paths.Of("wordbanks");
                Directory.CreateDirectory(dir);
                string baseName = Path.GetFileNameWithoutExtension(source);
                // Invalid file-name characters become '_'. A name left empty falls back to a
                // default bank name.
                foreach (char c in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(c, '_');
                if (baseName.Length == 0) baseName = "我的词库";
                // The copy always gets a .txt extension, even from a .csv source, and it
                // overwrites an existing bank of the same name. Its bytes are unchanged, so
                // LoadFile later re-detects its encoding.
                string dest = Path.Combine(dir, baseName + ".txt");
                File.Copy(source, dest, true);
                b.SourcePath = dest;
                b.Name = baseName;
                // A failed mirror copy is ignored, so the import still succeeds with only the Data
                // copy.
                try
                {
                    if (!string.IsNullOrEmpty(Paths.MirrorDir))
                    {
                        string mirrorBankDir = Path.Combine(Paths.MirrorDir, "wordbanks");
                        Directory.CreateDirectory(mirrorBankDir);
                        File.Copy(dest, Path.Combine(mirrorBankDir, baseName + ".txt"), true);
                    }
                }
                catch { }
                // The returned bank carries the copied path and sanitised name, matching what
                // LoadDir would produce from the copy.
                return b;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }
    }
}
