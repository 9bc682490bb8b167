/*
 * Shows the top scores for one subject and one scope, and rebuilds the list whenever the subject
 * or scope changes. RefreshButtons keeps the button styles in step with _subject and _scope.
 * LoadAsync clears the view, fetches up to 50 entries from ExamService and adds one BuildRow card
 * for each entry. A sequence counter lets only the most recent load update the UI, so quick clicks
 * cannot mix results from different requests.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    /// <summary>
    /// 考试成绩排行榜(全真模拟最高分)。
    /// 范围:本校/本地市(默认"福州市")/全国 × 科目1/4。
    /// </summary>
    public partial class RankingWindow : Window
    {
        /// <summary>
        /// Subject id from the caller or from a subject button's Tag; only 1 and 4 have a button
        /// that can be highlighted.
        /// </summary>
        private int _subject;
        /// <summary>
        /// Scope key compared with "school", "city" and "national" in RefreshButtons; the window
        /// starts on the city ranking.
        /// </summary>
        private string _scope = "city";
        /// <summary>
        /// Used for the city button label and passed with every ranking request; an empty argument
        /// falls back to the default city.
        /// </summary>
        private readonly string _cityName;
        /// <summary>Counter for ranking loads; a load that is no longer the latest drops its result.</summary>
        private int _loadSeq;

        public RankingWindow(int subject, string cityName)
        {
            InitializeComponent();
            _subject = subject;
            _cityName = string.IsNullOrEmpty(cityName) ? "福州市" : cityName;
            ScopeCityBtn.Content = _cityName + "榜";
            // The first load waits for Loaded, so the window appears before the request starts.
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            RefreshButtons();
            await LoadAsync();
        }

        private void RefreshButtons()
        {
            // The selected option gets PrimaryButton and the others get OutlineButton; a subject
            // other than 1 or 4 leaves both subject buttons outlined.
            Subject1Btn.Style = (Style)FindResource(_subject == 1 ? "PrimaryButton" : "OutlineButton");
            Subject4Btn.Style = (Style)FindResource(_subject == 4 ? "PrimaryButton" : "OutlineButton");
            ScopeSchoolBtn.Style = (Style)FindResource(_scope == "school" ? "PrimaryButton" : "OutlineButton");
            ScopeCityBtn.Style = (Style)FindResource(_scope == "city" ? "PrimaryButton" : "OutlineButton");
            ScopeNationalBtn.Style = (Style)FindResource(_scope == "national" ? "PrimaryButton" : "OutlineButton");
        }

        private async void Subject_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the subject number as a string; clicking the active subject again does
            // nothing and skips the reload.
            var s = int.Parse((string)((Button)sender).Tag);
            if (s == _subject) return;
            _subject = s;
            RefreshButtons();
            await LoadAsync();
        }

        private async void Scope_Click(object sender, RoutedEventArgs e)
        {
            var t = (string)((Button)sender).Tag;
            if (t == _scope) return;
            _scope = t;
            RefreshButtons();
            await LoadAsync();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            LoadingText.Text = "正在加载排行榜...";
            LoadingText.Visibility = Visibility.Visible;
            // Old rows and the personal rank card are cleared before the request, so a failed load
            // leaves the list empty.
            RankPanel.Children.Clear();
            MyRankCard.Visibility = Visibility.Collapsed;
            // Takes a new sequence number. If city and then national are clicked quickly, the
            // loads get 2 and 3, and the reply for 2 is dropped after its await.
            int seq = ++_loadSeq;

            try
            {
                // Requests page 1 with 50 entries; the city name is sent whatever the scope.
                var result = await ExamService.GetRankingAsync(_scope, _subject, 1, 50, _cityName);
                if (seq != _loadSeq) return;
                LoadingText.Visibility = Visibility.Collapsed;

                // The personal card appears only with a positive rank; a null MyRank or rank 0
                // keeps it hidden.
                if (result.MyRank != null && result.MyRank.Rank > 0)
                {
                    MyRankCard.Visibility = Visibility.Visible;
                    MyRankText.Text = "第" + result.MyRank.Rank + "名";
                    MyScoreText.Text = result.MyRank.MaxScore + "分 · " + result.MyRank.DurationText;
                }

                // An empty list reuses LoadingText as the empty-state message.
                if (result.List.Count == 0)
                {
                    LoadingText.Text = "暂无排行数据,去参加全真模拟考试吧";
                    LoadingText.Visibility = Visibility.Visible;
                    return;
                }

                int i = 0;
                foreach (var item in result.List)
                {
                    // Rows at odd indexes (the 2nd, 4th and so on) get the striped background.
                    RankPanel.Children.Add(BuildRow(item, i % 2 == 1));
                    i++;
                }
            }
            catch (ApiException ex)
            {
                // Only ApiException is handled; the message replaces the loading text, which is
                // still visible, unless a later load has started. Any other exception escapes the
                // async void handler.
                if (seq == _loadSeq) LoadingText.Text = ex.Message;
            }
        }

        private Border BuildRow(RankItem item, bool stripe)
        {
            var card = new Border
            {
                Background = stripe ? new SolidColorBrush(Color.FromRgb(247, 249, 252)) : Brushes.White,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(2, 0, 2, 2)
            };

            var row = new Grid();
            // Three columns: a fixed 44-pixel rank column, a stretching name column and an
            // auto-sized score column.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 排名(前三高亮)
            Brush rankColor;
            // Ranks 1 to 3 get their own fixed colours and a larger font size; every other rank
            // uses the theme's SubTextBrush.
            if (item.Rank == 1)
                rankColor = new SolidColorBrush(Color.FromRgb(255, 145, 0));
            else if (item.Rank == 2)
                rankColor = new SolidColorBrush(Color.FromRgb(142, 142, 163));
            else if (item.Rank == 3)
                rankColor = new SolidColorBrush(Color.FromRgb(212, 138, 60));
            else
                rankColor = (Brush)FindResource("SubTextBrush");

            var rankTb = new TextBlock
            {
                Text = item.Rank.ToString(),
                FontSize = item.Rank <= 3 ? 20 : 15,
                FontWeight = FontWeights.Bold,
                Foreground = rankColor,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(rankTb, 0);
            row.Children.Add(rankTb);

            // 昵称 + 城市
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock
            {
                Text = string.IsNullOrEmpty(item.Nickname) ? "匿名学员" : item.Nickname,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("TextBrush")
            });
            // The city and duration lines are added only when present, so a row shows one or two
            // lines per side.
            if (!string.IsNullOrEmpty(item.City))
            {
                info.Children.Add(new TextBlock
                {
                    Text = item.City,
                    FontSize = 11,
                    Foreground = (Brush)FindResource("SubTextBrush"),
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }
            Grid.SetColumn(info, 1);
            row.Children.Add(info);

            // 分数 + 用时
            var score = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            score.Children.Add(new TextBlock
            {
                Text = item.MaxScore + "分",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("PrimaryBrush"),
                HorizontalAlignment = HorizontalAlignment.Right
            });
            if (!string.IsNullOrEmpty(item.DurationText))
            {
                score.Children.Add(new TextBlock
                {
                    Text = item.DurationText,
                    FontSize = 11,
                    Foreground = (Brush)FindResource("SubTextBrush"),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }
            Grid.SetColumn(score, 2);
            row.Children.Add(score);

            card.Child = row;
            return card;
        }
    }
}
