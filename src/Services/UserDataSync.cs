/*
 * Keeps the signed-in user's wrong-answer and favourite lists in step between the server and
 * LocalStore. The pull methods fetch a JSON array per subject, keep only entries that carry a qid,
 * and hand the resulting list to LocalStore under the given car model and subject. The push
 * methods post single changes. Every entry point first checks SessionService.IsLoggedIn, and
 * network failures are swallowed or reported as a result, never thrown to the UI.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TheoryDesktop.Services
{
    /// <summary>
    /// 错题/收藏服务器同步（对标 d 版 renderer/index.html 的 pullServerWrongsToLocal /
    /// pullServerFavoritesToLocal 与 syncWrong / syncCollection）。
    /// 拉取走 /getWrongList /getFavoriteList（JSON 数组，{qid,...}），推送走
    /// /saveWrongQuestion /removeWrongQuestion /collectQuestion /uncollectQuestion。
    /// 全程静默容错：未登录跳过，拉取失败不中断本地。
    /// </summary>
    public static class UserDataSync
    {
        /// <summary>拉取错题+收藏并合并入本地缓存。</summary>
        public static async Task PullAllAsync(string carModel, int subject)
        {
            if (!SessionService.IsLoggedIn) return;
            // Each pull has its own try, so a failed wrong-list fetch does not stop the favourites
            // fetch.
            try { await PullWrongsAsync(carModel, subject); } catch { }
            try { await PullFavoritesAsync(carModel, subject); } catch { }
        }

        public static async Task PullWrongsAsync(string carModel, int subject)
        {
            if (!SessionService.IsLoggedIn) return;
            // A response that is not a JSON array becomes null through the as cast and leaves
            // local data untouched.
            var data = await ApiClient.GetAsync("/getWrongList", "subject=" + subject) as JArray;
            if (data == null) return;
            // d 版是「加入 qid（不清 userAnswer）」的合并语义；这里重建这些 qid 的条目保证答案页可取
            var list = new List<WrongItem>();
            foreach (var item in data)
            {
                string qid = item["qid"]?.ToString();
                // Entries without a qid are skipped; the others get an empty user answer and the
                // current time.
                if (string.IsNullOrEmpty(qid)) continue;
                list.Add(new WrongItem { QuestionId = qid, UserAnswer = "", Time = DateTime.Now });
            }
            // Called even when the array is empty, so an empty server list is passed on as an
            // empty list.
            LocalStore.SaveWrongs(carModel, subject, list);
        }

        public static async Task PullFavoritesAsync(string carModel, int subject)
        {
            if (!SessionService.IsLoggedIn) return;
            var data = await ApiClient.GetAsync("/getFavoriteList", "subject=" + subject) as JArray;
            if (data == null) return;
            var qids = new List<string>();
            foreach (var item in data)
            {
                string qid = item["qid"]?.ToString();
                if (!string.IsNullOrEmpty(qid)) qids.Add(qid);
            }
            LocalStore.SaveFavorites(carModel, subject, qids);
        }

        /// <summary>推送错题（d 版渲染层 fire-and-forget）</summary>
        public static void PushWrong(string questionId, int subject)
        {
            if (!SessionService.IsLoggedIn || string.IsNullOrEmpty(questionId)) return;
            // Fire-and-forget: the post runs on the thread pool, the method returns at once, and
            // any failure is discarded.
            _ = Task.Run(async () => { try { await ApiClient.PostAsync("/saveWrongQuestion", new { questionId, subject }); } catch { } });
        }

        /// <summary>推送移除错题</summary>
        public static void PushRemoveWrong(string questionId, int subject)
        {
            if (!SessionService.IsLoggedIn || string.IsNullOrEmpty(questionId)) return;
            _ = Task.Run(async () => { try { await ApiClient.PostAsync("/removeWrongQuestion", new { questionId, subject }); } catch { } });
        }

        /// <summary>推送收藏/取消收藏（对标 d 版 collectQuestion/uncollectQuestion）</summary>
        public static async Task<bool> PushCollectAsync(string questionId, int subject, bool collect)
        {
            // Having nothing to send counts as success; false is returned only when the post
            // throws.
            if (!SessionService.IsLoggedIn || string.IsNullOrEmpty(questionId)) return true;
            try
            {
                // Current may be null, in which case userId is sent as null.
                string userId = SessionService.Current?.UserId;
                await ApiClient.PostAsync(collect ? "/collectQuestion" : "/uncollectQuestion",
                    new { questionId, userId, subject });
                return true;
            }
            catch { return false; }
        }
    }
}
