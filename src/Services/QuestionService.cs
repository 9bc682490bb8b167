/*
 * Fetches question-bank data from the server through ApiClient and turns the JSON into the model
 * classes declared below it. The question-list methods share one pattern. First they read an
 * encrypted cache file and return it when it is non-empty and under CacheHours old. Otherwise they
 * POST page requests, keep each parsed item that has question text, and rewrite the cache. When
 * nothing is fetched, they fall back to the stale cache. ClearModelCache deletes those files by
 * model prefix. Chapter, count, stats, config, point and exam methods make single uncached
 * requests.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using TheoryDesktop.Models;

namespace TheoryDesktop.Services
{
    /// <summary>
    /// 题库服务 — 从服务器获取题目列表，支持本地缓存
    /// </summary>
    public static class QuestionService
    {
        /// <summary>
        /// Age limit for every cache file read in this class, compared against the hours elapsed
        /// between the stored CacheTime and DateTime.Now; at 24, a cache written 23.9 hours ago is
        /// still served and one written 24.0 hours ago triggers a refetch.
        /// </summary>
        private const int CacheHours = 24;

        #region 章节

        /// <summary>
        /// 获取章节列表
        /// </summary>
        public static async Task<List<ChapterInfo>> GetChaptersAsync(string carModel, int subject)
        {
            var result = await ApiClient.GetAsync("/getChapterListByCarType",
                $"kemu={subject}&carType={carModel}");

            var chapters = new List<ChapterInfo>();
            // Any non-array result, including null, yields an empty list rather than an error, so
            // callers cannot tell "no chapters" from a bad response.
            if (result is JArray arr)
            {
                foreach (var item in arr)
                {
                    // Id prefers "mid" and falls back to "id"; a missing "counts" becomes 0, so
                    // such chapters are dropped by the check below along with any that lack an id.
                    var ch = new ChapterInfo
                    {
                        Id = item["mid"]?.ToString() ?? item["id"]?.ToString(),
                        Title = item["title"]?.ToString(),
                        Count = item["counts"] != null ? item["counts"].Value<int>() : 0
                    };
                    // 只保留有ID和有题目的章节
                    if (!string.IsNullOrEmpty(ch.Id) && ch.Count > 0)
                        chapters.Add(ch);
                }
            }
            return chapters;
        }

        #endregion

        #region 题量统计

        /// <summary>
        /// 获取题量统计
        /// </summary>
        public static async Task<int> GetQuestionCountAsync(string carModel, int subject, int cityId = 0)
        {
            // Any exception, from the request or from Value<int> on an unexpected token, is
            // swallowed and returns 0, the same value as "no entry for this subject".
            try
            {
                // The subject is not sent; the server returns one entry per subject and the loop
                // picks the one whose kemu equals it, e.g. subject 1 returns totalCount of the
                // entry with kemu 1.
                var result = await ApiClient.GetAsync("/getQuestionCount",
                    $"carModel={carModel}&cityId={cityId}");
                if (result is JArray arr)
                {
                    foreach (var item in arr)
                    {
                        // A missing kemu becomes -1 so that entry never matches a normal subject
                        // number.
                        var k = item["kemu"]?.Value<int>() ?? -1;
                        if (k == subject)
                            return item["totalCount"]?.Value<int>() ?? 0;
                    }
                }
                return 0;
            }
            catch { return 0; }
        }

        #endregion

        #region 缓存

        /// <summary>
        /// 清除某个车型的全部题目缓存
        /// </summary>
        public static void ClearModelCache(string carModel)
        {
            try
            {
                // These patterns cover every cache file name built from carModel in this class,
                // since each starts with "qcache2_" plus the model and an underscore; the second
                // pattern also removes files with the plain "qcache_" prefix. An exception stops
                // deletion midway and is swallowed, so some files may remain.
                foreach (var file in Directory.GetFiles(LocalStore.Dir, "qcache2_" + carModel + "_*.dat"))
                    File.Delete(file);
                foreach (var file in Directory.GetFiles(LocalStore.Dir, "qcache_" + carModel + "_*.dat"))
                    File.Delete(file);
            }
            catch { }
        }

        #endregion

        #region 题目

        /// <summary>
        /// 获取某个类型+科目+章节的全部题目（带缓存）
        /// 循环分页拉取全部
        /// </summary>
        public static async Task<List<QuestionItem>> GetAllQuestionsAsync(string carModel, int subject, string chapterId, int cityId = 0)
        {
            // A null chapterId means the whole bank; e.g. carModel "C1", subject 1, no chapter,
            // cityId 0 gives "qcache2_C1_1_all_c0.dat".
            var cacheKey = chapterId ?? "all";
            var cacheFile = $"qcache2_{carModel}_{subject}_{cacheKey}_c{cityId}.dat";
            var cached = LocalStore.ReadEncrypted<QuestionCache>(cacheFile);
            // The cache is served only when it holds at least one question and is fresh; an empty
            // cached list is always refetched.
            if (cached != null && cached.Questions != null && cached.Questions.Count > 0)
            {
                if ((DateTime.Now - cached.CacheTime).TotalHours < CacheHours)
                    return cached.Questions;
            }

            var all = new List<QuestionItem>();
            // Page size also drives the stop rule below: a page shorter than this is taken as the
            // last one.
            const int size = 200; // 服务器实际上限
            int page = 1;

            // Exits on an empty or missing list, once the kept count reaches the server total, or
            // on a short page. Exceptions from PostAsync are not caught here and reach the caller,
            // skipping the stale-cache fallback.
            while (true)
            {
                var body = new
                {
                    subject,
                    licenseType = carModel,
                    chapterId,
                    cityId,
                    page,
                    size
                };
                // /getQuestionList 需要 POST
                var result = await ApiClient.PostAsync("/getQuestionList", body);
                // A null result or a "list" that is not an array both count as "no more data" and
                // end paging.
                var arr = result?["list"] as JArray;

                if (arr == null || arr.Count == 0) break;

                foreach (var item in arr)
                {
                    var q = QuestionItem.Parse(item);
                    // Items that fail to parse or have empty question text are dropped, so
                    // all.Count can trail the server total; the short-page check then ends the
                    // loop.
                    if (q != null && !string.IsNullOrEmpty(q.Question))
                        all.Add(q);
                }

                // 如果已拉够，或返回数量不足一页，结束
                int total = result?["total"]?.Value<int>() ?? 0;
                // With total 450: pages return 200, 200, 50; after page 3, 50 < 200 stops. A
                // missing total reads as 0, so the first page already satisfies all.Count >= 0 and
                // paging stops there.
                if (all.Count >= total || arr.Count < size) break;
                page++;
            }

            // Only a non-empty fetch refreshes the cache and its timestamp; an empty fetch returns
            // the expired cached list when one was read, otherwise the empty list.
            if (all.Count > 0)
                LocalStore.WriteEncrypted(cacheFile, new QuestionCache { CacheTime = DateTime.Now, Questions = all });
            else if (cached != null && cached.Questions != null)
                return cached.Questions; // 拉取失败但有过期缓存，兜底返回

            return all;
        }

        /// <summary>
        /// 拉取三力/全真模拟题（getQuestionList type=test，service-side 已限量），带 24h 缓存
        /// </summary>
        public static async Task<List<QuestionItem>> GetSanliQuestionsAsync()
        {
            // One fixed file shared by all models and subjects, since the request carries neither.
            var cacheFile = "qcache2_sanli_test.dat";
            var cached = LocalStore.ReadEncrypted<QuestionCache>(cacheFile);
            if (cached != null && cached.Questions != null && cached.Questions.Count > 0)
            {
                if ((DateTime.Now - cached.CacheTime).TotalHours < CacheHours)
                    return cached.Questions;
            }

            var all = new List<QuestionItem>();
            // Unlike the paged methods, request and parse errors are swallowed here, so a failure
            // falls through to the stale-cache fallback below.
            try
            {
                // page=1 size=10000 让服务端按 testAll 规则返回当天真题（一次拉完）
                var body = new { page = 1, size = 10000, type = "test" };
                var result = await ApiClient.PostAsync("/getQuestionList", body);
                var arr = result?["list"] as JArray;
                if (arr != null)
                {
                    foreach (var item in arr)
                    {
                        var q = QuestionItem.Parse(item);
                        if (q != null && !string.IsNullOrEmpty(q.Question))
                        {
                            var tags = item["tags"]?.ToString() ?? "";
                            // Questions whose raw "tags" text contains "记忆" are flagged IsMemory;
                            // the flag is set before caching, so cached copies keep it.
                            if (tags.Contains("记忆")) q.IsMemory = true;
                            all.Add(q);
                        }
                    }
                }
            }
            catch { }

            if (all.Count > 0)
                LocalStore.WriteEncrypted(cacheFile, new QuestionCache { CacheTime = DateTime.Now, Questions = all });
            else if (cached != null && cached.Questions != null)
                return cached.Questions;
            return all;
        }

        /// <summary>
        /// VIP 题目（分页 POST 拉取全部），带 24h 缓存
        /// </summary>
        public static async Task<List<QuestionItem>> GetVipQuestionsAsync(string carModel, int subject)
        {
            // The "_secret" suffix keeps this cache apart from the chapter caches of the same
            // model and subject, while still matching ClearModelCache's pattern.
            var cacheFile = $"qcache2_{carModel}_{subject}_secret.dat";
            var cached = LocalStore.ReadEncrypted<QuestionCache>(cacheFile);
            if (cached != null && cached.Questions != null && cached.Questions.Count > 0)
            {
                if ((DateTime.Now - cached.CacheTime).TotalHours < CacheHours)
                    return cached.Questions;
            }
            var all = new List<QuestionItem>();
            int page = 1;
            while (true)
            {
                var body = new { subject, licenseType = carModel, type = "secret", page, size = 200 };
                var result = await ApiClient.PostAsync("/getVipQuestionList", body);
                var arr = result?["list"] as JArray;
                if (arr == null || arr.Count == 0) break;
                foreach (var item in arr)
                {
                    var q = QuestionItem.Parse(item);
                    if (q != null && !string.IsNullOrEmpty(q.Question))
                        all.Add(q);
                }
                int total = result?["total"]?.Value<int>() ?? 0;
                // The literal 200 must equal the size sent in the body, otherwise the short-page
                // test ends paging too early or too late.
                if (all.Count >= total || arr.Count < 200) break;
                page++;
            }
            if (all.Count > 0)
                LocalStore.WriteEncrypted(cacheFile, new QuestionCache { CacheTime = DateTime.Now, Questions = all });
            else if (cached != null && cached.Questions != null) return cached.Questions;
            return all;
        }

        /// <summary>
        /// 按 ID 拉取题目（错题本/收藏/笔记用）
        /// 策略：先拿全部题库，再从本地过滤
        /// </summary>
        public static async Task<List<QuestionItem>> GetQuestionsByIdsAsync(string carModel, int subject, HashSet<string> ids)
        {
            // 先拉全部题库（利用缓存），再按 id 过滤
            var allQuestions = await GetAllQuestionsAsync(carModel, subject, null); // 不传 chapterId 拿全部缓存
            // Reuses the whole-bank cache for cityId 0 and matches a question when either its Id
            // or its IntNumber is in the set, so callers may mix both kinds of identifier.
            return allQuestions.Where(q => ids.Contains(q.Id) || ids.Contains(q.IntNumber)).ToList();
        }

        /// <summary>
        /// 按做题状态获取题目（错题本/收藏/笔记登录同步用）
        /// </summary>
        public static async Task<List<QuestionItem>> GetQuestionsByStatusAsync(string carModel, int subject, string status)
        {
            // No cache is read or written; all results come from a single page of up to 9999
            // items.
            try
            {
                // userId is null when there is no current session, and it is sent as such.
                var result = await ApiClient.PostAsync("/getQuestionList", new
                {
                    subject,
                    licenseType = carModel,
                    status,
                    userId = SessionService.Current?.UserId,
                    page = 1,
                    size = 9999
                });
                var arr = result?["list"] as JArray;

                // A missing list gives an empty list while an exception gives null, so callers
                // must handle both.
                if (arr == null) return new List<QuestionItem>();

                var list = new List<QuestionItem>();
                foreach (var item in arr)
                {
                    var q = QuestionItem.Parse(item);
                    if (q != null && !string.IsNullOrEmpty(q.Question))
                        list.Add(q);
                }
                return list;
            }
            catch { return null; }
        }

        #endregion

        #region 专项练习

        public static async Task<TypeStats> GetTypeStatsAsync(string carModel, int subject)
        {
            try
            {
                var result = await ApiClient.GetAsync("/getQuestionStats",
                    $"subject={subject}&licenseType={carModel}");
                // A null response or any exception yields null; individual missing counters
                // default to 0.
                if (result == null) return null;
                return new TypeStats
                {
                    SingleCount = result["singleChoiceCount"] != null ? result["singleChoiceCount"].Value<int>() : 0,
                    TrueFalseCount = result["trueFalseCount"] != null ? result["trueFalseCount"].Value<int>() : 0,
                    MultipleCount = result["multipleChoiceCount"] != null ? result["multipleChoiceCount"].Value<int>() : 0,
                    TextCount = result["textQuestionCount"] != null ? result["textQuestionCount"].Value<int>() : 0,
                    ImageCount = result["imageQuestionCount"] != null ? result["imageQuestionCount"].Value<int>() : 0
                };
            }
            catch { return null; }
        }

        public static async Task<List<PracticeGroup>> GetPracticeConfigAsync(string carModel, int subject)
        {
            var result = await ApiClient.GetAsync("/getPracticeConfig",
                $"trainType={carModel}&kemu={subject}");
            var groups = new List<PracticeGroup>();
            // Configuration rows are flat; they are grouped by groupName in first-seen order, and
            // rows missing groupName or tagName are skipped.
            if (!(result is JArray arr)) return groups;
            foreach (var item in arr)
            {
                var groupName = item["groupName"]?.ToString();
                var tagName = item["tagName"]?.ToString();
                if (string.IsNullOrEmpty(groupName) || string.IsNullOrEmpty(tagName)) continue;
                // Linear search over the groups built so far; fine while the number of groups
                // stays small.
                var group = groups.FirstOrDefault(g => g.Name == groupName);
                if (group == null)
                {
                    group = new PracticeGroup { Name = groupName };
                    groups.Add(group);
                }
                // Tags keep the server's row order within their group; a missing source becomes
                // "config", and missing ids or counts become 0.
                group.Tags.Add(new PracticeTag
                {
                    TagId = item["tagId"] != null ? item["tagId"].Value<int>() : 0,
                    TagName = tagName,
                    Count = item["questionCount"] != null ? item["questionCount"].Value<int>() : 0,
                    Source = item["source"]?.ToString() ?? "config"
                });
            }
            return groups;
        }

        public static async Task<List<PointInfo>> GetPointsAsync(string carModel, int subject)
        {
            var result = await ApiClient.GetAsync("/getPointsList",
                $"subject={subject}&licenseType={carModel}");
            var points = new List<PointInfo>();
            if (!(result is JArray arr)) return points;
            foreach (var item in arr)
            {
                // The point's display name comes from the "type" field; rows without type or
                // sourceId are skipped.
                var type = item["type"]?.ToString();
                var sourceId = item["sourceId"]?.ToString();
                if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(sourceId)) continue;
                points.Add(new PointInfo
                {
                    SourceId = sourceId,
                    Name = type,
                    Count = item["count"] != null ? item["count"].Value<int>() : 0
                });
            }
            return points;
        }

        public static async Task<List<QuestionItem>> GetFilteredQuestionsAsync(string carModel, int subject, PracticeFilter filter)
        {
            // The cache file is keyed only by filter.Key, so two filters sharing a Key share one
            // cache regardless of their other fields; filter must not be null.
            var cacheFile = $"qcache2_{carModel}_{subject}_{filter.Key}.dat";
            var cached = LocalStore.ReadEncrypted<QuestionCache>(cacheFile);
            if (cached != null && cached.Questions != null && cached.Questions.Count > 0)
            {
                if ((DateTime.Now - cached.CacheTime).TotalHours < CacheHours)
                    return cached.Questions;
            }

            var all = new List<QuestionItem>();
            const int size = 200;
            int page = 1;
            while (true)
            {
                // A dictionary is used so that unset filter fields are left out of the JSON body
                // entirely instead of being sent as null.
                var body = new Dictionary<string, object>
                {
                    ["subject"] = subject,
                    ["licenseType"] = carModel,
                    ["page"] = page,
                    ["size"] = size
                };
                if (!string.IsNullOrEmpty(filter.ChapterId)) body["chapterId"] = filter.ChapterId;
                if (!string.IsNullOrEmpty(filter.QuestionType)) body["questionType"] = filter.QuestionType;
                if (!string.IsNullOrEmpty(filter.PracticeType)) body["practiceType"] = filter.PracticeType;
                if (filter.TagId.HasValue) body["tagId"] = filter.TagId.Value;
                if (!string.IsNullOrEmpty(filter.TagName)) body["tagName"] = filter.TagName;
                if (!string.IsNullOrEmpty(filter.LabelId)) body["labelId"] = filter.LabelId;
                if (filter.DifficultyMin.HasValue)
                {
                    body["difficultyMin"] = filter.DifficultyMin.Value;
                    // A missing maximum reuses the minimum, e.g. DifficultyMin 3 with no max sends
                    // the range 3 to 3, and any difficulty request also sends questionCount 100.
                    body["difficultyMax"] = filter.DifficultyMax ?? filter.DifficultyMin.Value;
                    body["questionCount"] = 100;
                }

                var result = await ApiClient.PostAsync("/getQuestionList", body);
                var arr = result?["list"] as JArray;
                if (arr == null || arr.Count == 0) break;
                foreach (var item in arr)
                {
                    var q = QuestionItem.Parse(item);
                    if (q != null && !string.IsNullOrEmpty(q.Question))
                        all.Add(q);
                }
                int total = result?["total"]?.Value<int>() ?? 0;
                if (all.Count >= total || arr.Count < size) break;
                page++;
            }

            if (all.Count > 0)
                LocalStore.WriteEncrypted(cacheFile, new QuestionCache { CacheTime = DateTime.Now, Questions = all });
            else if (cached != null && cached.Questions != null) return cached.Questions;
            return all;
        }

        #endregion

        #region 模拟考试

        public static async Task<ExamPaper> GenerateExamAsync(string carModel, int subject)
        {
            var result = await ApiClient.PostAsync("/generateExamQuestions",
                new { licenseType = carModel, subject = subject });

            var paper = new ExamPaper();

            // 解析考试规则
            var exam = result?["examRegular"];
            // A JSON null arrives as a JValue of type Null rather than a C# null, so both cases
            // are checked before reading fields.
            if (exam != null && exam.Type != JTokenType.Null)
            {
                // Each rule field falls back on its own when absent, using the same values as the
                // else branch: 100 total, 90 to pass, 2700 seconds (45 minutes), 1 point per
                // judgement or single-choice question and 2 per multiple-choice question.
                paper.TotalScore = exam["totalscore"] != null ? exam["totalscore"].Value<int>() : 100;
                paper.PassScore = exam["passscore"] != null ? exam["passscore"].Value<int>() : 90;
                paper.TimeSeconds = exam["time"] != null ? exam["time"].Value<int>() : 2700;
                paper.JudgeScore = exam["judgescore"] != null ? exam["judgescore"].Value<double>() : 1.0;
                paper.SingleScore = exam["singlescore"] != null ? exam["singlescore"].Value<double>() : 1.0;
                paper.MultiScore = exam["multiscore"] != null ? exam["multiscore"].Value<double>() : 2.0;
            }
            else
            {
                paper.TotalScore = 100; paper.PassScore = 90; paper.TimeSeconds = 2700;
                paper.JudgeScore = 1; paper.SingleScore = 1; paper.MultiScore = 2;
            }

            // 解析题目列表（list 是一个 JArray，每个元素有 content 子对象）
            if (result?["list"] is JArray arr)
            {
                foreach (var item in arr)
                {
                    var q = QuestionItem.Parse(item);
                    if (q != null && !string.IsNullOrEmpty(q.Question))
                        paper.Questions.Add(q);
                }
            }

            // Exams are not cached; a null response yields the default rules with an empty
            // question list.
            return paper;
        }

        #endregion
    }

    public class ChapterInfo
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Count { get; set; }
    }

    public class TypeStats
    {
        public int SingleCount { get; set; }
        public int TrueFalseCount { get; set; }
        public int MultipleCount { get; set; }
        public int TextCount { get; set; }
        public int ImageCount { get; set; }
    }

    public class PracticeGroup
    {
        public string Name { get; set; }
        public List<PracticeTag> Tags { get; set; } = new List<PracticeTag>();
    }

    public class PracticeTag
    {
        public int TagId { get; set; }
        public string TagName { get; set; }
        public int Count { get; set; }
        public string Source { get; set; }
    }

    public class PointInfo
    {
        public string SourceId { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Key names the cache file in GetFilteredQuestionsAsync; every other non-empty field is sent
    /// as a request parameter.
    /// </summary>
    public class PracticeFilter
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string ChapterId { get; set; }
        public string QuestionType { get; set; }
        public string PracticeType { get; set; }
        public int? TagId { get; set; }
        public string TagName { get; set; }
        public string LabelId { get; set; }
        public int? DifficultyMin { get; set; }
        public int? DifficultyMax { get; set; }
    }

    public class ExamPaper
    {
        public int TotalScore { get; set; }
        public int PassScore { get; set; }
        public int TimeSeconds { get; set; }
        public double JudgeScore { get; set; }
        public double SingleScore { get; set; }
        public double MultiScore { get; set; }

        public List<QuestionItem> Questions { get; set; } = new List<QuestionItem>();

        /// <summary>
        /// Type 1 maps to JudgeScore and type 3 to MultiScore; every other type, including unknown
        /// ones, is scored as single choice, e.g. with defaults a type-3 question is worth 2.
        /// </summary>
        public double ScoreOf(QuestionItem q)
        {
            if (q.Type == 1) return JudgeScore;
            if (q.Type == 3) return MultiScore;
            return SingleScore;
        }
    }

    /// <summary>
    /// Stored encrypted by LocalStore; CacheTime is local time and is compared with DateTime.Now
    /// against CacheHours.
    /// </summary>
    public class QuestionCache
    {
        public DateTime CacheTime { get; set; }
        public List<QuestionItem> Questions { get; set; }
    }
}
