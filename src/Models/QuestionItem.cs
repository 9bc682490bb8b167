/*
 * Turns one question-bank JSON object into a question model and grades answers against it. Parse
 * reads every field through Str, which tries several spellings and yields an empty string instead
 * of null, so later steps can test against "" without null checks. ParseAnswers normalises the
 * answer text into 1-based option indexes, and Check and CorrectText both work from that list.
 * Image and audio locations are resolved into absolute URLs, falling back to a relative picture
 * path or the question id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TheoryDesktop.Models
{
    /// <summary>
    /// 一道题（对齐 d 项目 renderer/index.html 的 parseIndividualQuestion 字段映射）
    /// 服务器题目兼容多种字段名，这里统一容错。
    /// </summary>
    public class QuestionItem
    {
        public string Id { get; set; }
        public string IntNumber { get; set; }
        public int Type { get; set; }          // 1判断 2单选 3多选
        public string Question { get; set; }
        public string[] Options { get; set; }  // 选项A-D（判断题 An1=正确 An2=错误）
        public List<int> CorrectAnswers { get; set; }  // 标准答案下标(从1开始)
        public string Explain { get; set; }
        public string ConciseExplain { get; set; }
        public string AssuredKeywords { get; set; }
        public string ExplainKeywords { get; set; }
        public string Keyword { get; set; }
        public string ImageUrl { get; set; }
        public string QuestionAudio { get; set; }
        public bool IsMemory { get; set; }

        // 语音：优先服务器给的完整 URL，否则拼默认路径
        public string AudioUrl
        {
            get
            {
                // A server value is used only if it already starts with "http", which also admits
                // https; otherwise the address is built from Id, and an empty Id yields an empty
                // string.
                if (!string.IsNullOrWhiteSpace(QuestionAudio) && QuestionAudio.StartsWith("http"))
                    return QuestionAudio;
                if (!string.IsNullOrEmpty(Id))
                    return "https://assets.example/audio/question/q_" + Id + ".mp3";
                return "";
            }
        }

        public string TypeName
        {
            get
            {
                // Any code other than 1 or 3 is shown as single choice, including the 2 that Int
                // supplies when the type is missing.
                switch (Type)
                {
                    case 1: return "判断题";
                    case 3: return "多选题";
                    default: return "单选题";
                }
            }
        }

        public bool Check(List<int> selected)
        {
            // An empty selection is never correct, even when CorrectAnswers is also empty.
            if (selected == null || selected.Count == 0) return false;
            // 排序后比较
            var a = selected.OrderBy(x => x).ToList();
            var b = CorrectAnswers.OrderBy(x => x).ToList();
            return a.SequenceEqual(b);
        }

        /// <summary>
        /// Maps each 1-based index to a letter in ascending order, so answers [3,1] render as "AC".
        /// </summary>
        public string CorrectText => string.Join("", CorrectAnswers.OrderBy(x => x).Select(i => (char)('A' + i - 1)));

        // -------- 解析 --------
        public static QuestionItem Parse(JToken j)
        {
            if (j == null) return null;
            var q = new QuestionItem
            {
                Id = Str(j, "id", "ID"),
                IntNumber = Str(j, "intNumber", "intnumber"),
                Question = Str(j, "question", "Question"),
                Type = Int(j, "type", "Type"),
                Options = new[] {
                    Str(j, "an1", "An1"),
                    Str(j, "an2", "An2"),
                    Str(j, "an3", "An3"),
                    Str(j, "an4", "An4")
                },
                Explain = FirstNotEmpty(
                    Str(j, "explain", "Explain"),
                    Str(j, "bestExplainNew", "best_explain_new"),
                    Str(j, "conciseExplain", "concise_explain")
                ),
                ConciseExplain = Str(j, "conciseExplain", "concise_explain"),
                AssuredKeywords = Str(j, "assuredKeywords", "assured_keywords"),
                ExplainKeywords = Str(j, "explainKeywords", "explain_keywords"),
                Keyword = Str(j, "keyword"),
                ImageUrl = NormalizeMediaUrl(FirstNotEmpty(
                    Str(j, "mediaUrl", "media_url"),
                    Str(j, "sinaimg"),
                    Str(j, "imgUrl")
                )),
                QuestionAudio = Str(j, "questionAudio", "question_audio"),
            };
            // Id falls back to IntNumber, so AudioUrl can still build an address when only the
            // number is present.
            if (string.IsNullOrEmpty(q.Id)) q.Id = q.IntNumber;
            q.CorrectAnswers = ParseAnswers(Str(j, "answertrue", "AnswerTrue", "answerTrue"));
            // 判断题选项回退
            if (q.Type == 1 && string.IsNullOrEmpty(q.Options[0]))
            {
                q.Options[0] = "正确";
                q.Options[1] = "错误";
            }
            return q;
        }

        // "2" | "2,3" | "2，3" | "AB" -> 下标列表
        private static List<int> ParseAnswers(string raw)
        {
            var list = new List<int>();
            if (string.IsNullOrWhiteSpace(raw)) return list;
            // Full-width commas become ASCII ones, so "2，3" splits exactly like "2,3".
            raw = raw.Trim().Replace('，', ',');
            if (raw.Contains(","))
            {
                foreach (var part in raw.Split(','))
                    AddOne(list, part.Trim());
            }
            else if (raw.Length > 1 && raw.All(c => char.IsDigit(c) || (c >= 'A' && c <= 'D')))
            {
                foreach (var ch in raw) AddOne(list, ch.ToString());
            }
            else
            {
                AddOne(list, raw);
            }
            // Values outside 1..4 are dropped and repeats collapse, so "A,1,5" yields [1].
            return list.Where(i => i >= 1 && i <= 4).Distinct().ToList();
        }

        private static void AddOne(List<int> list, string s)
        {
            // Numbers are tried before letters; only a single capital A–D is mapped, A to 1
            // through D to 4.
            if (int.TryParse(s, out var n)) { list.Add(n); return; }
            if (s.Length == 1 && s[0] >= 'A' && s[0] <= 'D') list.Add(s[0] - 'A' + 1);
        }

        // -------- 容错取值：题库兼容大小写/变体/null --------
        private static string Str(JToken j, params string[] names)
        {
            // Names are tried in order, and a key holding JSON null counts as missing, so the next
            // spelling gets its turn.
            foreach (var n in names)
            {
                var t = j[n];
                if (t != null && t.Type != JTokenType.Null) return t.ToString();
            }
            return "";
        }

        private static int Int(JToken j, params string[] names)
        {
            // A missing or non-numeric value becomes 2.
            return int.TryParse(Str(j, names), out var v) ? v : 2;
        }

        private static string NormalizeMediaUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "";
            url = url.Trim();
            // Plain http is upgraded to https; anything without a scheme is treated as a relative
            // picture path and gets the fixed picture base prepended.
            if (url.StartsWith("http://")) return "https://" + url.Substring(7);
            if (url.StartsWith("https://")) return url;
            return "https://questions.example/edu/questionpic/" + url;
        }

        private static string FirstNotEmpty(params string[] values)
        {
            // Whitespace-only values are skipped like empty ones; with no match the result is "".
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
        }
    }
}
