// 替身：应用服务器的本地替代品（stand-in）。驾校学员、学时、送审与计时签到签退。
// 人脸比对是最简单的替身：照片非空即通过，空照片拒绝（强制签退不比对）。
using Newtonsoft.Json.Linq;

namespace TheoryServer
{
    public static class StudyApi
    {
        private static readonly string[] SubjectNames = { "", "科目一", "科目二", "科目三", "科目四" };

        public static void Map(Api api)
        {
            var s = api.State;
            var study = s.Content["study"];

            api.On("GET", "/study/getStudentId", true, r => new { studentId = r.User.StudentId ?? "" });

            api.On("GET", "/study/getStudentListByIDCard", true, r =>
                s.Section("students").Where(x => (string)x["idCard"] == r.Str("idCard")).Select(x => new
                {
                    studentId = (string)x["studentId"],
                    name = (string)x["name"],
                    schoolId = (string)x["schoolId"],
                    schoolName = (string)x["schoolName"],
                    trainType = (string)x["trainType"]
                }).ToList());

            api.On("POST", "/study/bindSchool", true, r =>
            {
                var student = Student(s, r.Str("studentId"));
                if (student == null || (string)student["schoolId"] != r.Str("schoolId")) throw new StubError("未找到该学员");
                r.User.StudentId = (string)student["studentId"];
                return new { studentId = r.User.StudentId };
            });

            api.On("GET", "/study/getStudentDetail", true, r =>
            {
                var student = Bound(s, r.User);
                string id = (string)student["studentId"];
                return new
                {
                    studentInfo = new
                    {
                        name = (string)student["name"], traintype = (string)student["trainType"], idcard = (string)student["idCard"],
                        phone = (string)student["phone"], schname = (string)student["schoolName"]
                    },
                    trainInfo = new[] { 1, 4 }.Select(k => new
                    {
                        subjectName = SubjectNames[k],
                        completedVaild = Completed(s, id, k),
                        standardDuration = Standard(study, k),
                        sendAuditStatus = s.SendRecords.Any(x => x.StudentId == id && x.Subject == k) ? 0 : 3
                    }).ToList(),
                    trainClassRecord = s.ClassRecords.Where(x => x.StudentId == id).Select(x => new
                    {
                        subject = x.Subject.ToString(), kind = "4", auditstatus = "2", auditreason = "--",
                        startTime = x.Start.ToString("yyyy-MM-dd HH:mm:ss"), endTime = x.End.ToString("yyyy-MM-dd HH:mm:ss"),
                        duartion = x.Minutes, vaildtime = x.Minutes, mile = 0
                    }).ToList()
                };
            });

            api.On("GET", "/study/getSendRecords", true, r =>
            {
                string id = (string)Bound(s, r.User)["studentId"];
                return s.SendRecords.Where(x => x.StudentId == id).Select(x => new
                {
                    tsrSubject = x.Subject, tsrStatus = 0, tsrSendTime = x.Time.ToString("yyyy-MM-dd HH:mm:ss"),
                    tsrTraintime = x.Minutes, tsrVaildtime = x.Minutes
                }).ToList();
            });

            api.On("GET", "/study/getStudyInfo", true, r =>
            {
                string id = Own(s, r);
                return new
                {
                    minutesPerCredit = (int)study["minutesPerCredit"],
                    todayMinutes = s.ClassRecords.Where(x => x.StudentId == id && x.End.Date == s.Now().Date).Sum(x => x.Minutes),
                    dailyLimitMinutes = (int)study["dailyLimitMinutes"],
                    subjects = new[] { 1, 4 }.Select(k => new { subject = k, done = Completed(s, id, k), total = Standard(study, k) }).ToList()
                };
            });

            api.On("POST", "/study/sign", true, r =>
            {
                string id = Own(s, r);
                int eventType = r.Int("eventType");
                string photo = r.Str("photo");
                if (string.IsNullOrEmpty(photo) && !r.Bool("force")) throw new StubError("人脸比对失败");
                s.Trainings.TryGetValue(id, out var open);
                if (eventType == 1 && open != null) throw new StubError("正在训练中，请先签退");
                if (eventType != 1 && open == null) throw new StubError("当前没有进行中的训练");
                string url = "";
                if (!string.IsNullOrEmpty(photo))
                {
                    string name = StubState.NewId(8) + ".jpg";
                    s.Evidence[name] = Convert.FromBase64String(photo);
                    url = r.BaseUrl + "/evidence/" + name;
                }
                if (eventType == 1)
                {
                    s.Trainings[id] = new Training { Subject = r.Int("subject"), Start = s.Now(), EvidenceUrl = url };
                }
                else if (eventType == 2 || eventType == 3)
                {
                    s.Trainings.Remove(id);
                    var end = s.Now();
                    s.ClassRecords.Add(new ClassRecord { StudentId = id, Subject = open.Subject, Start = open.Start, End = end, Minutes = (int)(end - open.Start).TotalMinutes });
                    int done = Completed(s, id, open.Subject);
                    if (done >= Standard(study, open.Subject) && !s.SendRecords.Any(x => x.StudentId == id && x.Subject == open.Subject))
                        s.SendRecords.Add(new SendRecord { StudentId = id, Subject = open.Subject, Minutes = done, Time = end });
                }
                return new { evidenceUrl = url };
            });

            api.On("GET", "/study/getTrainingStatus", true, r =>
            {
                if (!s.Trainings.TryGetValue(Own(s, r), out var t)) return new { training = false };
                return (object)new
                {
                    training = true, subject = t.Subject, startTime = StubState.Ms(t.Start),
                    elapsedSeconds = (int)(s.Now() - t.Start).TotalSeconds, evidenceUrl = t.EvidenceUrl
                };
            });

            api.File("/evidence/{name}", name => (s.Evidence.GetValueOrDefault(name), "image/jpeg"));
        }

        public static JToken Student(StubState s, string studentId) =>
            s.Section("students").FirstOrDefault(x => (string)x["studentId"] == studentId);

        private static JToken Bound(StubState s, User u) =>
            (u.StudentId == null ? null : Student(s, u.StudentId)) ?? throw new StubError("当前账号未绑定驾校学员");

        /// <summary>请求里的 studentId 必须是当前账号绑定的学员</summary>
        private static string Own(StubState s, Req r)
        {
            string id = (string)Bound(s, r.User)["studentId"];
            if (r.Str("studentId") != id) throw new StubError("学员信息不匹配");
            return id;
        }

        private static int Completed(StubState s, string id, int subject) =>
            s.ClassRecords.Where(x => x.StudentId == id && x.Subject == subject).Sum(x => x.Minutes);

        private static int Standard(JToken study, int subject) => (int)study["standards"][subject.ToString()];
    }
}
