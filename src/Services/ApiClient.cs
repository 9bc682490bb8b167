/*
 * Sends every server call through one HTTP path. GetAsync and PostAsync build the URL from BaseUrl
 * plus a path and pass the request to SendAsync, which attaches the current Token as a Bearer
 * header, reads the body and unwraps the {code,msg,data} envelope. A zero code returns the data
 * token, any other code raises ApiException with the server's message, and a body that is not JSON
 * falls back to the HTTP status. Token is shared static state that session and license code set
 * for all later calls.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TheoryDesktop.Services
{
    /// <summary>
    /// 服务器接口客户端：统一信封 {code,msg,data}，code≠0 抛 ApiException(msg)；
    /// 网络/传输异常原样抛出（不是 ApiException）。
    /// </summary>
    public static class ApiClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>服务器地址，取环境变量 THEORY_API_URL</summary>
        public static string BaseUrl =>
            (Environment.GetEnvironmentVariable("THEORY_API_URL") ?? "https://api.example").TrimEnd('/');

        /// <summary>当前账号/授权 token，以 Bearer 头发送</summary>
        public static string Token { get; set; }

        public static Task<JToken> GetAsync(string path, string query)
        {
            // The query is appended exactly as given, so callers escape their own values; for
            // example, path "/getExamStats" with query "subject=1" gives BaseUrl +
            // "/getExamStats?subject=1".
            string url = BaseUrl + path + (string.IsNullOrEmpty(query) ? "" : "?" + query);
            return SendAsync(new HttpRequestMessage(HttpMethod.Get, url));
        }

        public static Task<JToken> PostAsync(string path, object body)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Post, BaseUrl + path)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            });
        }

        private static async Task<JToken> SendAsync(HttpRequestMessage request)
        {
            using (request)
            {
                // The header is set on each request rather than on the shared client, so a change
                // to Token takes effect on the next call, and an empty Token sends no header.
                if (!string.IsNullOrEmpty(Token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                using (var response = await Http.SendAsync(request))
                {
                    string text = await response.Content.ReadAsStringAsync();
                    JObject envelope;
                    // The body is parsed before the status is checked, so a JSON error envelope on
                    // a non-2xx response still surfaces as ApiException with its msg.
                    try { envelope = JObject.Parse(text); }
                    catch (JsonException)
                    {
                        // For a body that is not JSON, a failing status throws with the status
                        // code, and a successful status throws the format error below.
                        response.EnsureSuccessStatusCode();
                        throw new HttpRequestException("服务器返回格式错误");
                    }
                    // A missing code counts as -1, so an envelope without a code is treated as a
                    // failure.
                    int code = envelope["code"]?.Value<int>() ?? -1;
                    if (code != 0)
                        throw new ApiException(envelope["msg"]?.ToString() ?? "请求失败");
                    // This is null when the envelope has no data field, so callers read it with
                    // null-conditional access.
                    return envelope["data"];
                }
            }
        }
    }

    /// <summary>服务器业务错误（code≠0），Message 为服务器返回的 msg</summary>
    public class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }
    }
}
