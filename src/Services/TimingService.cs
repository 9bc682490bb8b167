/*
 * Runs one study-timing session for the whole app through Instance. SignAsync does a sign step: a
 * spoken countdown, a camera frame saved as a JPEG, and the base64 upload through
 * StudyService.SignAsync. It uses the subject and student that Prepare stored, so Prepare comes
 * first. BeginTiming then starts a System.Threading.Timer whose Tick adds one second at a time,
 * and every PhotoIntervalSeconds it launches a periodic capture through that same SignAsync.
 * RestoreRemoteAsync can resume a server-side session in place of a local sign-in. Processing
 * keeps a periodic capture from overlapping a running sign, and EndTiming stops and zeroes the
 * count.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TheoryDesktop.Services
{
    /// <summary>
    /// 学习计时（单例）：签到/签退拍照比对、计时计数与每 12 分钟的定时抓拍都在这里，窗口关闭不影响计时。
    /// 事件在服务自己的计时线程上触发，窗口自行切回界面线程。
    /// </summary>
    public sealed class TimingService
    {
        /// <summary>定时抓拍间隔（秒）</summary>
        public const int PhotoIntervalSeconds = 720;
        /// <summary>
        /// Gives one CountdownTick per second (3, 2, 1, then 0), so every sign spends at least
        /// three seconds before the upload.
        /// </summary>
        private const int CountdownSeconds = 3;

        public static TimingService Instance { get; } = new TimingService();

        /// <summary>
        /// Only one timer exists at a time, because BeginTiming disposes any earlier one before
        /// creating a new one.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Set by Prepare and BeginTiming and read by every SignAsync call, including the periodic
        /// ones.
        /// </summary>
        private string _studentId;
        /// <summary>
        /// Ensures VoicePlayer.Prewarm runs at most once per process, on the first Prepare.
        /// </summary>
        private bool _prewarmed;

        private TimingService() { }

        public bool IsTiming { get; private set; }
        public int Subject { get; private set; } = 1;
        public int ElapsedSeconds { get; private set; }
        /// <summary>
        /// At 700 elapsed seconds this gives 720 - 700 = 20. At exactly 720, when a capture fires,
        /// it gives 720 - 0 = 720, which is a full new interval.
        /// </summary>
        public int NextPhotoRemainSeconds => PhotoIntervalSeconds - ElapsedSeconds % PhotoIntervalSeconds;
        /// <summary>正在倒计时或比对中</summary>
        public bool Processing { get; private set; }
        /// <summary>本次训练的拍照记录（每次变化换成新列表，界面遍历时不受影响）</summary>
        public List<PhotoRecordItem> PhotoRecords { get; private set; } = new List<PhotoRecordItem>();
        public int CameraDeviceIndex { get; set; }
        public CameraService Camera { get; private set; }

        public event Action StateChanged;
        public event Action<int> SecondTick;
        /// <summary>(事件类型, 剩余秒数)：倒计时中为正数，0 表示正在抓拍</summary>
        public event Action<int, int> CountdownTick;
        public event Action PhotoRecordsChanged;
        public event Action CameraRunningChanged;
        /// <summary>(标题, 内容)：到点抓拍与抓拍失败的提醒</summary>
        public event Action<string, string> Notify;

        /// <summary>
        /// The camera is created lazily and kept. StopCamera stops it but never clears it.
        /// </summary>
        public CameraService EnsureCameraInstance()
        {
            if (Camera == null) Camera = new CameraService();
            return Camera;
        }

        /// <summary>打开所选摄像头（已在运行则不重开），打不开返回 false</summary>
        public bool StartCamera()
        {
            bool wasRunning = EnsureCameraInstance().IsRunning;
            bool ok = Camera.Start(CameraDeviceIndex);
            // The event fires only when the result differs from the earlier running state. Already
            // running with a true result raises nothing, and stopped with a failed start raises
            // nothing either.
            if (ok != wasRunning) CameraRunningChanged?.Invoke();
            return ok;
        }

        public void StopCamera()
        {
            // Once the camera instance exists, the event is raised even if it was already stopped.
            if (Camera == null) return;
            Camera.Stop();
            CameraRunningChanged?.Invoke();
        }

        /// <summary>签到前调用：记下科目与学员，清空上一次的拍照记录</summary>
        public void Prepare(int subject, string studentId)
        {
            Subject = subject;
            _studentId = studentId;
            PhotoRecords = new List<PhotoRecordItem>();
            PhotoRecordsChanged?.Invoke();
            if (!_prewarmed)
            {
                _prewarmed = true;
                VoicePlayer.Prewarm();
            }
        }

        /// <summary>
        /// 倒计时后抓拍并上报比对：eventType 1 签到、2 签退、3 强制签退、0 定时抓拍。
        /// 返回留证照片地址；比对失败（或网络异常）抛 ApiException，成功失败都记一条拍照记录。
        /// </summary>
        public async Task<string> SignAsync(int eventType, bool force = false)
        {
            // Processing is set before the countdown and cleared in finally, so a periodic capture
            // is skipped for the whole sign, even one that throws.
            Processing = true;
            StateChanged?.Invoke();
            try
            {
                VoicePlayer.PlayPrepare();
                for (int s = CountdownSeconds; s > 0; s--)
                {
                    CountdownTick?.Invoke(eventType, s);
                    await Task.Delay(1000);
                }
                CountdownTick?.Invoke(eventType, 0);

                string path = null, photo = "";
                // A missing camera or frame leaves path null and photo "". The request is still
                // sent with the empty photo, and the failure sound plays here instead of after the
                // upload.
                using (var frame = Camera?.GetLatestFrame())
                {
                    if (frame == null)
                    {
                        VoicePlayer.PlayCaptureFail();
                    }
                    else
                    {
                        path = SavePhoto(frame, eventType);
                        // The upload is read back from the saved file, so the base64 sent is
                        // exactly the evidence stored on disk.
                        photo = Convert.ToBase64String(File.ReadAllBytes(path));
                    }
                }

                try
                {
                    string url = await StudyService.SignAsync(_studentId, Subject, eventType, photo, force);
                    // The success and fail sounds play only when a frame was captured, which
                    // avoids a second sound after the capture-fail one.
                    if (path != null) VoicePlayer.PlaySuccess(eventType);
                    AddRecord(path, eventType, true);
                    return url;
                }
                catch (Exception ex)
                {
                    if (path != null) VoicePlayer.PlayFail(eventType);
                    AddRecord(path, eventType, false);
                    // An ApiException keeps its message. Any other exception becomes a generic
                    // ApiException, so callers such as TakePeriodicPhotoAsync need to catch only
                    // that type.
                    if (ex is ApiException) throw;
                    throw new ApiException("网络异常,比对未完成,请重试");
                }
            }
            finally
            {
                Processing = false;
                StateChanged?.Invoke();
            }
        }

        /// <summary>签到成功（或恢复服务端进行中的训练）后从 elapsedSeconds 开始每秒计时</summary>
        public void BeginTiming(int subject, string studentId, string evidenceUrl, DateTime start, int elapsedSeconds)
        {
            _timer?.Dispose();
            Subject = subject;
            _studentId = studentId;
            ElapsedSeconds = elapsedSeconds;
            IsTiming = true;
            // The first tick comes after one second and then every second, on a thread-pool
            // thread.
            _timer = new Timer(Tick, null, 1000, 1000);
            StateChanged?.Invoke();
        }

        public void EndTiming()
        {
            _timer?.Dispose();
            _timer = null;
            IsTiming = false;
            ElapsedSeconds = 0;
            StateChanged?.Invoke();
        }

        /// <summary>本地没有计时状态时，恢复服务端仍在进行中的训练；查询失败忽略</summary>
        public async Task RestoreRemoteAsync(string studentId)
        {
            try
            {
                JToken data = await StudyService.GetTrainingStatusAsync(studentId);
                // IsTiming is checked after the await, so a session started locally while the
                // query ran is not replaced. Only an explicit true resumes the session; a missing
                // value or false returns.
                if (IsTiming || data?["training"]?.Value<bool>() != true) return;
                var start = DateTimeOffset.FromUnixTimeMilliseconds(data["startTime"]?.Value<long>() ?? 0).LocalDateTime;
                // Missing fields fall back to subject 1 and 0 elapsed seconds.
                BeginTiming(data["subject"]?.Value<int>() ?? 1, studentId, data["evidenceUrl"]?.ToString(),
                    start, data["elapsedSeconds"]?.Value<int>() ?? 0);
            }
            catch { }
        }

        private void Tick(object state)
        {
            // A callback already queued when EndTiming disposes the timer can still run, and this
            // check stops it from counting.
            if (!IsTiming) return;
            ElapsedSeconds++;
            SecondTick?.Invoke(ElapsedSeconds);
            // Fires at 720, 1440, and so on. It is not awaited, so the three-second countdown and
            // the upload do not hold up the tick.
            if (ElapsedSeconds % PhotoIntervalSeconds == 0) _ = TakePeriodicPhotoAsync();
        }

        private async Task TakePeriodicPhotoAsync()
        {
            // If a sign is already running, this interval's capture is dropped and the next one
            // comes at the next multiple.
            if (Processing) return;
            Notify?.Invoke("学习计时", "即将定时抓拍,请正对摄像头");
            // The result is ignored. If the camera cannot open, SignAsync still runs and uploads
            // an empty photo.
            if (Camera == null || !Camera.IsRunning) StartCamera();
            try
            {
                await SignAsync(0);
            }
            catch (ApiException ex)
            {
                Notify?.Invoke("抓拍比对失败", ex.Message + ",请打开学习计时窗口重新拍照");
            }
        }

        private static string SavePhoto(Bitmap frame, int eventType)
        {
            string dir = Path.Combine(LocalStore.Dir, "photos");
            Directory.CreateDirectory(dir);
            // Names follow yyyyMMdd_HHmmss_eventType.jpg. Two captures of the same type within one
            // second get the same name, and the later Save replaces the first.
            string path = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + eventType + ".jpg");
            frame.Save(path, ImageFormat.Jpeg);
            return path;
        }

        private void AddRecord(string path, int eventType, bool success)
        {
            // Any event type other than 1, 2 or 3 is labelled as a capture.
            string name = eventType == 1 ? "签到" : eventType == 2 ? "签退" : eventType == 3 ? "强制签退" : "抓拍";
            PhotoRecords = new List<PhotoRecordItem>(PhotoRecords)
            {
                new PhotoRecordItem { FilePath = path, Time = DateTime.Now, EventName = name, Success = success }
            };
            PhotoRecordsChanged?.Invoke();
        }
    }

    public class PhotoRecordItem
    {
        public string FilePath { get; set; }
        public DateTime Time { get; set; }
        public string EventName { get; set; }
        public bool Success { get; set; }
    }
}
