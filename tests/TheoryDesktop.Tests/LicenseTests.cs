/*
 * Tests licensing, payment, VIP, trial and update flows against the in-process server. Activation
 * and the online check are both refused by the server, and the tests assert that nothing is stored
 * locally as a result. The purchase test takes an order through NOTPAY to SUCCESS by calling the
 * server's /stub/markPaid directly, as the phone would. VIP state is set the same way through
 * /stub/setVip and read back through VipService, whose cached answer is only replaced on a forced
 * refresh. The update test downloads the installer with a progress sink that reports
 * synchronously, and the CompareVersion theory fixes how version strings are ordered.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TheoryDesktop.Services;
using Xunit;

namespace TheoryDesktop.Tests
{
    /// <summary>授权激活与在线校验、购买、VIP 与试用、版本更新</summary>
    public class LicenseTests : ServerTest
    {
        public LicenseTests(ServerFixture server) : base(server) { }

        [Fact]
        public async Task Activation_IsRefused_AndNothingIsSaved()
        {
            // The server refuses this code, and the refusal's message is carried by the exception.
            var ex = await Assert.ThrowsAsync<ApiException>(() => LicenseService.ActivateAsync("ABCD-EFGH-IJKL-MNOP"));
            Assert.False(string.IsNullOrEmpty(ex.Message));
            // A refused activation writes no license file.
            Assert.Null(LocalStore.LoadLicense());
            // The machine code is four groups of four uppercase hex digits joined by hyphens.
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", MachineCodeService.GetMachineCode());
        }

        [Fact]
        public async Task OnlineCheck_DoesNotPass_RefusedOrOffline()
        {
            // The license is built locally with a real machine code and a 30-day expiry; the
            // server still rejects its token.
            var license = new LicenseInfo { MachineCode = MachineCodeService.GetMachineCode(), Token = "t", ExpireTime = DateTime.Now.AddDays(30) };

            var refused = await LicenseService.CheckOnlineAsync(license);
            Assert.False(refused.Passed);
            Assert.Equal("授权校验未通过，请重新激活", refused.Message);

            Environment.SetEnvironmentVariable("THEORY_API_URL", "http://127.0.0.1:9");
            var offline = await LicenseService.CheckOnlineAsync(license);
            Assert.False(offline.Passed);
            // Offline, the check also fails, but its message mentions the network rather than
            // asking for reactivation.
            Assert.Contains("网络", offline.Message);
        }

        [Fact]
        public async Task Purchase_OrderPaidByTheStub_GivesACodeThatIsStillRefused()
        {
            // The default login succeeds but is not enough to create an order, which needs a scan
            // login.
            Assert.True(await SessionService.DefaultLoginAsync());
            var needLogin = await Assert.ThrowsAsync<ApiException>(() => LicenseService.CreatePayOrderAsync("year", 2));
            Assert.Contains("登录", needLogin.Message);

            await ScanLoginAsync("买家");
            var order = await LicenseService.CreatePayOrderAsync("year", 2);
            Assert.Equal(39600, (int)order["totalFee"]);
            string tradeNo = order["outTradeNo"].ToString();
            // Before the server is told the order is paid, its trade state is NOTPAY.
            Assert.Equal("NOTPAY", (await LicenseService.QueryPayResultAsync(tradeNo))["tradeState"].ToString());

            // Payment happens outside the App, so the test marks the order paid on the server
            // directly.
            await Server.StubCallAsync("/stub/markPaid", new { outTradeNo = tradeNo });
            var paid = await LicenseService.QueryPayResultAsync(tradeNo);
            Assert.Equal("SUCCESS", paid["tradeState"].ToString());
            // The year plan grants 365 days along with a code in the machine-code format.
            Assert.Equal(365, (int)paid["days"]);
            string code = paid["licenseCode"].ToString();
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", code);

            // Even the code from a paid order is refused on activation, and nothing is stored.
            await Assert.ThrowsAsync<ApiException>(() => LicenseService.ActivateAsync(code));
            Assert.Null(LocalStore.LoadLicense());
        }

        [Fact]
        public async Task Vip_UnpaidUntilSet_ThenPerSubjectBits()
        {
            // While logged out, the check grants no subject.
            Assert.False((await VipService.CheckAsync("C1")).HasSubject(1));
            string userId = await ScanLoginAsync("会员");
            var unpaid = await VipService.CheckAsync("C1");
            Assert.False(unpaid.IsValid);
            Assert.False(unpaid.HasSubject(1));
            // Without VIP, the VIP question set is refused by the server.
            await Assert.ThrowsAsync<ApiException>(() => QuestionService.GetVipQuestionsAsync("C1", 1));

            await Server.StubCallAsync("/stub/setVip", new { userId, vip = 8, days = 30 });
            Assert.False((await VipService.CheckAsync("C1")).HasSubject(1));  // 30 秒内复用缓存
            // forceRefresh skips the cached result and picks up vip = 8, which grants subject 1
            // but neither subject 4 nor theory.
            var subject1 = await VipService.CheckAsync("C1", forceRefresh: true);
            Assert.True(subject1.HasSubject(1));
            Assert.False(subject1.HasSubject(4));
            Assert.False(subject1.HasTheory);
            Assert.True(subject1.ExpireDate > DateTime.Now.AddDays(29));

            var vipQuestions = await QuestionService.GetVipQuestionsAsync("C1", 1);
            // In the data, 1003 and 1008 are the VIP questions of C1 subject 1.
            Assert.Equal(new[] { "1003", "1008" }, vipQuestions.Select(q => q.Id));
            await Assert.ThrowsAsync<ApiException>(() => QuestionService.GetVipQuestionsAsync("C1", 4));

            await Server.StubCallAsync("/stub/setVip", new { userId, vip = 1, days = 30 });
            var theory = await VipService.CheckAsync("C1", forceRefresh: true);
            // With vip = 1, HasTheory is set and subject 4 becomes available as well.
            Assert.True(theory.HasTheory && theory.HasSubject(4));
        }

        [Fact]
        public async Task Trial_NothingPending_AndTheClaimIsRefused()
        {
            // While logged out, there is nothing pending: (false, 0, 0).
            Assert.Equal((false, 0, 0), await VipService.GetPendingVipAsync());
            await ScanLoginAsync("试用");
            var pending = await VipService.GetPendingVipAsync();
            Assert.False(pending.Has);
            Assert.Equal(0, pending.Days);
            // With no pending VIP, the claim is refused with this message.
            var ex = await Assert.ThrowsAsync<ApiException>(() => VipService.ClaimVipAsync());
            Assert.Equal("暂无可领取的VIP", ex.Message);
        }

        [Fact]
        public async Task UpdateCheck_FindsTheNewerVersion_AndDownloadsTheInstaller()
        {
            // The server offers 1.1.0 as an optional update.
            var info = await UpdateService.CheckAsync();
            Assert.Equal("1.1.0", info.Version);
            Assert.False(info.ForceUpdate);

            int last = -1;
            // SyncProgress reports on the calling thread, so last holds the final value by the
            // time DownloadAsync returns.
            var progress = new SyncProgress(p => last = p);
            string path = await UpdateService.DownloadAsync(info, progress);
            // The installer is 300000 bytes; the final progress report is 100.
            Assert.Equal(300000, new FileInfo(path).Length);
            Assert.Equal(100, last);
            File.Delete(path);
        }

        /// <summary>
        /// Versions compare part by part as numbers. 1.10 beats 1.9.9 because 10 &gt; 9, and 1.0
        /// equals 1.0.0, so a missing part counts as 0. A non-numeric part such as x, or a null
        /// string, makes the left side compare lower here.
        /// </summary>
        [Theory]
        [InlineData("1.1.0", "1.0.9", 1)]
        [InlineData("1.10", "1.9.9", 1)]
        [InlineData("1.0", "1.0.0", 0)]
        [InlineData("1.0.x", "1.0.1", -1)]
        [InlineData(null, "0.0.1", -1)]
        public void CompareVersion(string a, string b, int expected)
        {
            Assert.Equal(expected, UpdateService.CompareVersion(a, b));
        }

        /// <summary>同步回调的 IProgress（Progress&lt;T&gt; 经线程池回调，顺序不定）</summary>
        private class SyncProgress : IProgress<int>
        {
            /// <summary>
            /// Invoked directly by Report, with no thread hop in between.
            /// </summary>
            private readonly Action<int> _report;
            public SyncProgress(Action<int> report) { _report = report; }
            public void Report(int value) => _report(value);
        }
    }
}
