/*
 * Drives StudyService's study-hours flow against the test server, pushing the server clock forward
 * with Advance so sessions gain minutes without waiting. A scan-logged account first binds to a
 * student found by ID card. SignAsync calls then start training, take a mid-session photo and sign
 * out, after which detail, study info, training status and send records show the elapsed minutes.
 * Passing the subject total creates a record sent for audit, and calls from an unbound or
 * logged-out account are refused.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TheoryDesktop.Services;
using Xunit;

namespace TheoryDesktop.Tests
{
    /// <summary>学时：学员绑定、计时签到/抓拍/签退，以及学时详情、统计与训练状态</summary>
    public class StudyTests : ServerTest
    {
        private const string IdCard = "350203199202022345";

        public StudyTests(ServerFixture server) : base(server) { }

        /// <summary>
        /// Captures the current server time and replaces Now with a fixed instant that much later,
        /// so the clock stops moving between calls. Advancing 12 and then 33 minutes leaves Now 45
        /// minutes past the moment of the first call. The lock keeps the read and replacement
        /// together against other users of State.
        /// </summary>
        private void Advance(TimeSpan by)
        {
            lock (Server.State)
            {
                var now = Server.State.Now();
                Server.State.Now = () => now + by;
            }
        }

        [Fact]
        public async Task StudyHours_BindThenSignInPhotoSignOut_AddsTheMinutes()
        {
            await ScanLoginAsync("学员");
            // A freshly scanned account has no bound student, so the id comes back empty rather
            // than throwing.
            Assert.Equal("", await StudyService.GetStudentIdAsync(false));

            var candidate = (await StudyService.GetStudentListByIDCardAsync(IdCard)).Single();
            // Display joins name, school and licence type with " · ".
            Assert.Equal("李四 · 福州安达驾校 · C2", candidate.Display);
            string sid = await StudyService.BindSchoolAsync(candidate);
            Assert.Equal("S2001", sid);
            Assert.Equal(sid, await StudyService.GetStudentIdAsync(false));
            Assert.Equal(sid, await StudyService.GetStudentIdAsync(true));

            string photo = Convert.ToBase64String(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            // In this test, code 1 starts training on subject 4 and returns an evidence URL served
            // under the test server's base address.
            string evidence = await StudyService.SignAsync(sid, 4, 1, photo, false);
            Assert.StartsWith(Server.BaseUrl + "/evidence/", evidence);
            var training = await StudyService.GetTrainingStatusAsync(sid);
            Assert.True((bool)training["training"]);
            Assert.Equal(4, (int)training["subject"]);

            // A second sign-in while training is running is rejected, as is a mid-session photo
            // sent with an empty image.
            var dup = await Assert.ThrowsAsync<ApiException>(() => StudyService.SignAsync(sid, 4, 1, photo, false));
            Assert.Contains("正在训练中", dup.Message);
            var noFace = await Assert.ThrowsAsync<ApiException>(() => StudyService.SignAsync(sid, 4, 0, "", false));
            Assert.Equal("人脸比对失败", noFace.Message);

            Advance(TimeSpan.FromMinutes(12));
            // Code 0 is the mid-session photo; it still returns evidence while training continues.
            Assert.NotEmpty(await StudyService.SignAsync(sid, 4, 0, photo, false));
            Advance(TimeSpan.FromMinutes(33));
            // Sign-out at 12 + 33 = 45 minutes after sign-in ends the training.
            await StudyService.SignAsync(sid, 4, 2, photo, false);

            Assert.False((bool)(await StudyService.GetTrainingStatusAsync(sid))["training"]);
            var detail = await StudyService.GetStudentDetailAsync();
            Assert.Equal("李四", detail["studentInfo"]["name"].ToString());
            var record = ((JArray)detail["trainClassRecord"]).Single();
            // The server's own field names duartion and completedVaild are used as they stand.
            Assert.Equal(45, (int)record["duartion"]);
            Assert.Equal(45, (int)detail["trainInfo"].Single(t => (string)t["subjectName"] == "科目四")["completedVaild"]);

            var info = await StudyService.GetStudyInfoAsync(sid);
            Assert.Equal(45, info.TodayMinutes);
            // Subject 4 has a 600-minute total, so 45 done leaves 600 − 45 = 555 remaining.
            Assert.Equal((45, 600, 555), (info.ForSubject(4).Done, info.ForSubject(4).Total, info.ForSubject(4).Remaining));
            Assert.Equal(0, info.ForSubject(1).Done);
            // With 45 of 600 minutes done, nothing has been sent for audit yet.
            Assert.Empty(await StudyService.GetSendRecordsAsync());

            var closed = await Assert.ThrowsAsync<ApiException>(() => StudyService.SignAsync(sid, 4, 2, photo, false));
            Assert.Contains("没有进行中的训练", closed.Message);
        }

        [Fact]
        public async Task StudyHours_ReachingTheStandard_SendsForAudit_AndForcedSignOutSkipsTheFace()
        {
            await ScanLoginAsync("学员二");
            string sid = await StudyService.BindSchoolAsync((await StudyService.GetStudentListByIDCardAsync("350102199001011234")).Last());
            Assert.Equal("S1002", sid);

            string photo = Convert.ToBase64String(new byte[] { 1, 2, 3 });
            await StudyService.SignAsync(sid, 4, 1, photo, false);
            // Running 610 minutes passes the 600-minute total for subject 4.
            Advance(TimeSpan.FromMinutes(610));
            // Code 3 with an empty photo and true is the forced sign-out, which returns no
            // evidence.
            Assert.Equal("", await StudyService.SignAsync(sid, 4, 3, "", true));

            var info = await StudyService.GetStudyInfoAsync(sid);
            // Remaining stops at 0 rather than going to 600 − 610 = −10.
            Assert.Equal(0, info.ForSubject(4).Remaining);
            var send = (JArray)await StudyService.GetSendRecordsAsync();
            Assert.Equal(4, (int)send.Single()["tsrSubject"]);
            // Reaching the total creates one send record for subject 4 with status 0.
            Assert.Equal(0, (int)send.Single()["tsrStatus"]);
        }

        [Fact]
        public async Task StudyHours_CacheResetOnAccountChange_AndUnboundCallsRefused()
        {
            await ScanLoginAsync("未绑定");
            Assert.Equal("", await StudyService.GetStudentIdAsync(false));
            await Assert.ThrowsAsync<ApiException>(() => StudyService.GetStudentDetailAsync());
            await Assert.ThrowsAsync<ApiException>(() => StudyService.GetStudyInfoAsync("S2001"));

            // Once the session is cleared and the cache reset, the id lookup throws instead of
            // returning the empty string it gave above.
            SessionService.Clear();
            StudyService.ResetCache();
            await Assert.ThrowsAsync<ApiException>(() => StudyService.GetStudentIdAsync(false));
        }
    }
}
