/*
 * Exercises the session flow against the test server: a scan login yields a personal, non-default
 * session, and a later default login keeps that same user and token. With no session, default
 * login picks a default account, and after Clear it returns to that same user id. An unknown QR
 * ticket reports expired without logging in. Default login against an unreachable API URL returns
 * false rather than throwing.
 */
using System.Threading.Tasks;
using TheoryDesktop.Services;
using Xunit;

namespace TheoryDesktop.Tests
{
    /// <summary>扫码登录、默认账户兜底登录与退出回到默认账户</summary>
    public class SessionTests : ServerTest
    {
        public SessionTests(ServerFixture server) : base(server) { }

        [Fact]
        public async Task ScanLogin_KeepsAPersonalSession_ThatSurvivesARestart()
        {
            // The second argument is the ID card the session is expected to carry.
            string userId = await ScanLoginAsync("小明", "350102199001011234");

            Assert.True(SessionService.IsLoggedIn);
            Assert.False(SessionService.Current.IsDefault);
            Assert.Equal("350102199001011234", SessionService.Current.IdCard);

            // 默认登录沿用个人会话
            Assert.True(await SessionService.DefaultLoginAsync());
            Assert.Equal(userId, SessionService.Current.UserId);
            // ApiClient must carry the session token, or later API calls would go out
            // unauthenticated.
            Assert.Equal(SessionService.Current.Token, ApiClient.Token);
        }

        [Fact]
        public async Task DefaultLogin_ThenLogout_ReturnsToTheSameDefaultAccount()
        {
            // The test expects to start with no session, so the default login below is the one
            // that creates it.
            Assert.False(SessionService.IsLoggedIn);
            Assert.True(await SessionService.DefaultLoginAsync());
            Assert.True(SessionService.Current.IsDefault);
            string defaultId = SessionService.Current.UserId;

            await ScanLoginAsync("小红");
            Assert.NotEqual(defaultId, SessionService.Current.UserId);

            // Clear also drops ApiClient's token, which is why the default login that follows goes
            // back to the default account.
            SessionService.Clear();
            Assert.Null(ApiClient.Token);
            Assert.True(await SessionService.DefaultLoginAsync());
            Assert.Equal(defaultId, SessionService.Current.UserId);
        }

        [Fact]
        public async Task ScanLogin_UnknownTicketIsExpired_AndDefaultLoginFailsQuietlyOffline()
        {
            Assert.Equal("expired", await SessionService.CheckQrcodeAsync("no-such-ticket"));
            Assert.False(SessionService.IsLoggedIn);

            // The environment variable points the API at a local address where the login request
            // cannot succeed.
            System.Environment.SetEnvironmentVariable("THEORY_API_URL", "http://127.0.0.1:9");
            Assert.False(await SessionService.DefaultLoginAsync());
            Assert.False(SessionService.IsLoggedIn);
        }
    }
}
