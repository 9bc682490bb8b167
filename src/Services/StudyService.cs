/*
 * Wraps the driving-school study endpoints of ApiClient in typed results. Each StudyService method
 * sends one GET or POST and maps the JSON it gets back, turning missing fields into null, "" or 0.
 * The only shared state is the static student ID. GetStudentIdAsync fills it on its first call,
 * BindSchoolAsync overwrites it on success, and ResetCache clears it so that the next lookup asks
 * the server again. TimingService passes a student ID from here into SignAsync and
 * GetTrainingStatusAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TheoryDesktop.Services
{
    /// <summary>
    /// 驾校学时：学员身份与绑定、学时详情、送审记录、学时统计，以及计时签到/签退拍照与训练状态。
    /// 学员 ID 拉取后缓存，直到 forceRefresh 或 ResetCache（切换账号时调用）。
    /// </summary>
    public static class StudyService
    {
        /// <summary>
        /// null means the ID has not been fetched yet, and "" means it was fetched and no student
        /// is bound. Because "" still counts as cached, an unbound account is not queried again
        /// until forceRefresh or ResetCache.
        /// </summary>
        private static string _studentId;

        public static void ResetCache() { _studentId = null; }

        /// <summary>当前账号绑定的学员 ID，未绑定为 ""</summary>
        public static async Task<string> GetStudentIdAsync(bool forceRefresh)
        {
            if (_studentId != null && !forceRefresh) return _studentId;
            var data = await ApiClient.GetAsync("/study/getStudentId", null);
            // A null response or a missing field gives "", so after this line the cache is never
            // null and the early return above takes effect.
            _studentId = data?["studentId"]?.ToString() ?? "";
            return _studentId;
        }

        public static async Task<List<StudentCandidate>> GetStudentListByIDCardAsync(string idCard)
        {
            var list = new List<StudentCandidate>();
            // The ID card is URL-escaped into the query. Any response that is not a JArray,
            // including null, fails the pattern test and yields an empty list instead of an error.
            if (await ApiClient.GetAsync("/study/getStudentListByIDCard", "idCard=" + Uri.EscapeDataString(idCard)) is JArray arr)
            {
                foreach (var item in arr)
                {
                    // Entries are never filtered, and each missing field simply becomes a null
                    // property.
                    list.Add(new StudentCandidate
                    {
                        StudentId = item["studentId"]?.ToString(),
                        Name = item["name"]?.ToString(),
                        SchoolId = item["schoolId"]?.ToString(),
                        SchoolName = item["schoolName"]?.ToString(),
                        TrainType = item["trainType"]?.ToString()
                    });
                }
            }
            return list;
        }

        /// <summary>把学员绑定到当前账号，返回（并缓存）绑定后的学员 ID</summary>
        public static async Task<string> BindSchoolAsync(StudentCandidate candidate)
        {
            var data = await ApiClient.PostAsync("/study/bindSchool",
                new { studentId = candidate.StudentId, schoolId = candidate.SchoolId });
            string id = data?["studentId"]?.ToString();
            // An empty or missing ID leaves the previous cache untouched, and that null or ""
            // value is still returned, so callers must check it.
            if (!string.IsNullOrEmpty(id)) _studentId = id;
            return id;
        }

        public static Task<JToken> GetStudentDetailAsync() => ApiClient.GetAsync("/study/getStudentDetail", null);

        public static Task<JToken> GetSendRecordsAsync() => ApiClient.GetAsync("/study/getSendRecords", null);

        public static async Task<StudyInfo> GetStudyInfoAsync(string studentId)
        {
            // The ID goes through Uri.EscapeDataString, which throws on null before any request is
            // sent.
            var data = await ApiClient.GetAsync("/study/getStudyInfo", "studentId=" + Uri.EscapeDataString(studentId));
            var info = new StudyInfo
            {
                MinutesPerCredit = data?["minutesPerCredit"]?.Value<int>() ?? 0,
                TodayMinutes = data?["todayMinutes"]?.Value<int>() ?? 0,
                DailyLimitMinutes = data?["dailyLimitMinutes"]?.Value<int>() ?? 0
            };
            // When "subjects" is absent or not an array, Subjects stays the empty list created by
            // StudyInfo.
            if (data?["subjects"] is JArray arr)
                foreach (var item in arr)
                    info.Subjects.Add(new SubjectProgress
                    {
                        Subject = item["subject"]?.Value<int>() ?? 0,
                        Done = item["done"]?.Value<int>() ?? 0,
                        Total = item["total"]?.Value<int>() ?? 0
                    });
            return info;
        }

        /// <summary>
        /// 计时拍照上报：eventType 1 签到、2 签退、3 强制签退、0 定时抓拍；photo 为 base64 JPEG。
        /// 返回留证照片地址，比对失败等抛 ApiException。
        /// </summary>
        public static async Task<string> SignAsync(string studentId, int subject, int eventType, string photo, bool force)
        {
            var data = await ApiClient.PostAsync("/study/sign", new { studentId, subject, eventType, photo, force });
            // Gives null when the response carries no evidenceUrl.
            return data?["evidenceUrl"]?.ToString();
        }

        /// <summary>服务端训练状态 {training, subject, startTime(ms), elapsedSeconds, evidenceUrl}</summary>
        public static Task<JToken> GetTrainingStatusAsync(string studentId) =>
            ApiClient.GetAsync("/study/getTrainingStatus", "studentId=" + Uri.EscapeDataString(studentId));
    }

    /// <summary>
    /// Built from one element of the ID-card lookup. When it is passed back to BindSchoolAsync,
    /// only StudentId and SchoolId are sent.
    /// </summary>
    public class StudentCandidate
    {
        public string StudentId { get; set; }
        public string Name { get; set; }
        public string SchoolId { get; set; }
        public string SchoolName { get; set; }
        public string TrainType { get; set; }

        /// <summary>列表显示：姓名 · 驾校 · 车型</summary>
        public string Display => Name + " · " + SchoolName + " · " + TrainType;
    }

    public class StudyInfo
    {
        public int MinutesPerCredit { get; set; }
        public int TodayMinutes { get; set; }
        public int DailyLimitMinutes { get; set; }
        public List<SubjectProgress> Subjects { get; set; } = new List<SubjectProgress>();

        /// <summary>
        /// Never returns null. For a subject missing from the list it returns a new, unstored entry
        /// with Done and Total at 0. For example, if only subject 1 is present, ForSubject(4) gives
        /// Subject 4 with Remaining 0.
        /// </summary>
        public SubjectProgress ForSubject(int subject) =>
            Subjects.FirstOrDefault(s => s.Subject == subject) ?? new SubjectProgress { Subject = subject };
    }

    public class SubjectProgress
    {
        public int Subject { get; set; }
        public int Done { get; set; }
        public int Total { get; set; }
        /// <summary>
        /// Clamped at zero, so Total 10 with Done 12 gives 0 rather than -2.
        /// </summary>
        public int Remaining => Math.Max(0, Total - Done);
    }
}
