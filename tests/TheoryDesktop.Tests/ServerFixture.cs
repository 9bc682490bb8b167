/*
 * Starts StubServer once, in process, for every test class in the server collection. The data
 * comes from a temporary copy of the shipped data with generated questions added. The fixture
 * publishes the bound address through THEORY_API_URL and exposes StubState so tests can inspect
 * what reached the server. ServerTest gives each test a new local store, a logged-out session and
 * cleared caches, and provides scan login and polling helpers. Test parallelization is disabled
 * for the assembly, because the environment variable and the static services are shared by all
 * tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TheoryDesktop.Services;
using TheoryServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheoryDesktop.Tests
{
    /// <summary>
    /// 在 127.0.0.1 的空闲端口上进程内启动替身服务器：数据为随附的 data，外加车型 ZZ 科目一的 450 道生成题（用于分页）；
    /// App 经 THEORY_API_URL 指向它。
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// ZZ subject 1 holds this many generated questions, which is enough to need several pages.
        /// </summary>
        public const int GeneratedCount = 450;
        public readonly WebApplication App;
        public readonly StubState State;
        public readonly string BaseUrl;
        private readonly HttpClient _http = new HttpClient();

        public ServerFixture()
        {
            // The data is built in a temporary copy, so adding questions never alters the shipped
            // files.
            string dataDir = Directory.CreateTempSubdirectory("theory-data").FullName;
            string shipped = Path.Combine(AppContext.BaseDirectory, "data");
            File.Copy(Path.Combine(shipped, "content.json"), Path.Combine(dataDir, "content.json"));
            var bank = JObject.Parse(File.ReadAllText(Path.Combine(shipped, "questions.json")));
            var questions = (JArray)bank["questions"];
            // Generated questions Z1..Z450 alternate between two chapters by parity, so even ids
            // go to Z-even and odd ids to Z-odd.
            for (int i = 1; i <= GeneratedCount; i++)
            {
                questions.Add(new JObject
                {
                    ["id"] = "Z" + i, ["question"] = "生成题 " + i, ["type"] = 1, ["answertrue"] = "1",
                    ["carModels"] = new JArray("ZZ"), ["subject"] = 1, ["chapterId"] = i % 2 == 0 ? "Z-even" : "Z-odd",
                    ["cityId"] = 0, ["difficulty"] = 1
                });
            }
            File.WriteAllText(Path.Combine(dataDir, "questions.json"), bank.ToString());

            // Port 0 lets the OS pick a free port; after start, App.Urls holds the real bound
            // address.
            App = StubServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--data", dataDir });
            App.StartAsync().GetAwaiter().GetResult();
            State = App.Services.GetRequiredService<StubState>();
            BaseUrl = App.Urls.First();
            // The App's services read the server address from this variable.
            Environment.SetEnvironmentVariable("THEORY_API_URL", BaseUrl);
        }

        /// <summary>调用替身的 /stub/* 接口（手机扫码、支付、设置 VIP 等 App 之外的动作）</summary>
        public async Task<JToken> StubCallAsync(string path, object body)
        {
            var response = await _http.PostAsync(BaseUrl + path,
                new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            var envelope = JObject.Parse(await response.Content.ReadAsStringAsync());
            // Any code other than 0 fails the calling test here, so callers only ever receive
            // data.
            Assert.Equal(0, (int)envelope["code"]);
            return envelope["data"];
        }

        public void Dispose()
        {
            App.StopAsync().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Every class in the server collection shares one ServerFixture, and so one running server.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }

    /// <summary>每个测试一个新的本地数据目录、未登录状态与清空的缓存</summary>
    [Collection("server")]
    public abstract class ServerTest
    {
        protected readonly ServerFixture Server;

        protected ServerTest(ServerFixture server)
        {
            Server = server;
            // Reset here because tests point the variable at an unused port partway through.
            Environment.SetEnvironmentVariable("THEORY_API_URL", server.BaseUrl);
            // Each test gets its own new temporary store directory.
            LocalStore.Dir = Directory.CreateTempSubdirectory("theory-store").FullName;
            // These services hold static state between tests, so it is cleared before each test.
            SessionService.Clear();
            VipService.Reset();
            StudyService.ResetCache();
        }

        /// <summary>扫码登录：App 建票据 → 手机（替身）确认 → App 查询得到 confirmed</summary>
        protected async Task<string> ScanLoginAsync(string nickname, string idCard = null)
        {
            var qr = await SessionService.CreateQrcodeAsync();
            string ticket = qr["ticket"].ToString();
            // The ticket stays waiting until the server is told the phone has scanned it.
            Assert.Equal("waiting", await SessionService.CheckQrcodeAsync(ticket));
            await Server.StubCallAsync("/stub/scan", new { ticket, nickname, realName = nickname, idCard });
            Assert.Equal("confirmed", await SessionService.CheckQrcodeAsync(ticket));
            // Once confirmed, SessionService holds the logged-in user, whose id is returned.
            return SessionService.Current.UserId;
        }

        /// <summary>等待后台（fire-and-forget）请求到达服务器</summary>
        protected async Task WaitUntil(Func<StubState, bool> condition)
        {
            // The state is read under the same lock used by the tests.
            bool Met() { lock (Server.State) return condition(Server.State); }
            // Polls every 50 ms up to 100 times, about 5 seconds, and stops as soon as the
            // condition holds.
            for (int i = 0; i < 100 && !Met(); i++) await Task.Delay(50);
            // If the condition never holds, the test fails here.
            Assert.True(Met());
        }
    }
}
