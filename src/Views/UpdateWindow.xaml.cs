/*
 * Shows the version and notes from an UpdateInfo, downloads the installer through
 * UpdateService.DownloadAsync while reporting percentage progress, then starts the installer with
 * silent switches and shuts the app down. _updating blocks repeated clicks and tells OnClosing
 * whether a forced update was declined.
 */
using System;
using System.Windows;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    /// <summary>
    /// 强制更新窗口:ForceUpdate 时无"以后再说",关闭即退出程序
    /// </summary>
    public partial class UpdateWindow : Window
    {
        private readonly UpdateInfo _info;
        private bool _updating;

        public UpdateWindow(UpdateInfo info)
        {
            InitializeComponent();
            _info = info;
            VersionText.Text = $"发现新版本 v{info.Version}(当前 v{UpdateService.CurrentVersion})";
            // Blank or whitespace notes are replaced by a fixed default text.
            NotesText.Text = string.IsNullOrWhiteSpace(info.ReleaseNotes) ? "本次更新包含功能优化与问题修复。" : info.ReleaseNotes;
            if (info.ForceUpdate)
            {
                LaterBtn.Visibility = Visibility.Collapsed;
                ForceTip.Visibility = Visibility.Visible;
            }
        }

        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            if (_updating) return;
            _updating = true;
            UpdateBtn.IsEnabled = false;
            // Later is disabled along with Update, so the download cannot be dismissed through
            // that button.
            LaterBtn.IsEnabled = false;
            UpdateBtn.Content = "下载中...";
            ProgressPanel.Visibility = Visibility.Visible;

            try
            {
                // Progress<int> created on the UI thread posts each report back to it, so the bar
                // can be set directly.
                var progress = new Progress<int>(p =>
                {
                    DownloadBar.Value = p;
                    ProgressText.Text = $"{p}%";
                });
                var installerPath = await UpdateService.DownloadAsync(_info, progress);

                // If starting the installer throws, it ends in the same catch and shows the
                // download-failed message.
                UpdateBtn.Content = "正在安装...";
                ProgressText.Text = "下载完成";
                // 静默安装;关闭自身由 Shutdown 完成
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "/VERYSILENT /NORESTART /CLOSEAPPLICATIONS",
                    UseShellExecute = true
                });
                // During this shutdown OnClosing sees _updating as true, so it does not call
                // Shutdown a second time.
                Application.Current.Shutdown();
            }
            catch (Exception)
            {
                // The state is reset so the user can retry, and so that closing a forced update
                // now exits the app again.
                _updating = false;
                UpdateBtn.IsEnabled = true;
                LaterBtn.IsEnabled = true;
                UpdateBtn.Content = "立即更新";
                ProgressPanel.Visibility = Visibility.Collapsed;
                MessageBox.Show(this, "更新包下载失败,请检查网络后重试。", "更新失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // 强制更新:用户未点更新就关掉窗口 → 直接退出程序
            if (_info.ForceUpdate && !_updating)
                Application.Current.Shutdown();
            // e.Cancel is never set, so the window always closes. The check above only adds
            // exiting the app when a forced update was not started.
            base.OnClosing(e);
        }
    }
}
