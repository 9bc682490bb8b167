/*
 * Calls the mock-exam endpoints through ApiClient. One method posts a finished exam's result, one
 * fetches per-subject statistics with a recent score trend, and one fetches a paged leaderboard
 * along with the caller's own entry. Responses are mapped field by field into ExamStats,
 * RankResult and RankItem, with missing numbers read as 0 and missing text as null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TheoryDesktop.Services
{
    /// <summary>模拟考试成绩：上送成绩、成绩统计、排行榜</summary>
    public static class ExamService
    {
        public static Task SaveExamScoreAsync(int subject, double score, int correct, int wrong, int unanswered,
            int total, bool pass, int usedSeconds, string carModel)
        {
            // The anonymous object's property names become the JSON keys, so renaming a parameter
            // or member changes what the server receives.
            return ApiClient.PostAsync("/saveExamScore", new
            {
                subject,
                score,
                correctCount = correct,
                wrongCount = wrong,
                unansweredCount = unanswered,
                totalCount = total,
                isPass = pass,
                duration = usedSeconds,
                carModel
            });
        }

        public static async Task<ExamStats> GetExamStatsAsync(int subject)
        {
            // data can be null when the envelope has no data, and every field below then falls
            // back to 0.
            var data = await ApiClient.GetAsync("/getExamStats", "subject=" + subject);
            var stats = new ExamStats
            {
                TotalCount = data?["totalCount"]?.Value<int>() ?? 0,
                PassCount = data?["passCount"]?.Value<int>() ?? 0,
                PassRate = data?["passRate"]?.Value<double>() ?? 0,
                AvgScore = data?["avgScore"]?.Value<double>() ?? 0,
                MaxScore = data?["maxScore"]?.Value<double>() ?? 0
            };
            // Points are added in array order, so the trend keeps the server's ordering.
            if (data?["scoreTrend"] is JArray trend)
                foreach (var item in trend)
                    stats.ScoreTrend.Add(new ScorePoint { Score = item["score"]?.Value<double>() ?? 0, Time = item["time"]?.ToString() });
            return stats;
        }

        /// <summary>排行榜：scope 为 school/city/national；MyRank 为 null 表示本人在该榜无成绩</summary>
        public static async Task<RankResult> GetRankingAsync(string scope, int subject, int page, int size, string cityName)
        {
            // Only cityName is escaped; scope and the numbers are inserted as given.
            var data = await ApiClient.GetAsync("/getExamRanking",
                $"scope={scope}&subject={subject}&page={page}&size={size}&cityName={Uri.EscapeDataString(cityName ?? "")}");
            var result = new RankResult();
            var mine = data?["myRank"];
            // A JSON null or a non-object myRank leaves MyRank null, which is the no-score case.
            if (mine != null && mine.Type == JTokenType.Object) result.MyRank = ParseRank(mine);
            if (data?["list"] is JArray arr)
                foreach (var item in arr) result.List.Add(ParseRank(item));
            return result;
        }

        private static RankItem ParseRank(JToken item)
        {
            return new RankItem
            {
                Rank = item["rank"]?.Value<int>() ?? 0,
                Nickname = item["nickname"]?.ToString(),
                City = item["city"]?.ToString(),
                MaxScore = item["maxScore"]?.Value<double>() ?? 0,
                Duration = item["duration"]?.Value<int>() ?? 0
            };
        }
    }

    public class ExamStats
    {
        public int TotalCount { get; set; }
        public int PassCount { get; set; }
        /// <summary>通过率（百分数）</summary>
        public double PassRate { get; set; }
        public double AvgScore { get; set; }
        public double MaxScore { get; set; }
        /// <summary>最近 10 次成绩，由旧到新</summary>
        public List<ScorePoint> ScoreTrend { get; set; } = new List<ScorePoint>();
    }

    public class ScorePoint
    {
        public double Score { get; set; }
        public string Time { get; set; }
    }

    public class RankResult
    {
        public RankItem MyRank { get; set; }
        public List<RankItem> List { get; set; } = new List<RankItem>();
    }

    public class RankItem
    {
        public int Rank { get; set; }
        public string Nickname { get; set; }
        public string City { get; set; }
        public double MaxScore { get; set; }
        /// <summary>用时（秒）</summary>
        public int Duration { get; set; }

        /// <summary>
        /// Minutes appear only once Duration reaches 60: 125 gives 2分5秒, and 45 gives 45秒.
        /// </summary>
        public string DurationText => Duration / 60 > 0 ? $"{Duration / 60}分{Duration % 60}秒" : $"{Duration % 60}秒";
    }
}
