/*
 * Window that displays and drives a study-timing session whose state lives entirely in the shared
 * TimingService instance, so closing and reopening it never loses the session. On load it
 * subscribes to the service's events, attaches the camera preview, checks login and the bound
 * student, asks the server for an in-progress session when none is held locally, and then paints
 * the current state. Every service callback is marshalled to the UI thread with
 * Dispatcher.BeginInvoke before it touches controls. Sign-in runs SignAsync(1) then BeginTiming,
 * and sign-out runs SignAsync(2) then EndTiming, with a three-failure limit.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Drawing.Imaging;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    /// <summary>
    /// 学习计时窗口。
    /// 关闭窗口不中断计时——签到/签退/计时计数/拍照调度全部由 TimingService 单例承接。
    /// 重新打开只做状态同步(SyncFromService)与登录/驾校学员校验。
    /// </summary>
    public partial class TimingWindow : Window
    {
        /// <summary>
        /// Every read goes through the singleton, so several window instances and the background
        /// timer all see the same session.
        /// </summary>
        private TimingService Service => TimingService.Instance;

        /// <summary>
        /// Filled by EnsureLoginAndStudentAsync, either from the server or from the bind dialog;
        /// LoadStudyInfoAsync does nothing while it is null or empty.
        /// </summary>
        private string _studentId;
        /// <summary>
        /// Subject number, 1 or 4, taken from the subject buttons' Tag while idle and overwritten
        /// from Service.Subject while timing.
        /// </summary>
        private int _subject = 1;
        /// <summary>
        /// Counts comparison failures since the last success. It resets on any successful sign, and
        /// when SyncFromService finds the service idle; the third sign-out failure ends the
        /// session.
        /// </summary>
        private int _failCount;
        /// <summary>
        /// Event type the retry button will resubmit; 0 makes RetryCapture_Click a no-op.
        /// </summary>
        private int _pendingRetryEvent;   // 0=无,2=签退
        /// <summary>
        /// Guards FrameReady against double subscription, because AttachCamera runs both on load
        /// and on every idle SyncFromService.
        /// </summary>
        private bool _cameraAttached;
        /// <summary>
        /// Raised while AttachCamera sets the initial selection, so that programmatic change does
        /// not restart the camera through CameraList_SelectionChanged.
        /// </summary>
        private bool _suppressCameraListEvent;

        public TimingWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        #region 生命周期

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Subscriptions come before any await so events raised during the login check or the
            // remote restore still reach this window.
            Service.StateChanged += OnServiceStateChanged;
            Service.SecondTick += OnSecondTick;
            Service.CountdownTick += OnCountdownTick;
            Service.PhotoRecordsChanged += OnPhotoRecordsChanged;
            Service.CameraRunningChanged += OnCameraRunningChanged;

            // Attaching before the login prompt lets the preview start while the dialogs are
            // shown.
            AttachCamera();

            // Close raises Closed, so OnClosed still removes the subscriptions made above.
            if (!await EnsureLoginAndStudentAsync()) { Close(); return; }

            if (!Service.IsTiming)
            {
                // 服务没有本地计时状态(例如计时期间程序被强制退出过)——向服务端查是否有进行中的训练
                await Service.RestoreRemoteAsync(_studentId);
            }

            // Runs after the restore so that a session recovered from the server is what gets
            // shown.
            SyncFromService();
            RebuildPhotoRecords();
            await LoadStudyInfoAsync();
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // The singleton outlives the window, so without these removals it would keep the
            // closed window alive and keep calling into its controls.
            Service.StateChanged -= OnServiceStateChanged;
            Service.SecondTick -= OnSecondTick;
            Service.CountdownTick -= OnCountdownTick;
            Service.PhotoRecordsChanged -= OnPhotoRecordsChanged;
            Service.CameraRunningChanged -= OnCameraRunningChanged;
            DetachCamera();
            // 未在计时则摄像头没必要保持运行,关掉释放设备;计时中则交给服务
            if (!Service.IsTiming) Service.StopCamera();
        }

        // 服务线程回调 → 切回 UI 线程
        private void OnServiceStateChanged()
        {
            Dispatcher.BeginInvoke(new Action(SyncFromService));
        }

        private void OnSecondTick(int elapsed)
        {
            // The elapsed argument is not used; UpdateTimerDisplay reads the current values
            // straight from the service.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateTimerDisplay();
                // 服务比对结束后收起仍显示着的比对中遮罩
                if (!Service.Processing && ProcessingMask.Visibility == Visibility.Visible
                    && CountdownMask.Visibility == Visibility.Collapsed)
                    ProcessingMask.Visibility = Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// secondsLeft above zero shows the countdown digits; at zero the countdown is replaced by
        /// the processing mask until the service reports it has finished.
        /// </summary>
        private void OnCountdownTick(int eventType, int secondsLeft)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (secondsLeft > 0)
                {
                    RetryBar.Visibility = Visibility.Collapsed;   // 新一轮比对开始,收掉上一轮的重拍提示
                    ProcessingMask.Visibility = Visibility.Collapsed;
                    CountdownText.Text = secondsLeft.ToString();
                    CountdownMask.Visibility = Visibility.Visible;
                }
                else
                {
                    CountdownMask.Visibility = Visibility.Collapsed;
                    // Event type 1 is sign-in, 2 is sign-out, and any other value is treated as a
                    // periodic capture.
                    ProcessingText.Text = eventType == 1 ? "正在签到,人脸比对中..."
                        : eventType == 2 ? "正在签退,人脸比对中..."
                        : "正在抓拍比对,请稍候...";
                    ProcessingMask.Visibility = Visibility.Visible;
                }
            }));
        }

        private void OnPhotoRecordsChanged()
        {
            Dispatcher.BeginInvoke(new Action(RebuildPhotoRecords));
        }

        private void OnCameraRunningChanged()
        {
            Dispatcher.BeginInvoke(new Action(UpdateCameraOverlay));
        }

        private void UpdateCameraOverlay()
        {
            // While the camera runs, the status text stays visible only until the first frame
            // arrives, because OnFrameReady collapses it.
            if (Service.Camera != null && Service.Camera.IsRunning)
            {
                CameraStatusText.Text = "正在启动摄像头...";
                CameraStatusText.Visibility = Visibility.Visible;
            }
            else if (Service.IsTiming)
            {
                // Clearing the source keeps the last frame from freezing on screen while the
                // camera is off between captures. When the service is idle and the camera is
                // stopped, the overlay is left as it is.
                CameraPreview.Source = null;
                CameraStatusText.Text = "摄像头已关闭,下次抓拍前自动开启";
                CameraStatusText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>把服务当前状态刷到界面上(窗口重新打开/状态变更时)</summary>
        private void SyncFromService()
        {
            // The service may change state during this method, so the flag is read once to keep
            // both branches consistent.
            bool timing = Service.IsTiming;

            // 比对中遮罩只在服务仍比对中时显示,否则收起(覆盖上一次比完还没收掉的情况)
            if (!Service.Processing)
            {
                ProcessingMask.Visibility = Visibility.Collapsed;
                CountdownMask.Visibility = Visibility.Collapsed;
            }

            if (timing)
            {
                _subject = Service.Subject;
                IdlePanel.Visibility = Visibility.Collapsed;
                TimingPanel.Visibility = Visibility.Visible;
                // Any subject other than 4 gets the subject-one label.
                TimingSubjectText.Text = _subject == 4 ? "科目四" : "科目一";
            }
            else
            {
                IdlePanel.Visibility = Visibility.Visible;
                TimingPanel.Visibility = Visibility.Collapsed;
                RetryBar.Visibility = Visibility.Collapsed;
                // Leaving timing discards any pending retry and failure count, so a new session
                // starts with three fresh chances.
                _pendingRetryEvent = 0;
                _failCount = 0;
                // 非计时状态打开窗口 → 摄像头确保在线,拍照能第一时间完成
                AttachCamera();
            }
            RefreshSubjectButtons();
            UpdateTimerDisplay();
        }

        /// <summary>
        /// Returns false if the user declines login or binding, a dialog is cancelled, or the
        /// student lookup throws ApiException; only ApiException is caught here.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> EnsureLoginAndStudentAsync()
        {
            if (!SessionService.IsLoggedIn)
            {
                var msg = MessageBox.Show(this, "学习计时需要先扫码登录,是否现在登录？",
                    "提示", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (msg != MessageBoxResult.Yes) return false;

                var login = new ScanLoginWindow { Owner = this };
                if (login.ShowDialog() != true) return false;
            }

            try
            {
                _studentId = await StudyService.GetStudentIdAsync(false);
            }
            catch (ApiException ex)
            {
                MessageBox.Show(this, ex.Message, "获取学员信息失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (string.IsNullOrEmpty(_studentId))
            {
                var ask = MessageBox.Show(this, "当前账号还未绑定驾校学员,无法计时。\n是否按证件号绑定学员？",
                    "绑定驾校", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (ask != MessageBoxResult.Yes) return false;

                var bindWin = new BindStudentWindow { Owner = this };
                // A dialog that returns true but leaves BoundStudentId empty still counts as a
                // failure.
                if (bindWin.ShowDialog() != true || string.IsNullOrEmpty(bindWin.BoundStudentId)) return false;
                _studentId = bindWin.BoundStudentId;
            }

            return true;
        }

        #endregion

        #region 摄像头

        private void AttachCamera()
        {
            // The instance comes from the service, so the handler attaches to the same camera
            // object the service uses for timed captures.
            var cam = Service.EnsureCameraInstance();
            if (!_cameraAttached)
            {
                cam.FrameReady += OnFrameReady;
                _cameraAttached = true;
            }

            // The device list is filled only once per window, and only shown when more than one
            // device exists.
            if (CameraList.Items.Count == 0)
            {
                var devices = CameraService.ListDevices();
                if (devices.Length > 1)
                {
                    foreach (var d in devices) CameraList.Items.Add(d);
                    _suppressCameraListEvent = true;
                    // The stored index is clamped to the device count; for example, a saved index
                    // of 3 with two devices selects index 1.
                    CameraList.SelectedIndex = Math.Min(Service.CameraDeviceIndex, devices.Length - 1);
                    _suppressCameraListEvent = false;
                    CameraList.Visibility = Visibility.Visible;
                }
            }

            // While timing, the window never starts or restarts the camera itself; it only
            // reflects the service's camera state.
            if (Service.IsTiming)
            {
                // 计时期间摄像头由服务层维持,这里仅刷新界面
                UpdateCameraOverlay();
            }
            else if (!Service.StartCamera())
            {
                CameraStatusText.Text = "未检测到摄像头,无法拍照比对\n请确认摄像头(内置或外接)可用后重新打开本窗口";
                CameraStatusText.Visibility = Visibility.Visible;
            }
        }

        private void DetachCamera()
        {
            // If the service has no camera by now, the flag stays set and there is nothing to
            // unhook.
            if (_cameraAttached && Service.Camera != null)
            {
                Service.Camera.FrameReady -= OnFrameReady;
                _cameraAttached = false;
            }
        }

        private void CameraList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when the selection is cleared, and that case is ignored.
            if (_suppressCameraListEvent || CameraList.SelectedIndex < 0) return;
            Service.CameraDeviceIndex = CameraList.SelectedIndex;
            if (!Service.StartCamera())
            {
                CameraStatusText.Text = "摄像头启动失败";
                CameraStatusText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Called on the camera's thread. The window owns the bitmap, which is disposed in finally
        /// on every path, including a failed encode.
        /// </summary>
        private void OnFrameReady(System.Drawing.Bitmap bmp)
        {
            // 在调用线程冻结为 BitmapImage,再到 UI 线程赋值
            BitmapImage img;
            try
            {
                using (var ms = new MemoryStream())
                {
                    // Re-encoding to BMP in memory gives WPF a stream it can decode without
                    // touching the System.Drawing bitmap after disposal.
                    bmp.Save(ms, ImageFormat.Bmp);
                    ms.Position = 0;
                    img = new BitmapImage();
                    img.BeginInit();
                    // OnLoad decodes the whole stream inside EndInit, so the MemoryStream can be
                    // disposed when the using block ends.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.StreamSource = ms;
                    img.EndInit();
                }
                // Freezing makes the image usable from the UI thread although it was created on
                // the camera thread.
                img.Freeze();

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    CameraPreview.Source = img;
                    CameraStatusText.Visibility = Visibility.Collapsed;
                }));
            }
            catch { return; }
            finally { bmp.Dispose(); }
        }

        #endregion

        #region 科目 / 签到 / 签退

        private void Subject_Click(object sender, RoutedEventArgs e)
        {
            if (Service.IsTiming) return;
            // The Tag must be a numeric string; it becomes _subject directly.
            _subject = int.Parse((string)((Button)sender).Tag);
            RefreshSubjectButtons();
            // Fire-and-forget reload of the statistics for the newly chosen subject; the method
            // swallows its own errors.
            _ = LoadStudyInfoAsync();
        }

        private void RefreshSubjectButtons()
        {
            Subject1Btn.Style = (Style)FindResource(_subject == 1 ? "PrimaryButton" : "OutlineButton");
            Subject4Btn.Style = (Style)FindResource(_subject == 4 ? "PrimaryButton" : "OutlineButton");
            Subject1Btn.IsEnabled = !Service.IsTiming;
            Subject4Btn.IsEnabled = !Service.IsTiming;
        }

        private async void Start_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while a session runs or a comparison is in progress, so sign-in
            // cannot be sent twice.
            if (Service.IsTiming || Service.Processing) return;
            if (Service.Camera == null || !Service.Camera.IsRunning)
            {
                if (!Service.StartCamera())
                {
                    MessageBox.Show(this, "摄像头未启动,无法拍照签到", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            try
            {
                Service.Prepare(_subject, _studentId);
                // The value returned by the sign-in comparison is passed to BeginTiming as the
                // session's evidence.
                var evidenceUrl = await Service.SignAsync(1);

                _failCount = 0;
                Service.BeginTiming(_subject, _studentId, evidenceUrl, DateTime.Now, 0);
                MessageBox.Show(this, "签到成功,开始计时。\n\n培训过程中每12分钟自动抓拍一次,请不要离开摄像头范围。\n关闭本窗口计时不中断。",
                    "培训提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (ApiException ex)
            {
                ProcessingMask.Visibility = Visibility.Collapsed;
                MessageBox.Show(this, ex.Message, "签到失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                // When the server says a session is already in training, its state is fetched so
                // the window switches to it.
                if (ex.Message != null && ex.Message.Contains("正在训练中"))
                    await Service.RestoreRemoteAsync(_studentId);
            }
        }

        private async void Stop_Click(object sender, RoutedEventArgs e)
        {
            if (!Service.IsTiming || Service.Processing) return;
            try
            {
                await Service.SignAsync(2);
                _failCount = 0;
                Service.EndTiming();
                MessageBox.Show(this, "签退成功,本次学时已记录", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (ApiException ex)
            {
                ProcessingMask.Visibility = Visibility.Collapsed;
                // Example: the first failure leaves 2 chances, the second leaves 1, and the third
                // forces the session to end.
                _failCount++;
                if (_failCount >= 3)
                {
                    // The forced event is sent before EndTiming so it is made while the session
                    // still exists.
                    await ForceSignOutEvidenceAsync();
                    MessageBox.Show(this, "三次比对失败,已结束本次计时", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    Service.EndTiming();
                    return;
                }
                _pendingRetryEvent = 2;
                RetryText.Text = $"签退比对失败({ex.Message}),剩余{Math.Max(0, 3 - _failCount)}次机会";
                RetryBar.Visibility = Visibility.Visible;
            }
        }

        private async System.Threading.Tasks.Task ForceSignOutEvidenceAsync()
        {
            // Every exception is swallowed so that the session ends even if this last capture
            // fails.
            try { await Service.SignAsync(3, true); } catch { }
        }

        private async void RetryCapture_Click(object sender, RoutedEventArgs e)
        {
            if (Service.Processing || _pendingRetryEvent == 0) return;
            // The event is copied and the pending value cleared before the await, so a second
            // click during the comparison does nothing.
            var eventType = _pendingRetryEvent;
            RetryBar.Visibility = Visibility.Collapsed;
            _pendingRetryEvent = 0;

            try
            {
                await Service.SignAsync(eventType);
                _failCount = 0;
                if (eventType == 2)
                {
                    Service.EndTiming();
                    MessageBox.Show(this, "签退成功,本次学时已记录", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (ApiException ex)
            {
                ProcessingMask.Visibility = Visibility.Collapsed;
                _failCount++;
                // Only sign-out failures count toward the forced end; other event types just
                // re-arm the retry.
                if (eventType == 2 && _failCount >= 3)
                {
                    await ForceSignOutEvidenceAsync();
                    MessageBox.Show(this, "三次比对失败,已结束本次计时", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    Service.EndTiming();
                    return;
                }
                _pendingRetryEvent = eventType;
                RetryText.Text = eventType == 2
                    ? $"签退比对失败({ex.Message}),剩余{Math.Max(0, 3 - _failCount)}次机会"
                    : $"抓拍比对失败({ex.Message}),请重新拍照";
                RetryBar.Visibility = Visibility.Visible;
            }
        }

        #endregion

        #region 展示

        private void UpdateTimerDisplay()
        {
            // When idle, the last shown values are kept and nothing is recomputed.
            if (!Service.IsTiming) return;
            // For example, 3725 seconds becomes 01:02:05.
            TimerText.Text = TimeSpan.FromSeconds(Service.ElapsedSeconds).ToString(@"hh\:mm\:ss");
            var remain = Service.NextPhotoRemainSeconds;
            // For example, 719 seconds left becomes 11:59; the bar is fed raw seconds, not a
            // percentage.
            PhotoCountdownText.Text = TimeSpan.FromSeconds(remain).ToString(@"mm\:ss");
            PhotoCountdownBar.Value = remain;
        }

        private void RebuildPhotoRecords()
        {
            // The whole panel is rebuilt on each change instead of adding only new records.
            PhotoRecordPanel.Children.Clear();
            if (Service.PhotoRecords.Count == 0)
            {
                PhotoRecordPanel.Children.Add(new TextBlock
                {
                    Text = "暂无拍照记录", FontSize = 12,
                    Foreground = (Brush)FindResource("SubTextBrush"),
                    Margin = new Thickness(0, 6, 0, 0)
                });
                return;
            }
            foreach (var item in Service.PhotoRecords)
                PhotoRecordPanel.Children.Add(BuildPhotoCell(item));
        }

        private Border BuildPhotoCell(PhotoRecordItem item)
        {
            var cell = new Border
            {
                Width = 92, Margin = new Thickness(0, 0, 8, 0),
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromRgb(247, 249, 252)),
                Padding = new Thickness(4)
            };
            var stack = new StackPanel();
            var img = new Image { Width = 82, Height = 62, Stretch = Stretch.UniformToFill };
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;          // 读完即释放文件句柄
                // Uri needs an absolute path; a relative or missing file throws and is caught
                // below.
                bi.UriSource = new Uri(item.FilePath);
                // 164 is twice the 82-pixel display width.
                bi.DecodePixelWidth = 164;                           // 2倍缩略显示,省内存
                bi.EndInit();
                bi.Freeze();
                img.Source = bi;
            }
            catch { /* 文件无法读取时留空白 */ }
            stack.Children.Add(img);
            var info = new Grid();
            info.Children.Add(new TextBlock
            {
                Text = $"{item.Time:HH:mm:ss} {item.EventName}",
                FontSize = 10, Foreground = (Brush)FindResource("TextBrush")
            });
            var dot = new Border
            {
                Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Background = item.Success ? (Brush)FindResource("SuccessBrush") : (Brush)FindResource("DangerBrush"),
                ToolTip = item.Success ? "比对成功" : "比对失败"
            };
            info.Children.Add(dot);
            stack.Children.Add(info);
            cell.Child = stack;
            return cell;
        }

        #endregion

        #region 学时统计

        private async System.Threading.Tasks.Task LoadStudyInfoAsync()
        {
            if (string.IsNullOrEmpty(_studentId)) return;
            try
            {
                var info = await StudyService.GetStudyInfoAsync(_studentId);
                // A zero or negative minutes-per-credit value from the server falls back to 45.
                var per = info.MinutesPerCredit > 0 ? info.MinutesPerCredit : 45;
                var sub = info.ForSubject(_subject);

                TodayText.Text = FormatMinutes(info.TodayMinutes, per);
                // Percent of the daily limit, capped at 100; for example, 90 of 180 minutes gives
                // 50, and a zero limit gives 0 without dividing.
                TodayBar.Value = info.DailyLimitMinutes > 0 ? Math.Min(100, info.TodayMinutes * 100.0 / info.DailyLimitMinutes) : 0;

                SubjectDoneLabel.Text = (_subject == 4 ? "科目四" : "科目一") + "已完成";
                SubjectDoneText.Text = FormatMinutes(sub.Done, per);
                // Same capped percentage for the subject; a zero total shows an empty bar.
                SubjectBar.Value = sub.Total > 0 ? Math.Min(100, sub.Done * 100.0 / sub.Total) : 0;
                RemainingText.Text = FormatMinutes(sub.Remaining, per);
            }
            catch { /* 学时信息加载失败不影响计时 */ }
        }

        private static string FormatMinutes(int minutes, int minutesPerCredit)
        {
            // At 60 or more minutes per credit the raw minutes are shown; below that, credits with
            // one decimal, so 100 minutes at 45 per credit gives 2.2.
            if (minutesPerCredit >= 60) return $"{minutes}分钟";
            return $"{minutes / (double)minutesPerCredit:F1}学时";
        }

        private void MyHours_Click(object sender, RoutedEventArgs e)
        {
            var win = new StudyHoursWindow { Owner = this };
            win.ShowDialog();
        }

        #endregion
    }
}
