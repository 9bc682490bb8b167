// 替身：应用服务器的本地替代品（stand-in）。组卷、成绩、统计、排行榜、城市与图标技巧。
using Newtonsoft.Json.Linq;

namespace TheoryServer
{
    public static class ExamApi
    {
        public static void Map(Api api)
        {
            var s = api.State;

            // 按数据中的考试规则从题库抽题；题库不足时按实际抽到的题计算满分，及格线按规则比例折算。
            // 该科目没有规则时不给 examRegular（由客户端用默认规则），也不出题
            api.On("POST", "/generateExamQuestions", false, r =>
            {
                int subject = r.Int("subject");
                var rule = s.Section("examRules").FirstOrDefault(x => (int)x["subject"] == subject);
                if (rule == null) return new { examRegular = (object)null, list = new List<JObject>() };
                var bank = QuestionApi.Bank(s, r.Str("licenseType"), subject, 0, anyCity: true).OrderBy(_ => Random.Shared.Next()).ToList();
                var paper = new List<JObject>();
                double total = 0;
                foreach (var (type, count, score) in new[] { (1, "judgeCount", "judgescore"), (2, "singleCount", "singlescore"), (3, "multiCount", "multiscore") })
                {
                    var picked = bank.Where(q => (int)q["type"] == type).Take((int)rule[count]).ToList();
                    paper.AddRange(picked);
                    total += picked.Count * (double)rule[score];
                }
                double pass = Math.Ceiling(total * (double)rule["passscore"] / (double)rule["totalscore"]);
                return new
                {
                    examRegular = (object)new
                    {
                        totalscore = total, passscore = pass, time = (int)rule["time"],
                        judgescore = (double)rule["judgescore"], singlescore = (double)rule["singlescore"], multiscore = (double)rule["multiscore"]
                    },
                    list = paper
                };
            });

            api.On("POST", "/saveExamScore", true, r =>
            {
                s.Exams.Add(new ExamRecord
                {
                    UserId = r.User.UserId,
                    CarModel = r.Str("carModel"),
                    Subject = r.Int("subject"),
                    Score = double.TryParse(r.Str("score"), out double score) ? score : 0,
                    Pass = r.Bool("isPass"),
                    Duration = r.Int("duration"),
                    Time = s.Now()
                });
                return null;
            });

            api.On("GET", "/getExamStats", true, r =>
            {
                var mine = s.Exams.Where(e => e.UserId == r.User.UserId && e.Subject == r.Int("subject")).ToList();
                int passCount = mine.Count(e => e.Pass);
                return new
                {
                    totalCount = mine.Count,
                    passCount,
                    passRate = mine.Count == 0 ? 0 : passCount * 100.0 / mine.Count,
                    avgScore = mine.Count == 0 ? 0 : mine.Average(e => e.Score),
                    maxScore = mine.Count == 0 ? 0 : mine.Max(e => e.Score),
                    scoreTrend = mine.Skip(Math.Max(0, mine.Count - 10)).Select(e => new { score = e.Score, time = e.Time.ToString("yyyy-MM-dd HH:mm") }).ToList()
                };
            });

            // 各用户取最高分（同分用时短者优先）排名；city 榜按用户查看排行时所在城市，school 榜按绑定学员的驾校
            api.On("GET", "/getExamRanking", true, r =>
            {
                string scope = r.Str("scope"), cityName = r.Str("cityName");
                if (!string.IsNullOrEmpty(cityName)) r.User.City = cityName;
                var users = s.UsersByToken.Values.ToDictionary(u => u.UserId);
                string mySchool = SchoolOf(s, r.User);
                var ranked = s.Exams.Where(e => e.Subject == r.Int("subject"))
                    .GroupBy(e => e.UserId)
                    .Select(g => g.OrderByDescending(e => e.Score).ThenBy(e => e.Duration).First())
                    .Where(e => scope == "national"
                        || (scope == "city" && users[e.UserId].City == cityName)
                        || (scope == "school" && mySchool != null && SchoolOf(s, users[e.UserId]) == mySchool))
                    .OrderByDescending(e => e.Score).ThenBy(e => e.Duration)
                    .Select((e, i) => new { rank = i + 1, userId = e.UserId, nickname = users[e.UserId].Nickname, city = users[e.UserId].City, maxScore = e.Score, duration = e.Duration })
                    .ToList();
                var me = ranked.FirstOrDefault(x => x.userId == r.User.UserId);
                int page = Math.Max(1, r.Int("page", 1)), size = Math.Max(1, r.Int("size", 50));
                return new
                {
                    myRank = me == null ? null : new { me.rank, me.maxScore, me.duration },
                    list = ranked.Skip((page - 1) * size).Take(size).Select(x => new { x.rank, x.nickname, x.city, x.maxScore, x.duration }).ToList()
                };
            });

            api.On("GET", "/getEduCityList", false, r => s.Section("cities"));
            api.On("GET", "/getIconTips", false, r => s.Section("iconTips"));
        }

        private static string SchoolOf(StubState s, User u) =>
            u.StudentId == null ? null : (string)StudyApi.Student(s, u.StudentId)?["schoolId"];
    }
}
