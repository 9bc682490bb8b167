/*
 * Runs one practice session window. It either builds a hub of category tiles from four service
 * calls, or goes straight to loading a question list. Loading picks a service call from the mode
 * and from which filter fields are set. Rendering, judging and navigation all share the loaded
 * list, the current index and the set of selected options. Judging records the answer locally,
 * updates the wrong list and pushes the change through the sync services. Progress is saved under
 * a per-mode key on every page turn and on close, and it is restored with a Yes/No prompt after
 * each load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using TheoryDesktop.Models;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    public partial class PracticeWindow : Window
    {
        /// <summary>
        /// Passed to every service and local-store call. Subject 4 shows the label "四" and adds a
        /// multiple-choice tile to the hub; any other value is shown as "一".
        /// </summary>
        private readonly string _carModel;
        private readonly int _subject;
        /// <summary>
        /// Passed only to the full-bank loads (GetAllQuestionsAsync); it defaults to 0 when the
        /// caller gives no city.
        /// </summary>
        private readonly int _cityId;
        /// <summary>
        /// Fixed for the window's lifetime. It decides the loader, whether the hub is shown first,
        /// and whether progress is saved and restored at all.
        /// </summary>
        private readonly PracticeMode _mode;
        /// <summary>
        /// A null filter in Chapter mode means the hub is shown first. StartFilter replaces this
        /// value, and in Chapter mode its Key becomes the progress slot name.
        /// </summary>
        private PracticeFilter _filter;

        /// <summary>
        /// Stays empty until a load succeeds. The audio, collect and close handlers check Count so
        /// they do nothing before then.
        /// </summary>
        private List<QuestionItem> _questions = new List<QuestionItem>();
        /// <summary>
        /// Zero-based position in _questions. It must lie in 0..Count-1 whenever RenderQuestion,
        /// Judge or RefreshOptionColors run.
        /// </summary>
        private int _index = 0;
        /// <summary>
        /// Holds zero-based option indices. Judge shifts them to one-based before checking, so a
        /// selection of {0, 2} is checked as [1, 3].
        /// </summary>
        private readonly HashSet<int> _selected = new HashSet<int>();
        /// <summary>
        /// Set by Judge and cleared by RenderQuestion. While it is set, option clicks and Confirm
        /// are ignored, and options are colored by correctness instead of by selection.
        /// </summary>
        private bool _judged = false;

        // 本次练习计数 + 图片加载序号(防止快速翻页导致图片错位)
        private int _sessionDone = 0;
        /// <summary>
        /// Re-answering a question after paging back counts again, because RenderQuestion clears
        /// the judged flag and Judge increments these counters each time.
        /// </summary>
        private int _sessionWrong = 0;
        /// <summary>
        /// Each LoadImage call takes the next value. For example, paging from question A (seq 5) to
        /// B (seq 6) before A's image arrives drops A's image, because 5 no longer equals 6.
        /// </summary>
        private int _imageSeq = 0;

        /// <summary>
        /// Maps question id to the result of the latest answer. It is overwritten on every
        /// judgement and saved in full each time.
        /// </summary>
        private Dictionary<string, bool> _records;
        /// <summary>
        /// Judge checks the id before adding and removes all matches on a correct answer, so the
        /// list holds at most one entry per question id.
        /// </summary>
        private List<WrongItem> _wrongs;
        /// <summary>
        /// Toggled before the server call in Collect_Click. It also supplies the ids for Favorite
        /// mode when the user is not logged in or the status call returns null.
        /// </summary>
        private HashSet<string> _favorites;
        /// <summary>
        /// Filled by LoadHubAsync. Only the chapter sub-view reads this list.
        /// </summary>
        private List<ChapterInfo> _chapters;
        /// <summary>
        /// Filled by LoadHubAsync. Only the point sub-view reads this list; an empty list there
        /// shows a placeholder instead of tiles.
        /// </summary>
        private List<PointInfo> _points;

        /// <summary>
        /// When an empty load happens in Chapter mode with this flag set, the window returns to the
        /// hub instead of closing. BuildHub clears the flag.
        /// </summary>
        private bool _inSubView = false; // 是否处于章节/考点列表子视图
        /// <summary>
        /// LoadImage sets this before the async fetch, so a URL whose image never loads still opens
        /// in the preview; null or empty makes the preview a no-op.
        /// </summary>
        private string _currentImageUrl; // 当前题图片地址,供点击放大预览使用

        /// <summary>
        /// Records, wrongs and favorites are read from the local store once and kept in memory
        /// until the window closes. The audio handlers attached here are detached in OnClosed.
        /// Question loading waits for the Loaded event.
        /// </summary>
        public PracticeWindow(string carModel, int subject, PracticeMode mode, PracticeFilter filter, string title, int cityId = 0)
        {
            InitializeComponent();
            _carModel = carModel;
            _subject = subject;
            _cityId = cityId;
            _mode = mode;
            _filter = filter;
            Title = title;
            TitleText.Text = title + " · " + carModel + " · 科目" + (subject == 4 ? "四" : "一");

            _records = LocalStore.LoadRecords(carModel, subject);
            _wrongs = LocalStore.LoadWrongs(carModel, subject);
            _favorites = LocalStore.LoadFavorites(carModel, subject);

            AudioService.Stopped += OnAudioStopped;
            AudioService.Failed += OnAudioFailed;

            Loaded += OnLoaded;
        }

        /// <summary>
        /// Only Chapter mode without a preset filter starts at the hub. Chapter mode with a filter,
        /// like every other mode, loads questions directly.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_mode == PracticeMode.Chapter && _filter == null)
            {
                await LoadHubAsync();
            }
            else
            {
                await LoadQuestionsAsync(_filter);
            }
        }

        // ---------------- 章节/考点 Hub ----------------

        private async System.Threading.Tasks.Task LoadHubAsync()
        {
            // The loading mask stays visible until all four requests finish or an ApiException is
            // caught.
            ShowLoading("正在加载专项分类...");
            try
            {
                // 并行发起章节/分组/考点/计数(4 个独立请求)
                var chaptersTask = QuestionService.GetChaptersAsync(_carModel, _subject);
                var configTask = QuestionService.GetPracticeConfigAsync(_carModel, _subject);
                var pointsTask = QuestionService.GetPointsAsync(_carModel, _subject);
                var statsTask = QuestionService.GetTypeStatsAsync(_carModel, _subject);
                // WhenAll waits for all four tasks, so the Result reads below do not block. An
                // ApiException from any of them reaches the catch, which reports it and closes the
                // window.
                await System.Threading.Tasks.Task.WhenAll(chaptersTask, configTask, pointsTask, statsTask);

                HideLoading();
                _chapters = chaptersTask.Result;
                _points = pointsTask.Result;

                // Groups and stats are used once to build the tiles and are not cached. Going back
                // from a sub-view fetches everything again.
                BuildHub(configTask.Result, statsTask.Result);
                ChapterView.Visibility = Visibility.Visible;
            }
            catch (ApiException ex)
            {
                HideLoading();
                MessageBox.Show(this, ex.Message, "加载失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
            }
        }

        /// <summary>
        /// Rebuilds the hub from nothing: four feature cards, a question-type section, a content
        /// section, and one section per configured group. Each tile holds a closure that calls
        /// StartFilter with a filter whose Key later names the saved progress slot.
        /// </summary>
        private void BuildHub(List<PracticeGroup> groups, TypeStats stats)
        {
            HubPanel.Children.Clear();
            _inSubView = false;

            // 顶部模块:章节练习 / 易错题 / 难点 / 考点练习
            var moduleGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
            moduleGrid.Children.Add(BuildFeatureCard("章节练习", "按章节分类练习", "#EAF2FF", "章",
                (Brush)FindResource("PrimaryBrush"), () => ShowChapterList()));
            moduleGrid.Children.Add(BuildFeatureCard("易错题", "错误率高的题", "#FFF1F0", "易",
                new SolidColorBrush(Color.FromRgb(231, 76, 60)), () => StartFilter(new PracticeFilter { Key = "fallible", Title = "易错题", PracticeType = "fallible" })));
            // A difficulty range of 5..5 sets DifficultyMin, so LoadQuestionsAsync sends this
            // filter to the filtered loader rather than the full bank.
            moduleGrid.Children.Add(BuildFeatureCard("难点", "五星难度试题", "#FFFBE6", "难",
                new SolidColorBrush(Color.FromRgb(250, 173, 20)), () => StartFilter(new PracticeFilter { Key = "hard", Title = "难点", DifficultyMin = 5, DifficultyMax = 5 })));
            moduleGrid.Children.Add(BuildFeatureCard("考点练习", "按考点针对突破", "#E0F7F3", "考",
                (Brush)FindResource("SuccessBrush"), () => ShowPointList()));
            HubPanel.Children.Add(moduleGrid);

            // 题型分类
            var types = new List<Tuple<string, string, int>>
            {
                Tuple.Create("单选题", "single", stats?.SingleCount ?? 0),
                Tuple.Create("判断题", "truefalse", stats?.TrueFalseCount ?? 0)
            };
            // Counts fall back to 0 when stats is null, and BuildSection then hides the count
            // line. The multiple-choice tile exists only for subject 4.
            if (_subject == 4) types.Add(Tuple.Create("多选题", "multiple", stats?.MultipleCount ?? 0));
            HubPanel.Children.Add(BuildSection("题型分类", types.Select(t => new HubItem
            {
                Name = t.Item1,
                Count = t.Item3,
                Action = () => StartFilter(new PracticeFilter { Key = "type_" + t.Item2, Title = t.Item1, QuestionType = t.Item2 })
            }).ToList()));

            // 内容分类 (文字题 / 图片题)
            var content = new List<Tuple<string, string, int>>
            {
                Tuple.Create("文字题", "text", stats?.TextCount ?? 0),
                Tuple.Create("图片题", "image", stats?.ImageCount ?? 0)
            };
            // Content tiles reuse QuestionType and the "type_" key prefix, so type_image,
            // type_text and type_single are separate progress keys.
            HubPanel.Children.Add(BuildSection("内容分类", content.Select(t => new HubItem
            {
                Name = t.Item1,
                Count = t.Item3,
                Action = () => StartFilter(new PracticeFilter { Key = "type_" + t.Item2, Title = t.Item1, QuestionType = t.Item2 })
            }).ToList()));

            // 后台配置的分组
            foreach (var grp in groups)
            {
                // The prefixes keep the keys apart: a fallback tag named X saves under "ctag_X",
                // and a real tag with id 12 saves under "tag_12".
                var items = grp.Tags.Select(tag => new HubItem
                {
                    Name = tag.TagName,
                    Count = tag.Count,
                    // 后台真实标签 → 走 practice_type=tag + tag_id
                    // 兜底合成分类 (Source == fallback) → 走 categoryTag + tag_name
                    Action = () => StartFilter(tag.Source == "fallback"
                        ? new PracticeFilter { Key = "ctag_" + tag.TagName, Title = tag.TagName, PracticeType = "categoryTag", TagName = tag.TagName }
                        : new PracticeFilter { Key = "tag_" + tag.TagId, Title = tag.TagName, PracticeType = "tag", TagId = tag.TagId })
                }).ToList();
                HubPanel.Children.Add(BuildSection(grp.Name, items));
            }
        }

        /// <summary>
        /// Builds a card with a colored icon square, a title and a description. bgHex goes through
        /// BrushConverter, so it must be a color string that ConvertFromString accepts, or the call
        /// throws.
        /// </summary>
        private Border BuildFeatureCard(string title, string desc, string bgHex, string iconText, Brush iconBrush, Action action)
        {
            var card = new Border
            {
                Style = (Style)FindResource("Card"),
                Margin = new Thickness(0,0,12,12),
                Cursor = Cursors.Hand
            };
            var panel = new StackPanel { Margin = new Thickness(4) };

            var iconBorder = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(10),
                Background = (Brush)new BrushConverter().ConvertFromString(bgHex),
                Child = new TextBlock
                {
                    Text = iconText,
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    Foreground = iconBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            panel.Children.Add(iconBorder);

            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("TextBrush"),
                Margin = new Thickness(0,10,0,4)
            });

            panel.Children.Add(new TextBlock
            {
                Text = desc,
                FontSize = 12,
                Foreground = (Brush)FindResource("SubTextBrush"),
                TextWrapping = TextWrapping.Wrap
            });

            card.Child = panel;
            // The whole card reacts to a left-button release, not a full click. Any mouse-up
            // inside the card runs the action.
            card.MouseLeftButtonUp += (s, e) => action();
            return card;
        }

        /// <summary>
        /// Builds a titled card with a four-column grid of tiles. An empty item list yields a card
        /// with only the title. A Count of zero or less shows just the name.
        /// </summary>
        private Border BuildSection(string title, List<HubItem> items)
        {
            var card = new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0,0,0,16) };
            var panel = new StackPanel();

            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("TextBrush"),
                Margin = new Thickness(0,0,0,12)
            });

            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
            foreach (var item in items)
            {
                var btn = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(247,249,252)),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 10, 12, 10),
                    Margin = new Thickness(0,0,10,10),
                    Cursor = Cursors.Hand
                };
                var btnStack = new StackPanel();
                btnStack.Children.Add(new TextBlock
                {
                    Text = item.Name,
                    FontSize = 13,
                    Foreground = (Brush)FindResource("TextBrush"),
                    TextWrapping = TextWrapping.Wrap
                });
                if (item.Count > 0)
                {
                    btnStack.Children.Add(new TextBlock
                    {
                        Text = item.Count + "题",
                        FontSize = 11,
                        Foreground = (Brush)FindResource("SubTextBrush"),
                        Margin = new Thickness(0,4,0,0)
                    });
                }
                btn.Child = btnStack;
                // The foreach variable gets a fresh copy on each iteration, so each tile's handler
                // calls its own item's Action.
                btn.MouseLeftButtonUp += (s, e) => item.Action();
                grid.Children.Add(btn);
            }

            panel.Children.Add(grid);
            card.Child = panel;
            return card;
        }

        /// <summary>
        /// Replaces the hub content with a back header and chapter tiles. It sets _inSubView so an
        /// empty chapter returns here rather than closing the window.
        /// </summary>
        private void ShowChapterList()
        {
            _inSubView = true;
            HubPanel.Children.Clear();
            HubPanel.Children.Add(BuildSubViewHeader("章节练习"));
            HubPanel.Children.Add(BuildSection("按章节分类练习", _chapters.Select(ch => new HubItem
            {
                Name = ch.Title,
                Count = ch.Count,
                Action = () => StartFilter(new PracticeFilter { Key = "chapter_" + ch.Id, Title = ch.Title, ChapterId = ch.Id })
            }).ToList()));
        }

        private void ShowPointList()
        {
            _inSubView = true;
            HubPanel.Children.Clear();
            HubPanel.Children.Add(BuildSubViewHeader("考点练习"));
            // With no points, only the header and a notice are shown; no section card is built.
            if (_points.Count == 0)
            {
                HubPanel.Children.Add(new TextBlock
                {
                    Text = "暂无考点数据",
                    FontSize = 13,
                    Foreground = (Brush)FindResource("SubTextBrush"),
                    Margin = new Thickness(0,8,0,0)
                });
                return;
            }
            HubPanel.Children.Add(BuildSection("按考点分类练习", _points.Select(p => new HubItem
            {
                Name = p.Name,
                Count = p.Count,
                Action = () => StartFilter(new PracticeFilter { Key = "label_" + p.SourceId, Title = "考点 - " + p.Name, LabelId = p.SourceId })
            }).ToList()));
        }

        /// <summary>
        /// The back button runs LoadHubAsync as an async handler. That clears _inSubView through
        /// BuildHub and requests all four hub sources again.
        /// </summary>
        private Border BuildSubViewHeader(string title)
        {
            var wrap = new Border { Margin = new Thickness(0,0,0,12) };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var backBtn = new Button
            {
                Content = "‹ 返回专项",
                Style = (Style)FindResource("OutlineButton"),
                Height = 30,
                FontSize = 12,
                Padding = new Thickness(12, 0, 12, 0)
            };
            backBtn.Click += async (s, e) => await LoadHubAsync();
            sp.Children.Add(backBtn);
            sp.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("TextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14,0,0,0)
            });
            wrap.Child = sp;
            return wrap;
        }

        /// <summary>
        /// _filter is assigned before loading because RestoreIndexWithPrompt and later SaveProgress
        /// read its Key through ProgressKey. The title line is rebuilt with the same car-model and
        /// subject suffix as the constructor's.
        /// </summary>
        private async void StartFilter(PracticeFilter filter)
        {
            _filter = filter;
            TitleText.Text = filter.Title + " · " + _carModel + " · 科目" + (_subject == 4 ? "四" : "一");
            await LoadQuestionsAsync(filter);
        }

        // ---------------- 题目加载 ----------------

        private async System.Threading.Tasks.Task LoadQuestionsAsync(PracticeFilter filter)
        {
            ShowLoading("正在加载题目...");
            try
            {
                if (_mode == PracticeMode.Secret)
                {
                    // Secret mode always loads the VIP list, whatever filter was passed.
                    _questions = await QuestionService.GetVipQuestionsAsync(_carModel, _subject);
                }
                else if (_mode == PracticeMode.Wrong)
                {
                    // 已登录 → 拉取当前用户错题
                    _questions = SessionService.IsLoggedIn
                        ? await QuestionService.GetQuestionsByStatusAsync(_carModel, _subject, "wrong")
                        : null;
                    // A null result covers both the logged-out case and a status call that
                    // returned null. The ids then come from the in-memory wrong list.
                    if (_questions == null)
                    {
                        // 未登录 / 接口失败 → 兜底本地错题
                        var ids = new HashSet<string>(_wrongs.Select(w => w.QuestionId));
                        _questions = await QuestionService.GetQuestionsByIdsAsync(_carModel, _subject, ids);
                    }
                }
                else if (_mode == PracticeMode.Favorite)
                {
                    // 已登录 → 拉取当前用户收藏
                    _questions = SessionService.IsLoggedIn
                        ? await QuestionService.GetQuestionsByStatusAsync(_carModel, _subject, "favorite")
                        : null;
                    // The same fallback as the wrong-list branch, using the in-memory favorite
                    // ids.
                    if (_questions == null)
                        _questions = await QuestionService.GetQuestionsByIdsAsync(_carModel, _subject, _favorites);
                }
                else if (filter == null || (filter.ChapterId == null && filter.QuestionType == null
                    && filter.PracticeType == null && filter.LabelId == null && filter.DifficultyMin == null))
                {
                    // Used when there is no filter, or when a filter sets none of the narrowing
                    // fields (for example only Key and Title). The whole bank loads with no
                    // chapter.
                    _questions = await QuestionService.GetAllQuestionsAsync(_carModel, _subject, null, _cityId);
                }
                else if ((filter.QuestionType == null) && (filter.PracticeType == null)
                         && (filter.LabelId == null) && (filter.DifficultyMin == null) && filter.ChapterId != null)
                {
                    // 纯章节专项 → 走全量题库并按章节过滤
                    _questions = await QuestionService.GetAllQuestionsAsync(_carModel, _subject, filter.ChapterId, _cityId);
                }
                else
                {
                    _questions = await QuestionService.GetFilteredQuestionsAsync(_carModel, _subject, filter);
                }

                HideLoading();

                // The loading mask is already hidden at this point, so the message box shows over
                // the plain window.
                if (_questions.Count == 0)
                {
                    MessageBox.Show(this, "暂无题目数据", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    // 专项子列表中题目为空时返回专项分类,不退出
                    if (_mode == PracticeMode.Chapter && _inSubView)
                    {
                        await LoadHubAsync();
                        return;
                    }
                    // Every other empty result ends the window, including modes that never show
                    // the hub.
                    Close();
                    return;
                }

                // Hides the hub and shows the question view and bottom bar. They stay visible
                // until the window closes.
                ChapterView.Visibility = Visibility.Collapsed;
                QuestionView.Visibility = Visibility.Visible;
                BottomBar.Visibility = Visibility.Visible;

                // Must run after _questions is assigned, because the restored position is clamped
                // to Count-1.
                _index = RestoreIndexWithPrompt();
                RenderQuestion();
            }
            catch (ApiException ex)
            {
                HideLoading();
                MessageBox.Show(this, ex.Message, "加载失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                Close();
            }
        }

        // ---------------- 渲染单题 ----------------

        private void RenderQuestion()
        {
            // Resets all per-question state before drawing. Type 3 is treated as multiple choice:
            // it shows the Confirm button and square markers.
            var q = _questions[_index];
            _judged = false;
            _selected.Clear();
            OptionsPanel.Children.Clear();
            ExplainPanel.Visibility = Visibility.Collapsed;
            ConfirmBtn.Visibility = (q.Type == 3) ? Visibility.Visible : Visibility.Collapsed;
            ConfirmBtn.IsEnabled = true;

            // 切换题目时停止上一题的读题音频
            AudioService.Stop();
            UpdateAudioBtn();

            // The display is one-based, so index 0 of 50 shows "1 / 50".
            ProgressText.Text = (_index + 1) + " / " + _questions.Count;
            TypeText.Text = q.TypeName;
            // The type tag is tinted one way for type 3 and another way for all other types.
            TypeTag.Background = new SolidColorBrush(q.Type == 3 ? Color.FromRgb(240, 235, 255) : Color.FromRgb(234, 242, 255));

            // 题干按考核词着色
            RenderQuestionText(q);

            LoadImage(q.ImageUrl);

            // Type 1 always renders exactly two options. Other types count the non-blank entries
            // and render that many entries from the start of Options.
            int optionCount = q.Type == 1
                ? 2
                : q.Options.Count(o => !string.IsNullOrWhiteSpace(o));
            for (int i = 0; i < optionCount; i++)
            {
                OptionsPanel.Children.Add(BuildOptionButton(i, q.Options[i], q.Type == 3));
            }

            UpdateCollectButton();
        }

        /// <summary>
        /// Declared async void, so callers do not wait. The box is hidden first so the previous
        /// question's image never shows under the new text. A null image from the loader leaves it
        /// hidden.
        /// </summary>
        private async void LoadImage(string url)
        {
            // 按 seq 防止翻页后图片错位
            var seq = ++_imageSeq;
            _currentImageUrl = url;
            ImageBox.Visibility = Visibility.Collapsed;
            if (string.IsNullOrEmpty(url))
                return;

            var img = await ImageLoader.LoadAsync(url);
            if (seq != _imageSeq || img == null)
                return;

            QuestionImage.Source = img;
            ImageBox.Visibility = Visibility.Visible;
        }

        // ---------------- 图片放大预览 ----------------
        private void PreviewImage_Click(object sender, RoutedEventArgs e)
        {
            OpenImagePreview();
        }

        private void QuestionImage_Click(object sender, MouseButtonEventArgs e)
        {
            OpenImagePreview();
        }

        /// <summary>
        /// Opens a non-modal preview owned by this window, so the user can keep practicing with the
        /// preview open.
        /// </summary>
        private void OpenImagePreview()
        {
            if (string.IsNullOrEmpty(_currentImageUrl))
                return;
            var preview = new ImagePreviewWindow(_currentImageUrl) { Owner = this };
            preview.Show();
        }

        // ---------------- 读题 ----------------
        private void Audio_Click(object sender, RoutedEventArgs e)
        {
            // The audio button does nothing before any question has loaded.
            if (_questions.Count == 0)
                return;

            string url = _questions[_index].AudioUrl;
            if (string.IsNullOrEmpty(url))
            {
                MessageBox.Show(this, "本题暂无语音", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Toggle either starts or stops playback for this URL. The label is refreshed right
            // after from IsPlaying.
            AudioService.Toggle(url);
            UpdateAudioBtn();
        }

        /// <summary>
        /// Updates the label on whatever thread raises the event. The failure handler, by contrast,
        /// posts its work to the dispatcher.
        /// </summary>
        private void OnAudioStopped()
        {
            UpdateAudioBtn();
        }

        private void OnAudioFailed(string message)
        {
            // BeginInvoke queues the label update and message box on the window's dispatcher and
            // returns at once.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateAudioBtn();
                MessageBox.Show(this, message, "读题", MessageBoxButton.OK, MessageBoxImage.Information);
            }));
        }

        /// <summary>
        /// The label follows AudioService.IsPlaying each time it is called. Nothing else changes
        /// it.
        /// </summary>
        private void UpdateAudioBtn()
        {
            AudioBtn.Content = AudioService.IsPlaying ? "停止" : "读题";
        }

        /// <summary>
        /// The letter comes from the zero-based index, so 0 gives A and 2 gives C. Multiple choice
        /// gets a square with a check mark; single choice gets a circle with a dot.
        /// RefreshOptionColors relies on this exact nesting: Button.Content is a Border, its Child
        /// is a Grid, and that Grid's first child is the marker Border.
        /// </summary>
        private Button BuildOptionButton(int index, string text, bool isMultiple)
        {
            char letter = (char)('A' + index);

            var circle = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = isMultiple ? new CornerRadius(5) : new CornerRadius(11),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(208, 213, 224)),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Top
            };

            FrameworkElement mark;
            if (isMultiple)
            {
                mark = new TextBlock
                {
                    Text = "✓",
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Visibility = Visibility.Collapsed
                };
            }
            else
            {
                mark = new Border
                {
                    Width = 8,
                    Height = 8,
                    CornerRadius = new CornerRadius(4),
                    Background = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Visibility = Visibility.Collapsed
                };
            }
            circle.Child = mark;

            var letterTB = new TextBlock
            {
                Text = letter.ToString(),
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("TextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10,0,0,0)
            };

            var textTB = new TextBlock
            {
                Text = text,
                FontSize = 15,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("TextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10,0,0,0)
            };

            var inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(circle, 0);
            Grid.SetColumn(letterTB, 1);
            Grid.SetColumn(textTB, 2);
            inner.Children.Add(circle);
            inner.Children.Add(letterTB);
            inner.Children.Add(textTB);

            var cardBorder = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12),
                BorderBrush = (Brush)FindResource("BorderBrush"),
                BorderThickness = new Thickness(1),
                Child = inner
            };

            // Tag stores the zero-based index that Option_Click and RefreshOptionColors read back.
            // The template is a bare ContentPresenter, so only the card border is drawn, with no
            // default button chrome.
            var btn = new Button
            {
                Content = cardBorder,
                Tag = index,
                Margin = new Thickness(0,0,0,10),
                Cursor = Cursors.Hand,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Template = new ControlTemplate(typeof(Button))
                {
                    VisualTree = new FrameworkElementFactory(typeof(ContentPresenter))
                }
            };
            btn.Click += Option_Click;
            return btn;
        }

        /// <summary>
        /// For type 3, a click toggles the option and only recolors; the answer waits for Confirm.
        /// Any other type replaces the selection with the clicked option and judges at once.
        /// </summary>
        private void Option_Click(object sender, RoutedEventArgs e)
        {
            if (_judged) return;

            var q = _questions[_index];
            int idx = (int)(sender as Button).Tag;

            if (q.Type == 3)
            {
                if (_selected.Contains(idx)) _selected.Remove(idx);
                else _selected.Add(idx);
                RefreshOptionColors();
            }
            else
            {
                _selected.Clear();
                _selected.Add(idx);
                Judge();
            }
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            // Confirm needs at least one selected option and does nothing after judging. The
            // button is visible only for type 3.
            if (_judged || _selected.Count == 0) return;
            Judge();
        }
        /// <summary>
        /// Checks one-based choices against the question and updates the session counters. It then
        /// writes the record and wrong lists locally and sends them through the sync services
        /// before showing the result.
        /// </summary>
        private void Judge()
        {
            var q = _questions[_index];
            _judged = true;
            ConfirmBtn.IsEnabled = false;

            var chosen = _selected.Select(x => x + 1).ToList();
            bool correct = q.Check(chosen);
            _sessionDone++;
            if (!correct) _sessionWrong++;
            SessionDoneText.Text = _sessionDone.ToString();
            SessionWrongText.Text = _sessionWrong.ToString();

            // The record is saved after every answer, so a close at any point keeps every judged
            // result.
            _records[q.Id] = correct;
            LocalStore.SaveRecords(_carModel, _subject, _records);

            if (correct)
            {
                // A correct answer removes the question from the wrong list and sends the removal
                // only if it was there, so repeated correct answers push nothing.
                if (_wrongs.Any(w => w.QuestionId == q.Id))
                {
                    _wrongs.RemoveAll(w => w.QuestionId == q.Id);
                    UserDataSync.PushRemoveWrong(q.Id, _subject);
                }
            }
            else
            {
                if (!_wrongs.Any(w => w.QuestionId == q.Id))
                {
                    // Choices are sorted before joining, so a selection of {2, 0} is stored as
                    // "1,3". A question already in the list keeps its first stored answer and
                    // time.
                    var userAnswer = string.Join(",", chosen.OrderBy(x => x));
                    _wrongs.Add(new WrongItem { QuestionId = q.Id, UserAnswer = userAnswer, Time = DateTime.Now });
                    UserDataSync.PushWrong(q.Id, _subject);
                }
            }
            // The wrong list is saved on every judgement, even when nothing in it changed.
            LocalStore.SaveWrongs(_carModel, _subject, _wrongs);

            // 作答记录同步
            RecordSync.SyncAnswer(q, correct, chosen, _carModel, _subject);

            // _judged is already true here, so the options switch to the correct-and-wrong
            // coloring.
            RefreshOptionColors();

            JudgeResultText.Text = correct ? "回答正确" : "回答错误";
            JudgeResultText.Foreground = (Brush)FindResource(correct ? "SuccessBrush" : "DangerBrush");
            CorrectAnswerText.Text = "正确答案:" + q.CorrectText;

            RenderExplain(q);
            ExplainPanel.Visibility = Visibility.Visible;
        }

        /// <summary>题干按关键词着色:需考核 红 / 可展开 蓝。</summary>
        private void RenderQuestionText(QuestionItem q)
        {
            // Clearing first stops a re-render from appending a second copy of the question text.
            QuestionText.Inlines.Clear();
            var assureBrush = new SolidColorBrush(Color.FromRgb(231, 76, 60)); // 需考核 红
            var basicBrush = (Brush)FindResource("PrimaryBrush");             // 可展开 蓝
            foreach (var inline in RichTextFormatter.QuestionInlines(
                q.Question, assureBrush, basicBrush, q.AssuredKeywords, q.ExplainKeywords, q.Keyword))
            {
                QuestionText.Inlines.Add(inline);
            }
        }

        /// <summary>
        /// A blank explanation shows the fixed placeholder text. The tip panel is refilled only
        /// when a short explanation exists; otherwise it is hidden and its old runs are left in
        /// place unseen.
        /// </summary>
        private void RenderExplain(QuestionItem q)
        {
            ExplainText.Inlines.Clear();
            var accent = (Brush)FindResource("PrimaryBrush");
            foreach (var inline in RichTextFormatter.ExplainInlines(
                string.IsNullOrWhiteSpace(q.Explain) ? "本题暂无解析。" : q.Explain, accent))
            {
                ExplainText.Inlines.Add(inline);
            }

            if (!string.IsNullOrWhiteSpace(q.ConciseExplain))
            {
                TipText.Inlines.Clear();
                foreach (var inline in RichTextFormatter.ExplainInlines(q.ConciseExplain, accent))
                    TipText.Inlines.Add(inline);
                TipPanel.Visibility = Visibility.Visible;
            }
            else
            {
                TipPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Walks the option buttons through the nesting built by BuildOptionButton and colors each
        /// one. After judging, correct options turn green whether or not they were picked, wrongly
        /// picked options turn red, and the rest stay neutral. For example, with correct {2} and
        /// selected {0}, B is green and A is red. Before judging, only selected options turn blue.
        /// </summary>
        private void RefreshOptionColors()
        {
            var q = _questions[_index];
            var primary = (Brush)FindResource("PrimaryBrush");
            var successDeep = (Brush)FindResource("SuccessBrush");
            var dangerDeep = (Brush)FindResource("DangerBrush");
            var border = (Brush)FindResource("BorderBrush");
            var lightBorder = new SolidColorBrush(Color.FromRgb(208, 213, 224));

            for (int i = 0; i < OptionsPanel.Children.Count; i++)
            {
                var btn = (Button)OptionsPanel.Children[i];
                var cardBorder = (Border)btn.Content;
                var outerGrid = (Grid)cardBorder.Child;
                var circle = (Border)outerGrid.Children[0];
                var mark = (FrameworkElement)circle.Child;
                int idx = (int)btn.Tag;

                Brush ringBrush;
                Brush bg;
                Brush fill;
                Brush innerBorder;
                bool markVisible;

                if (_judged)
                {
                    // CorrectAnswers is checked with idx + 1 because it holds one-based option
                    // numbers, while the Tag is zero-based.
                    if (q.CorrectAnswers.Contains(idx + 1))
                    {
                        ringBrush = successDeep;
                        bg = new SolidColorBrush(Color.FromRgb(224, 247, 243));
                        fill = successDeep;
                        innerBorder = successDeep;
                        markVisible = true;
                    }
                    else if (_selected.Contains(idx))
                    {
                        ringBrush = dangerDeep;
                        bg = new SolidColorBrush(Color.FromRgb(255, 241, 240));
                        fill = dangerDeep;
                        innerBorder = dangerDeep;
                        markVisible = true;
                    }
                    else
                    {
                        ringBrush = border;
                        bg = Brushes.White;
                        fill = Brushes.White;
                        innerBorder = lightBorder;
                        markVisible = false;
                    }
                }
                else
                {
                    bool sel = _selected.Contains(idx);
                    ringBrush = sel ? primary : border;
                    bg = sel ? new SolidColorBrush(Color.FromRgb(234, 242, 255)) : Brushes.White;
                    fill = sel ? primary : Brushes.White;
                    innerBorder = sel ? primary : lightBorder;
                    markVisible = sel;
                }

                cardBorder.BorderBrush = ringBrush;
                cardBorder.Background = bg;
                circle.Background = fill;
                circle.BorderBrush = innerBorder;
                mark.Visibility = markVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void Prev_Click(object sender, RoutedEventArgs e)
        {
            // On the first question, Prev does nothing and saves nothing.
            if (_index <= 0) return;
            _index--;
            // Progress is saved before rendering, so the stored index always points at the
            // question about to be shown.
            SaveProgress();
            RenderQuestion();
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            // On the last question, Next does not advance or save. It shows this session's
            // answered and wrong counts instead.
            if (_index >= _questions.Count - 1)
            {
                MessageBox.Show(this,
                    "已是最后一题。本次练习共答题" + _sessionDone + "道，答错" + _sessionWrong + "道。",
                    "练习完成", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _index++;
            SaveProgress();
            RenderQuestion();
        }

        private void SaveProgress()
        {
            // Wrong and Favorite sessions never store a position, which matches
            // RestoreIndexWithPrompt always starting them at 0.
            if (_mode == PracticeMode.Wrong || _mode == PracticeMode.Favorite) return;
            LocalStore.SaveProgress(_carModel, _subject, ProgressKey(), _index);
        }

        /// <summary>
        /// Secret uses "secret". Chapter mode with a filter uses the filter's Key, so a chapter
        /// tile with Id 3 saves under "chapter_3". Any other case, including the hub before a pick,
        /// uses "seq".
        /// </summary>
        private string ProgressKey()
        {
            if (_mode == PracticeMode.Secret) return "secret";
            if (_mode == PracticeMode.Chapter && _filter != null) return _filter.Key;
            return "seq";
        }

        private int RestoreIndexWithPrompt()
        {
            if (_mode == PracticeMode.Wrong || _mode == PracticeMode.Favorite) return 0;
            // A stored value of 0 or less starts from the beginning without asking.
            int saved = LocalStore.LoadProgress(_carModel, _subject, ProgressKey());
            if (saved <= 0) return 0;
            // The saved index is clamped to the current list. If 120 was saved but only 80
            // questions loaded, the target is 79 and the prompt shows question 80 of 80. A
            // one-question list clamps to 0 and skips the prompt.
            int target = Math.Min(saved, _questions.Count - 1);
            if (target <= 0) return 0;

            var r = MessageBox.Show(this,
                "上次练习到第 " + (target + 1) + " 题(共 " + _questions.Count + " 题)，是否继续上次的做题记录？\n\n「是」继续上次进度  「否」从头开始",
                "继续上次练习", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (r == MessageBoxResult.Yes)
            {
                return target;
            }

            // Answering "No" writes 0 to this slot, so the next load starts at the beginning
            // without a prompt.
            LocalStore.SaveProgress(_carModel, _subject, ProgressKey(), 0);
            return 0;
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Updates the local favorite set and the star label first, then calls the server. If the
        /// call reports failure, the local set, saved file and label are restored to their earlier
        /// state. q is captured before the await, so the rollback applies to the same question even
        /// if the user pages away meanwhile.
        /// </summary>
        private async void Collect_Click(object sender, RoutedEventArgs e)
        {
            if (_questions.Count == 0) return;
            var q = _questions[_index];
            bool collect = !_favorites.Contains(q.Id);
            bool wasCollected = !collect;

            // 先更新本地状态并立即刷新按钮
            if (collect) _favorites.Add(q.Id);
            else _favorites.Remove(q.Id);
            LocalStore.SaveFavorites(_carModel, _subject, _favorites);
            UpdateCollectButton();

            // 后台调用接口,失败则回滚本地
            bool ok = await UserDataSync.PushCollectAsync(q.Id, _subject, collect);
            if (!ok)
            {
                if (wasCollected) _favorites.Add(q.Id);
                else _favorites.Remove(q.Id);
                LocalStore.SaveFavorites(_carModel, _subject, _favorites);
                UpdateCollectButton();
                MessageBox.Show(this, "操作失败,请重试", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void UpdateCollectButton()
        {
            // Does nothing with no questions; otherwise the star and text follow whether the
            // current id is in the favorite set.
            if (_questions.Count == 0) return;
            var q = _questions[_index];
            bool collected = _favorites.Contains(q.Id);
            CollectStar.Text = collected ? "★" : "☆";
            CollectText.Text = collected ? "已收藏" : "收藏";
        }

        protected override void OnClosed(EventArgs e)
        {
            // Closing stores the current position under the same key as page turns, once questions
            // were shown; a closed hub or a failed or empty load keeps the stored position.
            if (_questions.Count > 0) SaveProgress();
            // Detaches the handlers attached in the constructor, then stops any audio that is
            // still playing.
            AudioService.Stopped -= OnAudioStopped;
            AudioService.Failed -= OnAudioFailed;
            AudioService.Stop();
            base.OnClosed(e);
        }

        /// <summary>
        /// Shows the overlay with the given text. LoadHubAsync and LoadQuestionsAsync call
        /// HideLoading on both their success and ApiException paths.
        /// </summary>
        private void ShowLoading(string text)
        {
            LoadingText.Text = text;
            LoadingMask.Visibility = Visibility.Visible;
        }

        private void HideLoading()
        {
            LoadingMask.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Holds one hub tile: the label, a count that is shown only when greater than zero, and
        /// the action run when the tile is clicked.
        /// </summary>
        private class HubItem
        {
            public string Name { get; set; }
            public int Count { get; set; }
            public Action Action { get; set; }
        }
    }
}
