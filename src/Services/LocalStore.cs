/*
 * Stores app state as encrypted JSON files in Dir. WriteEncrypted serializes a value, encrypts it
 * with AES under a key derived at startup and a fresh random IV, and writes the IV followed by the
 * ciphertext. ReadEncrypted reverses this and returns the type's default on any failure. The typed
 * Load and Save pairs fix each file name, splitting per-course data by car model and subject, and
 * most loaders replace a missing file with an empty collection or new settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace TheoryDesktop.Services
{
    /// <summary>
    /// 本地存储：数据目录下的 AES 加密 JSON 文件（设置、授权、会话、做题记录、错题、收藏、进度、题库缓存）。
    /// 文件缺失或无法解密时返回默认值。
    /// </summary>
    public static class LocalStore
    {
        /// <summary>
        /// SHA-256 produces 32 bytes, so this is an AES-256 key.
        /// </summary>
        private static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("TheoryDesktop.LocalStore.v1"));

        /// <summary>数据目录，默认 %AppData%/TheoryDesktop</summary>
        public static string Dir { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TheoryDesktop");

        public static T ReadEncrypted<T>(string file)
        {
            try
            {
                string path = Path.Combine(Dir, file);
                // A missing file returns default before any decryption, and loaders treat that
                // null as "no data".
                if (!File.Exists(path)) return default(T);
                byte[] data = File.ReadAllBytes(path);
                using (var aes = Aes.Create())
                {
                    aes.Key = Key;
                    byte[] iv = new byte[16];
                    // The first 16 bytes are the IV written by WriteEncrypted; a shorter file
                    // throws and lands in the catch, returning default.
                    Array.Copy(data, iv, 16);
                    aes.IV = iv;
                    // This relies on the Aes defaults, CBC with PKCS7 padding, which match the
                    // encryptor; a truncated or altered file fails the padding check and returns
                    // default.
                    byte[] plain = aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16);
                    return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(plain));
                }
            }
            catch { return default(T); }
        }

        public static void WriteEncrypted(string file, object value)
        {
            Directory.CreateDirectory(Dir);
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                // A new IV on every write means the same value encrypts differently each time it
                // is saved.
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    output.Write(cipher, 0, cipher.Length);
                    // The whole file is replaced in one write; unlike reads, IO errors here
                    // propagate to the caller.
                    File.WriteAllBytes(Path.Combine(Dir, file), output.ToArray());
                }
            }
        }

        public static AppSettings LoadSettings() => ReadEncrypted<AppSettings>("settings.dat") ?? new AppSettings();
        public static void SaveSettings(AppSettings settings) => WriteEncrypted("settings.dat", settings);

        /// <summary>
        /// There is no default here, so null means no license has been saved.
        /// </summary>
        public static LicenseInfo LoadLicense() => ReadEncrypted<LicenseInfo>("license.dat");
        public static void SaveLicense(LicenseInfo license) => WriteEncrypted("license.dat", license);

        /// <summary>
        /// File names embed the car model and subject; for example, C1 and 1 give records_C1_1.dat.
        /// </summary>
        public static Dictionary<string, bool> LoadRecords(string carModel, int subject) =>
            ReadEncrypted<Dictionary<string, bool>>($"records_{carModel}_{subject}.dat") ?? new Dictionary<string, bool>();
        public static void SaveRecords(string carModel, int subject, Dictionary<string, bool> records) =>
            WriteEncrypted($"records_{carModel}_{subject}.dat", records);

        public static List<WrongItem> LoadWrongs(string carModel, int subject) =>
            ReadEncrypted<List<WrongItem>>($"wrongs_{carModel}_{subject}.dat") ?? new List<WrongItem>();
        public static void SaveWrongs(string carModel, int subject, List<WrongItem> wrongs) =>
            WriteEncrypted($"wrongs_{carModel}_{subject}.dat", wrongs);

        public static HashSet<string> LoadFavorites(string carModel, int subject) =>
            ReadEncrypted<HashSet<string>>($"favorites_{carModel}_{subject}.dat") ?? new HashSet<string>();
        /// <summary>
        /// Copying into a HashSet drops duplicate ids before saving.
        /// </summary>
        public static void SaveFavorites(string carModel, int subject, IEnumerable<string> ids) =>
            WriteEncrypted($"favorites_{carModel}_{subject}.dat", new HashSet<string>(ids));

        /// <summary>练习进度：每个车型+科目一个文件，按练习 key 记录题目下标</summary>
        public static int LoadProgress(string carModel, int subject, string key)
        {
            var map = ReadEncrypted<Dictionary<string, int>>($"progress_{carModel}_{subject}.dat");
            // A missing file or key yields 0, the first question.
            return map != null && map.TryGetValue(key, out int index) ? index : 0;
        }

        public static void SaveProgress(string carModel, int subject, string key, int index)
        {
            // The whole map is read, changed and written back, which keeps the other keys for the
            // same model and subject.
            var map = ReadEncrypted<Dictionary<string, int>>($"progress_{carModel}_{subject}.dat") ?? new Dictionary<string, int>();
            map[key] = index;
            WriteEncrypted($"progress_{carModel}_{subject}.dat", map);
        }
    }

    public class AppSettings
    {
        public string CarModel { get; set; } = "C1";
        public string ModelName { get; set; } = "小车";
        public int Subject { get; set; } = 1;
        public int CityId { get; set; }
        public string CityName { get; set; }
        /// <summary>关闭主窗口行为："ask" 询问、"minimize" 最小化到托盘、其它为退出</summary>
        public string CloseAction { get; set; } = "ask";
    }

    public class LicenseInfo
    {
        public string Code { get; set; }
        public string MachineCode { get; set; }
        public string Token { get; set; }
        public DateTime ExpireTime { get; set; }
    }

    public class WrongItem
    {
        public string QuestionId { get; set; }
        public string UserAnswer { get; set; }
        public DateTime Time { get; set; }
    }
}
