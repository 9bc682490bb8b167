// 替身：应用服务器的本地替代品（stand-in）。这里是它读入的数据与保存在内存里的状态。
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace TheoryServer
{
    public class User
    {
        public string UserId, Token, Nickname, RealName, IdCard, MachineCode, City, StudentId;
        public bool IsDefault;
        public int Vip;
        public DateTime VipExpire;
    }

    public class Ticket
    {
        public DateTime Created;
        public User Confirmed;
    }

    public class Order
    {
        public string OutTradeNo, PlanId, UserId, LicenseCode;
        public int Quantity, TotalFee, Days;
        public bool Paid;
    }

    public class ExamRecord
    {
        public string UserId, CarModel;
        public int Subject, Duration;
        public double Score;
        public bool Pass;
        public DateTime Time;
    }

    public class Training
    {
        public int Subject;
        public DateTime Start;
        public string EvidenceUrl;
    }

    public class ClassRecord
    {
        public string StudentId;
        public int Subject, Minutes;
        public DateTime Start, End;
    }

    public class SendRecord
    {
        public string StudentId;
        public int Subject, Minutes;
        public DateTime Time;
    }

    public class StubState
    {
        public readonly List<JObject> Questions;
        public readonly JObject Content;

        public readonly Dictionary<string, User> UsersByToken = new Dictionary<string, User>();
        public readonly Dictionary<string, Ticket> Tickets = new Dictionary<string, Ticket>();
        public readonly Dictionary<string, Order> Orders = new Dictionary<string, Order>();
        /// <summary>作答记录：(题目ID, 是否答对)，易错题按它统计</summary>
        public readonly List<(string UserId, string QuestionId, bool IsRight)> AnswerRecords = new List<(string, string, bool)>();
        /// <summary>用户的错题/收藏：键为 "科目:题目ID"</summary>
        public readonly Dictionary<string, HashSet<string>> Wrongs = new Dictionary<string, HashSet<string>>();
        public readonly Dictionary<string, HashSet<string>> Favorites = new Dictionary<string, HashSet<string>>();
        public readonly List<ExamRecord> Exams = new List<ExamRecord>();
        public readonly Dictionary<string, Training> Trainings = new Dictionary<string, Training>();
        public readonly List<ClassRecord> ClassRecords = new List<ClassRecord>();
        public readonly List<SendRecord> SendRecords = new List<SendRecord>();
        public readonly Dictionary<string, byte[]> Evidence = new Dictionary<string, byte[]>();

        /// <summary>当前时间（测试可替换以模拟时间流逝）</summary>
        public Func<DateTime> Now = () => DateTime.Now;

        public StubState(string dataDir)
        {
            Questions = ((JArray)JObject.Parse(File.ReadAllText(Path.Combine(dataDir, "questions.json")))["questions"]).Cast<JObject>().ToList();
            Content = JObject.Parse(File.ReadAllText(Path.Combine(dataDir, "content.json")));
        }

        public JArray Section(string name) => (JArray)Content[name];

        public static string NewId(int bytes = 8) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

        public User AddUser(string nickname, bool isDefault, string machineCode = null)
        {
            var user = new User
            {
                UserId = "u" + NewId(4),
                Token = NewId(16),
                Nickname = nickname,
                IsDefault = isDefault,
                MachineCode = machineCode
            };
            UsersByToken[user.Token] = user;
            return user;
        }

        public HashSet<string> SetOf(Dictionary<string, HashSet<string>> map, string userId)
        {
            if (!map.TryGetValue(userId, out var set)) map[userId] = set = new HashSet<string>();
            return set;
        }

        public static long Ms(DateTime time) => new DateTimeOffset(time).ToUnixTimeMilliseconds();
    }
}
