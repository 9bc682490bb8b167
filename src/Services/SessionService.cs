/*
 * Keeps the current login session in memory and in the encrypted session.dat. It loads the session
 * lazily on the first access to Current and pushes its token to ApiClient whenever a session is
 * loaded or saved. A session comes either from the QR flow, where CreateQrcodeAsync issues a
 * ticket and CheckQrcodeAsync stores a personal session once it is confirmed, or from
 * DefaultLoginAsync, which logs in a machine-bound default account unless a personal session
 * exists. Clear empties both the memory copy and the file.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TheoryDesktop.Services
{
    /// <summary>
    /// 登录会话：扫码登录的个人账号或本机默认账户，保存在本地（session.dat），首次使用时载入。
    /// </summary>
    public static class SessionService
    {
        private const string SessionFile = "session.dat";
        private static SessionInfo _current;
        /// <summary>
        /// This flag is kept apart from _current so that a missing file, which gives a null
        /// session, is not read again on every access.
        /// </summary>
        private static bool _loaded;

        public static SessionInfo Current
        {
            get
            {
                if (!_loaded)
                {
                    _loaded = true;
                    // A missing or unreadable file yields null, which means not logged in.
                    _current = LocalStore.ReadEncrypted<SessionInfo>(SessionFile);
                    if (_current != null) ApiClient.Token = _current.Token;
                }
                return _current;
            }
        }

        public static bool IsLoggedIn => !string.IsNullOrEmpty(Current?.Token);

        public static void Clear()
        {
            _current = null;
            _loaded = true;
            ApiClient.Token = null;
            // Writing null stores a JSON null, which reads back as no session.
            LocalStore.WriteEncrypted(SessionFile, null);
        }

        /// <summary>
        /// 默认账户兜底登录：已有个人会话则沿用其 token，否则登录本机默认账户；失败返回 false
        /// </summary>
        public static async Task<bool> DefaultLoginAsync()
        {
            // A personal session takes priority; a stored default session is replaced by a fresh
            // default login.
            if (IsLoggedIn && !Current.IsDefault)
            {
                ApiClient.Token = Current.Token;
                return true;
            }
            // Any failure, from the server or the network, returns false instead of throwing.
            try
            {
                var data = await ApiClient.PostAsync("/license/defaultLogin",
                    new { machineCode = MachineCodeService.GetMachineCode() });
                Save(new SessionInfo
                {
                    UserId = data?["userId"]?.ToString(),
                    Token = data?["token"]?.ToString(),
                    Nickname = data?["nickname"]?.ToString(),
                    IsDefault = true
                });
                // This is false when the server returned no token, even though the session was
                // saved.
                return IsLoggedIn;
            }
            catch { return false; }
        }

        /// <summary>创建扫码登录票据，返回 {ticket, qrUrl}</summary>
        public static Task<JToken> CreateQrcodeAsync()
        {
            return ApiClient.PostAsync("/login/createQrcode", new { machineCode = MachineCodeService.GetMachineCode() });
        }

        /// <summary>查询票据状态："waiting"、"confirmed"（已保存为个人会话）或 "expired"</summary>
        public static async Task<string> CheckQrcodeAsync(string ticket)
        {
            var data = await ApiClient.GetAsync("/login/checkQrcode", "ticket=" + System.Uri.EscapeDataString(ticket));
            string status = data?["status"]?.ToString();
            // Only a confirmed status changes local state; waiting and expired just return the
            // status string.
            if (status == "confirmed")
            {
                var user = data["user"];
                // The token is read from beside user in the response, while the profile fields
                // come from inside user.
                Save(new SessionInfo
                {
                    UserId = user?["userId"]?.ToString(),
                    Token = data["token"]?.ToString(),
                    Nickname = user?["nickname"]?.ToString(),
                    RealName = user?["realName"]?.ToString(),
                    IdCard = user?["idCard"]?.ToString(),
                    Avatar = user?["avatar"]?.ToString(),
                    IsDefault = false
                });
            }
            return status;
        }

        private static void Save(SessionInfo session)
        {
            _current = session;
            _loaded = true;
            // The token is set before the file write, so API calls use it even if the write
            // throws.
            ApiClient.Token = session.Token;
            LocalStore.WriteEncrypted(SessionFile, session);
        }
    }

    public class SessionInfo
    {
        public string UserId { get; set; }
        public string Token { get; set; }
        public string Nickname { get; set; }
        public string RealName { get; set; }
        public string IdCard { get; set; }
        public string Avatar { get; set; }
        public bool IsDefault { get; set; }
    }
}
