// 替身：应用服务器的本地替代品（stand-in）。授权（总是拒绝）、购买（未支付，除非测试标记）、
// VIP（未开通，除非测试设置）、试用（不发放）、扫码登录与版本更新。
namespace TheoryServer
{
    public static class AccountApi
    {
        private const int BitTheory = 1, BitSubject1 = 8, BitSubject4 = 16;

        public static void Map(Api api)
        {
            var s = api.State;

            // 授权服务器的替身：一律拒绝，不签发也不认可任何授权
            api.On("POST", "/license/activate", false, r => throw new StubError("授权码无效或已被使用"));
            api.On("POST", "/license/check", false, r => throw new StubError("授权校验未通过，请重新激活"));

            api.On("POST", "/license/defaultLogin", false, r =>
            {
                string machine = r.Str("machineCode");
                var user = s.UsersByToken.Values.FirstOrDefault(u => u.IsDefault && u.MachineCode == machine)
                           ?? s.AddUser("默认账户", true, machine);
                return new { userId = user.UserId, token = user.Token, nickname = user.Nickname };
            });

            api.On("POST", "/license/createPayOrder", true, r =>
            {
                if (r.User.IsDefault) throw new StubError("请先扫码登录个人账号", 401);
                string plan = r.Str("planId");
                if (plan != "month" && plan != "year") throw new StubError("套餐不存在");
                int qty = r.Int("quantity", 1);
                if (qty < 1) throw new StubError("购买数量无效");
                var order = new Order
                {
                    OutTradeNo = "T" + s.Now().ToString("yyyyMMddHHmmss") + StubState.NewId(3),
                    PlanId = plan,
                    UserId = r.User.UserId,
                    Quantity = qty,
                    TotalFee = (plan == "year" ? 19800 : 4900) * qty,
                    Days = plan == "year" ? 365 : 30
                };
                s.Orders[order.OutTradeNo] = order;
                return new { outTradeNo = order.OutTradeNo, codeUrl = r.BaseUrl + "/pay?order=" + order.OutTradeNo, totalFee = order.TotalFee };
            });

            api.On("GET", "/license/queryPayResult", false, r =>
            {
                if (!s.Orders.TryGetValue(r.Str("outTradeNo") ?? "", out var order)) throw new StubError("订单不存在");
                if (!order.Paid) return new { tradeState = "NOTPAY" };
                return (object)new { tradeState = "SUCCESS", licenseCode = order.LicenseCode, days = order.Days, maxMachines = order.Quantity };
            });

            api.On("POST", "/stub/markPaid", false, r =>
            {
                if (!s.Orders.TryGetValue(r.Str("outTradeNo") ?? "", out var order)) throw new StubError("订单不存在");
                order.Paid = true;
                string hex = StubState.NewId(8).ToUpperInvariant();
                order.LicenseCode ??= string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
                return null;
            });

            api.On("GET", "/license/pendingVip", true, r => new { pending = false, count = 0, totalDays = 0 });
            api.On("POST", "/license/claimVip", true, r => throw new StubError("暂无可领取的VIP"));

            api.On("GET", "/getVIPInfo", true, r =>
            {
                var u = r.User;
                bool valid = u.Vip != 0 && u.VipExpire > s.Now();
                return new
                {
                    isValid = valid,
                    vip = valid ? u.Vip : 0,
                    vipDesc = valid ? "VIP会员" : "免费用户",
                    expireDate = valid ? u.VipExpire.ToString("yyyy-MM-dd HH:mm:ss") : null
                };
            });

            api.On("POST", "/stub/setVip", false, r =>
            {
                var user = s.UsersByToken.Values.FirstOrDefault(u => u.UserId == r.Str("userId")) ?? throw new StubError("用户不存在");
                user.Vip = r.Int("vip");
                user.VipExpire = s.Now().AddDays(r.Int("days"));
                return null;
            });

            api.On("POST", "/login/createQrcode", false, r =>
            {
                string ticket = StubState.NewId(12);
                s.Tickets[ticket] = new Ticket { Created = s.Now() };
                return new { ticket, qrUrl = r.BaseUrl + "/scan?ticket=" + ticket };
            });

            api.On("GET", "/login/checkQrcode", false, r =>
            {
                if (!s.Tickets.TryGetValue(r.Str("ticket") ?? "", out var t) || s.Now() - t.Created > TimeSpan.FromMinutes(5))
                    return new { status = "expired" };
                if (t.Confirmed == null) return new { status = "waiting" };
                var u = t.Confirmed;
                s.Tickets.Remove(r.Str("ticket"));
                return (object)new
                {
                    status = "confirmed",
                    token = u.Token,
                    user = new { userId = u.UserId, nickname = u.Nickname, realName = u.RealName, idCard = u.IdCard, avatar = "" }
                };
            });

            // 手机扫码确认的替身：该票据下一次查询得到一个新用户
            api.On("POST", "/stub/scan", false, r =>
            {
                if (!s.Tickets.TryGetValue(r.Str("ticket") ?? "", out var t)) throw new StubError("二维码已失效");
                t.Confirmed = s.AddUser(r.Str("nickname"), false);
                t.Confirmed.RealName = r.Str("realName");
                t.Confirmed.IdCard = r.Str("idCard");
                return new { userId = t.Confirmed.UserId };
            });

            api.On("GET", "/license/version", false, r =>
            {
                var v = s.Content["version"];
                return new
                {
                    version = (string)v["version"],
                    forceUpdate = (bool)v["forceUpdate"],
                    downloadUrl = r.BaseUrl + "/download/" + (string)v["fileName"],
                    releaseNotes = (string)v["releaseNotes"]
                };
            });

            // 安装包的替身：按数据里的大小生成的字节
            api.File("/download/{name}", name =>
            {
                var v = s.Content["version"];
                if (name != (string)v["fileName"]) return (null, null);
                var bytes = new byte[(int)v["fileSize"]];
                for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(i % 251);
                return (bytes, "application/octet-stream");
            });
        }

        /// <summary>VIP 位掩码：理论=1 全科，科目一=8，科目四=16</summary>
        public static bool HasVip(StubState s, User u, int subject)
        {
            if (u.Vip == 0 || u.VipExpire <= s.Now()) return false;
            return (u.Vip & BitTheory) != 0 || (u.Vip & (subject == 4 ? BitSubject4 : BitSubject1)) != 0;
        }
    }
}
