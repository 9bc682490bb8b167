/*
 * Loads the image for the given URL once the window has loaded. A null result keeps LoadingText
 * visible with a failure message; otherwise the text is hidden and the image is shown.
 */
using System.Windows;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    /// <summary>题目图片放大查看</summary>
    public partial class ImagePreviewWindow : Window
    {
        public ImagePreviewWindow(string url)
        {
            InitializeComponent();
            Loaded += async (s, e) =>
            {
                var image = await ImageLoader.LoadAsync(url);
                if (image == null)
                {
                    LoadingText.Text = "图片加载失败";
                    return;
                }
                LoadingText.Visibility = Visibility.Collapsed;
                PreviewImage.Source = image;
            };
        }
    }
}
