// 替身：应用服务器的本地替代品（stand-in）。这里是宿主、统一信封 {code,msg,data} 与请求取值。
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TheoryServer
{
    public static class StubServer
    {
        /// <summary>建好替身服务器（未启动）；--data 指定数据目录，默认为程序旁的 data</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            string dataDir = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data");
            var state = new StubState(dataDir);
            builder.Services.AddSingleton(state);
            var app = builder.Build();
            var api = new Api(app, state);
            QuestionApi.Map(api);
            AccountApi.Map(api);
            ExamApi.Map(api);
            StudyApi.Map(api);
            return app;
        }
    }

    /// <summary>服务器给出的业务错误，作为 code≠0 的信封返回</summary>
    public class StubError : Exception
    {
        public int Code { get; }
        public StubError(string message, int code = 1) : base(message) { Code = code; }
    }

    /// <summary>一次请求：body（JSON）与 query 合并取值，User 为 Bearer token 对应的用户</summary>
    public class Req
    {
        public JObject Body;
        public IQueryCollection Query;
        public User User;
        public string BaseUrl;

        public string Str(string name)
        {
            var t = Body?[name];
            if (t != null && t.Type != JTokenType.Null) return t.ToString();
            return Query.TryGetValue(name, out var v) ? v.ToString() : null;
        }

        public int Int(string name, int fallback = 0) => int.TryParse(Str(name), out int v) ? v : fallback;

        public int? OptInt(string name) => int.TryParse(Str(name), out int v) ? v : (int?)null;

        public bool Bool(string name) => bool.TryParse(Str(name), out bool v) && v;
    }

    public class Api
    {
        private readonly WebApplication _app;
        public StubState State { get; }

        public Api(WebApplication app, StubState state) { _app = app; State = state; }

        /// <summary>登记一个接口；needUser 时无有效 token 回 401「请先登录」。处理在全局锁内进行</summary>
        public void On(string method, string path, bool needUser, Func<Req, object> handler)
        {
            _app.MapMethods(path, new[] { method }, async (HttpContext ctx) =>
            {
                var req = new Req { Query = ctx.Request.Query, BaseUrl = ctx.Request.Scheme + "://" + ctx.Request.Host };
                if (method == "POST")
                {
                    string text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                    req.Body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
                }
                string auth = ctx.Request.Headers.Authorization.ToString();
                object envelope;
                lock (State)
                {
                    if (auth.StartsWith("Bearer ")) State.UsersByToken.TryGetValue(auth.Substring(7), out req.User);
                    try
                    {
                        if (needUser && req.User == null) throw new StubError("请先登录", 401);
                        envelope = new { code = 0, msg = "", data = handler(req) };
                    }
                    catch (StubError e) { envelope = new { code = e.Code, msg = e.Message, data = (object)null }; }
                }
                return Results.Text(JsonConvert.SerializeObject(envelope), "application/json");
            });
        }

        /// <summary>原样返回字节的 GET（安装包、留证照片）</summary>
        public void File(string path, Func<string, (byte[] Bytes, string Type)> handler)
        {
            _app.MapGet(path, (string name) =>
            {
                (byte[] Bytes, string Type) file;
                lock (State) file = handler(name);
                return file.Bytes == null ? Results.NotFound() : Results.Bytes(file.Bytes, file.Type);
            });
        }
    }
}
