/*
 * Downloads an image by URL and decodes it into a frozen BitmapImage, returning null on any
 * download or decode failure.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TheoryDesktop.Services
{
    /// <summary>网络图片加载：下载并解码为冻结的 BitmapImage，任何失败返回 null</summary>
    public static class ImageLoader
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public static async Task<ImageSource> LoadAsync(string url)
        {
            try
            {
                byte[] bytes = await Http.GetByteArrayAsync(url);
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the memory stream is not
                // needed afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                // A frozen image can be used from threads other than the one that loaded it.
                image.Freeze();
                return image;
            }
            catch { return null; }
        }
    }
}
