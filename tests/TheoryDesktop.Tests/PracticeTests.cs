/*
 * Tests practice flows against the in-process server and LocalStore. Question banks are fetched
 * page by page and cached in encrypted files named by model, subject, chapter and city. A fresh
 * cache is returned without a request, a stale one is replaced, and a stale one is still served
 * when the server has nothing for that chapter. Answers, wrong questions and favorites are kept
 * locally and also sent to the server. Some of those sends are fire-and-forget, so the tests poll
 * the server state with WaitUntil before asserting. Special practice covers the chapter, group,
 * point and type listings and the filters built on them, and wrong/favorite practice reads from
 * the server when logged in or from local ids otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TheoryDesktop.Models;
using TheoryDesktop.Services;
using Xunit;

namespace TheoryDesktop.Tests
{
    /// <summary>练习：顺序练习的取题与缓存、作答的本地与服务器两侧、专项练习、错题与收藏练习</summary>
    public class PracticeTests : ServerTest
    {
        public PracticeTests(ServerFixture server) : base(server) { }

        /// <summary>
        /// Builds the cache file name the service writes; a null chapter is stored as all. For
        /// example, CacheFile("ZZ", 1, "all") gives qcache2_ZZ_1_all_c0.dat.
        /// </summary>
        private static string CacheFile(string carModel, int subject, string chapter, int city = 0) =>
            $"qcache2_{carModel}_{subject}_{chapter}_c{city}.dat";

        [Fact]
        public async Task SequencePractice_FetchesEveryPage_AndCachesTheBank()
        {
            // ZZ subject 1 holds the 450 generated questions, which the fixture adds so the bank
            // spans more than one page. Every page must be fetched and merged without duplicates.
            var all = await QuestionService.GetAllQuestionsAsync("ZZ", 1, null);

            Assert.Equal(ServerFixture.GeneratedCount, all.Count);
            Assert.Equal(ServerFixture.GeneratedCount, all.Select(q => q.Id).Distinct().Count());
            var cached = LocalStore.ReadEncrypted<QuestionCache>(CacheFile("ZZ", 1, "all"));
            Assert.Equal(ServerFixture.GeneratedCount, cached.Questions.Count);
        }

        [Fact]
        public async Task SequencePractice_CacheRules()
        {
            // A one-question bank with id old makes it easy to see when the cache was served.
            var stale = new List<QuestionItem> { QuestionItem.Parse(JObject.Parse("{id:'old',question:'旧题',type:1,answertrue:'1'}")) };

            // 未过期的缓存直接返回，不发请求（服务器地址指向无人监听的端口也能取到）
            LocalStore.WriteEncrypted(CacheFile("C1", 1, "101"), new QuestionCache { CacheTime = DateTime.Now.AddHours(-1), Questions = stale });
            Environment.SetEnvironmentVariable("THEORY_API_URL", "http://127.0.0.1:9");
            Assert.Equal("old", (await QuestionService.GetAllQuestionsAsync("C1", 1, "101")).Single().Id);
            // Point back at the live server for the remaining cases.
            Environment.SetEnvironmentVariable("THEORY_API_URL", Server.BaseUrl);

            // 过期的缓存被服务器的新题替换
            LocalStore.WriteEncrypted(CacheFile("C1", 1, "101"), new QuestionCache { CacheTime = DateTime.Now.AddHours(-25), Questions = stale });
            // A 25-hour-old cache is treated as stale while a 1-hour-old one was not, so this
            // fetches the six questions of chapter 101.
            var fresh = await QuestionService.GetAllQuestionsAsync("C1", 1, "101");
            Assert.Equal(6, fresh.Count);
            Assert.DoesNotContain(fresh, q => q.Id == "old");

            // 服务器取不到题时兜底返回过期缓存
            LocalStore.WriteEncrypted(CacheFile("C1", 1, "gone"), new QuestionCache { CacheTime = DateTime.Now.AddDays(-3), Questions = stale });
            // Chapter gone has no questions on the server, so the three-day-old cache is returned
            // anyway.
            Assert.Equal("old", (await QuestionService.GetAllQuestionsAsync("C1", 1, "gone")).Single().Id);
        }

        [Fact]
        public async Task SequencePractice_CityQuestionsOnlyForThatCity()
        {
            // City 0 gives the national bank only; 350100 adds that city's question 1016.
            var national = await QuestionService.GetAllQuestionsAsync("C1", 1, null, 0);
            var fuzhou = await QuestionService.GetAllQuestionsAsync("C1", 1, null, 350100);

            Assert.DoesNotContain(national, q => q.Id == "1016");
            Assert.Contains(fuzhou, q => q.Id == "1016");
            // GetQuestionCountAsync applies the same city rule as the full fetch.
            Assert.Equal(national.Count, await QuestionService.GetQuestionCountAsync("C1", 1, 0));
            Assert.Equal(fuzhou.Count, await QuestionService.GetQuestionCountAsync("C1", 1, 350100));
        }

        [Fact]
        public async Task PracticeAnswer_RecordedLocally_AndSyncedToTheServer()
        {
            string userId = await ScanLoginAsync("练习者");
            var q = (await QuestionService.GetAllQuestionsAsync("C1", 4, null)).Single(x => x.Id == "4005");

            // Check needs exactly the correct set in any order: 4, 1, 2 passes, while the subset
            // 1, 2 fails.
            Assert.False(q.Check(new List<int> { 1, 2 }));
            Assert.True(q.Check(new List<int> { 4, 1, 2 }));

            // Records map question id to the last result and are saved per model and subject.
            var records = LocalStore.LoadRecords("C1", 4);
            records[q.Id] = false;
            LocalStore.SaveRecords("C1", 4, records);
            Assert.False(LocalStore.LoadRecords("C1", 4)[q.Id]);

            // SyncAnswer returns before the server has the record, so the test polls the server
            // state.
            RecordSync.SyncAnswer(q, false, new List<int> { 1, 2 }, "C1", 4);
            await WaitUntil(s => s.AnswerRecords.Any(a => a.UserId == userId && a.QuestionId == "4005" && !a.IsRight));

            // PushWrong is not awaited, while PushCollectAsync is awaited and reports success.
            UserDataSync.PushWrong("4005", 4);
            Assert.True(await UserDataSync.PushCollectAsync("4006", 4, true));
            // The server keeps each user's wrong questions as subject:id strings.
            await WaitUntil(s => s.SetOf(s.Wrongs, userId).Contains("4:4005"));

            // 另一台电脑（本地为空）登录同一账号后拉取
            LocalStore.Dir = System.IO.Directory.CreateTempSubdirectory("theory-store").FullName;
            // Pulling fills the new empty directory from the server, the same as logging in on
            // another computer.
            await UserDataSync.PullAllAsync("C1", 4);
            Assert.Equal("4005", LocalStore.LoadWrongs("C1", 4).Single().QuestionId);
            Assert.Equal(new[] { "4006" }, LocalStore.LoadFavorites("C1", 4));

            // Removals go through the same paths, and a pull afterwards must leave both local
            // lists empty.
            UserDataSync.PushRemoveWrong("4005", 4);
            Assert.True(await UserDataSync.PushCollectAsync("4006", 4, false));
            await WaitUntil(s => s.SetOf(s.Wrongs, userId).Count == 0);
            await UserDataSync.PullAllAsync("C1", 4);
            Assert.Empty(LocalStore.LoadWrongs("C1", 4));
            Assert.Empty(LocalStore.LoadFavorites("C1", 4));
        }

        [Fact]
        public async Task PracticeAnswer_NothingSentWhenLoggedOut()
        {
            int before;
            // Server.State is locked because the server writes it from its own threads.
            lock (Server.State) before = Server.State.AnswerRecords.Count;
            var q = (await QuestionService.GetAllQuestionsAsync("C1", 1, null)).First();

            RecordSync.SyncAnswer(q, true, new List<int> { 1 }, "C1", 1);
            UserDataSync.PushWrong(q.Id, 1);
            Assert.True(await UserDataSync.PushCollectAsync(q.Id, 1, true));
            // There is no state to wait for, so a fixed delay gives any stray request time to
            // arrive before counting.
            await Task.Delay(300);

            lock (Server.State) Assert.Equal(before, Server.State.AnswerRecords.Count);
        }

        [Fact]
        public async Task SpecialPracticeHub_ListsChaptersGroupsPointsAndTypes()
        {
            var chapters = await QuestionService.GetChaptersAsync("C1", 1);
            // C1 subject 1 has three chapters; the first holds six questions.
            Assert.Equal(new[] { "101", "102", "103" }, chapters.Select(c => c.Id));
            Assert.Equal(6, chapters[0].Count);

            var groups = await QuestionService.GetPracticeConfigAsync("C1", 1);
            Assert.Equal(new[] { "专项分类", "常考题" }, groups.Select(g => g.Name));
            Assert.Equal(new[] { "交通标志", "驾驶证" }, groups[0].Tags.Select(t => t.TagName));
            // The second group has a single tag, and its Source is fallback.
            Assert.Equal("fallback", groups[1].Tags.Single().Source);

            var points = await QuestionService.GetPointsAsync("C1", 1);
            Assert.Equal(3, points.Single(p => p.SourceId == "L2").Count);

            var stats = await QuestionService.GetTypeStatsAsync("C1", 4);
            // C1 subject 4 has 4 true/false, 5 single and 3 multiple questions, 12 in all; one has
            // an image, so 12 − 1 = 11 are text only.
            Assert.Equal((4, 5, 3, 1), (stats.TrueFalseCount, stats.SingleCount, stats.MultipleCount, stats.ImageCount));
            Assert.Equal(11, stats.TextCount);
        }

        [Fact]
        public async Task SpecialPractice_FilteredSets()
        {
            var byTag = await QuestionService.GetFilteredQuestionsAsync("C1", 1,
                new PracticeFilter { Key = "tag_1", PracticeType = "tag", TagId = 1 });
            Assert.Equal(new[] { "1007", "1008" }, byTag.Select(q => q.Id));

            var byFallbackTag = await QuestionService.GetFilteredQuestionsAsync("C1", 1,
                new PracticeFilter { Key = "ctag_扣分", PracticeType = "categoryTag", TagName = "扣分" });
            // A categoryTag filter matches by TagName rather than TagId.
            Assert.Equal(new[] { "1005", "1006" }, byFallbackTag.Select(q => q.Id));

            // 只给最小难度时按单一难度筛选
            var hard = await QuestionService.GetFilteredQuestionsAsync("C1", 1, new PracticeFilter { Key = "hard", DifficultyMin = 5 });
            // With only DifficultyMin = 5 set, only questions of difficulty 5 are returned.
            Assert.Equal(new[] { "1010", "1013" }, hard.Select(q => q.Id));

            var images = await QuestionService.GetFilteredQuestionsAsync("C1", 1, new PracticeFilter { Key = "type_image", QuestionType = "image" });
            Assert.All(images, q => Assert.StartsWith("https://", q.ImageUrl));
            // Image questions all carry https image URLs, and there are two of them.
            Assert.Equal(2, images.Count);
        }

        [Fact]
        public async Task SpecialPractice_FallibleSetFollowsAnswerRecords()
        {
            await ScanLoginAsync("易错题");
            var qs = (await QuestionService.GetAllQuestionsAsync("C1", 4, null)).Where(q => q.Id == "4001" || q.Id == "4002").ToList();
            // 4001 is answered wrong and 4002 right, and the filter is checked only after both
            // records reach the server.
            RecordSync.SyncAnswer(qs[0], false, new List<int> { 2 }, "C1", 4);
            RecordSync.SyncAnswer(qs[1], true, new List<int> { 1 }, "C1", 4);
            await WaitUntil(s => s.AnswerRecords.Count(a => a.QuestionId == "4001" || a.QuestionId == "4002") >= 2);

            var fallible = await QuestionService.GetFilteredQuestionsAsync("C1", 4,
                new PracticeFilter { Key = "fallible", PracticeType = "fallible" });

            // The fallible set is built from the server's answer records, so only the wrongly
            // answered 4001 appears.
            Assert.Contains(fallible, q => q.Id == "4001");
            Assert.DoesNotContain(fallible, q => q.Id == "4002");
        }

        [Fact]
        public async Task WrongAndFavoritePractice_FromTheServer_OrFromLocalIds()
        {
            await ScanLoginAsync("错题本");
            UserDataSync.PushWrong("1003", 1);
            Assert.True(await UserDataSync.PushCollectAsync("1011", 1, true));
            await WaitUntil(s => s.Wrongs.Values.Any(w => w.Contains("1:1003")));

            // While logged in, the wrong and favorite sets come from the server's per-user lists.
            Assert.Equal("1003", (await QuestionService.GetQuestionsByStatusAsync("C1", 1, "wrong")).Single().Id);
            Assert.Equal("1011", (await QuestionService.GetQuestionsByStatusAsync("C1", 1, "favorite")).Single().Id);

            // 未登录时按本地保存的 ID（Id 或 IntNumber）从整套题库中取
            SessionService.Clear();
            // Logged out, the server-backed status list is null rather than empty.
            Assert.Null(await QuestionService.GetQuestionsByStatusAsync("C1", 1, "wrong"));
            var local = await QuestionService.GetQuestionsByIdsAsync("C1", 1, new HashSet<string> { "1003", "1014", "nope" });
            // An id not found in the bank, here nope, is skipped.
            Assert.Equal(new[] { "1003", "1014" }, local.Select(q => q.Id));
        }
    }
}
