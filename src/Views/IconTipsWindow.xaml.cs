/*
 * Fetches the icon tips once when the window loads and builds the view in code. Tips are grouped
 * by category, with tips lacking a category put under a fallback heading, and each group gets a
 * bold heading followed by a WrapPanel of fixed-width cards. On an error or an empty result, only
 * LoadingText remains, showing a message.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    /// <summary>图标技巧：按分类展示仪表指示灯、车内按键等图标及说明</summary>
    public partial class IconTipsWindow : Window
    {
        public IconTipsWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            JArray tips;
            try
            {
                // The as-cast turns any non-array response into null, which is then shown as empty
                // rather than as an error.
                tips = await ApiClient.GetAsync("/getIconTips", null) as JArray;
            }
            catch (ApiException ex)
            {
                // API errors show the server's message, while every other failure shows a generic
                // network message.
                LoadingText.Text = ex.Message;
                return;
            }
            catch (Exception)
            {
                LoadingText.Text = "网络异常,加载失败";
                return;
            }
            if (tips == null || tips.Count == 0)
            {
                LoadingText.Text = "暂无图标技巧";
                return;
            }
            LoadingText.Visibility = Visibility.Collapsed;

            // GroupBy keeps categories in the order they first appear in the response, and tips
            // keep their response order within each group.
            foreach (var group in tips.GroupBy(t => t["category"]?.ToString() ?? "其他"))
            {
                TipsPanel.Children.Add(new TextBlock
                {
                    Text = group.Key,
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("TextBrush"),
                    Margin = new Thickness(0, 8, 0, 10)
                });
                var wrap = new WrapPanel();
                foreach (var tip in group) wrap.Children.Add(BuildCard(tip));
                TipsPanel.Children.Add(wrap);
            }
        }

        private Border BuildCard(JToken tip)
        {
            var image = new Image { Width = 64, Height = 64, Margin = new Thickness(0, 0, 0, 8) };
            // The image is not awaited here, so the card is added first and its picture fills in
            // later. With no URL, the empty 64x64 image keeps its space.
            LoadImage(image, tip["imageUrl"]?.ToString());
            var stack = new StackPanel();
            stack.Children.Add(image);
            stack.Children.Add(new TextBlock
            {
                Text = tip["name"]?.ToString(),
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("TextBrush")
            });
            stack.Children.Add(new TextBlock
            {
                Text = tip["desc"]?.ToString(),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = (Brush)FindResource("SubTextBrush")
            });
            return new Border { Style = (Style)FindResource("Card"), Width = 220, Margin = new Thickness(0, 0, 12, 12), Child = stack };
        }

        private static async void LoadImage(Image target, string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            // When ImageLoader returns null, Source simply stays empty.
            target.Source = await ImageLoader.LoadAsync(url);
        }
    }
}
