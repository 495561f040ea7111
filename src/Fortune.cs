/*
 * Draws a daily fortune slip that depends only on the local date and an optional birthday, and
 * shows it in a dialog. FortuneLogic hashes the date and normalized birthday into a seed, picks a
 * level by weighted roll, and fills a FortuneResult from tables indexed by that level and by
 * zodiac sign. FortuneForm starts a short timer on the draw button, then calls Draw, stores the
 * result in AppSettings and displays it. Reopening the dialog on the same day restores the stored
 * slip instead of drawing again, and the draw button stays disabled.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace EldaBex
{
    /// <summary>
    /// Plain result holder whose string fields start empty rather than null.
    /// </summary>
    internal class FortuneResult
    {
        public string Level = "";
        /// <summary>
        /// Position in FortuneLogic.Levels; the form chooses the level's text color from it.
        /// </summary>
        public int Index;
        public string Advice = "";
        public string Good = "";
        public string Bad = "";
        public string Zodiac = "";
        public string LuckyColor = "";
        public int LuckyNumber;
    }

    internal static class FortuneLogic
    {
        // 概率参考日本神社常见区间（娱乐用）：
        // 大吉18% 中吉12% 小吉14% 吉28% 末吉8% 凶15% 大凶5%（合计100%）
        public static readonly string[] Levels = new string[] { "大吉", "中吉", "小吉", "吉", "末吉", "凶", "大凶" };
        /// <summary>
        /// Weights line up with Levels by position and sum to 1000, so each one is a share per
        /// mille of the roll.
        /// </summary>
        public static readonly int[] Weights = new int[] { 180, 120, 140, 280, 80, 150, 50 };
        /// <summary>
        /// Recomputed on each read; with the current table it is 1000, the exclusive upper bound of
        /// the roll in Draw.
        /// </summary>
        public static int TotalWeight
        {
            get
            {
                int t = 0;
                foreach (int w in Weights) t += w;
                return t;
            }
        }

        /// <summary>
        /// Advice, Good and Bad are each indexed by the level index, so all three must keep the
        /// order and length of Levels.
        /// </summary>
        private static readonly string[] Advice = new string[]
        {
            "运势很旺，适合主动把重要的事往前推一步；越果断越顺。",
            "努力会被看见，稳住节奏，好消息多半在下午到。",
            "小确幸会来，适合处理细碎但重要的事，别嫌麻烦。",
            "平顺安稳的一天，按计划走就好，不必刻意求变。",
            "前半程慢热，后半程转好；重要决定放到下午更稳。",
            "今天不适合硬冲，先照顾好睡眠和情绪，避开无谓争执。",
            "把今天当成缓冲日，难事留到明天；触底之后就是回升。"
        };

        private static readonly string[] Good = new string[]
        {
            "谈判 / 表白 / 开新坑",
            "推进工作 / 复盘 / 见朋友",
            "整理 / 阅读 / 回消息",
            "日常事务 / 学习 / 散步",
            "准备 / 等待 / 收尾",
            "休息 / 整理 / 低调",
            "摸鱼 / 早睡 / 复盘"
        };

        private static readonly string[] Bad = new string[]
        {
            "得意忘形 / 拖延",
            "急于求成 / 熬夜",
            "粗心 / 冲动消费",
            "临时起意 / 久坐",
            "上午硬碰硬",
            "争执 / 大额消费",
            "冒险 / 签字 / 硬撑"
        };

        /// <summary>
        /// The lucky color comes from its own random call and does not depend on the level.
        /// </summary>
        private static readonly string[] Colors = new string[]
        {
            "月白", "鎏金", "墨青", "朱砂", "竹青", "雾灰", "藕荷"
        };

        /// <summary>
        /// The order matches ZodiacIndex return values, with index 0 for the sign starting March
        /// 21, and ZodiacAdvice follows the same order.
        /// </summary>
        private static readonly string[] ZodiacNames = new string[]
        {
            "白羊座", "金牛座", "双子座", "巨蟹座", "狮子座", "处女座",
            "天秤座", "天蝎座", "射手座", "摩羯座", "水瓶座", "双鱼座"
        };

        private static readonly string[] ZodiacAdvice = new string[]
        {
            "白羊：行动力在线，但别急着下结论。",
            "金牛：适合把节奏放慢，稳住手里的东西。",
            "双子：消息很多，挑重要的回，别被带着跑。",
            "巨蟹：先照顾情绪，再处理事情会更顺。",
            "狮子：被看见的机会来了，记得给别人留台阶。",
            "处女：细节会帮你加分，但别抠到内耗。",
            "天秤：选择困难时，先选那个让你睡得着的。",
            "天蝎：直觉很准，但别把猜测当结论。",
            "射手：想出去走走，先把眼前这一页读完。",
            "摩羯：适合做长期打算，今天不用急着证明什么。",
            "水瓶：灵感不错，记下来，晚上再整理。",
            "双鱼：适合阅读和发呆，别把别人的情绪都接过来。"
        };

        // 按本地日期 + 生日稳定出签：同一天重抽也是同一支。
        public static FortuneResult Draw(DateTime day, string birthday)
        {
            string bday;
            int m, d;
            // The birthday is normalized first, so 1998-11-04 and 11月4日 both become 11-04 and give
            // the same seed.
            bool hasBirthday = TryParseBirthday(birthday, out bday, out m, out d);
            // The seed text is the invariant yyyy-MM-dd date, a bar, then the normalized birthday
            // or none. StableHash turns it into a number that does not change between runs. A
            // Random seeded with it repeats the same sequence for the same day and birthday within
            // the same runtime.
            int seed = StableHash(day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|" + (hasBirthday ? bday : "none"));
            Random rand = new Random(seed);
            // With the current weights the roll is 0 through 999.
            int roll = rand.Next(TotalWeight);
            int index = 0;
            // Walks the cumulative weights. For roll 350: it is not below 180, so 170 remains; not
            // below 120, so 50 remains; 50 is below 140, giving index 2 (小吉). The loop always
            // breaks, because the roll is below the total.
            for (int i = 0; i < Weights.Length; i++)
            {
                if (roll < Weights[i]) { index = i; break; }
                roll -= Weights[i];
            }
            FortuneResult result = new FortuneResult();
            result.Index = index;
            result.Level = Levels[index];
            result.Good = Good[index];
            result.Bad = Bad[index];
            int zodiac = hasBirthday ? ZodiacIndex(m, d) : -1;
            result.Zodiac = zodiac >= 0 ? ZodiacNames[zodiac] : "未设置";
            // Without a birthday the zodiac stays -1, the sign shows as not set, and the advice
            // ends with a prompt to fill in a birthday.
            result.Advice = Advice[index] + (zodiac >= 0 ? " " + ZodiacAdvice[zodiac] : " 填上生日，签文会更贴近你。");
            // These two calls come after the level roll and must keep their order; swapping them
            // changes which color and number a given day and birthday produce. Next(1, 10) yields
            // 1 through 9.
            result.LuckyColor = Colors[rand.Next(Colors.Length)];
            result.LuckyNumber = rand.Next(1, 10);
            return result;
        }

        public static string ZodiacName(int month, int day)
        {
            int i = ZodiacIndex(month, day);
            return i >= 0 ? ZodiacNames[i] : "未设置";
        }

        /// <summary>
        /// Returns the 0-11 sign index from month and day ranges, and -1 for a month outside 1-12.
        /// Example: 11-04 matches month 11 with day at most 22, giving 7 (天蝎座). Day validity is not
        /// checked here; TryParseBirthday does that before its values reach this method.
        /// </summary>
        public static int ZodiacIndex(int month, int day)
        {
            if ((month == 3 && day >= 21) || (month == 4 && day <= 19)) return 0;
            if ((month == 4 && day >= 20) || (month == 5 && day <= 20)) return 1;
            if ((month == 5 && day >= 21) || (month == 6 && day <= 21)) return 2;
            if ((month == 6 && day >= 22) || (month == 7 && day <= 22)) return 3;
            if ((month == 7 && day >= 23) || (month == 8 && day <= 22)) return 4;
            if ((month == 8 && day >= 23) || (month == 9 && day <= 22)) return 5;
            if ((month == 9 && day >= 23) || (month == 10 && day <= 23)) return 6;
            if ((month == 10 && day >= 24) || (month == 11 && day <= 22)) return 7;
            if ((month == 11 && day >= 23) || (month == 12 && day <= 21)) return 8;
            if ((month == 12 && day >= 22) || (month == 1 && day <= 19)) return 9;
            if ((month == 1 && day >= 20) || (month == 2 && day <= 18)) return 10;
            if ((month == 2 && day >= 19) || (month == 3 && day <= 20)) return 11;
            return -1;
        }

        /// <summary>
        /// Maps the separators / . 年 月 to a dash and drops 日, then chooses month and day by part
        /// count and where a four-digit year sits. 1998年11月4日 becomes 1998-11-4 with the year
        /// first, so month 11 and day 4. 04.11.1998 has the year last, so month 4 and day 11. 11-04
        /// is month and day directly. Three or more parts without a four-digit end part use the
        /// last two. On failure all outputs stay empty or zero.
        /// </summary>
        public static bool TryParseBirthday(string text, out string normalized, out int month, out int day)
        {
            normalized = "";
            month = 0;
            day = 0;
            string s = text == null ? "" : text.Trim();
            if (s.Length == 0) return false;
            s = s.Replace('/', '-').Replace('.', '-')
                 .Replace('年', '-').Replace('月', '-').Replace("日", "");
            string[] parts = s.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
            // A single part such as 1104 is rejected.
            if (parts.Length < 2) return false;
            int m, d;
            if (parts.Length == 2)
            {
                if (!int.TryParse(parts[0], out m) || !int.TryParse(parts[1], out d)) return false;
            }
            else if (parts[0].Length == 4)
            {
                if (!int.TryParse(parts[1], out m) || !int.TryParse(parts[2], out d)) return false;
            }
            else if (parts[parts.Length - 1].Length == 4)
            {
                if (!int.TryParse(parts[0], out m) || !int.TryParse(parts[1], out d)) return false;
            }
            else
            {
                if (!int.TryParse(parts[parts.Length - 2], out m) || !int.TryParse(parts[parts.Length - 1], out d)) return false;
            }
            if (m < 1 || m > 12) return false;
            // The leap year 2000 is used for the day limit, so 02-29 is accepted.
            if (d < 1 || d > DateTime.DaysInMonth(2000, m)) return false;
            month = m;
            day = d;
            normalized = m.ToString("00") + "-" + d.ToString("00");
            return true;
        }

        /// <summary>
        /// 32-bit FNV-1a over the text's UTF-16 chars, in unchecked so the multiply wraps. The top
        /// bit is masked off so the seed passed to Random is never negative.
        /// </summary>
        private static int StableHash(string text)
        {
            unchecked
            {
                uint h = 2166136261u;
                foreach (char c in text)
                {
                    h ^= c;
                    h *= 16777619u;
                }
                return (int)(h & 0x7fffffff);
            }
        }
    }

    /// <summary>
    /// Today's slip lives in the AppSettings Fortune fields rather than in the form, so closing and
    /// reopening the dialog keeps it.
    /// </summary>
    public class FortuneForm : ThemedDialog
    {
        private readonly AppSettings S;
        private readonly TextBox birth;
        private readonly Label zodiacLabel;
        private readonly Label saveHint;
        private readonly Label level;
        private readonly Label advice;
        private readonly Label good;
        private readonly Label bad;
        private readonly Label lucky;
        private readonly PillButton draw;
        private readonly PillButton save;
        private readonly System.Windows.Forms.Timer timer;
        private FortuneResult current;
        /// <summary>
        /// True from StartDraw until Reveal or ResetDraw, so repeated clicks during the timer delay
        /// start only one draw.
        /// </summary>
        private bool drawing;

        public FortuneForm(AppSettings settings) : base("今日抽签", 620, 640)
        {
            // A null settings argument is replaced with a fresh AppSettings.
            S = settings ?? new AppSettings();
            Palette P = Palette.Current;
            Content.BackColor = P.Bg;

            // The zh-CN culture supplies the Chinese weekday name for the dddd part.
            Label date = UI.Text(DateTime.Today.ToString("yyyy年M月d日 dddd", new CultureInfo("zh-CN")), 12f, P.Fg, true);
            date.Location = new Point(34, 16);
            Content.Controls.Add(date);

            Label sub = UI.Text("本地日期 · 不联网 · 每天只能抽一签", 8.5f, P.Muted, false);
            sub.Location = new Point(34, 44);
            Content.Controls.Add(sub);

            Label birthLabel = UI.Text("生日", 9f, P.Muted, false);
            birthLabel.Location = new Point(34, 82);
            Content.Controls.Add(birthLabel);

            birth = new TextBox();
            birth.BorderStyle = BorderStyle.FixedSingle;
            birth.BackColor = P.Panel;
            birth.ForeColor = P.Fg;
            birth.Font = new Font("微软雅黑", 9.5f);
            birth.Text = S.Birthday;
            birth.SetBounds(80, 78, 110, 26);
            birth.KeyDown += (s, e) =>
            {
                // SuppressKeyPress keeps Enter from producing a key press in the box; the birthday
                // is then saved as the button does.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; SaveBirthday(); }
            };
            Content.Controls.Add(birth);

            save = new PillButton("保存", 28);
            save.AutoWidth = false;
            save.Subtle = true;
            save.DrawBorder = true;
            save.SetBounds(198, 77, 64, 30);
            save.Click += (s, e) => SaveBirthday();
            Content.Controls.Add(save);

            zodiacLabel = UI.Text("", 9f, P.Muted, false);
            zodiacLabel.AutoSize = false;
            zodiacLabel.AutoEllipsis = true;
            zodiacLabel.SetBounds(276, 82, 310, 22);
            Content.Controls.Add(zodiacLabel);

            saveHint = UI.Text("", 8.2f, P.Muted, false);
            saveHint.SetBounds(80, 108, 500, 18);
            Content.Controls.Add(saveHint);

            UpdateZodiacLabel();

            Panel line = new Panel();
            line.BackColor = P.Border;
            line.SetBounds(34, 132, 552, 1);
            Content.Controls.Add(line);

            CardPanel card = new CardPanel();
            card.Radius = 14;
            card.BackColor = P.Panel;
            card.SetBounds(34, 144, 552, 300);
            Content.Controls.Add(card);

            level = UI.Text("今日签", 34f, P.Accent, true);
            level.Font = new Font("微软雅黑", 34f, FontStyle.Bold);
            level.AutoSize = false;
            level.TextAlign = ContentAlignment.MiddleCenter;
            level.BackColor = P.Panel;
            level.SetBounds(20, 20, 512, 56);
            card.Controls.Add(level);

            advice = UI.Text("点下面的按钮，抽一支今天的签。", 10.5f, P.Fg, false);
            advice.AutoSize = false;
            advice.TextAlign = ContentAlignment.MiddleCenter;
            advice.BackColor = P.Panel;
            advice.SetBounds(30, 90, 492, 110);
            card.Controls.Add(advice);

            good = UI.Text("", 9f, P.Accent, false);
            good.AutoSize = false;
            good.BackColor = P.Panel;
            good.SetBounds(40, 210, 472, 24);
            card.Controls.Add(good);

            bad = UI.Text("", 9f, P.Muted, false);
            bad.AutoSize = false;
            bad.BackColor = P.Panel;
            bad.SetBounds(40, 238, 472, 24);
            card.Controls.Add(bad);

            lucky = UI.Text("", 9f, P.Muted, false);
            lucky.AutoSize = false;
            lucky.AutoEllipsis = true;
            lucky.BackColor = P.Panel;
            lucky.SetBounds(40, 268, 472, 22);
            card.Controls.Add(lucky);

            draw = new PillButton("抽今日一签", 40);
            draw.Accent = true;
            draw.AutoWidth = false;
            draw.SetBounds(34, 456, 140, 40);
            draw.Click += (s, e) => StartDraw();
            Content.Controls.Add(draw);

            Label hint = UI.Text("概率参考日本神社常见区间（仅供娱乐）：\n大吉 18% · 中吉 12% · 小吉 14% · 吉 28% · 末吉 8% · 凶 15% · 大凶 5%\n每天按本地日期固定。", 7.8f, P.Muted, false);
            hint.AutoSize = false;
            hint.SetBounds(34, 508, 552, 54);
            Content.Controls.Add(hint);

            PillButton close = new PillButton("关闭", 34);
            close.Subtle = true;
            close.DrawBorder = true;
            close.AutoWidth = false;
            close.SetBounds(500, 456, 86, 40);
            close.Click += (s, e) => Close();
            Content.Controls.Add(close);

            // The timer is the only path from StartDraw to Reveal. Each tick stops it first, so
            // Reveal runs once per start, 450 ms after the click.
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 450;
            timer.Tick += (s, e) => { timer.Stop(); Reveal(); };
            // Stopped and disposed when the form closes, so no pending tick calls Reveal
            // afterwards.
            FormClosed += (s, e) => { try { timer.Stop(); timer.Dispose(); } catch { } };

            // Runs last because ShowResult writes into labels created above.
            RestoreToday();
        }

        /// <summary>
        /// Invariant culture keeps the stored day key in one format for any user locale, so the
        /// comparison in HasToday stays valid.
        /// </summary>
        private static string TodayKey()
        {
            return DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private bool HasToday
        {
            // A slip counts as drawn today only when the stored day equals today's key and a level
            // was saved.
            get { return S.FortuneDay == TodayKey() && !String.IsNullOrEmpty(S.FortuneLevel); }
        }

        private void RestoreToday()
        {
            if (!HasToday) return;
            FortuneResult f = new FortuneResult();
            f.Level = S.FortuneLevel;
            f.Advice = S.FortuneAdvice;
            f.Good = S.FortuneGood;
            f.Bad = S.FortuneBad;
            f.Zodiac = String.IsNullOrEmpty(S.FortuneZodiac) ? "未设置" : S.FortuneZodiac;
            f.LuckyColor = S.FortuneColor;
            f.LuckyNumber = S.FortuneNumber;
            // The index is recovered from the stored level name for coloring; an unknown name
            // falls back to 3 (吉), which uses the accent color.
            f.Index = Array.IndexOf(FortuneLogic.Levels, f.Level);
            if (f.Index < 0) f.Index = 3;
            ShowResult(f);
        }

        private void SaveResult(FortuneResult f)
        {
            S.FortuneDay = TodayKey();
            S.FortuneLevel = f.Level;
            S.FortuneAdvice = f.Advice;
            S.FortuneGood = f.Good;
            S.FortuneBad = f.Bad;
            S.FortuneZodiac = f.Zodiac;
            S.FortuneColor = f.LuckyColor;
            S.FortuneNumber = f.LuckyNumber;
            // A failing save does not stop the result from being shown.
            try { Store.SaveSettings(S); } catch { }
        }

        private void ShowResult(FortuneResult f)
        {
            current = f;
            // Disabling the button here is what limits the dialog to one draw per day; only
            // ResetDraw enables it again.
            draw.Enabled = false;
            draw.Accent = false;
            draw.Subtle = true;
            draw.DrawBorder = true;
            draw.Text = "今日已签";
            level.Text = f.Level;
            // Levels 0-3 use the accent color and 4 (末吉) the normal text color. 5 and 6 (凶, 大凶)
            // use a fixed RGB color outside the palette, the same one used for birthday format
            // errors.
            level.ForeColor = f.Index <= 3 ? Palette.Current.Accent
                            : (f.Index == 4 ? Palette.Current.Fg : Color.FromArgb(200, 100, 90));
            advice.Text = f.Advice;
            good.Text = "宜：" + f.Good;
            bad.Text = "忌：" + f.Bad;
            lucky.Text = "星座：" + f.Zodiac + " · 幸运色：" + f.LuckyColor + " · 幸运数字：" + f.LuckyNumber;
        }

        private void UpdateZodiacLabel()
        {
            string normalized;
            int m, d;
            if (FortuneLogic.TryParseBirthday(S.Birthday, out normalized, out m, out d))
            {
                zodiacLabel.Text = "星座：" + FortuneLogic.ZodiacName(m, d) + " · 生日：" + normalized;
                zodiacLabel.ForeColor = Palette.Current.Muted;
            }
            else
            {
                zodiacLabel.Text = "星座：未设置生日";
                zodiacLabel.ForeColor = Palette.Current.Muted;
            }
        }

        private void SaveBirthday()
        {
            string normalized;
            int m, d;
            if (!FortuneLogic.TryParseBirthday(birth.Text, out normalized, out m, out d))
            {
                saveHint.Text = "生日格式：11-04 或 1998-11-04";
                saveHint.ForeColor = Color.FromArgb(200, 100, 90);
                return;
            }
            // If today's slip already exists, it is kept and the hint says the new birthday counts
            // from tomorrow. Otherwise the card is reset so the next draw uses the new birthday.
            bool needReset = HasToday;
            S.Birthday = normalized;
            // The box is rewritten in normalized MM-dd form, so typing 1998-11-04 leaves 11-04.
            birth.Text = normalized;
            try { Store.SaveSettings(S); } catch { }
            UpdateZodiacLabel();
            saveHint.Text = needReset ? "已保存：" + FortuneLogic.ZodiacName(m, d) + "，今日已签，明天按新生日计算"
                                      : "已保存：" + FortuneLogic.ZodiacName(m, d) + " · " + normalized;
            saveHint.ForeColor = Palette.Current.Accent;
            if (!needReset) ResetDraw();
        }

        private void ResetDraw()
        {
            current = null;
            drawing = false;
            if (timer != null) timer.Stop();
            level.Text = "今日签";
            level.ForeColor = Palette.Current.Accent;
            advice.Text = "点下面的按钮，抽一支今天的签。";
            good.Text = "";
            bad.Text = "";
            lucky.Text = "";
            draw.Enabled = true;
            draw.Accent = true;
            draw.Subtle = false;
            draw.Text = "抽今日一签";
        }

        /// <summary>
        /// Starts a draw only when no slip is stored for today, so a stored slip stays on screen.
        /// </summary>
        internal void PreviewDraw()
        {
            if (!HasToday) StartDraw();
        }

        private void StartDraw()
        {
            // Ignored while a draw is already waiting on the timer.
            if (drawing) return;
            drawing = true;
            draw.Enabled = false;
            draw.Text = "摇签中…";
            level.Text = "…";
            level.ForeColor = Palette.Current.Muted;
            advice.Text = "";
            good.Text = "";
            bad.Text = "";
            lucky.Text = "";
            timer.Start();
        }

        private void Reveal()
        {
            // Reads the saved birthday, not the text box, so an unsaved edit in the box does not
            // affect the slip.
            FortuneResult f = FortuneLogic.Draw(DateTime.Today, S.Birthday);
            drawing = false;
            // The result is saved before it is shown; ShowResult then locks the draw button.
            SaveResult(f);
            ShowResult(f);
        }
    }
}
