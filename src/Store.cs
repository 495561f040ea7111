using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace EldaBex
{
    /// <summary>
    /// Loads and saves the data files as plain XML in Paths.DataDir. A file that is missing or
    /// cannot be read loads as defaults, so a damaged file never stops the program.
    /// </summary>
    public static class Store
    {
        public static AppSettings LoadSettings() { AppSettings s = Load<AppSettings>("settings.xml"); s.Normalize(); return s; }
        public static void SaveSettings(AppSettings s) { Save("settings.xml", s); }
        public static LibraryData LoadLibrary() { return Load<LibraryData>("library.xml"); }
        public static void SaveLibrary(LibraryData d) { Save("library.xml", d); }
        public static BookmarkStore LoadBookmarks() { return Load<BookmarkStore>("bookmarks.xml"); }
        public static void SaveBookmarks(BookmarkStore d) { Save("bookmarks.xml", d); }
        public static StatsData LoadStats() { return Load<StatsData>("stats.xml"); }
        public static void SaveStats(StatsData d) { Save("stats.xml", d); }
        public static StudyData LoadStudy() { return Load<StudyData>("study.xml"); }
        public static void SaveStudy(StudyData d) { Save("study.xml", d); }

        static T Load<T>(string name) where T : new()
        {
            try
            {
                using (FileStream fs = File.OpenRead(Paths.Of(name)))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
            }
            catch { return new T(); }
        }

        static void Save<T>(string name, T data)
        {
            Directory.CreateDirectory(Paths.DataDir);
            XmlWriterSettings ws = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (XmlWriter w = XmlWriter.Create(Paths.Of(name), ws))
            {
                w.WriteComment(" " + AppInfo.DataFormat + " ");
                new XmlSerializer(typeof(T)).Serialize(w, data);
            }
        }
    }
}
