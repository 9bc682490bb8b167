/*
 * Handles licensing against the server. ActivateAsync posts a code together with this machine's
 * code, stores the returned token and expiry through LocalStore, and sets the token on ApiClient
 * for later calls. CheckOnlineAsync turns a server rejection or a network failure into a
 * non-passing result instead of an exception. The two pay-order calls return the raw data token.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TheoryDesktop.Services
{
    /// <summary>授权服务：激活、在线校验、购买下单与支付结果查询</summary>
    public static class LicenseService
    {
        /// <summary>激活授权码：成功后保存本地授权并使用其 token；失败抛 ApiException(服务器提示)</summary>
        public static async Task ActivateAsync(string code)
        {
            string machineCode = MachineCodeService.GetMachineCode();
            var data = await ApiClient.PostAsync("/license/activate", new { code, machineCode });
            // expireTime is milliseconds since the Unix epoch, converted to local time; a missing
            // value yields the epoch itself.
            var license = new LicenseInfo
            {
                Code = code,
                MachineCode = machineCode,
                Token = data?["token"]?.ToString(),
                ExpireTime = DateTimeOffset.FromUnixTimeMilliseconds(data?["expireTime"]?.Value<long>() ?? 0).LocalDateTime
            };
            // The license is saved before the token is set, so if the write throws, ApiClient
            // keeps its previous token.
            LocalStore.SaveLicense(license);
            ApiClient.Token = license.Token;
        }

        /// <summary>在线校验本地授权；被拒或网络异常均不通过</summary>
        public static async Task<LicenseCheckResult> CheckOnlineAsync(LicenseInfo license)
        {
            try
            {
                await ApiClient.PostAsync("/license/check", new { machineCode = license.MachineCode, token = license.Token });
                return new LicenseCheckResult { Passed = true };
            }
            catch (ApiException ex)
            {
                // A server rejection keeps the server's message, and Passed stays false by
                // default.
                return new LicenseCheckResult { Message = ex.Message };
            }
            catch (Exception)
            {
                return new LicenseCheckResult { Message = "授权在线校验失败，请检查网络后重试" };
            }
        }

        public static Task<JToken> CreatePayOrderAsync(string planId, int qty)
        {
            return ApiClient.PostAsync("/license/createPayOrder", new { planId, quantity = qty });
        }

        public static Task<JToken> QueryPayResultAsync(string outTradeNo)
        {
            return ApiClient.GetAsync("/license/queryPayResult", "outTradeNo=" + Uri.EscapeDataString(outTradeNo));
        }
    }

    public class LicenseCheckResult
    {
        public bool Passed { get; set; }
        public string Message { get; set; }
    }
}
