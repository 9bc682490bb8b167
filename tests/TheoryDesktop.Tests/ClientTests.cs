/*
 * Tests the client services against the in-process server from ServerFixture: the three-abilities
 * question set and its cache, icon tips unwrapped from ApiClient's envelope, how server refusals
 * differ from transport failures, and LocalStore's encrypted files and defaults. Each test starts
 * from ServerTest's fresh local directory and logged-out session. Several tests point
 * THEORY_API_URL at a port with no listener partway through, so a later call has to come from
 * cache or fail at the transport level. The next test's ServerTest constructor restores the
 * address.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TheoryDesktop.Services;
using Xunit;

namespace TheoryDesktop.Tests
{
    /// <summary>三力测试与图标技巧的数据；ApiClient 的信封与错误；LocalStore 的加密文件与默认值</summary>
    public class ClientTests : ServerTest
    {
        public ClientTests(ServerFixture server) : base(server) { }

        [Fact]
        public async Task SanliTest_ServesTheThreeAbilitiesSet_WithTheMemoryMark_AndCachesIt()
        {
            // The first call reaches the server and fills the cache that the second call relies
            // on.
            var questions = await QuestionService.GetSanliQuestionsAsync();

            Assert.Equal(6, questions.Count);
            Assert.Equal("9004", questions.Single(q => q.IsMemory).Id);

            // With nothing listening on the new address, the second call can only succeed from
            // what the first call cached, and the memory mark on 9004 must survive caching.
            Environment.SetEnvironmentVariable("THEORY_API_URL", "http://127.0.0.1:9");
            var cached = await QuestionService.GetSanliQuestionsAsync();
            Assert.True(cached.Single(q => q.Id == "9004").IsMemory);
        }

        [Fact]
        public async Task IconTips_ComeThroughTheEnvelope_GroupedByCategory()
        {
            // GetAsync returns the envelope's data, so the cast to JArray applies to the tip list
            // itself and not to the wrapper.
            var tips = (JArray)await ApiClient.GetAsync("/getIconTips", null);

            // GroupBy yields keys in order of first appearance, so this fixes both the exact two
            // category names and which one comes first.
            Assert.Equal(new[] { "仪表指示灯", "车内按键" }, tips.GroupBy(t => t["category"].ToString()).Select(g => g.Key));
            Assert.All(tips, t => Assert.False(string.IsNullOrEmpty(t["desc"]?.ToString())));
        }

        [Fact]
        public async Task ApiClient_ServerRefusalIsApiException_TransportFailureIsNot()
        {
            // With no token the server refuses, and its message becomes the ApiException message.
            var needLogin = await Assert.ThrowsAsync<ApiException>(() => ApiClient.GetAsync("/getWrongList", "subject=1"));
            Assert.Equal("请先登录", needLogin.Message);

            // An unknown token is still a server refusal and not a transport error.
            ApiClient.Token = "not-a-session";
            await Assert.ThrowsAsync<ApiException>(() => ApiClient.GetAsync("/getWrongList", "subject=1"));

            await ScanLoginAsync("令牌");
            Assert.IsType<JArray>(await ApiClient.GetAsync("/getWrongList", "subject=1"));

            // When the server is unreachable the failure is HttpRequestException (or a subclass),
            // so callers can tell offline apart from a refusal.
            Environment.SetEnvironmentVariable("THEORY_API_URL", "http://127.0.0.1:9");
            var offline = await Record.ExceptionAsync(() => ApiClient.PostAsync("/getQuestionList", new { }));
            Assert.IsAssignableFrom<HttpRequestException>(offline);
        }

        [Fact]
        public void LocalStore_EncryptedFiles_DefaultsForMissingOrUnreadable()
        {
            // The directory is new, so no settings file exists and every field takes its default.
            var settings = LocalStore.LoadSettings();
            Assert.Equal(("C1", "小车", 1, 0, "ask"), (settings.CarModel, settings.ModelName, settings.Subject, settings.CityId, settings.CloseAction));

            settings.CloseAction = "minimize";
            LocalStore.SaveSettings(settings);
            // The plain value must not appear in the file text, which shows settings.dat is stored
            // encrypted.
            Assert.DoesNotContain("minimize", File.ReadAllText(Path.Combine(LocalStore.Dir, "settings.dat")));
            Assert.Equal("minimize", LocalStore.LoadSettings().CloseAction);

            // Plain JSON cannot be read as an encrypted file, so LoadLicense returns null instead
            // of throwing.
            File.WriteAllText(Path.Combine(LocalStore.Dir, "license.dat"), "{\"Token\":\"plain\"}");
            Assert.Null(LocalStore.LoadLicense());
            Assert.Empty(LocalStore.LoadWrongs("C1", 1));
        }

        [Fact]
        public void LocalStore_ProgressPerKey_FavoritesPerModelAndSubject()
        {
            // Progress is keyed by model, subject and key, and a key that was never saved reads as
            // 0 (subject 4 below).
            LocalStore.SaveProgress("C1", 1, "seq", 12);
            LocalStore.SaveProgress("C1", 1, "chapter_101", 3);
            // The duplicate 1001 collapses, which leaves two favorites.
            LocalStore.SaveFavorites("C1", 1, new[] { "1001", "1001", "1002" });

            Assert.Equal((12, 3, 0), (LocalStore.LoadProgress("C1", 1, "seq"), LocalStore.LoadProgress("C1", 1, "chapter_101"), LocalStore.LoadProgress("C1", 4, "seq")));
            Assert.Equal(2, LocalStore.LoadFavorites("C1", 1).Count);
            Assert.Empty(LocalStore.LoadFavorites("C2", 1));
        }
    }
}
