/*
 * Reads the user's membership state from the server per car model and answers entitlement
 * questions from its bit flags. CheckAsync keeps one cached VipStatus per car model and serves it
 * for 30 seconds unless forceRefresh is set. ClaimVipAsync posts a trial claim and then forces a
 * refresh for the car model last queried, so later CheckAsync calls see the new entitlement. Reset
 * empties the cache when the account changes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TheoryDesktop.Services
{
    /// <summary>
    /// 会员服务（对标 d 版 renderer/assets/js/vip.js）。
    /// vip 是位掩码：理论=1, 科目一=8, 科目四=16。
    /// 这里只查询，失败回退上次缓存或返回空状态，不影响使用。
    /// </summary>
    public static class VipService
    {
        private const int BitTheory = 0b00000001;
        private const int BitSubject1 = 0b00001000;
        private const int BitSubject4 = 0b00010000;

        #region 缓存与限速（对标 vip.js：30 秒内直接返回，避免每首页同步一次 getVIPInfo）

        private class CacheEntry
        {
            public VipStatus Status;
            public DateTime Time;
        }

        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Keyed by car model, so statuses for different models are cached independently.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> CacheMap = new Dictionary<string, CacheEntry>();
        // 最近一次 CheckAsync 用的车型（领取试用返回新 expireDate 后刷新缓存用）
        private static string _lastCarModel = "C1";

        /// <summary>
        /// 查询当前会员状态。默认 30 秒内复用缓存（对标 d 版 getVip）；
        /// 领取试用天数/下单后等会改变权益的场景传 forceRefresh=true 强制请求。
        /// </summary>
        public static async Task<VipStatus> CheckAsync(string carModel, bool forceRefresh = false)
        {
            // An empty car model is treated as "C1", and the model used here becomes the target of
            // the refresh after a claim.
            if (string.IsNullOrEmpty(carModel)) carModel = "C1";
            _lastCarModel = carModel;
            // Signing out drops every cached entry and returns the default, invalid status.
            if (!SessionService.IsLoggedIn) { CacheMap.Clear(); return new VipStatus(); }
            CacheMap.TryGetValue(carModel, out var cached);
            // Within the window the cache wins: an entry stored at 10:00:00 is reused at 10:00:20,
            // but a call at 10:00:31 goes to the server.
            if (!forceRefresh && cached != null && DateTime.Now - cached.Time < CacheTtl) return cached.Status;
            var status = new VipStatus();
            try
            {
                JToken data = await ApiClient.GetAsync("/getVIPInfo", "carModel=" + Uri.EscapeDataString(carModel));
                if (data != null)
                {
                    status.IsValid = data["isValid"]?.ToObject<bool>() ?? false;
                    status.Flags = data["vip"]?.ToObject<int>() ?? 0;
                    // vipDesc is preferred over vipName; with neither, the free-user label is
                    // used. ExpireDate is set only when the text parses as a date.
                    status.VipName = data["vipDesc"]?.ToString() ?? data["vipName"]?.ToString() ?? "免费用户";
                    if (DateTime.TryParse(data["expireDate"]?.ToString(), out var exp)) status.ExpireDate = exp;
                }
                // A null response still caches the default status, so it is not asked for again
                // within the window.
                CacheMap[carModel] = new CacheEntry { Status = status, Time = DateTime.Now };
            }
            catch
            {
                // On failure a stale cached entry is still returned; with no entry, the default
                // status is returned without being cached.
                if (cached != null) return cached.Status; // 查询失败回退上次缓存
            }
            return status;
        }

        #endregion

        #region 试用期/直属邀请卡（对标 d 版 /license/pendingVip、/license/claimVip）

        /// <summary>试用补发状态（d 版 GET /license/pendingVip）：有待领天数 + 总天数上限</summary>
        public static async Task<(bool Has, int Count, int Days)> GetPendingVipAsync()
        {
            if (!SessionService.IsLoggedIn) return (false, 0, 0);
            try
            {
                JToken data = await ApiClient.GetAsync("/license/pendingVip",
                    "machineCode=" + Uri.EscapeDataString(MachineCodeService.GetMachineCode()));
                bool pending = data?["pending"]?.ToObject<bool>() ?? false;
                int count = data?["count"]?.ToObject<int>() ?? 0;
                int totalDays = data?["totalDays"]?.ToObject<int>() ?? 0;
                // Any failure, including a network error, reads as nothing pending: (false, 0, 0).
                return (pending, count, totalDays);
            }
            catch { return (false, 0, 0); }
        }

        /// <summary>领取试用天数（d 版 POST /license/claimVip）：返回本次补发、剩余可领总天数、试用至；成功后刷新会员缓存</summary>
        public static async Task<(int Claimed, int TotalDays, DateTime? ExpireDate)> ClaimVipAsync()
        {
            // Unlike the other queries, this has no login check and no catch, so request errors
            // reach the caller.
            JToken data = await ApiClient.PostAsync("/license/claimVip",
                new { machineCode = MachineCodeService.GetMachineCode() });
            int claimed = data?["claimed"]?.ToObject<int>() ?? 0;
            int totalDays = data?["totalDays"]?.ToObject<int>() ?? 0;
            DateTime? expireDate = null;
            long expMs = data?["expireDate"]?.ToObject<long>() ?? 0;
            // expireDate arrives as milliseconds since the Unix epoch and is shown in local time;
            // 0 or a missing value leaves it null.
            if (expMs > 0) expireDate = DateTimeOffset.FromUnixTimeMilliseconds(expMs).LocalDateTime;
            await CheckAsync(_lastCarModel, forceRefresh: true);
            return (claimed, totalDays, expireDate);
        }

        #endregion

        /// <summary>清缓存（登出/切换账号时调用）。</summary>
        public static void Reset() { CacheMap.Clear(); }

        public class VipStatus
        {
            public bool IsValid { get; set; }
            public int Flags { get; set; }
            public DateTime? ExpireDate { get; set; }
            public string VipName { get; set; } = "免费用户";

            public bool HasTheory { get { return IsValid && (Flags & BitTheory) == BitTheory; } }
            public bool HasSubject(int subject)
            {
                if (!IsValid) return false;
                // The theory bit grants every subject. Otherwise subject 4 checks bit 16 and any
                // other subject checks bit 8: Flags 8 gives subject 1 but not subject 4, and Flags
                // 1 gives both.
                if ((Flags & BitTheory) == BitTheory) return true;
                int bit = subject == 4 ? BitSubject4 : BitSubject1;
                return (Flags & bit) == bit;
            }
        }

    }
}
