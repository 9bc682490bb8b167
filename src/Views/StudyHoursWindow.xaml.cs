/*
 * Shows a student's training hours. OnLoaded checks the login session and the student id, then
 * fetches the student detail and the send-for-review records in parallel and passes each JSON
 * result to its render method. RenderDetail fills the student header and builds one SubjectRow per
 * subject in fixed order, plus one StudyRecordRow per training record; RenderSendRecords builds
 * SendRecordRow items. The lists are assigned as ItemsSource, and the tab buttons only switch
 * which panel is visible. Each handled failure hides LoadingPanel and shows a message in
 * StudyEmptyText.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    /// <summary>
    /// 学时-学习详情窗口.
    /// 顶部展示学员卡片（姓名/培训车型/证件号/电话/归属驾校）+ 4 科目学时进度（720/960/1440/600 分钟标准、百分比进度条、已审核/未送审等状态）
    /// + 两个标签页：学习记录 / 送审记录.
    /// 数据来自 3 个接口：学员信息 / 学时 / 送审记录.
    /// </summary>
    public partial class StudyHoursWindow : Window
    {
        public StudyHoursWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The study tab is selected before any early return, so the window opens on it even
            // when no data loads.
            RefreshTabButtons(0);
            if (!SessionService.IsLoggedIn)
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                StudyEmptyText.Text = "请先扫码登录后查看学时";
                StudyEmptyText.Visibility = Visibility.Visible;
                return;
            }

            // 没有学员身份（未绑定学员）时无学时数据可查，直接提示去绑定.
            try
            {
                var sid = await StudyService.GetStudentIdAsync(false);
                if (string.IsNullOrEmpty(sid))
                {
                    LoadingPanel.Visibility = Visibility.Collapsed;
                    StudyEmptyText.Text = "当前账号未绑定驾校学员,请先在【学习计时】中完成绑定";
                    StudyEmptyText.Visibility = Visibility.Visible;
                    return;
                }

                // Both requests start before either is awaited, so they run at the same time, and
                // reading Result after WhenAll does not block. If either request throws, the await
                // rethrows and neither render method runs.
                var detailTask = StudyService.GetStudentDetailAsync();
                var sendTask = StudyService.GetSendRecordsAsync();
                await System.Threading.Tasks.Task.WhenAll(detailTask, sendTask);

                LoadingPanel.Visibility = Visibility.Collapsed;
                RenderDetail(detailTask.Result);
                RenderSendRecords(sendTask.Result);
            }
            catch (ApiException ex)
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                StudyEmptyText.Text = ex.Message;
                StudyEmptyText.Visibility = Visibility.Visible;
            }
        }

        private void RenderDetail(JToken data)
        {
            // A null detail shows the empty text and leaves the header, subject rows and record
            // list as they were.
            if (data == null)
            {
                StudyEmptyText.Text = "暂无数据";
                StudyEmptyText.Visibility = Visibility.Visible;
                return;
            }

            var student = data["studentInfo"];
            if (student != null)
            {
                var name = student["name"]?.ToString();
                NameText.Text = string.IsNullOrEmpty(name) ? "未绑定" : name;
                // The avatar shows the first character of the name, or a placeholder when no name
                // is given.
                AvatarText.Text = string.IsNullOrEmpty(name) ? "学" : name.Substring(0, 1);

                var traintype = student["traintype"]?.ToString();
                // The train-type tag keeps its current visibility unless a non-empty value
                // arrives.
                if (!string.IsNullOrEmpty(traintype))
                {
                    TrainTypeText.Text = traintype;
                    TrainTypeTag.Visibility = Visibility.Visible;
                }

                InfoText.Text =
                    "证件号 " + MaskIdCard(student["idcard"]?.ToString()) +
                    "    联系方式 " + MaskPhone(student["phone"]?.ToString()) +
                    "    归属驾校 " + (student["schname"]?.ToString() ?? "-");
            }

            // 4 科目（按固定顺序，缺失用"未报审"占位）
            var byName = new Dictionary<string, JToken>();
            // Items are keyed by subject name; a later item with the same name replaces an earlier
            // one, and items without a name are skipped.
            if (data["trainInfo"] is JArray ti)
                foreach (var item in ti)
                {
                    var subName = item["subjectName"]?.ToString();
                    if (!string.IsNullOrEmpty(subName)) byName[subName] = item;
                }

            var rows = new List<SubjectRow>();
            string[] order = { "科目一", "科目二", "科目三", "科目四" };
            // Fallback standards per subject, used when a subject is absent or has no
            // standardDuration.
            int[] defaultStd = { 720, 960, 1440, 600 };
            for (int i = 0; i < order.Length; i++)
            {
                int completed = 0;
                int std = defaultStd[i];
                string statusText = "未报审";
                SolidColorBrush statusFg = Gray, statusBg = GrayBg;
                if (byName.TryGetValue(order[i], out var item))
                {
                    completed = item["completedVaild"]?.ToObject<int>() ?? 0;
                    std = item["standardDuration"]?.ToObject<int>() ?? defaultStd[i];
                    FormatSendStatus(item["sendAuditStatus"], out statusText, out statusFg, out statusBg);
                }
                // Progress is capped at 100 and is 0 when the standard is not positive: 360
                // completed of 720 gives 50, and 900 of 720 gives 100.
                double pct = std > 0 ? Math.Min(100, completed * 100.0 / std) : 0;
                rows.Add(new SubjectRow
                {
                    Name = order[i],
                    Percent = pct,
                    Detail = "已完成 " + FormatDuration(completed) + " / " + FormatDuration(std),
                    BarBrush = (i == 0 || i == 3) ? Blue : Green,
                    StatusText = statusText,
                    StatusFg = statusFg,
                    StatusBg = statusBg,
                });
            }
            SubjectRows.ItemsSource = rows;

            // 学习记录
            var records = new List<StudyRecordRow>();
            if (data["trainClassRecord"] is JArray list)
            {
                foreach (var r in list)
                {
                    var auditstatus = r["auditstatus"]?.ToString();     // 0 通过 1 不通过 其它 待审
                    string auditText;
                    SolidColorBrush auditFg, auditBg;
                    if (auditstatus == "0") { auditText = "已通过"; auditFg = Green; auditBg = GreenBg; }
                    else if (auditstatus == "1") { auditText = "未通过"; auditFg = Red; auditBg = RedBg; }
                    else { auditText = "待审核"; auditFg = Orange; auditBg = OrangeBg; }

                    FormatKind(r["kind"]?.ToString(), out var kText, out var kFg, out var kBg);

                    // Mileage is divided by 100 for display, so 1234 becomes "里程 12.3km"; zero or
                    // missing mileage shows no text.
                    int mile = r["mile"]?.ToObject<int>() ?? 0;
                    // A reason that is empty or exactly "--" produces no reason text and a
                    // collapsed reason line.
                    var auditReason = r["auditreason"]?.ToString();
                    records.Add(new StudyRecordRow
                    {
                        SubjectText = SubjectName(r["subject"]?.ToString()),
                        KindText = kText,
                        KindFg = kFg,
                        KindBg = kBg,
                        StatusText = auditText,
                        StatusFg = auditFg,
                        StatusBg = auditBg,
                        TimeRange = (r["startTime"]?.ToString() ?? "--") + " ~ " + (r["endTime"]?.ToString() ?? "--"),
                        DurationText = $"培训 {r["duartion"]?.ToObject<int>() ?? 0}分",
                        ValidText = $"有效 {r["vaildtime"]?.ToObject<int>() ?? 0}分",
                        MileText = mile > 0 ? $"里程 {mile / 100.0:F1}km" : "",
                        ReasonText = string.IsNullOrEmpty(auditReason) || auditReason == "--" ? "" : "审核原因:" + auditReason,
                        ReasonVisibility = string.IsNullOrEmpty(auditReason) || auditReason == "--"
                            ? Visibility.Collapsed : Visibility.Visible,
                    });
                }
            }
            StudyRecords.ItemsSource = records;
            // The empty text depends only on the record list, so once detail data arrives it also
            // replaces any earlier message.
            StudyEmptyText.Visibility = records.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RenderSendRecords(JToken data)
        {
            var rows = new List<SendRecordRow>();
            if (data is JArray list)
            {
                foreach (var r in list)
                {
                    // A missing tsrStatus becomes -1 and falls to the default case. This field
                    // codes 0 as pending and 1 as passed, unlike auditstatus in the study records,
                    // where 0 means passed.
                    int status = r["tsrStatus"]?.ToObject<int>() ?? -1;
                    string statusText; SolidColorBrush fg, bg;
                    switch (status)
                    {
                        case 0: statusText = "待审核"; fg = Orange; bg = OrangeBg; break;
                        case 1: statusText = "已通过"; fg = Green; bg = GreenBg; break;
                        case 2: statusText = "未通过"; fg = Red; bg = RedBg; break;
                        default: statusText = "待处理"; fg = Orange; bg = OrangeBg; break;
                    }
                    rows.Add(new SendRecordRow
                    {
                        SubjectText = "科目" + (r["tsrSubject"]?.ToString() ?? "-"),
                        StatusText = statusText,
                        StatusFg = fg,
                        StatusBg = bg,
                        SendTimeText = "送审时间 " + (r["tsrSendTime"]?.ToString() ?? "-"),
                        TrainTimeText = "送审时长 " + (r["tsrTraintime"]?.ToString() ?? "-"),
                        ValidTimeText = "认可时长 " + (r["tsrVaildtime"]?.ToString() ?? "-"),
                    });
                }
            }
            // A non-array result leaves the list empty and shows SendEmptyText.
            SendRecords.ItemsSource = rows;
            SendEmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Tab_Click(object sender, RoutedEventArgs e)
        {
            // The button Tag holds the tab index: 0 for study records and 1 for send records.
            var tab = int.Parse((string)((System.Windows.Controls.Button)sender).Tag);
            RefreshTabButtons(tab);
        }

        /// <summary>
        /// Any index other than 0 or 1 leaves both buttons outlined and both panels hidden.
        /// </summary>
        private void RefreshTabButtons(int active)
        {
            StudyTabBtn.Style = (Style)FindResource(active == 0 ? "PrimaryButton" : "OutlineButton");
            SendTabBtn.Style = (Style)FindResource(active == 1 ? "PrimaryButton" : "OutlineButton");
            StudyPanel.Visibility = active == 0 ? Visibility.Visible : Visibility.Collapsed;
            SendPanel.Visibility = active == 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---------------- 工具 ----------------

        private static string SubjectName(string subject)
        {
            switch (subject)
            {
                case "1": return "科目一";
                case "2": return "科目二";
                case "3": return "科目三";
                case "4": return "科目四";
                // Unknown codes are appended unchanged, and a null code yields only the prefix.
                default: return "科目" + subject;
            }
        }

        /// <summary>
        /// Maps a record kind code to a label and a colour pair; unknown or missing codes get the
        /// grey "其他" style.
        /// </summary>
        private static void FormatKind(string kind, out string text, out SolidColorBrush fg, out SolidColorBrush bg)
        {
            switch (kind)
            {
                case "1": text = "实操"; fg = Orange; bg = OrangeBg; break;
                case "2": text = "课堂"; fg = Blue; bg = BlueBg; break;
                case "3": text = "模拟"; fg = Purple; bg = PurpleBg; break;
                case "4": text = "远程"; fg = Green; bg = GreenBg; break;
                default: text = "其他"; fg = Gray; bg = GrayBg; break;
            }
        }

        private static void FormatSendStatus(JToken status, out string text, out SolidColorBrush fg, out SolidColorBrush bg)
        {
            // Defaults are set first, so a null status, an empty status or a number outside 0..3
            // keeps the grey "未报审" style.
            text = "未报审"; fg = Gray; bg = GrayBg;
            if (status == null || string.IsNullOrEmpty(status.ToString())) return;
            switch (status.ToObject<int>())
            {
                case 0: text = "待审核"; fg = Orange; bg = OrangeBg; break;
                case 1: text = "审核通过"; fg = Green; bg = GreenBg; break;
                case 2: text = "审核驳回"; fg = Red; bg = RedBg; break;
                case 3: text = "未送审"; fg = Gray; bg = GrayBg; break;
            }
        }

        private static string FormatDuration(int minutes)
        {
            // Negative minutes, like zero, render as "0分".
            if (minutes <= 0) return "0分";
            // Minutes are split into units of 45: 100 minutes gives 2 units and 10 minutes, shown
            // as "2学时10分", while 30 minutes shows only "30分".
            int h = minutes / 45, m = minutes % 45;
            return h > 0 ? $"{h}学时{m}分" : $"{m}分";
        }

        private static string MaskIdCard(string idcard)
        {
            if (string.IsNullOrEmpty(idcard)) return "-";
            // IDs shorter than 8 characters are shown unmasked; longer ones keep the first 3 and
            // last 4 characters, so an 18-character ID gets 11 asterisks.
            if (idcard.Length < 8) return idcard;
            return idcard.Substring(0, 3) + new string('*', idcard.Length - 7) + idcard.Substring(idcard.Length - 4);
        }

        private static string MaskPhone(string phone)
        {
            if (string.IsNullOrEmpty(phone)) return "-";
            // Numbers shorter than 7 characters are shown as they are; a 7-character number keeps
            // every digit with no asterisks, and an 11-character one gets 4 asterisks.
            if (phone.Length < 7) return phone;
            return phone.Substring(0, 3) + new string('*', phone.Length - 7) + phone.Substring(phone.Length - 4);
        }

        /// <summary>
        /// Static brushes shared by every window instance, and the row objects hold references to
        /// these same instances.
        /// </summary>
        private static readonly SolidColorBrush Green = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00BFA5"));
        private static readonly SolidColorBrush GreenBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0F2F1"));
        private static readonly SolidColorBrush Blue = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2979FF"));
        private static readonly SolidColorBrush BlueBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E3F2FD"));
        private static readonly SolidColorBrush Purple = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7C4DFF"));
        private static readonly SolidColorBrush PurpleBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EDE7F6"));
        private static readonly SolidColorBrush Orange = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF9100"));
        private static readonly SolidColorBrush OrangeBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF3E0"));
        private static readonly SolidColorBrush Red = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF5252"));
        private static readonly SolidColorBrush RedBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFEBEE"));
        private static readonly SolidColorBrush Gray = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8E8EA3"));
        private static readonly SolidColorBrush GrayBg = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F0F5"));

        /// <summary>
        /// Data item for the subject progress list. It has no change notification, so rows are
        /// rebuilt and ItemsSource reassigned rather than edited in place.
        /// </summary>
        private class SubjectRow
        {
            public string Name { get; set; }
            public double Percent { get; set; }
            public string Detail { get; set; }
            public SolidColorBrush BarBrush { get; set; }
            public string StatusText { get; set; }
            public SolidColorBrush StatusFg { get; set; }
            public SolidColorBrush StatusBg { get; set; }
        }

        /// <summary>
        /// One entry of the study record list, with display text and colours already resolved by
        /// RenderDetail.
        /// </summary>
        private class StudyRecordRow
        {
            public string SubjectText { get; set; }
            public string KindText { get; set; }
            public SolidColorBrush KindFg { get; set; }
            public SolidColorBrush KindBg { get; set; }
            public string StatusText { get; set; }
            public SolidColorBrush StatusFg { get; set; }
            public SolidColorBrush StatusBg { get; set; }
            public string TimeRange { get; set; }
            public string DurationText { get; set; }
            public string ValidText { get; set; }
            public string MileText { get; set; }
            public string ReasonText { get; set; }
            public Visibility ReasonVisibility { get; set; }
        }

        /// <summary>
        /// One entry of the send record list, built by RenderSendRecords with its status colours
        /// already chosen.
        /// </summary>
        private class SendRecordRow
        {
            public string SubjectText { get; set; }
            public string StatusText { get; set; }
            public SolidColorBrush StatusFg { get; set; }
            public SolidColorBrush StatusBg { get; set; }
            public string SendTimeText { get; set; }
            public string TrainTimeText { get; set; }
            public string ValidTimeText { get; set; }
        }
    }
}
