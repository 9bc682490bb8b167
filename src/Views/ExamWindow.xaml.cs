/*
 * Runs one timed mock theory exam in a single window with three views: a confirmation page showing
 * the masked candidate details and pass count, the exam page, and a result page. Starting the exam
 * checks login and the subject's VIP access, then builds a paper through QuestionService and
 * resets all answer state. Selections are kept per question as 0-based option indexes in _answers,
 * and judged outcomes in _results. They are turned into 1-based numbers only when passed to
 * QuestionItem.Check. Judging, the answer sheet, the wrong-answer popup, the score and the final
 * submission all read this shared state. Submit locks it, shows the result view and sends the
 * score to ExamService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TheoryDesktop.Models;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    /// <summary>全真模拟:
    /// 准备确认页 → 考试页 → 结果页,开考前 VIP 校验;
    /// 答对自动下一题,答错弹出悬浮框(10秒自动关闭)并刷新当前分数。</summary>
    public partial class ExamWindow : Window
    {
        /// <summary>
        /// Shared brushes for judged-correct and judged-wrong states. They are used on answer
        /// buttons, sheet cells, the score text and the result label.
        /// </summary>
        private static readonly Brush CorrectBrush = new SolidColorBrush(Color.FromRgb(0x00, 0xBF, 0xA5));
        private static readonly Brush WrongBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x52, 0x52));

        /// <summary>
        /// Car model code given by the caller. It feeds VIP checks, paper generation, the type
        /// label and the saved score.
        /// </summary>
        private readonly string _carModel;
        /// <summary>
        /// Subject number; 4 shows as subject four, and any other value shows as subject one in
        /// titles.
        /// </summary>
        private readonly int _subject;
        /// <summary>
        /// Current paper; null until the first successful StartExamAsync, which is why several
        /// handlers return early on null.
        /// </summary>
        private ExamPaper _paper;
        /// <summary>
        /// Index of the question on screen. Navigation, judging and rendering all read it.
        /// </summary>
        private int _index;
        /// <summary>
        /// Counter bumped for every image load, so a late download for a question the user has
        /// already left is dropped.
        /// </summary>
        private int _imageSeq;
        private bool _submitted;   // 提交试卷后锁定作答
        /// <summary>
        /// Incremented once per wrong judgement. A question can only be judged once, so this
        /// matches the number of false entries in _results.
        /// </summary>
        private int _wrongCount;   // 累计答错题数(交卷时用)

        /// <summary>
        /// One-second exam countdown, replaced on each start and stopped on submit or close.
        /// </summary>
        private DispatcherTimer _timer;
        private int _remainSeconds;
        private int _usedSeconds;   // 已用秒数(结果页用)
        /// <summary>
        /// Wall-clock start, used in Submit so that the used time is at least the real elapsed time
        /// even if ticks were delayed.
        /// </summary>
        private DateTime _startTime;

        // 答错悬浮弹窗:第10秒自动关闭;未及格则提示交卷
        private DispatcherTimer _wrongPopupTimer;
        /// <summary>
        /// Seconds left before the wrong-answer popup closes itself, counted down from 10 by
        /// _wrongPopupTimer.
        /// </summary>
        private int _wrongPopupCountdown;
        /// <summary>
        /// While true, navigation, option clicks, confirmation and the submit button all ignore
        /// input until the popup closes.
        /// </summary>
        private bool _wrongPopupOpen;
        /// <summary>
        /// Same stale-load guard as _imageSeq, but for the popup's copy of the question image.
        /// </summary>
        private int _wrongPopupImageSeq;
        private string _currentImageUrl;   // 当前题图片(点击原图预览用)

        // index -> 用户选择(0 起始下标集合);index -> 是否判对
        private readonly Dictionary<int, HashSet<int>> _answers = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Question index mapped to whether it was judged correct. A key's presence is what
        /// IsLocked means, so a question judged once can't be answered again.
        /// </summary>
        private readonly Dictionary<int, bool> _results = new Dictionary<int, bool>();
        /// <summary>
        /// Option buttons for the question on screen, rebuilt by BuildAnswerButtons on every
        /// render.
        /// </summary>
        private readonly List<Button> _answerButtons = new List<Button>();
        /// <summary>
        /// Sheet cell buttons in question order, so cell i belongs to question i.
        /// </summary>
        private readonly List<Button> _sheetCells = new List<Button>();

        /// <summary>
        /// Subscribes to the static AudioService events so the read-aloud button label follows
        /// playback. OnClosing removes these handlers again. The ready page is filled in only once
        /// the window has loaded.
        /// </summary>
        public ExamWindow(string carModel, int subject)
        {
            InitializeComponent();
            _carModel = carModel;
            _subject = subject;
            var sm = subject == 4 ? "四" : "一";
            Title = "全真模拟 · " + carModel + " · 科目" + sm;
            ReadyTitleText.Text = "驾驶人科目" + sm + "考试系统";
            AudioService.Stopped += OnAudioStopped;
            AudioService.Failed += OnAudioFailed;
            Loaded += (_, __) => InitReady();
        }

        #region 准备确认页

        /// <summary>
        /// Fills the confirmation page from the current session. It shows the real name if one is
        /// set, otherwise the nickname, and a masked form of either. With no name, the avatar
        /// letter falls back to a fixed character. The pass count is fetched without waiting for
        /// it.
        /// </summary>
        private void InitReady()
        {
            var s = SessionService.Current;
            var name = s == null ? null : (string.IsNullOrWhiteSpace(s.RealName) ? s.Nickname : s.RealName);
            var maskedName = MaskName(name);
            ReadyNameText.Text = maskedName;
            ReadyIdText.Text = MaskIdCard(s?.IdCard);
            CandidateNameText.Text = maskedName;
            CandidateTypeText.Text = CarTypeName(_carModel);
            CandidateSubjectText.Text = "科目" + (_subject == 4 ? "四" : "一");
            AvatarText.Text = string.IsNullOrEmpty(name) ? "考" : name.Substring(0, 1);
            LoadAvatar(s?.Avatar);
            LoadPassCountAsync();
        }

        /// <summary>
        /// Shows the downloaded avatar in place of the letter only when a non-null image comes
        /// back. Otherwise the letter stays.
        /// </summary>
        private async void LoadAvatar(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            var img = await ImageLoader.LoadAsync(url);
            if (img != null)
            {
                AvatarImage.Source = img;
                AvatarImage.Visibility = Visibility.Visible;
                AvatarText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>准备确认页"合格线"数字:考试统计中的通过次数;未登录固定 0。</summary>
        private async System.Threading.Tasks.Task LoadPassCountAsync()
        {
            // Stays 0 for guests and whenever the stats request throws, so the label always gets a
            // number.
            int passed = 0;
            if (SessionService.IsLoggedIn)
            {
                try { passed = (await ExamService.GetExamStatsAsync(_subject)).PassCount; }
                catch { /* 加载失败维持 0 */ }
            }
            ReadyPassCountText.Text = passed.ToString();
        }

        /// <summary>
        /// Masks a display name. A blank name gives a default label, a single character is shown as
        /// is, two characters keep the first plus one star, and longer names keep the first and
        /// last with three stars between them. For example, "ABCD" becomes "A***D".
        /// </summary>
        private static string MaskName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "考生";
            if (name.Length == 1) return name;
            if (name.Length == 2) return name.Substring(0, 1) + "*";
            return name.Substring(0, 1) + "***" + name.Substring(name.Length - 1);
        }

        /// <summary>
        /// Masks an ID number. A blank value gives a dash. Up to 8 characters keeps the first two
        /// plus four stars. Longer values keep four characters at each end around ten stars, so an
        /// 18-character number stays 18 characters long.
        /// </summary>
        private static string MaskIdCard(string idCard)
        {
            if (string.IsNullOrWhiteSpace(idCard)) return "—";
            if (idCard.Length <= 8) return idCard.Substring(0, 2) + "****";
            return idCard.Substring(0, 4) + "**********" + idCard.Substring(idCard.Length - 4);
        }

        /// <summary>
        /// Maps a car model code to its display name, ignoring case. Null, empty and unknown codes
        /// all fall through to the default small-car name.
        /// </summary>
        private static string CarTypeName(string model)
        {
            switch ((model ?? "").ToUpperInvariant())
            {
                case "A1": return "大型客车";
                case "A2": return "牵引车";
                case "A3": return "城市公交车";
                case "B1": return "中型客车";
                case "B2": return "大型货车";
                case "C2": return "小型自动挡汽车";
                case "D": return "普通三轮摩托车";
                case "E": return "普通二轮摩托车";
                case "F": return "轻便摩托车";
                default: return "小型汽车";
            }
        }

        /// <summary>
        /// Both the ready page and the result page (Retry_Click) start through StartExamAsync,
        /// which resets all exam state. The returned task is not awaited.
        /// </summary>
        private void ReadyConfirm_Click(object sender, RoutedEventArgs e) => StartExamAsync();
        private void ReadyBack_Click(object sender, RoutedEventArgs e) => Close();
        private void ExamBack_Click(object sender, RoutedEventArgs e) => Close();

        #endregion

        #region 开始考试 / 计时

        /// <summary>
        /// Gates the exam and then starts it. A missing or default session opens the modal
        /// scan-login window, and it goes on only if that login worked. Next comes the VIP check
        /// for this subject. The paper is loaded behind the loading mask, and a null paper, an
        /// empty paper or an exception all return to the ready page. Only after that are the
        /// answers, results, index, submitted flag and wrong count reset, the sheet built, the
        /// views swapped and the first question rendered with the timer running.
        /// </summary>
        private async System.Threading.Tasks.Task StartExamAsync()
        {
            if (SessionService.Current == null || SessionService.Current.IsDefault)
            {
                MessageBox.Show(this, "请先扫码登录后再参加全真模拟", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                new ScanLoginWindow { Owner = this }.ShowDialog();
                if (!SessionService.IsLoggedIn) return;
            }

            var vip = await VipService.CheckAsync(_carModel, false);
            if (!vip.HasSubject(_subject))
            {
                MessageBox.Show(this, "全真模拟为VIP功能,请先开通", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The finally below hides the mask on every path, including the early returns for an
            // empty paper and for failure.
            LoadingMask.Visibility = Visibility.Visible;
            try
            {
                _paper = await QuestionService.GenerateExamAsync(_carModel, _subject);
                if (_paper == null || _paper.Questions.Count == 0)
                {
                    MessageBox.Show(this, "题库暂无题目，无法组卷", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "组卷失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            finally { LoadingMask.Visibility = Visibility.Collapsed; }

            // The reset happens only after a paper loaded. A failed retry therefore leaves the old
            // exam's data in place.
            _answers.Clear();
            _results.Clear();
            _index = 0;
            _submitted = false;
            _wrongCount = 0;
            RuleText.Text = string.Format("共{0}题 满分{1}分 {2}分及格",
                _paper.Questions.Count, _paper.TotalScore, _paper.PassScore);

            BuildAnswerSheet();
            ReadyView.Visibility = Visibility.Collapsed;
            ResultView.Visibility = Visibility.Collapsed;
            ExamView.Visibility = Visibility.Visible;
            RenderQuestion();
            StartTimer();
        }

        /// <summary>
        /// Starts a fresh countdown from the paper's time limit and stops any earlier timer first,
        /// so a retry never runs two timers. When the remaining time reaches 0, the tick stops the
        /// timer and calls Submit, which then hands in whatever has been answered.
        /// </summary>
        private void StartTimer()
        {
            _remainSeconds = _paper.TimeSeconds;
            _usedSeconds = 0;
            _startTime = DateTime.Now;
            UpdateTimerText();
            _timer?.Stop();
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, e) =>
            {
                _remainSeconds--;
                _usedSeconds++;
                UpdateTimerText();
                if (_remainSeconds <= 0)
                {
                    _timer.Stop();
                    Submit();
                }
            };
            _timer.Start();
        }

        /// <summary>
        /// Shows the remaining time as minutes and seconds clamped at zero, so 2700 seconds reads
        /// 45:00. The colour switches to the wrong brush below 60 seconds, to a fixed hex colour
        /// below 300, and otherwise uses the theme's PrimaryBrush.
        /// </summary>
        private void UpdateTimerText()
        {
            TimerText.Text = TimeSpan.FromSeconds(Math.Max(0, _remainSeconds)).ToString(@"mm\:ss");
            TimerText.Foreground = _remainSeconds < 60 ? WrongBrush
                : _remainSeconds < 300 ? (Brush)new BrushConverter().ConvertFrom("#FF9100")
                : (Brush)FindResource("PrimaryBrush");
        }

        #endregion

        #region 答题卡

        /// <summary>
        /// Lays out the answer sheet as a grid with a narrow header column and ten star columns.
        /// There is one header row plus (total + 9) / 10 question rows. For example, 45 questions
        /// give 5 rows, and the inner loop breaks after cell 45, leaving the last row half full.
        /// Each cell's Tag holds its 0-based question index for Sheet_Click.
        /// </summary>
        private void BuildAnswerSheet()
        {
            SheetGrid.Children.Clear();
            SheetGrid.RowDefinitions.Clear();
            SheetGrid.ColumnDefinitions.Clear();
            _sheetCells.Clear();

            int total = _paper.Questions.Count;
            int rows = (total + 9) / 10;
            // 列头:"题目" + 列1..列10
            SheetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            for (int c = 0; c < 10; c++)
                SheetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Row 0 and column 0 hold the headers, so question idx sits at grid row idx / 10 + 1
            // and column idx % 10 + 1.
            SheetGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            AddSheetHeader("题目", 0, 0);
            for (int c = 0; c < 10; c++) AddSheetHeader((c + 1) + "列", 0, c + 1);

            for (int row = 0; row < rows; row++)
            {
                SheetGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                AddSheetHeader((row + 1) + "行", row + 1, 0);
                for (int col = 0; col < 10; col++)
                {
                    int idx = row * 10 + col;
                    if (idx >= total) break;
                    var num = new TextBlock { Text = (idx + 1).ToString(), FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                    var cell = new Button
                    {
                        Tag = idx,
                        Height = 24,
                        Margin = new Thickness(1),
                        Padding = new Thickness(0),
                        Content = new Border { CornerRadius = new CornerRadius(3), Child = num },
                        Template = PlainTemplate()
                    };
                    cell.Click += Sheet_Click;
                    Grid.SetRow(cell, row + 1);
                    Grid.SetColumn(cell, col + 1);
                    SheetGrid.Children.Add(cell);
                    _sheetCells.Add(cell);
                }
            }
            RefreshAnswerSheet();
        }

        /// <summary>
        /// Adds one tinted header cell at the given grid position. The text uses the theme's
        /// PrimaryBrush.
        /// </summary>
        private void AddSheetHeader(string text, int row, int col)
        {
            var b = new Border
            {
                Background = (Brush)new BrushConverter().ConvertFrom("#EAF2FF"),
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(1),
                Height = 22,
                Child = new TextBlock { Text = text, FontSize = 10, Foreground = (Brush)FindResource("PrimaryBrush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            Grid.SetRow(b, row);
            Grid.SetColumn(b, col);
            SheetGrid.Children.Add(b);
        }

        /// <summary>
        /// Recolours every sheet cell from _results. Judged cells get a check or cross on the
        /// correct or wrong brush, and unjudged cells show their number on white. The current
        /// question is painted last with PrimaryBrush, so it overrides both. The summary line
        /// counts judged questions and _wrongCount.
        /// </summary>
        private void RefreshAnswerSheet()
        {
            if (_paper == null) return;
            for (int i = 0; i < _sheetCells.Count; i++)
            {
                var border = (Border)_sheetCells[i].Content;
                var num = (TextBlock)border.Child;
                var locked = IsLocked(i);
                num.Text = (i + 1).ToString();
                if (locked)
                {
                    border.Background = _results[i] ? CorrectBrush : WrongBrush;
                    num.Foreground = Brushes.White;
                    num.Text = _results[i] ? "✓" : "✗";
                }
                else
                {
                    // 未答题:白底、普通文字色
                    border.Background = Brushes.White;
                    num.Foreground = (Brush)FindResource("TextBrush");
                }
                if (i == _index)
                {
                    border.Background = (Brush)FindResource("PrimaryBrush");
                    num.Foreground = Brushes.White;
                }
            }
            AnsweredText.Text = string.Format("已答 {0}/{1} · 错题 {2}", _results.Count, _paper.Questions.Count, _wrongCount);
        }

        private void Sheet_Click(object sender, RoutedEventArgs e)
        {
            // While the wrong-answer popup is open, jumping to another question is blocked.
            if (_wrongPopupOpen) return;
            _index = (int)((Button)sender).Tag;
            RenderQuestion();
        }

        #endregion

        #region 题目渲染

        /// <summary>
        /// Draws _paper.Questions[_index] and brings every dependent part in line with it. It stops
        /// any audio, builds the numbered stem with keyword highlighting, and adds the option
        /// texts. It then loads the image, rebuilds and colours the answer buttons, shows or hides
        /// the explanation, repaints the sheet and sets the multi-choice confirm button. Every
        /// navigation path calls this after changing _index.
        /// </summary>
        private void RenderQuestion()
        {
            var q = _paper.Questions[_index];
            AudioService.Stop();
            UpdateAudioBtn();

            TypeText.Text = q.TypeName;
            ScorePerText.Text = "每题 " + FormatScore(_paper.ScoreOf(q)) + " 分";
            // 题干:重点关键字着色
            var runs = QuestionText.Inlines;
            // Clears the stem first, since Inlines would otherwise collect the previous question's
            // text.
            runs.Clear();
            runs.Add(new Run(_index + 1 + ". ") { FontWeight = FontWeights.Bold });
            foreach (var inline in RichTextFormatter.QuestionInlines(
                q.Question,
                new SolidColorBrush(Color.FromRgb(0xE7, 0x4C, 0x3C)),
                (Brush)FindResource("PrimaryBrush"),
                q.AssuredKeywords, q.ExplainKeywords, q.Keyword))
                runs.Add(inline);

            OptionsTextPanel.Children.Clear();
            // True/false questions (type 1) always get two options. Others get one per non-blank
            // entry in Options, labelled A, B… from the first optionCount entries.
            int optionCount = q.Type == 1 ? 2 : q.Options.Count(o => !string.IsNullOrWhiteSpace(o));
            for (int i = 0; i < optionCount; i++)
            {
                OptionsTextPanel.Children.Add(new TextBlock
                {
                    Text = (char)('A' + i) + ". " + q.Options[i],
                    FontSize = 14,
                    LineHeight = 24,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("TextBrush"),
                    Margin = new Thickness(0, 3, 0, 3)
                });
            }

            // These run after _index is set, and RefreshAnswerButtons needs the buttons built just
            // before it.
            LoadImage(q.ImageUrl);
            BuildAnswerButtons(q, optionCount);
            RefreshAnswerButtons();
            RefreshExplainPanel(q);
            RefreshAnswerSheet();
            UpdateConfirmMultiBtn();

            HintTypeText.Text = "操作提示: " + q.TypeName;
            HintDescText.Text = q.Type == 1 ? "本题为判断题，请判断对错！"
                : q.Type == 3 ? "本题为多选题，请选择所有正确答案后点击确认！"
                : "本题为单选题，请选择一个正确答案！";

            // 已作答且答错的题再次进入:弹出悬浮解析框
            if (!_submitted && IsLocked(_index) && !_results[_index])
                ShowWrongPopup(_index);
        }

        /// <summary>
        /// Hides the image box for a blank URL. Otherwise it clears the old picture and downloads
        /// the new one. The sequence check drops the result if another LoadImage call started
        /// meanwhile. A null image hides the box.
        /// </summary>
        private async void LoadImage(string url)
        {
            _currentImageUrl = url;
            if (string.IsNullOrWhiteSpace(url))
            {
                ImageBox.Visibility = Visibility.Collapsed;
                QuestionImage.Source = null;
                return;
            }
            ImageBox.Visibility = Visibility.Visible;
            QuestionImage.Source = null;
            var seq = ++_imageSeq;
            var img = await ImageLoader.LoadAsync(url);
            if (seq != _imageSeq) return;
            if (img != null) QuestionImage.Source = img;
            else ImageBox.Visibility = Visibility.Collapsed;
        }

        private void QuestionImage_Click(object sender, MouseButtonEventArgs e) => ShowImagePreview();
        private void PreviewImage_Click(object sender, RoutedEventArgs e) => ShowImagePreview();

        /// <summary>
        /// Opens a modal preview of the current question's image; does nothing when the question
        /// has no image.
        /// </summary>
        private void ShowImagePreview()
        {
            if (string.IsNullOrWhiteSpace(_currentImageUrl)) return;
            new ImagePreviewWindow(_currentImageUrl) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Toggles reading aloud. While playing it stops; otherwise it plays the question's audio
        /// URL, or tells the user there is none and returns without changing the label.
        /// </summary>
        private void Audio_Click(object sender, RoutedEventArgs e)
        {
            if (_paper == null) return;
            var q = _paper.Questions[_index];
            if (AudioService.IsPlaying)
            {
                AudioService.Stop();
            }
            else
            {
                if (string.IsNullOrWhiteSpace(q.AudioUrl))
                {
                    MessageBox.Show(this, "本题暂无语音", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                AudioService.Play(q.AudioUrl);
            }
            UpdateAudioBtn();
        }

        /// <summary>
        /// Both audio events only refresh the button label. BeginInvoke queues the update on the
        /// window's dispatcher, and it is skipped when the window is not loaded.
        /// </summary>
        private void OnAudioStopped()
        {
            if (!IsLoaded) return;
            Dispatcher.BeginInvoke(new Action(UpdateAudioBtn));
        }

        private void OnAudioFailed(string message)
        {
            if (!IsLoaded) return;
            Dispatcher.BeginInvoke(new Action(UpdateAudioBtn));
        }

        private void UpdateAudioBtn()
        {
            AudioBtn.Content = AudioService.IsPlaying ? "停止" : "读题";
        }

        /// <summary>
        /// Creates one square button per option, with its 0-based index in Tag. True/false uses a
        /// check for index 0 and a cross for index 1, so those map to answers 1 and 2. All other
        /// types use letters.
        /// </summary>
        private void BuildAnswerButtons(QuestionItem q, int optionCount)
        {
            _answerButtons.Clear();
            AnswerButtonsPanel.Children.Clear();
            for (int i = 0; i < optionCount; i++)
            {
                var label = q.Type == 1 ? (i == 0 ? "✓" : "✗") : ((char)('A' + i)).ToString();
                var content = new TextBlock { Text = label, FontSize = 22, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                var btn = new Button
                {
                    Tag = i,
                    Width = 56,
                    Height = 56,
                    Margin = new Thickness(0, 0, 10, 0),
                    Cursor = Cursors.Hand,
                    Content = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1.5), Child = content },
                    Template = PlainTemplate()
                };
                btn.Click += Option_Click;
                AnswerButtonsPanel.Children.Add(btn);
                _answerButtons.Add(btn);
            }
        }

        // 锁定/提交后正确选项绿底、所选错误项红底、其余灰字;未锁定时选中项高亮蓝
        private void RefreshAnswerButtons()
        {
            // Each button is reset to neutral colours before the state-specific colours are
            // applied, so nothing carries over from the last render. Results are shown once the
            // question is judged or the paper is submitted.
            if (_paper == null || _answerButtons.Count == 0) return;
            var q = _paper.Questions[_index];
            var showResult = _submitted || IsLocked(_index);
            var selected = _answers.TryGetValue(_index, out var sel) ? sel : new HashSet<int>();
            for (int i = 0; i < _answerButtons.Count; i++)
            {
                var border = (Border)_answerButtons[i].Content;
                var label = (TextBlock)border.Child;
                border.Background = Brushes.White;
                border.BorderBrush = (Brush)new BrushConverter().ConvertFrom("#D0D5E0");
                label.Foreground = (Brush)FindResource("TextBrush");
                if (showResult)
                {
                    // Shown indexes are 0-based, so option i matches answer number i + 1. For
                    // example, button B (i = 1) is green when CorrectAnswers holds 2.
                    if (q.CorrectAnswers.Contains(i + 1))      // CorrectAnswers 1 起始
                    {
                        border.Background = CorrectBrush;
                        border.BorderBrush = CorrectBrush;
                        label.Foreground = Brushes.White;
                    }
                    else if (selected.Contains(i))
                    {
                        border.Background = WrongBrush;
                        border.BorderBrush = WrongBrush;
                        label.Foreground = Brushes.White;
                    }
                    else label.Foreground = (Brush)new BrushConverter().ConvertFrom("#C0C4D0");
                }
                else if (selected.Contains(i))
                {
                    border.Background = (Brush)new BrushConverter().ConvertFrom("#EAF2FF");
                    border.BorderBrush = (Brush)FindResource("PrimaryBrush");
                    label.Foreground = (Brush)FindResource("PrimaryBrush");
                }
            }
        }

        /// <summary>
        /// Ignored after submission, while the popup is open, or once this question is judged.
        /// Multi-choice (type 3) only toggles the option in the selection set and waits for
        /// ConfirmMulti_Click. Single-choice and true/false replace the set with the clicked option
        /// and judge straight away.
        /// </summary>
        private void Option_Click(object sender, RoutedEventArgs e)
        {
            if (_submitted || _wrongPopupOpen) return;
            var q = _paper.Questions[_index];
            if (IsLocked(_index)) return;
            int opt = (int)((Button)sender).Tag;
            if (q.Type == 3)
            {
                // 多选题：累选，点击切换，需点确认才判题
                if (!_answers.TryGetValue(_index, out var multi)) _answers[_index] = multi = new HashSet<int>();
                // Remove returns false when the option was not selected, so a single call toggles
                // it either way.
                if (!multi.Remove(opt)) multi.Add(opt);
                RefreshAnswerButtons();
                return;
            }

            // 单选/判断：点即判，答错弹悬浮框
            if (!_answers.TryGetValue(_index, out var set))
                _answers[_index] = set = new HashSet<int>();
            set.Clear();
            set.Add(opt);
            JudgeCurrentQuestion();
        }

        /// <summary>
        /// Judges a multi-choice question only if it is still open and at least one option is
        /// picked. Otherwise it warns and leaves the question unjudged.
        /// </summary>
        private void ConfirmMulti_Click(object sender, RoutedEventArgs e)
        {
            if (_submitted || _wrongPopupOpen) return;
            if (_paper.Questions[_index].Type != 3 || IsLocked(_index)) return;
            if (!_answers.TryGetValue(_index, out var set) || set.Count == 0)
            {
                MessageBox.Show(this, "请先选择答案", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            JudgeCurrentQuestion();
        }

        /// <summary>判定当前题(1 起始下标 -> QuestionItem.Check);答对自动下一题,答错弹悬浮框</summary>
        private void JudgeCurrentQuestion()
        {
            // Converts the 0-based selection to 1-based numbers for Check. For example, {0, 2}
            // becomes [1, 3]. The result is stored in _results before the buttons are refreshed,
            // so the refresh already shows the locked colours. A correct answer moves on at once.
            // A wrong one counts toward _wrongCount, updates the score and opens the popup, which
            // advances when it closes.
            var q = _paper.Questions[_index];
            var selected = _answers[_index].Select(i => i + 1).ToList();
            var correct = q.Check(selected);
            _results[_index] = correct;
            RefreshAnswerButtons();
            UpdateConfirmMultiBtn();

            if (correct)
            {
                UpdateCurrentScore();
                GoNextOrStay();
            }
            else
            {
                _wrongCount++;
                UpdateCurrentScore();
                ShowWrongPopup(_index);
            }
        }

        /// <summary>
        /// A question is locked once it has any entry in _results, whether correct or wrong.
        /// </summary>
        private bool IsLocked(int i) => _results.ContainsKey(i);

        /// <summary>
        /// The confirm button appears only for an unjudged multi-choice question before submission.
        /// </summary>
        private void UpdateConfirmMultiBtn()
        {
            var q = _paper.Questions[_index];
            ConfirmMultiBtn.Visibility = !_submitted && q.Type == 3 && !IsLocked(_index)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Moves to the next question. On the last one it stays put and only repaints the sheet so
        /// the final cell shows its result.
        /// </summary>
        private void GoNextOrStay()
        {
            if (_index < _paper.Questions.Count - 1)
            {
                _index++;
                RenderQuestion();
            }
            else
            {
                RefreshAnswerSheet(); // 末题答对:刷新答题卡最后一格
            }
        }

        /// <summary>
        /// Previous and Next move one step within the bounds of the paper and are blocked while the
        /// popup is open.
        /// </summary>
        private void Prev_Click(object sender, RoutedEventArgs e)
        {
            if (_wrongPopupOpen) return;
            if (_index > 0) { _index--; RenderQuestion(); }
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            if (_wrongPopupOpen) return;
            if (_index < _paper.Questions.Count - 1) { _index++; RenderQuestion(); }
        }

        // 判定前隐藏"正确答案/解析"区,判定或交卷后显示
        private void RefreshExplainPanel(QuestionItem q)
        {
            // Before submission the panel shows the stored judgement. After submission it
            // recomputes from the stored selection with Check, and an empty selection reads as
            // unanswered. The short tip is shown only when it is non-blank and differs from the
            // full explanation.
            if (!_submitted && !IsLocked(_index))
            {
                ExplainPanel.Visibility = Visibility.Collapsed;
                return;
            }
            ExplainPanel.Visibility = Visibility.Visible;
            if (!_submitted && IsLocked(_index))
            {
                var ok = _results[_index];
                JudgeResultText.Text = ok ? "回答正确" : "回答错误";
                JudgeResultText.Foreground = ok ? CorrectBrush : WrongBrush;
            }
            else
            {
                var selected = _answers.TryGetValue(_index, out var s) ? s.Select(i => i + 1).ToList() : new List<int>();
                var ok = q.Check(selected);
                JudgeResultText.Text = selected.Count == 0 ? "未作答" : ok ? "回答正确" : "回答错误";
                JudgeResultText.Foreground = ok ? CorrectBrush : WrongBrush;
            }
            CorrectAnswerText.Text = "正确答案:" + q.CorrectText;
            ExplainText.Text = string.IsNullOrWhiteSpace(q.Explain) ? "暂无解析" : q.Explain;
            bool hasConcise = !string.IsNullOrWhiteSpace(q.ConciseExplain) && q.ConciseExplain != q.Explain;
            TipPanel.Visibility = hasConcise ? Visibility.Visible : Visibility.Collapsed;
            if (hasConcise) TipText.Text = q.ConciseExplain;
        }

        #endregion

        #region 分数 / 悬浮弹窗

        /// <summary>当前分数 = 满分 - 已判错题得分</summary>
        private double CurrentScore()
        {
            // Subtracts the points of each question judged wrong from the paper total, never going
            // below 0. Unjudged questions cost nothing yet. For example, a total of 100 with two
            // wrong one-point questions gives 98.
            double lost = 0;
            foreach (var kv in _results)
                if (!kv.Value) lost += _paper.ScoreOf(_paper.Questions[kv.Key]);
            return Math.Max(0, _paper.TotalScore - lost);
        }

        /// <summary>
        /// Shows the running score, using the wrong brush once it falls below the pass score.
        /// </summary>
        private void UpdateCurrentScore()
        {
            var score = CurrentScore();
            CurrentScoreText.Text = FormatScore(score);
            CurrentScoreText.Foreground = score < _paper.PassScore ? WrongBrush : (Brush)FindResource("PrimaryBrush");
        }

        /// <summary>
        /// Fills the popup with the question, the correct answer and the user's answer. The user's
        /// picks are sorted and turned into letters with their option texts, so a selection of {2,
        /// 0} reads "AC." followed by the texts of options 1 and 3. It then opens the popup and
        /// restarts a one-second timer. After 10 ticks the timer calls CloseWrongPopup.
        /// </summary>
        private void ShowWrongPopup(int index)
        {
            var q = _paper.Questions[index];
            var selected = _answers.TryGetValue(index, out var s) ? s : new HashSet<int>();
            WrongPopupNumText.Text = string.Format("第 {0} 题 · {1}", index + 1, q.TypeName);
            WrongPopupQuestionText.Text = q.Question;
            WrongPopupCorrectText.Text = q.CorrectText + ". " + AnswerText(q, q.CorrectAnswers);
            WrongPopupUserText.Text = selected.Count == 0
                ? "未作答"
                : string.Join("", selected.OrderBy(x => x).Select(i => (char)('A' + i))) + ". "
                  + AnswerText(q, selected.Select(i => i + 1).OrderBy(x => x).ToList());
            LoadWrongPopupImage(q.ImageUrl);

            _wrongPopupOpen = true;
            _wrongPopupCountdown = 10;
            WrongPopupCountdownText.Text = "10秒后自动关闭";
            WrongPopup.Visibility = Visibility.Visible;

            // Stops any earlier countdown so a replaced popup never has two timers closing it.
            _wrongPopupTimer?.Stop();
            _wrongPopupTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _wrongPopupTimer.Tick += (ts, te) =>
            {
                _wrongPopupCountdown--;
                if (_wrongPopupCountdown <= 0)
                {
                    CloseWrongPopup();
                }
                else
                {
                    WrongPopupCountdownText.Text = string.Format("{0}秒后自动关闭", _wrongPopupCountdown);
                }
            };
            _wrongPopupTimer.Start();
        }

        /// <summary>
        /// Loads the popup image with its own sequence guard. The box stays hidden for a blank URL,
        /// for a stale load and for a null image.
        /// </summary>
        private async void LoadWrongPopupImage(string url)
        {
            WrongPopupImage.Source = null;
            WrongPopupImageBox.Visibility = Visibility.Collapsed;
            if (string.IsNullOrWhiteSpace(url)) return;
            var seq = ++_wrongPopupImageSeq;
            var img = await ImageLoader.LoadAsync(url);
            if (seq != _wrongPopupImageSeq) return;
            if (img != null)
            {
                WrongPopupImage.Source = img;
                WrongPopupImageBox.Visibility = Visibility.Visible;
            }
        }

        private void WrongPopupConfirm_Click(object sender, RoutedEventArgs e) => CloseWrongPopup();

        /// <summary>
        /// Closes the popup and stops its timer. If the running score is already below the pass
        /// score before submission, the fail notice opens, and its confirm button submits.
        /// Otherwise the exam advances with GoNextOrStay. This also runs when the popup came from
        /// revisiting an old wrong answer.
        /// </summary>
        private void CloseWrongPopup()
        {
            _wrongPopupTimer?.Stop();
            WrongPopup.Visibility = Visibility.Collapsed;
            _wrongPopupOpen = false;
            if (!_submitted && CurrentScore() < _paper.PassScore)
            {
                // 已不可能及格:提示后交卷
                FailScoreText.Text = string.Format("当前分数: {0} 分（及格线 {1:0} 分）", FormatScore(CurrentScore()), _paper.PassScore);
                FailPopup.Visibility = Visibility.Visible;
            }
            else
            {
                GoNextOrStay();
            }
        }

        /// <summary>
        /// Confirming the fail notice hands the paper in at once.
        /// </summary>
        private void FailConfirm_Click(object sender, RoutedEventArgs e)
        {
            FailPopup.Visibility = Visibility.Collapsed;
            Submit();
        }

        /// <summary>
        /// Turns 1-based answer numbers into the matching option texts, joined with a full-width
        /// semicolon. Numbers outside 1 to 4 and blank options are skipped, so the result can be
        /// empty.
        /// </summary>
        private static string AnswerText(QuestionItem q, List<int> answers)
        {
            var list = new List<string>();
            foreach (var a in answers)   // 1 起始答案号
                if (a >= 1 && a <= 4 && !string.IsNullOrWhiteSpace(q.Options[a - 1]))
                    list.Add(q.Options[a - 1]);
            return list.Count == 0 ? "" : string.Join("；", list);
        }

        #endregion

        #region 交卷 / 结果

        /// <summary>
        /// Opens the confirmation dialog with current counts instead of submitting directly. It
        /// does nothing once submitted or while the popup is open.
        /// </summary>
        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            if (_submitted || _wrongPopupOpen) return;
            SubmitStatText.Text = BuildSubmitStatText();
            SubmitConfirmPopup.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Unanswered is every question without a judgement. For example, 100 questions with 60
        /// judged gives 40 unanswered.
        /// </summary>
        private string BuildSubmitStatText()
        {
            int judged = _results.Count;
            int unanswered = _paper.Questions.Count - judged;
            int correctCount = _results.Values.Count(v => v);
            return string.Format("你当前考试答对{0}题，答错{1}题，未答{2}题",
                correctCount, _wrongCount, unanswered);
        }

        private void SubmitConfirmCancel_Click(object sender, RoutedEventArgs e)
        {
            SubmitConfirmPopup.Visibility = Visibility.Collapsed;
        }

        private void SubmitConfirmOk_Click(object sender, RoutedEventArgs e)
        {
            SubmitConfirmPopup.Visibility = Visibility.Collapsed;
            Submit();
        }

        /// <summary>
        /// Hands the paper in. It can run only once per exam because of _submitted, and it stops
        /// both timers and hides every popup. The used time is the larger of the tick count and the
        /// real elapsed seconds. It then fills the result view and starts the score upload without
        /// awaiting it.
        /// </summary>
        private void Submit()
        {
            if (_submitted) return;
            _submitted = true;
            _timer?.Stop();
            _wrongPopupTimer?.Stop();
            WrongPopup.Visibility = Visibility.Collapsed;
            FailPopup.Visibility = Visibility.Collapsed;
            SubmitConfirmPopup.Visibility = Visibility.Collapsed;
            _wrongPopupOpen = false;
            _usedSeconds = Math.Max(_usedSeconds, (int)(DateTime.Now - _startTime).TotalSeconds);

            double score = 0;
            int correct = 0, wrong = 0;
            for (int i = 0; i < _paper.Questions.Count; i++)
            {
                var q = _paper.Questions[i];
                // The final score is worked out again from the stored selections through
                // QuestionItem.Check, not read from _results. Questions never judged count as
                // unanswered, not wrong, as in the submit confirmation.
                var selected = _answers.TryGetValue(i, out var s) ? s.Select(x => x + 1).ToList() : new List<int>();
                // Each passing question adds its points. A failing question counts as wrong only
                // if it was locked, so the rest fall into unanswered.
                if (q.Check(selected)) { score += _paper.ScoreOf(q); correct++; }
                else if (IsLocked(i)) wrong++;
            }
            var pass = score >= _paper.PassScore;
            var unanswered = _paper.Questions.Count - correct - wrong;
            ScoreText.Text = FormatScore(score);
            PassText.Text = pass ? "成绩合格" : "成绩不合格";
            PassTag.Background = pass ? (Brush)new BrushConverter().ConvertFrom("#E0F7F3") : (Brush)new BrushConverter().ConvertFrom("#FFF1F0");
            PassText.Foreground = pass ? CorrectBrush : WrongBrush;
            ResultCorrectText.Text = correct.ToString();
            ResultWrongText.Text = wrong.ToString();
            // Formats the used time. For example, 125 seconds gives 2 minutes and 5 seconds, while
            // under a minute only seconds are shown.
            var m = _usedSeconds / 60;
            var sec = _usedSeconds % 60;
            ResultTimeText.Text = m > 0 ? string.Format("{0}分{1}秒", m, sec) : string.Format("{0}秒", sec);

            ExamView.Visibility = Visibility.Collapsed;
            ResultView.Visibility = Visibility.Visible;

            // 上送考试成绩
            _ = ExamService.SaveExamScoreAsync(_subject, score, correct, wrong, unanswered,
                _paper.Questions.Count, pass, _usedSeconds, _carModel);
        }

        /// <summary>
        /// Returns to the exam view after submission at the first question whose stored selection
        /// fails Check, unanswered ones included. If every question passes it starts at the first
        /// one. Because _submitted is set, the render shows results and raises no popup.
        /// </summary>
        private void Review_Click(object sender, RoutedEventArgs e)
        {
            _index = -1;
            for (int i = 0; i < _paper.Questions.Count; i++)
            {
                var q = _paper.Questions[i];
                var selected = _answers.TryGetValue(i, out var s) ? s.Select(x => x + 1).ToList() : new List<int>();
                if (!q.Check(selected)) { _index = i; break; }
            }
            if (_index < 0) _index = 0;
            ResultView.Visibility = Visibility.Collapsed;
            ExamView.Visibility = Visibility.Visible;
            RenderQuestion();
        }

        private void Retry_Click(object sender, RoutedEventArgs e) => StartExamAsync();
        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        #endregion

        /// <summary>
        /// Prints whole scores without decimals and others with one decimal place. For example,
        /// 89.0 gives "89" and 89.5 gives "89.5".
        /// </summary>
        private static string FormatScore(double score)
        {
            return Math.Abs(score - Math.Round(score)) < 0.001 ? ((int)Math.Round(score)).ToString() : score.ToString("0.#");
        }

        /// <summary>
        /// If an exam is running and not yet submitted, it asks before closing. Choosing No cancels
        /// the close. Choosing Yes submits first, which also starts the score upload, and then
        /// stops timers and audio and unsubscribes from the static AudioService events.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_submitted && _paper != null)
            {
                if (MessageBox.Show(this, "考试尚未交卷，退出将按当前作答自动交卷，确定退出吗？", "全真模拟",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                Submit();
            }
            _timer?.Stop();
            _wrongPopupTimer?.Stop();
            AudioService.Stop();
            AudioService.Stopped -= OnAudioStopped;
            AudioService.Failed -= OnAudioFailed;
            base.OnClosing(e);
        }

        // 答题卡单元格/选项按钮用裸 ControlTemplate,避免 WPF 默认按钮样式
        private static ControlTemplate PlainTemplate()
        {
            // Builds a bare template: a Border bound to the Button's Background, holding a
            // stretched ContentPresenter. The code-built content Border then controls all the
            // colours itself.
            var t = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Stretch);
            border.AppendChild(content);
            t.VisualTree = border;
            return t;
        }
    }
}
