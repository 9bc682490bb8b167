/*
 * Loads the city list asynchronously once the window has loaded, then builds clickable city tiles
 * grouped under letter headers. Each keystroke in the search box rebuilds the tiles from the full
 * list. Clicking a tile stores its city in Selected and closes the dialog with DialogResult true.
 * If loading fails, the loading text shows the error message and no tiles are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    /// <summary>
    /// 城市切换弹窗:全部城市按首字母分组,点选即切换。
    /// </summary>
    public partial class CitySelectWindow : Window
    {
        /// <summary>用户选中的城市（Window + DialogResult=true）</summary>
        public CityService.CityInfo Selected { get; private set; }

        /// <summary>
        /// Starts as an empty list, so a search typed before loading finishes shows the not-found
        /// hint.
        /// </summary>
        private List<CityService.CityInfo> _cities = new List<CityService.CityInfo>();

        public CitySelectWindow()
        {
            InitializeComponent();
            // Loading waits for the Loaded event, so the window appears first and its loading text
            // is visible during the call.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// 窗口加载后拉取城市列表
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only ApiException is caught; other failures are not handled here.
                _cities = await CityService.GetEduCityListAsync(false);
            }
            catch (ApiException ex)
            {
                // The early return leaves the loading text visible, now carrying the error
                // message.
                LoadingText.Text = ex.Message;
                return;
            }
            LoadingText.Visibility = Visibility.Collapsed;
            BuildList(_cities);
        }

        /// <summary>
        /// 搜索框输入:按城市名模糊过滤
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // An empty keyword after trimming restores the full list.
            string kw = SearchBox.Text.Trim();
            if (string.IsNullOrEmpty(kw))
            {
                BuildList(_cities);
                return;
            }
            // A plain substring match on Name, case-sensitive and ordinal.
            BuildList(_cities.Where(c => c.Name.Contains(kw)).ToList());
        }

        /// <summary>
        /// 按首字母分组生成城市列表
        /// </summary>
        private void BuildList(List<CityService.CityInfo> cities)
        {
            // Each rebuild replaces all earlier tiles and headers, together with their click
            // handlers.
            CityPanel.Children.Clear();

            // An empty input shows a single hint text instead of any groups.
            if (cities.Count == 0)
            {
                CityPanel.Children.Add(new TextBlock
                {
                    Text = "未找到匹配的城市",
                    FontSize = 13,
                    Foreground = (Brush)FindResource("SubTextBrush"),
                    Margin = new Thickness(8)
                });
                return;
            }

            // A missing FirstLetter is grouped under "#", other letters are upper-cased, and
            // groups are ordered by key.
            foreach (var group in cities.GroupBy(c => string.IsNullOrEmpty(c.FirstLetter) ? "#" : c.FirstLetter.ToUpper())
                                          .OrderBy(g => g.Key))
            {
                CityPanel.Children.Add(new TextBlock
                {
                    Text = group.Key,
                    FontSize = 12,
                    FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("SubTextBrush"),
                    Margin = new Thickness(8, 10, 0, 4)
                });

                // Cities within a group are ordered by name.
                foreach (var city in group.OrderBy(c => c.Name))
                {
                    var border = new Border
                    {
                        Background = Brushes.White,
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(12, 9, 12, 9),
                        Margin = new Thickness(4, 0, 4, 4),
                        Cursor = Cursors.Hand,
                        Tag = city
                    };
                    border.Child = new TextBlock
                    {
                        Text = city.Name,
                        FontSize = 14,
                        Foreground = (Brush)FindResource("TextBrush")
                    };
                    border.MouseLeftButtonUp += City_Click;
                    CityPanel.Children.Add(border);
                }
            }
        }

        /// <summary>
        /// 选中某个城市
        /// </summary>
        private void City_Click(object sender, MouseButtonEventArgs e)
        {
            // Setting DialogResult closes the dialog; the caller reads Selected afterwards.
            Selected = (CityService.CityInfo)((Border)sender).Tag;
            DialogResult = true;
        }
    }
}
