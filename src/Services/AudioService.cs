/*
 * Plays audio clips by URL through a single, lazily created WPF MediaPlayer, with every player
 * call routed to the UI thread. Prewarm can run on any thread: it downloads a clip into a temp
 * folder and records the URL and file in LocalCopies, so a later Play opens the local file instead
 * of streaming. IsPlaying and _currentUrl track the one active clip, which Toggle uses to stop or
 * restart it. Stopped fires when playback ends or is stopped while playing, and Failed fires when
 * the player reports a media error.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace TheoryDesktop.Services
{
    /// <summary>
    /// 音频播放（读题、计时提示音）：一个 WPF MediaPlayer，在界面线程上操作；
    /// Prewarm 预先下载到本地临时目录，之后 Play 使用本地副本。
    /// </summary>
    public static class AudioService
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Maps each URL to its downloaded file path; it is concurrent because Prewarm writes from
        /// worker threads while Play reads on the UI thread.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> LocalCopies = new ConcurrentDictionary<string, string>();
        private static MediaPlayer _player;
        private static string _currentUrl;

        public static bool IsPlaying { get; private set; }

        /// <summary>播放结束或被停止（界面线程）</summary>
        public static event Action Stopped;

        /// <summary>播放失败，参数为提示信息</summary>
        public static event Action<string> Failed;

        public static void Play(string url)
        {
            // Off the UI thread the action is queued, so Play returns before IsPlaying becomes
            // true.
            OnUiThread(() =>
            {
                EnsurePlayer();
                // Stopping first lets a new clip replace the current one without raising Stopped
                // for the old one.
                _player.Stop();
                _currentUrl = url;
                _player.Open(new Uri(LocalCopies.TryGetValue(url, out var local) ? local : url));
                _player.Play();
                IsPlaying = true;
            });
        }

        /// <summary>正在播放同一地址则停止，否则开始播放</summary>
        public static void Toggle(string url)
        {
            if (IsPlaying && _currentUrl == url) Stop();
            else Play(url);
        }

        public static void Stop()
        {
            OnUiThread(() =>
            {
                if (_player == null) return;
                _player.Stop();
                _player.Close();
                // Stop and Close run even when idle, but Stopped fires only when playing changes
                // to stopped, so repeated Stop calls raise it at most once.
                if (!IsPlaying) return;
                IsPlaying = false;
                Stopped?.Invoke();
            });
        }

        /// <summary>下载一次到本地（可在工作线程调用），失败忽略</summary>
        public static void Prewarm(string url)
        {
            // Empty or already cached URLs skip the download; any failure leaves the URL uncached,
            // so Play streams it instead.
            if (string.IsNullOrEmpty(url) || LocalCopies.ContainsKey(url)) return;
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "TheoryDesktop_audio");
                Directory.CreateDirectory(dir);
                // The file name is the hex SHA-1 of the URL plus the extension of its path, so the
                // same URL maps to the same file across runs, and an existing file is reused
                // without downloading.
                string name = BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", "");
                string path = Path.Combine(dir, name + Path.GetExtension(new Uri(url).AbsolutePath));
                if (!File.Exists(path))
                    File.WriteAllBytes(path, Http.GetByteArrayAsync(url).GetAwaiter().GetResult());
                LocalCopies[url] = path;
            }
            catch { }
        }

        private static void EnsurePlayer()
        {
            if (_player != null) return;
            _player = new MediaPlayer();
            _player.MediaEnded += (s, e) =>
            {
                IsPlaying = false;
                Stopped?.Invoke();
            };
            _player.MediaFailed += (s, e) =>
            {
                IsPlaying = false;
                Failed?.Invoke("音频播放失败，请检查网络");
            };
        }

        private static void OnUiThread(Action action)
        {
            // With no WPF application, or when already on the UI thread, the action runs inline.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess()) action();
            else dispatcher.BeginInvoke(action);
        }
    }
}
