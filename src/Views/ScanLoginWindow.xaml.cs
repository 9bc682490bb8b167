/*
 * Gets a login ticket from SessionService, draws its URL as a QR code with
 * PurchaseWindow.GenerateQr, and polls CheckQrcodeAsync every two seconds on a UI-thread
 * DispatcherTimer. _checking stops polls from overlapping when a request outlasts the interval.
 * _closed stops a reply that arrives after the window closed from touching it. A refresh stops the
 * old timer and clears the ticket before requesting a new one.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    /// <summary>
    /// 扫码登录：显示新票据的二维码，每 2 秒查询一次；确认后保存个人会话并 DialogResult=true，
    /// 过期可刷新，关闭窗口即停止查询。
    /// </summary>
    public partial class ScanLoginWindow : Window
    {
        private DispatcherTimer _timer;
        private string _ticket;
        private bool _checking;
        private bool _closed;

        public ScanLoginWindow()
        {
            InitializeComponent();
            Loaded += async (s, e) => await CreateTicketAsync();
            Closed += (s, e) =>
            {
                _closed = true;
                _timer?.Stop();
            };
        }

        private async Task CreateTicketAsync()
        {
            _timer?.Stop();
            // Clearing the ticket makes any tick of the old timer that is still pending return at
            // once.
            _ticket = null;
            RefreshBtn.Visibility = Visibility.Collapsed;
            StatusText.Text = "正在获取二维码...";
            try
            {
                var data = await SessionService.CreateQrcodeAsync();
                _ticket = data?["ticket"]?.ToString();
                // A missing qrUrl encodes an empty string.
                QrImage.Source = PurchaseWindow.GenerateQr(data?["qrUrl"]?.ToString() ?? "");
                StatusText.Text = "请使用手机扫描二维码完成登录";
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _timer.Tick += async (s, e) => await CheckAsync();
                _timer.Start();
            }
            catch (ApiException ex)
            {
                ShowRefresh(ex.Message);
            }
            catch (Exception)
            {
                ShowRefresh("网络异常,请检查网络后刷新二维码");
            }
        }

        private async Task CheckAsync()
        {
            if (_checking || string.IsNullOrEmpty(_ticket)) return;
            _checking = true;
            try
            {
                string status = await SessionService.CheckQrcodeAsync(_ticket);
                // A reply that arrives after closing is ignored, since setting DialogResult on a
                // closed window would throw.
                if (_closed) return;
                if (status == "confirmed")
                {
                    _timer.Stop();
                    // 换了账号:会员与学员缓存作废
                    VipService.Reset();
                    StudyService.ResetCache();
                    // Setting DialogResult closes the dialog, which raises Closed and stops the
                    // timer again. Statuses other than confirmed and expired keep the polling
                    // going.
                    DialogResult = true;
                }
                else if (status == "expired")
                {
                    _timer.Stop();
                    ShowRefresh("二维码已过期,请刷新");
                }
            }
            catch { /* 查询失败,下次继续 */ }
            finally { _checking = false; }
        }

        private void ShowRefresh(string message)
        {
            StatusText.Text = message;
            RefreshBtn.Visibility = Visibility.Visible;
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await CreateTicketAsync();
        }
    }
}
