// 替身：应用服务器的本地替代品（stand-in）。题库（筛选、分页、计数）与用户的作答、错题、收藏。
using Newtonsoft.Json.Linq;

namespace TheoryServer
{
    public static class QuestionApi
    {
        public static void Map(Api api)
        {
            var s = api.State;

            api.On("GET", "/getChapterListByCarType", false, r =>
            {
                var bank = Bank(s, r.Str("carType"), r.Int("kemu"), 0, anyCity: true).ToList();
                return s.Section("chapters").Where(c => (int)c["subject"] == r.Int("kemu")).Select(c => new
                {
                    mid = (string)c["mid"],
                    title = (string)c["title"],
                    counts = bank.Count(q => (string)q["chapterId"] == (string)c["mid"])
                }).ToList();
            });

            api.On("GET", "/getQuestionCount", false, r => new[] { 1, 4 }.Select(k => new
            {
                kemu = k,
                totalCount = Bank(s, r.Str("carModel"), k, r.Int("cityId")).Count()
            }).ToList());

            api.On("POST", "/getQuestionList", false, r =>
            {
                IEnumerable<JObject> list;
                string status = r.Str("status");
                if (r.Str("type") == "test")
                {
                    list = s.Questions.Where(q => (bool?)q["test"] == true);
                }
                else if (status == "wrong" || status == "favorite")
                {
                    if (r.User == null) throw new StubError("请先登录", 401);
                    var ids = s.SetOf(status == "wrong" ? s.Wrongs : s.Favorites, r.User.UserId);
                    list = Bank(s, r.Str("licenseType"), r.Int("subject"), 0, anyCity: true)
                        .Where(q => ids.Contains(r.Int("subject") + ":" + (string)q["id"]));
                }
                else
                {
                    list = Filter(s, r, Bank(s, r.Str("licenseType"), r.Int("subject"), r.Int("cityId")));
                    int? limit = r.OptInt("questionCount");
                    if (limit.HasValue) list = list.Take(limit.Value);
                }
                return Page(list, r);
            });

            api.On("POST", "/getVipQuestionList", true, r =>
            {
                int subject = r.Int("subject");
                if (!AccountApi.HasVip(s, r.User, subject)) throw new StubError("精选题为VIP功能，请先开通VIP", 403);
                return Page(Bank(s, r.Str("licenseType"), subject, 0, anyCity: true).Where(q => (bool?)q["vip"] == true), r);
            });

            api.On("GET", "/getQuestionStats", false, r =>
            {
                var bank = Bank(s, r.Str("licenseType"), r.Int("subject"), 0, anyCity: true).ToList();
                return new
                {
                    singleChoiceCount = bank.Count(q => (int)q["type"] == 2),
                    trueFalseCount = bank.Count(q => (int)q["type"] == 1),
                    multipleChoiceCount = bank.Count(q => (int)q["type"] == 3),
                    textQuestionCount = bank.Count(q => !HasImage(q)),
                    imageQuestionCount = bank.Count(HasImage)
                };
            });

            api.On("GET", "/getPracticeConfig", false, r =>
            {
                var bank = Bank(s, r.Str("trainType"), r.Int("kemu"), 0, anyCity: true).ToList();
                return s.Section("practiceConfig").Where(c => (int)c["kemu"] == r.Int("kemu")).Select(c => new
                {
                    groupName = (string)c["groupName"],
                    tagName = (string)c["tagName"],
                    tagId = (int?)c["tagId"] ?? 0,
                    source = (string)c["source"],
                    questionCount = (string)c["source"] == "fallback"
                        ? bank.Count(q => Has(q, "tagNames", (string)c["tagName"]))
                        : bank.Count(q => Has(q, "tagIds", (string)c["tagId"]))
                }).ToList();
            });

            api.On("GET", "/getPointsList", false, r =>
            {
                var bank = Bank(s, r.Str("licenseType"), r.Int("subject"), 0, anyCity: true).ToList();
                return s.Section("points").Where(p => (int)p["subject"] == r.Int("subject")).Select(p => new
                {
                    type = (string)p["type"],
                    sourceId = (string)p["sourceId"],
                    count = bank.Count(q => Has(q, "labelIds", (string)p["sourceId"]))
                }).ToList();
            });

            api.On("POST", "/saveAnswerRecord", true, r =>
            {
                s.AnswerRecords.Add((r.User.UserId, r.Str("questionId"), r.Bool("isRight")));
                return null;
            });

            api.On("GET", "/getWrongList", true, r => IdsOf(s.SetOf(s.Wrongs, r.User.UserId), r.Int("subject")));
            api.On("GET", "/getFavoriteList", true, r => IdsOf(s.SetOf(s.Favorites, r.User.UserId), r.Int("subject")));
            api.On("POST", "/saveWrongQuestion", true, r => Mark(s.SetOf(s.Wrongs, r.User.UserId), r, true));
            api.On("POST", "/removeWrongQuestion", true, r => Mark(s.SetOf(s.Wrongs, r.User.UserId), r, false));
            api.On("POST", "/collectQuestion", true, r => Mark(s.SetOf(s.Favorites, r.User.UserId), r, true));
            api.On("POST", "/uncollectQuestion", true, r => Mark(s.SetOf(s.Favorites, r.User.UserId), r, false));
        }

        /// <summary>某车型某科目的题库；城市 0 的题各城市通用，anyCity 时不按城市筛</summary>
        public static IEnumerable<JObject> Bank(StubState s, string carModel, int subject, int cityId, bool anyCity = false)
        {
            return s.Questions.Where(q => Has(q, "carModels", carModel) && (int)q["subject"] == subject
                && (anyCity || (int?)q["cityId"] == 0 || (int?)q["cityId"] == cityId));
        }

        private static IEnumerable<JObject> Filter(StubState s, Req r, IEnumerable<JObject> list)
        {
            string chapterId = r.Str("chapterId"), type = r.Str("questionType"), practice = r.Str("practiceType"), label = r.Str("labelId");
            if (chapterId != null) list = list.Where(q => (string)q["chapterId"] == chapterId);
            if (type == "single") list = list.Where(q => (int)q["type"] == 2);
            if (type == "truefalse") list = list.Where(q => (int)q["type"] == 1);
            if (type == "multiple") list = list.Where(q => (int)q["type"] == 3);
            if (type == "text") list = list.Where(q => !HasImage(q));
            if (type == "image") list = list.Where(HasImage);
            if (practice == "tag") list = list.Where(q => Has(q, "tagIds", r.Str("tagId")));
            if (practice == "categoryTag") list = list.Where(q => Has(q, "tagNames", r.Str("tagName")));
            if (practice == "fallible")
            {
                var fallible = s.AnswerRecords.GroupBy(a => a.QuestionId)
                    .Where(g => g.Count(a => !a.IsRight) * 2 >= g.Count()).Select(g => g.Key).ToHashSet();
                list = list.Where(q => fallible.Contains((string)q["id"]));
            }
            if (label != null) list = list.Where(q => Has(q, "labelIds", label));
            int? min = r.OptInt("difficultyMin"), max = r.OptInt("difficultyMax");
            if (min.HasValue) list = list.Where(q => (int)q["difficulty"] >= min.Value);
            if (max.HasValue) list = list.Where(q => (int)q["difficulty"] <= max.Value);
            return list;
        }

        /// <summary>按 page/size 切片，total 为筛选后的总数</summary>
        private static object Page(IEnumerable<JObject> list, Req r)
        {
            var all = list.ToList();
            int page = Math.Max(1, r.Int("page", 1)), size = Math.Max(1, r.Int("size", 20));
            return new { list = all.Skip((page - 1) * size).Take(size).ToList(), total = all.Count };
        }

        private static bool Has(JObject q, string field, string value) =>
            value != null && q[field] is JArray arr && arr.Any(v => v.ToString() == value);

        private static bool HasImage(JObject q) => !string.IsNullOrEmpty((string)q["mediaUrl"]);

        private static object IdsOf(HashSet<string> set, int subject) =>
            set.Where(k => k.StartsWith(subject + ":")).Select(k => new { qid = k.Substring(k.IndexOf(':') + 1) }).ToList();

        private static object Mark(HashSet<string> set, Req r, bool add)
        {
            string key = r.Int("subject") + ":" + r.Str("questionId");
            if (add) set.Add(key); else set.Remove(key);
            return null;
        }
    }
}
