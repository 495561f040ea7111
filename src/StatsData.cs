using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

namespace EldaBex
{
    /// <summary>Reading time and characters of one day.</summary>
    public class DayStat
    {
        public string Date = "";   // yyyy-MM-dd
        public int Seconds;
        public int Chars;
    }

    /// <summary>Reading statistics, one entry per day read.</summary>
    public class StatsData
    {
        public List<DayStat> Days = new List<DayStat>();

        public static string Key(DateTime day) { return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        public DayStat Find(DateTime day)
        {
            string k = Key(day);
            foreach (DayStat d in Days) if (d.Date == k) return d;
            return null;
        }

        // Made on first use, so the counters that tick every second always have today's entry.
        [XmlIgnore]
        public DayStat Today
        {
            get
            {
                DayStat d = Find(DateTime.Today);
                if (d == null) { d = new DayStat(); d.Date = Key(DateTime.Today); Days.Add(d); }
                return d;
            }
        }

        /// <summary>Consecutive days read, counting back from today.</summary>
        [XmlIgnore]
        public int Streak
        {
            get
            {
                DateTime day = DateTime.Today;
                int n = 0;
                while (WasRead(day)) { n++; day = day.AddDays(-1); }
                return n;
            }
        }

        bool WasRead(DateTime day)
        {
            DayStat d = Find(day);
            return d != null && (d.Seconds > 0 || d.Chars > 0);
        }
    }
}
