/*
 * The main window of the study app. On construction it loads the saved settings and license and
 * fills the model, city, subject and user areas, then wires tray and timing events. Changing car
 * model, city or subject saves the settings and reruns LoadStatsAsync, which shows local counts at
 * once and then the question total; a sequence counter lets only the latest load write its
 * results. Login, logout and VIP activation refresh the user and VIP areas, and the VIP-gated
 * features pass through EnsureVipAccessAsync first. Closing exits, asks, or hides to the tray with
 * a mini panel, unless _forceExit set by the tray menu bypasses that choice.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The single settings object for the window; each handler that changes a field saves the
        /// whole object through LocalStore.SaveSettings.
        /// </summary>
        private AppSettings _settings;
        private TrayService _tray;
        /// <summary>
        /// Created on the first minimize-to-tray and reused afterwards; hidden on restore, cleaned
        /// up and closed on exit.
        /// </summary>
        private MiniPanelWindow _miniPanel;
        /// <summary>Counter for stats loads; a load that is no longer the latest drops its result.</summary>
        private int _statsSeq;

        public MainWindow()
        {
            InitializeComponent();
            // Must be loaded before the Refresh calls below, which all read it.
            _settings = LocalStore.LoadSettings();

            var licInfo = LocalStore.LoadLicense();
            if (licInfo != null)
            {
                // Whole days left, truncated and clamped at zero: 2.9 days left gives 2, and an
                // expired license gives 0 instead of a negative count.
                int left = Math.Max(0, (int)(licInfo.ExpireTime - DateTime.Now).TotalDays);
                LicenseText.Text = $"授权至 {licInfo.ExpireTime:yyyy-MM-dd HH:mm:ss} (剩余{left}天)";
                LicenseText.ToolTip = $"授权到期时间:{licInfo.ExpireTime:yyyy-MM-dd HH:mm:ss}";
            }

            // These read only local settings and session state; stats, VIP status and the update
            // check wait for OnContentRendered.
            RefreshModelArea();
            RefreshCityArea();
            RefreshSubjectButtons();
            RefreshUserArea();

            // 显示当前版本号
            VersionLabel.Text = "PC桌面版 v" + UpdateService.CurrentVersion;

            // 初始化托盘服务并绑定计时状态
            InitTray();
            // Runs after InitTray so that SyncTimingStatusBar can push the initial timing state to
            // the tray as well.
            InitTimingStatus();
        }

        /// <summary>刷新右上角用户区:未登录显示「登录」按钮,已登录显示昵称和「退出」</summary>
        private void RefreshUserArea()
        {
            if (SessionService.IsLoggedIn)
            {
                // The default account counts as logged in, but it shows a fixed label and keeps
                // the login button so it can be swapped for a personal account.
                bool isDefault = SessionService.Current.IsDefault;
                UserPanel.Visibility = Visibility.Visible;
                string name = SessionService.Current.Nickname;
                NicknameText.Text = isDefault ? "默认账户" : (string.IsNullOrEmpty(name) ? "已登录" : name);
                // 默认账户不显示退出按钮;默认账户可随时点「登录」扫码换成个人账户
                LogoutUserBtn.Visibility = isDefault ? Visibility.Collapsed : Visibility.Visible;
                LoginBtn.Visibility = isDefault ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                LoginBtn.Visibility = Visibility.Visible;
                UserPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            var win = new ScanLoginWindow { Owner = this };
            // Only a dialog result of true counts as a login; false or null leaves the user area
            // unchanged.
            if (win.ShowDialog() == true)
            {
                RefreshUserArea();
                // 刷新VIP状态 + 同步用户数据(错题/收藏)
                _ = RefreshVipAreaAsync();
                // Both calls are fire-and-forget, so the success message appears before the VIP
                // check and the data pull finish.
                _ = SyncAfterLoginAsync();
                MessageBox.Show(this, "登录成功，错题与收藏已同步到本地。", "扫码登录", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async Task SyncAfterLoginAsync()
        {
            // Pulling first means the stats reload afterwards reads the freshly pulled local data.
            await UserDataSync.PullAllAsync(_settings.CarModel, _settings.Subject);
            await LoadStatsAsync();
        }

        private async void LogoutUser_Click(object sender, RoutedEventArgs e)
        {
            var r = MessageBox.Show(this, "退出个人账号后将切换回默认账户，做题记录仍同步到服务器默认账户，确定退出吗？",
                "退出登录", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return;

            // Session, VIP and study caches are all cleared before the default login, so nothing
            // from the personal account carries over into the default one.
            SessionService.Clear();
            VipService.Reset();
            StudyService.ResetCache();
            // 重新走默认账户兜底登录
            await SessionService.DefaultLoginAsync();
            RefreshUserArea();
            await RefreshVipAreaAsync();
            _ = SyncAfterLoginAsync();
        }

        // ---------- VIP ----------
        /// <summary>刷新顶部VIP信息(刷新后端最新状态),并控制按钮显示</summary>
        private async Task RefreshVipAreaAsync()
        {
            // Both controls start hidden, so a logged-out state or a state without VIP shows
            // neither.
            VipClaimBtn.Visibility = Visibility.Collapsed;
            VipBadge.Visibility = Visibility.Collapsed;
            if (!SessionService.IsLoggedIn) return;

            var st = await VipService.CheckAsync(_settings.CarModel);
            if (st.HasTheory)
            {
                VipBadge.Visibility = Visibility.Visible;
                VipBadge.ToolTip = st.ExpireDate.HasValue
                    ? $"{st.VipName},有效期至 {st.ExpireDate.Value:yyyy-MM-dd HH:mm:ss}"
                    : st.VipName;
            }
            // Pending VIP days are checked even when VIP is already active, so the claim button
            // can appear next to the badge.
            var pending = await VipService.GetPendingVipAsync();
            if (pending.Has)
            {
                VipClaimBtn.Content = $"激活VIP({pending.Days}天)";
                VipClaimBtn.Visibility = Visibility.Visible;
            }
        }

        /// <summary>执行VIP激活,之后刷新VIP信息</summary>
        private async Task DoClaimVipAsync()
        {
            try
            {
                // The first element of the returned tuple is discarded; only the days unlocked and
                // the optional expiry are shown.
                var (_, unlockDays, expire) = await VipService.ClaimVipAsync();
                string expText = expire.HasValue ? expire.Value.ToString("yyyy-MM-dd HH:mm:ss") : "-";
                MessageBox.Show(this,
                    $"VIP激活成功！\n\n本次激活:{unlockDays}天\n有效期至:{expText}\n\n精选题、全真模拟考试已解锁。",
                    "激活成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (ApiException ex)
            {
                MessageBox.Show(this, ex.Message, "激活失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception)
            {
                MessageBox.Show(this, "网络异常,请稍后重试", "激活失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Runs after success and after failure alike, so the badge and claim button always
            // reflect the server after an attempt.
            await RefreshVipAreaAsync();
        }

        private async void VipClaim_Click(object sender, RoutedEventArgs e)
        {
            await DoClaimVipAsync();
        }

        /// <summary>确保已登录且拥有对应科目VIP,否则弹引导。返回是否可继续</summary>
        private async Task<bool> EnsureVipAccessAsync(int subject, string featureName)
        {
            // Loops until the user has VIP for the subject or backs out: after a login, an
            // activation or a purchase window, the status is checked again from the top.
            while (true)
            {
                if (!SessionService.IsLoggedIn)
                {
                    var loginWin = new VipGuideWindow(featureName, true, false, 0) { Owner = this };
                    // Any outcome other than choosing Login in the guide cancels the whole check.
                    if (loginWin.ShowDialog() != true || loginWin.Action != VipGuideWindow.GuideAction.Login) return false;
                    var sw = new ScanLoginWindow { Owner = this };
                    if (sw.ShowDialog() != true) return false;
                    RefreshUserArea();
                    // Fire-and-forget; the loop does its own VIP check below.
                    _ = RefreshVipAreaAsync();
                }

                var st = await VipService.CheckAsync(_settings.CarModel);
                if (st.HasSubject(subject)) return true;

                var pending = await VipService.GetPendingVipAsync();
                var guide = new VipGuideWindow(featureName, false, pending.Has, pending.Days) { Owner = this };
                if (guide.ShowDialog() != true) return false;

                // Only ClaimVip and Purchase lead back to a recheck; any other action returns
                // false.
                if (guide.Action == VipGuideWindow.GuideAction.ClaimVip)
                {
                    await DoClaimVipAsync();
                }
                else if (guide.Action == VipGuideWindow.GuideAction.Purchase)
                {
                    var pw = new PurchaseWindow { Owner = this };
                    pw.ShowDialog();
                    await RefreshVipAreaAsync();
                }
                else
                {
                    return false;
                }
            }
        }

        // ---------- 车型 / 城市 / 科目 ----------
        private void RefreshModelArea()
        {
            // An empty saved name falls back to a fixed default label; the code shows whatever
            // CarModel holds.
            ModelNameText.Text = string.IsNullOrEmpty(_settings.ModelName) ? "小车" : _settings.ModelName;
            ModelCodeText.Text = _settings.CarModel;
        }

        private void RefreshCityArea()
        {
            CityNameText.Text = string.IsNullOrEmpty(_settings.CityName) ? "福州市" : _settings.CityName;
        }

        private async void ModelSelect_Click(object sender, MouseButtonEventArgs e)
        {
            var win = new ModelSelectWindow(_settings.CarModel, _settings.CityId) { Owner = this };
            if (win.ShowDialog() != true || win.Selected == null)
            {
                return;
            }
            var m = win.Selected;
            // Only the part before the first slash is kept, so a code "A/B" stores "A"; a code
            // without a slash is kept whole.
            string newModel = m.Code.Split('/')[0];
            // Picking a model with the same base code does nothing, so no cache is cleared and no
            // stats reload.
            if (newModel == _settings.CarModel)
            {
                return;
            }
            // Clears the cache for the old model, before CarModel is replaced.
            QuestionService.ClearModelCache(_settings.CarModel);
            _settings.CarModel = newModel;
            _settings.ModelName = m.Name;
            LocalStore.SaveSettings(_settings);
            RefreshModelArea();
            await LoadStatsAsync();
            _ = RefreshVipAreaAsync();
        }

        private async void CitySelect_Click(object sender, MouseButtonEventArgs e)
        {
            var win = new CitySelectWindow { Owner = this };
            if (win.ShowDialog() != true || win.Selected == null)
            {
                return;
            }
            var c = win.Selected;
            if (c.CityId == _settings.CityId)
            {
                return;
            }
            _settings.CityId = c.CityId;
            _settings.CityName = c.Name;
            LocalStore.SaveSettings(_settings);
            RefreshCityArea();
            // The question count depends on the city, so the current model's cache is cleared
            // before the reload.
            QuestionService.ClearModelCache(_settings.CarModel);
            await LoadStatsAsync();
        }

        private void RefreshSubjectButtons()
        {
            // Exactly one of the two buttons takes the primary style; any subject other than 1 or
            // 4 leaves both outlined.
            Subject1Btn.Style = (Style)FindResource(_settings.Subject == 1 ? "PrimaryButton" : "OutlineButton");
            Subject4Btn.Style = (Style)FindResource(_settings.Subject == 4 ? "PrimaryButton" : "OutlineButton");
        }

        private async void Subject_Click(object sender, RoutedEventArgs e)
        {
            // The button Tag must hold a numeric string; int.Parse throws on anything else.
            int subject = int.Parse((string)((System.Windows.Controls.Button)sender).Tag);
            if (subject == _settings.Subject)
            {
                return;
            }
            _settings.Subject = subject;
            LocalStore.SaveSettings(_settings);
            RefreshSubjectButtons();
            await LoadStatsAsync();
        }

        // ---------- 启动时自动检查更新 ----------
        protected override async void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // Stats are awaited first; the VIP refresh and the update check then run without being
            // awaited.
            await LoadStatsAsync();
            _ = RefreshVipAreaAsync();
            // 静默检查更新,有新版本才弹窗
            _ = CheckUpdateAsync();
        }

        private async Task CheckUpdateAsync()
        {
            try
            {
                var info = await UpdateService.CheckAsync();
                // A null result means no newer version, so nothing is shown.
                if (info == null) return;
                new UpdateWindow(info) { Owner = this }.ShowDialog();
            }
            catch { /* 静默失败,不影响主界面启动 */ }
        }

        // ---------- 统计 ----------
        private async Task LoadStatsAsync()
        {
            string carModel = _settings.CarModel;
            int subject = _settings.Subject;
            // Each call takes a new number; the later checks compare against the field so that an
            // older load stops writing once a newer one has started.
            int seq = ++_statsSeq;

            var records = LocalStore.LoadRecords(carModel, subject);
            int done = records.Count;
            // Records map each answered question to whether it was right, so the count of true
            // values is the number correct.
            int correct = records.Values.Count(v => v);
            DoneCountText.Text = done.ToString();
            // Integer division truncates: 5 correct out of 7 done gives 500 / 7 = 71, shown as
            // "71%"; done == 0 avoids dividing by zero.
            AccuracyText.Text = done == 0 ? "0%" : $"{correct * 100 / done}%";
            WrongCountText.Text = LocalStore.LoadWrongs(carModel, subject).Count.ToString();

            if (SessionService.IsLoggedIn)
            {
                // The server pull runs on a worker thread. carModel and subject are locals
                // captured at the start, so if the user switches model or subject during the pull,
                // the refresh still reads the keys that were pulled, and is dropped once a later
                // load has started.
                _ = Task.Run(async () =>
                {
                    await UserDataSync.PullAllAsync(carModel, subject);
                    // UI controls may only be touched on the dispatcher thread, so the update is
                    // marshalled back and applied only if no newer load has started.
                    Dispatcher.Invoke(() =>
                    {
                        if (seq == _statsSeq) WrongCountText.Text = LocalStore.LoadWrongs(carModel, subject).Count.ToString();
                    });
                });
            }

            ShowLoading("正在加载题库统计...");
            int total = await QuestionService.GetQuestionCountAsync(carModel, subject, _settings.CityId);
            // A stale load returns before HideLoading; the newer load has already shown the bar
            // and hides it when it finishes.
            if (seq != _statsSeq) return;
            if (total <= 0)
            {
                // When the service returns zero or less, the count comes from the encrypted cache
                // file for this model, subject and city, or 0 if there is none.
                var cached = LocalStore.ReadEncrypted<QuestionCache>($"qcache2_{carModel}_{subject}_all_c{_settings.CityId}.dat");
                total = cached?.Questions?.Count ?? 0;
            }
            TotalCountText.Text = total.ToString();
            HideLoading();
        }

        private void Sequence_Click(object sender, MouseButtonEventArgs e)
        {
            OpenPractice(PracticeMode.Sequence, null, "顺序练习");
        }

        private void Chapter_Click(object sender, MouseButtonEventArgs e)
        {
            OpenPractice(PracticeMode.Chapter, null, "专项练习");
        }

        private void Wrong_Click(object sender, MouseButtonEventArgs e)
        {
            // The empty-list hint is only for guests; a logged-in user gets the window even with
            // no local wrong answers.
            if (!SessionService.IsLoggedIn && LocalStore.LoadWrongs(_settings.CarModel, _settings.Subject).Count == 0)
            {
                MessageBox.Show(this, "当前没有错题，去练习吧！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            OpenPractice(PracticeMode.Wrong, null, "错题练习");
        }

        private void Favorite_Click(object sender, MouseButtonEventArgs e)
        {
            // Same rule as for wrong answers: only guests with no local favorites get the hint.
            if (!SessionService.IsLoggedIn && LocalStore.LoadFavorites(_settings.CarModel, _settings.Subject).Count == 0)
            {
                MessageBox.Show(this, "当前没有收藏题目，练习时点击底部「收藏」即可加入。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            OpenPractice(PracticeMode.Favorite, null, "我的收藏");
        }

        private async void Exam_Click(object sender, MouseButtonEventArgs e)
        {
            // Both VIP features use the currently selected subject for the access check.
            if (!await EnsureVipAccessAsync(_settings.Subject, "全真模拟考试")) return;
            var win = new ExamWindow(_settings.CarModel, _settings.Subject) { Owner = this };
            win.ShowDialog();
        }

        private async void Secret_Click(object sender, MouseButtonEventArgs e)
        {
            if (!await EnsureVipAccessAsync(_settings.Subject, "精选题")) return;
            OpenPractice(PracticeMode.Secret, null, "精选题");
        }

        private void IconTips_Click(object sender, MouseButtonEventArgs e)
        {
            var win = new IconTipsWindow { Owner = this };
            win.ShowDialog();
        }

        private void Timing_Click(object sender, MouseButtonEventArgs e)
        {
            var win = new TimingWindow { Owner = this };
            win.ShowDialog();
        }

        private void StudyHours_Click(object sender, MouseButtonEventArgs e)
        {
            var win = new StudyHoursWindow { Owner = this };
            win.ShowDialog();
        }

        private void Sanli_Click(object sender, MouseButtonEventArgs e)
        {
            var win = new SanliTestWindow { Owner = this };
            win.ShowDialog();
        }

        private void Ranking_Click(object sender, MouseButtonEventArgs e)
        {
            // Ranking and score report need a login; the default account also counts as logged in
            // here.
            if (!SessionService.IsLoggedIn)
            {
                MessageBox.Show(this, "排行榜需要扫码登录后查看。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var win = new RankingWindow(_settings.Subject, _settings.CityName) { Owner = this };
            win.ShowDialog();
        }

        private void ScoreReport_Click(object sender, MouseButtonEventArgs e)
        {
            if (!SessionService.IsLoggedIn)
            {
                MessageBox.Show(this, "我的成绩需要扫码登录后查看。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var win = new ScoreReportWindow(_settings.Subject) { Owner = this };
            win.ShowDialog();
        }

        // ---------- 托盘与关闭行为 ----------

        /// <summary>初始化托盘服务,绑定托盘事件</summary>
        private void InitTray()
        {
            _tray = new TrayService();
            _tray.Init();
            // Each tray event goes through Dispatcher.Invoke before touching the window.
            _tray.OpenMainRequested += () => Dispatcher.Invoke(RestoreFromTray);
            _tray.OpenTimingRequested += () => Dispatcher.Invoke(OpenTimingFromPanel);
            _tray.ExitRequested += () => Dispatcher.Invoke(ForceExit);

            // 计时通知(到点提醒)用气泡提示
            TimingService.Instance.Notify += (title, msg) => _tray.Balloon(title, msg);
        }

        /// <summary>从托盘恢复主窗口</summary>
        public void RestoreFromTray()
        {
            // Show comes first so the hidden window is visible before its state is set and it is
            // activated; the mini panel is only hidden, not closed, so it can be reused.
            Show();
            WindowState = WindowState.Normal;
            ShowInTaskbar = true;
            Activate();
            _miniPanel?.Hide();
        }

        /// <summary>计时面板点击:恢复主窗口并打开计时弹窗</summary>
        public void OpenTimingFromPanel()
        {
            RestoreFromTray();
            var win = new TimingWindow { Owner = this };
            win.ShowDialog();
        }

        /// <summary>彻底退出程序(托盘菜单「退出」)</summary>
        public void ForceExit()
        {
            // Set before Shutdown, so the OnClosing raised during shutdown skips the close-action
            // choice and goes straight to the exit path.
            _forceExit = true;
            TimingService.Instance.EndTiming();   // 退出时结束当前计时
            if (_miniPanel != null)
            {
                _miniPanel.Cleanup();
                _miniPanel.Close();
            }
            _tray?.Dispose();
            Application.Current.Shutdown();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_forceExit)
            {
                // "ask" opens the dialog and "minimize" hides to the tray; any other value falls
                // through to a real exit.
                string action = _settings.CloseAction;

                if (action == "ask")
                {
                    var win = new CloseConfirmWindow { Owner = this };
                    // A dialog result that is not true, or the cancel choice, keeps the window
                    // open.
                    if (win.ShowDialog() != true || win.Choice == "cancel")
                    {
                        e.Cancel = true;
                        base.OnClosing(e);
                        return;
                    }
                    action = win.Choice;
                    // With Remember set, the choice is saved so later closes skip the dialog.
                    if (win.Remember)
                    {
                        _settings.CloseAction = action;
                        LocalStore.SaveSettings(_settings);
                    }
                }

                if (action == "minimize")
                {
                    // 最小化到托盘,不退出程序(计时继续运行)
                    e.Cancel = true;
                    // Cancelling the close keeps the window object and its timing subscriptions
                    // alive while it is hidden from screen and taskbar.
                    Hide();
                    ShowInTaskbar = false;
                    // The panel gets this window so it can call back into it, for example through
                    // RestoreFromTray or OpenTimingFromPanel.
                    if (_miniPanel == null) _miniPanel = new MiniPanelWindow(this);
                    _miniPanel.Show();
                    _miniPanel.DockRight();
                    _tray.Balloon("智驾易学驾驶理论学习系统",
                        TimingService.Instance.IsTiming ? "已最小化到托盘,学习计时继续运行" : "已最小化到托盘,双击图标恢复");
                    base.OnClosing(e);
                    return;
                }
            }

            // 直接退出(「退出程序」或托盘「退出」)
            TimingService.Instance.EndTiming();
            if (_miniPanel != null)
            {
                _miniPanel.Cleanup();
                _miniPanel.Close();
            }
            _tray?.Dispose();
            base.OnClosing(e);
        }

        /// <summary>
        /// Set only by ForceExit; it makes OnClosing ignore CloseAction.
        /// </summary>
        private bool _forceExit;

        // ---------- 计时状态栏 ----------
        private void InitTimingStatus()
        {
            TimingService.Instance.StateChanged += OnTimingStateChanged;
            TimingService.Instance.SecondTick += OnTimingSecondTick;
            // TimingService.Instance outlives the window, so the handlers are removed on Closed so
            // the service no longer calls into a closed window.
            Closed += (s, e) =>
            {
                TimingService.Instance.StateChanged -= OnTimingStateChanged;
                TimingService.Instance.SecondTick -= OnTimingSecondTick;
            };
            SyncTimingStatusBar();
        }

        private void OnTimingStateChanged()
        {
            // BeginInvoke queues the sync on the UI thread without blocking the thread that raised
            // the event.
            Dispatcher.BeginInvoke(new Action(SyncTimingStatusBar));
        }

        private void OnTimingSecondTick(int elapsed)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var svc = TimingService.Instance;
                // Elapsed seconds as hours, minutes and seconds: 3725 shows "01:02:05".
                TimingElapsedText.Text = TimeSpan.FromSeconds(elapsed).ToString(@"hh\:mm\:ss");
                NextPhotoRun.Text = TimeSpan.FromSeconds(svc.NextPhotoRemainSeconds).ToString(@"mm\:ss");
                // Each tick also tells the tray that timing is on, with the same elapsed and
                // remaining values.
                _tray?.UpdateStatus(true, elapsed, svc.NextPhotoRemainSeconds);
            }));
        }

        private void SyncTimingStatusBar()
        {
            var svc = TimingService.Instance;
            bool isTiming = svc.IsTiming;
            TimingStatusBar.Visibility = isTiming ? Visibility.Visible : Visibility.Collapsed;

            if (isTiming)
            {
                // Any subject other than 4 is labelled as subject one.
                TimingSubjectRun.Text = svc.Subject == 4 ? "科目四" : "科目一";
                TimingElapsedText.Text = TimeSpan.FromSeconds(svc.ElapsedSeconds).ToString(@"hh\:mm\:ss");
                NextPhotoRun.Text = TimeSpan.FromSeconds(svc.NextPhotoRemainSeconds).ToString(@"mm\:ss");
            }

            // The tray is updated even when timing is off, so it can clear its running state.
            _tray?.UpdateStatus(isTiming, svc.ElapsedSeconds, svc.NextPhotoRemainSeconds);
        }

        private void TimingStatus_Click(object sender, MouseButtonEventArgs e)
        {
            var win = new TimingWindow { Owner = this };
            win.ShowDialog();
        }

        private void OpenPractice(PracticeMode mode, PracticeFilter filter, string title)
        {
            var win = new PracticeWindow(_settings.CarModel, _settings.Subject, mode, filter, title, _settings.CityId)
            {
                Owner = this
            };
            win.ShowDialog();
            // Stats reload without being awaited once the modal practice window closes, since
            // practice can change records and wrong answers.
            _ = LoadStatsAsync();
        }

        private void ShowLoading(string text)
        {
            // The bar stays visible until HideLoading; LoadStatsAsync is the only caller of either
            // method here.
            LoadingText.Text = text;
            LoadingBar.Visibility = Visibility.Visible;
        }

        private void HideLoading()
        {
            LoadingBar.Visibility = Visibility.Collapsed;
        }
    }
}
