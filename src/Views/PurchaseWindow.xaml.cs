/*
 * Runs an in-app purchase inside one window by swapping four panels: login, plan and quantity,
 * payment QR, and success. A missing or default session goes to the scan-login dialog first.
 * Buy_Click then asks LicenseService for a pay order, shows its codeUrl as a QR image and starts a
 * 3-second DispatcherTimer that calls PollOnceAsync. Polling shares _outTradeNo, _licenseCode and
 * _completed with the rest of the window. When a paid order returns a license code, it tries to
 * activate and closes with DialogResult true; if that fails, the success panel offers the code for
 * copying or hands it back through PurchasedCode.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using QRCoder;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    /// <summary>
    /// 应用内购买窗口:用户账户 + 微信扫码支付。
    /// VIP将赠送至当前登录的账户;未登录时先扫码登录。支付完成后:
    ///  轮询订单状态,拿到授权码后自动激活并关闭窗口;
    ///  自动激活失败时切到成功页,用户可复制授权码或交给上层激活
    /// </summary>
    public partial class PurchaseWindow : Window
    {
        private const int MonthPrice = 4900;   // 单位:分
        private const int YearPrice = 19800;   // 单位:分
        /// <summary>
        /// Upper bound enforced by GetQty and the plus button, so CreatePayOrderAsync always
        /// receives a quantity from 1 to 50.
        /// </summary>
        private const int MaxQty = 50;

        /// <summary>
        /// Plan key sent to CreatePayOrderAsync; only "year" selects YearPrice in UpdateTotal, and
        /// any other value is priced as monthly.
        /// </summary>
        private string _planId = "month";
        /// <summary>
        /// Set by Buy_Click from the order response and cleared by BackToPurchase_Click;
        /// PollOnceAsync does nothing while it is null or empty.
        /// </summary>
        private string _outTradeNo;
        private string _licenseCode;
        private DispatcherTimer _pollTimer;
        /// <summary>
        /// Set once a license code arrives, so later timer ticks return immediately instead of
        /// activating the same order again.
        /// </summary>
        private bool _completed;

        /// <summary>用户在成功页选择"立即激活"时返回给上层的授权码</summary>
        public string PurchasedCode { get; private set; }

        /// <summary>购买完成时本机是否已自动激活成功</summary>
        public bool AutoActivated { get; private set; }

        public PurchaseWindow()
        {
            InitializeComponent();
            // Panel choice waits for Loaded so the session check runs when the window is actually
            // shown.
            Loaded += (s, e) => InitPanels();
            // Stops polling however the window is closed: auto-activation, the activate button or
            // the close box.
            Closed += (s, e) => _pollTimer?.Stop();
        }

        private void InitPanels()
        {
            // A default session is treated like no session, so buying requires a real account that
            // can receive the VIP.
            if (SessionService.IsLoggedIn && !SessionService.Current.IsDefault)
                ShowPurchase();
            else
                ShowPanel(PanelLogin);
        }

        /// <summary>
        /// Collapses all four panels first, then shows the given one, so only one panel is visible
        /// at a time.
        /// </summary>
        private void ShowPanel(UIElement panel)
        {
            PanelLogin.Visibility = Visibility.Collapsed;
            PanelPurchase.Visibility = Visibility.Collapsed;
            PanelQr.Visibility = Visibility.Collapsed;
            PanelSuccess.Visibility = Visibility.Collapsed;
            panel.Visibility = Visibility.Visible;
        }

        private void ShowPurchase()
        {
            var u = SessionService.Current;
            // Falls back to a placeholder name when there is no session or the nickname is empty.
            AccountText.Text = "当前账户:" + (string.IsNullOrEmpty(u?.Nickname) ? "未命名" : u.Nickname)
                               + " · VIP将赠送至该账户";
            UpdateTotal();
            ShowPanel(PanelPurchase);
        }

        // ---- 账户登录(未登录时扫码登录) ----
        private void Login_Click(object sender, RoutedEventArgs e)
        {
            var win = new ScanLoginWindow { Owner = this };
            bool ok = win.ShowDialog() == true;
            // The purchase panel opens only if the dialog reported success and a session now
            // exists; otherwise the login panel stays.
            if (ok && SessionService.IsLoggedIn)
                ShowPurchase();
        }

        // ---- 方案切换 ----
        private void PlanMonth_Click(object sender, MouseButtonEventArgs e)
        {
            _planId = "month";
            // The chosen plan card gets the primary border and the other card is reset, then the
            // total is recomputed for the new price.
            PlanMonth.BorderBrush = (Brush)FindResource("PrimaryBrush");
            PlanYear.BorderBrush = (Brush)FindResource("BorderBrush");
            UpdateTotal();
        }

        private void PlanYear_Click(object sender, MouseButtonEventArgs e)
        {
            _planId = "year";
            PlanYear.BorderBrush = (Brush)FindResource("PrimaryBrush");
            PlanMonth.BorderBrush = (Brush)FindResource("BorderBrush");
            UpdateTotal();
        }

        // ---- 数量 ----
        private int GetQty()
        {
            // Empty or non-numeric text yields 1, and numbers are clamped, so "0" gives 1 and "80"
            // gives 50. The box text itself is not corrected here.
            if (int.TryParse(QtyBox.Text, out int q))
            {
                if (q < 1) q = 1;
                if (q > MaxQty) q = MaxQty;
                return q;
            }
            return 1;
        }

        private void QtyMinus_Click(object sender, RoutedEventArgs e)
        {
            // Writing QtyBox.Text raises QtyBox_TextChanged, which refreshes the total.
            QtyBox.Text = Math.Max(1, GetQty() - 1).ToString();
        }

        private void QtyPlus_Click(object sender, RoutedEventArgs e)
        {
            QtyBox.Text = Math.Min(MaxQty, GetQty() + 1).ToString();
        }

        private void QtyBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateTotal();
        }

        private void UpdateTotal()
        {
            // TotalText is null until the XAML has built it, and text-change events raised while
            // loading would otherwise throw.
            if (TotalText == null) return;
            int price = _planId == "year" ? YearPrice : MonthPrice;
            // Fen times quantity is divided by 100m to get yuan: the year plan with quantity 3
            // gives 19800 × 3 = 59400, shown as ¥594.00.
            decimal total = price * GetQty() / 100m;
            TotalText.Text = "¥" + total.ToString("F2");
        }

        // ---- 创建订单 ----
        private async void Buy_Click(object sender, RoutedEventArgs e)
        {
            // Keeping the button disabled during the request stops a second click from creating a
            // second order; finally re-enables it on every path.
            BuyBtn.IsEnabled = false;
            BuyBtn.Content = "创建订单中...";
            HideError();

            try
            {
                var data = await LicenseService.CreatePayOrderAsync(_planId, GetQty());
                // Null data or a missing field leaves these strings null, which the check below
                // reports as a failure.
                _outTradeNo = data?["outTradeNo"]?.ToString();
                string codeUrl = data?["codeUrl"]?.ToString();

                if (string.IsNullOrEmpty(_outTradeNo) || string.IsNullOrEmpty(codeUrl))
                {
                    ShowError("创建支付订单失败,请稍后重试");
                    return;
                }

                QrImage.Source = GenerateQr(codeUrl);
                // The QR panel shows the server's totalFee in fen, not the local total; a missing
                // value shows ¥0.00.
                int total = data["totalFee"]?.ToObject<int>() ?? 0;
                QrAmountText.Text = "¥" + (total / 100m).ToString("F2");
                QrStatusText.Text = "请使用微信扫码完成支付";
                ShowPanel(PanelQr);

                StartPolling();
            }
            catch (ApiException ex)
            {
                // An API error whose message mentions login sends the user back to the login panel
                // instead of showing the error bar.
                if (ex.Message.Contains("登录"))
                    ShowPanel(PanelLogin);
                else
                    ShowError(ex.Message);
            }
            catch (Exception)
            {
                ShowError("网络异常,请检查网络后重试");
            }
            finally
            {
                BuyBtn.IsEnabled = true;
                BuyBtn.Content = "立即购买";
            }
        }

        // ---- 轮询支付结果 ----
        private void StartPolling()
        {
            // Stops any earlier timer, so a repeated purchase never leaves two timers polling.
            _pollTimer?.Stop();
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // Ticks fire every 3 seconds whether or not the previous query has finished.
            _pollTimer.Tick += async (s, e) => await PollOnceAsync();
            _pollTimer.Start();
        }

        private async Task PollOnceAsync()
        {
            if (_completed || string.IsNullOrEmpty(_outTradeNo)) return;
            try
            {
                var data = await LicenseService.QueryPayResultAsync(_outTradeNo);
                string state = data?["tradeState"]?.ToString();
                if (state == "SUCCESS")
                {
                    string code = data?["licenseCode"]?.ToString();
                    if (string.IsNullOrEmpty(code))
                    {
                        // 授权码尚未生成,继续轮询到码就绪为止
                        QrStatusText.Text = "支付成功,正在生成授权码...";
                        return;
                    }

                    // Marks completion and stops the timer before the activation await, so no
                    // later tick handles this order.
                    _completed = true;
                    _pollTimer?.Stop();
                    _licenseCode = code;

                    // 自动激活当前账户,成功即关闭窗口
                    QrStatusText.Text = "支付成功,正在自动激活...";
                    try
                    {
                        // Any exception from activation or the session refresh below falls through
                        // to the success panel.
                        await LicenseService.ActivateAsync(code);
                        AutoActivated = true;
                        // Reuses the logged-in account's token for API calls, or signs in with the
                        // default session when no real account is logged in.
                        if (SessionService.IsLoggedIn && !SessionService.Current.IsDefault)
                            ApiClient.Token = SessionService.Current.Token;
                        else
                            await SessionService.DefaultLoginAsync();
                        // PurchasedCode stays null on this path; callers can tell it apart from
                        // the manual path through AutoActivated.
                        DialogResult = true;
                        Close();
                        return;
                    }
                    catch
                    {
                        // 激活失败:停在成功页让用户复制授权码到激活页重试
                    }

                    LicenseCodeText.Text = code;
                    // Days and machine count are shown as returned; missing values appear as empty
                    // text.
                    string days = data?["days"]?.ToString();
                    string max = data?["maxMachines"]?.ToString();
                    SuccessInfoText.Text = "有效期" + days + "天 · 可绑定" + max + "台电脑";
                    ShowPanel(PanelSuccess);
                }
                else if (state == "CLOSED" || state == "REFUND")
                {
                    // Closed or refunded orders stop polling but stay on the QR panel. Any other
                    // state, such as unpaid, keeps polling.
                    _pollTimer?.Stop();
                    QrStatusText.Text = "订单已关闭,请返回重新下单";
                }
            }
            catch
            {
                // 轮询失败忽略,下次继续
            }
        }

        private void BackToPurchase_Click(object sender, RoutedEventArgs e)
        {
            _pollTimer?.Stop();
            // Clearing the order number makes any pending tick return early.
            _outTradeNo = null;
            ShowPurchase();
        }

        private void CopyCode_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_licenseCode)) return;
            try
            {
                // Clipboard errors are swallowed; the button label changes only when the copy
                // succeeds.
                Clipboard.SetText(_licenseCode);
                if (sender is System.Windows.Controls.Button b) b.Content = "已复制";
            }
            catch { }
        }

        // 已确认支付:返回授权码交给上层去激活(PurchasedCode 为刚购买的码)
        private void ActivateNow_Click(object sender, RoutedEventArgs e)
        {
            PurchasedCode = _licenseCode;
            DialogResult = true;
            Close();
        }

        // ---- 生成二维码图片 ----
        internal static BitmapImage GenerateQr(string content)
        {
            // Encodes the text at error-correction level M and renders it at 10 pixels per module,
            // black on white with a quiet zone, then writes it as PNG into memory.
            using (var gen = new QRCodeGenerator())
            using (var data = gen.CreateQrCode(content, QRCodeGenerator.ECCLevel.M))
            using (var qr = new QRCode(data))
            using (var bmp = qr.GetGraphic(10, System.Drawing.Color.Black, System.Drawing.Color.White, true))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                // Rewinds so BitmapImage reads the PNG from its first byte.
                ms.Position = 0;
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the image stays valid after
                // the using block disposes the MemoryStream.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
                // Freezing makes the image read-only and usable from any thread.
                bi.Freeze();
                return bi;
            }
        }

        private void ShowError(string msg)
        {
            ErrorText.Text = msg;
            ErrorBar.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            ErrorBar.Visibility = Visibility.Collapsed;
        }
    }
}
