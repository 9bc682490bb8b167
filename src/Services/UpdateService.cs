/*
 * Checks the server for a newer build and downloads its installer. CheckAsync compares the
 * server's version string with the running assembly's version through CompareVersion and returns
 * an UpdateInfo only when the server is ahead. DownloadAsync then streams that UpdateInfo's
 * DownloadUrl into a temp file and reports percentages along the way. Versions are compared
 * numerically, one dot-separated part at a time, never as text.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TheoryDesktop.Services
{
    /// <summary>
    /// 热更新服务（对标 d 版 renderer/assets/js/update.js）。
    /// GET /license/version（返回 { version, forceUpdate, downloadUrl, releaseNotes }）。
    /// 本版本号取程序集版本（主.次.构建）。
    /// </summary>
    public static class UpdateService
    {
        /// <summary>
        /// One shared client serves every download; the 30-minute timeout leaves room for large
        /// installers.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

        public static string CurrentVersion
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        /// <summary>检查更新，发现新版返回 UpdateInfo，否则 null</summary>
        public static async Task<UpdateInfo> CheckAsync()
        {
            JToken data = await ApiClient.GetAsync("/license/version", null);
            string version = data?["version"]?.ToString();
            string url = data?["downloadUrl"]?.ToString();
            // A missing version or download address means no update, and so does an equal or older
            // server version: "1.2.10" against "1.2.9" counts as newer, but "1.3" against "1.3.0"
            // does not.
            if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(url)) return null;
            if (CompareVersion(version, CurrentVersion) <= 0) return null;
            return new UpdateInfo
            {
                Version = version,
                DownloadUrl = url,
                ForceUpdate = data["forceUpdate"]?.Value<bool>() ?? false,
                ReleaseNotes = data?["releaseNotes"]?.ToString()
            };
        }

        /// <summary>下载安装包到系统临时目录，返回本地路径；progress 报告百分比</summary>
        public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<int> progress)
        {
            string destPath = Path.Combine(Path.GetTempPath(), ToFileName("TheoryDesktop_Setup_" + info.Version + ".exe"));
            // ResponseHeadersRead lets copying start before the whole body is buffered.
            // EnsureSuccessStatusCode throws on a non-success status, and that exception reaches
            // the caller.
            using (var response = await Http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // Without a Content-Length, total stays 0, so no intermediate progress is reported
                // and only the final 100 appears.
                long total = response.Content.Headers.ContentLength ?? 0;
                using (var input = await response.Content.ReadAsStreamAsync())
                using (var output = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[64 * 1024];
                    long received = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read);
                        received += read;
                        // The multiplication is done in long before dividing, so 32768 of 65536
                        // bytes reports 50.
                        if (total > 0) progress?.Report((int)(received * 100 / total));
                    }
                }
            }
            progress?.Report(100);
            return destPath;
        }

        /// <summary>简易版本比较：>0 a 更新, 0 相同, <0 a 更旧</summary>
        public static int CompareVersion(string a, string b)
        {
            // Null counts as "0", and missing or non-numeric parts count as 0, so "2.0" equals "2"
            // and "1.x" equals "1.0".
            string[] sa = (a ?? "0").Split('.');
            string[] sb = (b ?? "0").Split('.');
            int len = Math.Max(sa.Length, sb.Length);
            for (int i = 0; i < len; i++)
            {
                int va = i < sa.Length ? ParseInt(sa[i]) : 0;
                int vb = i < sb.Length ? ParseInt(sb[i]) : 0;
                if (va != vb) return va > vb ? 1 : -1;
            }
            return 0;
        }

        private static int ParseInt(string s) { return int.TryParse(s, out int v) ? v : 0; }

        private static string ToFileName(string name)
        {
            char[] chars = name.ToCharArray();
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < chars.Length; i++)
            {
                // Characters the OS forbids in file names, such as a slash inside the version,
                // become underscores.
                if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
            }
            return new string(chars);
        }
    }

    public class UpdateInfo
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public bool ForceUpdate { get; set; }
        public string ReleaseNotes { get; set; }
    }
}
