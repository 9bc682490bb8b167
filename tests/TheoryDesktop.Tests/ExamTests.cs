/*
 * Tests exam papers, exam results and the city list against the in-process server.
 * GenerateExamAsync builds a paper from the exam rules for a model and subject, or falls back to
 * defaults when there are none. Results saved through ExamService.SaveExamScoreAsync feed
 * GetExamStatsAsync and GetRankingAsync for the user who is logged in at the time. A forced
 * refresh of the city list goes to the server, and a non-forced call returns the list already
 * held.
 */
using System.Linq;
using System.Threading.Tasks;
using TheoryDesktop.Services;
using Xunit;

namespace TheoryDesktop.Tests
{
    /// <summary>全真模拟：组卷、成绩上送与统计、排行榜；城市列表</summary>
    public class ExamTests : ServerTest
    {
        public ExamTests(ServerFixture server) : base(server) { }

        [Fact]
        public async Task GenerateExam_ReadsTheRules_AndScoresPerType()
        {
            // C1 subject 4 has exam rules in the data: 12 questions at 2 points each, which gives
            // 24 in total with 22 needed to pass.
            var paper = await QuestionService.GenerateExamAsync("C1", 4);

            Assert.Equal(12, paper.Questions.Count);
            Assert.Equal((2.0, 2.0, 2.0), (paper.JudgeScore, paper.SingleScore, paper.MultiScore));
            Assert.Equal(24, paper.TotalScore);
            Assert.Equal(22, paper.PassScore);
            Assert.Equal(1800, paper.TimeSeconds);
            // ScoreOf picks each question's score by its type, so the per-question sum must equal
            // TotalScore.
            Assert.Equal(paper.TotalScore, paper.Questions.Sum(paper.ScoreOf));
        }

        [Fact]
        public async Task GenerateExam_DefaultsWithoutExamRules()
        {
            // C1 subject 2 has no exam rules, so the paper is empty and takes the default 100
            // total, 90 to pass and 2700 seconds.
            var paper = await QuestionService.GenerateExamAsync("C1", 2);

            Assert.Empty(paper.Questions);
            Assert.Equal((100, 90, 2700), (paper.TotalScore, paper.PassScore, paper.TimeSeconds));
            var multi = TheoryDesktop.Models.QuestionItem.Parse(Newtonsoft.Json.Linq.JObject.Parse("{id:'1',type:3}"));
            var other = TheoryDesktop.Models.QuestionItem.Parse(Newtonsoft.Json.Linq.JObject.Parse("{id:'2',type:9}"));
            // Type 3 gets the multi-choice score of 2, while the unknown type 9 falls back to 1
            // point.
            Assert.Equal((2.0, 1.0), (paper.ScoreOf(multi), paper.ScoreOf(other)));
        }

        [Fact]
        public async Task SavedExams_AreReflectedInTheStats()
        {
            await ScanLoginAsync("考生甲");
            // A newly logged-in user starts with no exams.
            Assert.Equal(0, (await ExamService.GetExamStatsAsync(1)).TotalCount);

            await ExamService.SaveExamScoreAsync(1, 92, 92, 8, 0, 100, true, 1500, "C1");
            await ExamService.SaveExamScoreAsync(1, 85, 85, 15, 0, 100, false, 1800, "C1");
            await ExamService.SaveExamScoreAsync(4, 60, 30, 20, 0, 50, false, 900, "C1");

            // Only the two subject-1 results count. Pass rate is 1 of 2 = 50, the average is (92 +
            // 85) / 2 = 88.5, and the trend keeps save order.
            var stats = await ExamService.GetExamStatsAsync(1);
            Assert.Equal((2, 1), (stats.TotalCount, stats.PassCount));
            Assert.Equal(50, stats.PassRate);
            Assert.Equal(88.5, stats.AvgScore);
            Assert.Equal(92, stats.MaxScore);
            Assert.Equal(new[] { 92.0, 85.0 }, stats.ScoreTrend.Select(p => p.Score));
        }

        [Fact]
        public async Task Ranking_BestScoreFirst_TiesByShorterDuration_PerScope()
        {
            await ScanLoginAsync("甲");
            await ExamService.SaveExamScoreAsync(4, 96, 48, 2, 0, 50, true, 1200, "C1");
            // 甲's lower second result does not replace the best of 96, which took 1200 seconds.
            await ExamService.SaveExamScoreAsync(4, 80, 40, 10, 0, 50, false, 600, "C1");
            // Called as 甲 before 乙 saves anything; the later assertions show 甲 in the 厦门市 ranking
            // and absent from the 泉州市 one.
            await ExamService.GetRankingAsync("city", 4, 1, 50, "厦门市");

            await ScanLoginAsync("乙");
            // 乙 ties 甲 on 96 but took 65 seconds, so the shorter duration ranks first.
            await ExamService.SaveExamScoreAsync(4, 96, 48, 2, 0, 50, true, 65, "C1");

            var city = await ExamService.GetRankingAsync("city", 4, 1, 50, "厦门市");
            Assert.Equal(new[] { "乙", "甲" }, city.List.Select(r => r.Nickname));
            Assert.Equal(new[] { 1, 2 }, city.List.Select(r => r.Rank));
            // Seconds are formatted as minutes and seconds: 65 gives 1分5秒 and 1200 gives 20分0秒.
            Assert.Equal(new[] { "1分5秒", "20分0秒" }, city.List.Select(r => r.DurationText));
            // MyRank describes the user logged in now, which is 乙.
            Assert.Equal(1, city.MyRank.Rank);
            Assert.Equal(96, city.MyRank.MaxScore);

            Assert.DoesNotContain((await ExamService.GetRankingAsync("city", 4, 1, 50, "泉州市")).List, r => r.Nickname == "甲");
            // There is no MyRank in the school scope, or for subject 1, where 乙 has no result.
            Assert.Null((await ExamService.GetRankingAsync("school", 4, 1, 50, "厦门市")).MyRank);
            Assert.Null((await ExamService.GetRankingAsync("national", 1, 1, 50, "厦门市")).MyRank);
        }

        [Fact]
        public async Task CityList_KeptUntilAForcedRefresh()
        {
            // true forces a fetch from the server.
            var cities = await CityService.GetEduCityListAsync(true);
            Assert.Contains(cities, c => c.CityId == 350100 && c.Name == "福州市" && c.FirstLetter == "F");

            System.Environment.SetEnvironmentVariable("THEORY_API_URL", "http://127.0.0.1:9");
            // With the server unreachable, the non-forced call returns the very same list
            // instance, while the forced call below fails at the transport level.
            Assert.Same(cities, await CityService.GetEduCityListAsync(false));
            await Assert.ThrowsAnyAsync<System.Net.Http.HttpRequestException>(() => CityService.GetEduCityListAsync(true));
        }
    }
}
