/*
 * Takes a 16-character license code, reformats it live as four dash-separated groups, and
 * activates it online. On success it either keeps the scanned account's token or logs in the
 * default account, then opens the main window and closes itself. The purchase dialog can report
 * that it already activated, or hand back a code that goes through the same activation path.
 * Errors appear in an inline bar, and the constructor shows any reason passed in by the caller.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    /// <summary>
    /// 激活窗口：输入授权码 → 在线校验 → 进入主窗口
    /// </summary>
    public partial class ActivateWindow : Window
    {
        /// <summary>
        /// Shown in the read-only box and copied to the clipboard on request.
        /// </summary>
        private readonly string _machineCode;
        private bool _formatting; // 防止格式化期间递归触发

        /// <param name="machineCode">本机机器码</param>
        /// <param name="message">进入此窗口前的原因提示(为空则不显示)</param>
        public ActivateWindow(string machineCode, string message)
        {
            InitializeComponent();
            _machineCode = machineCode;
            MachineCodeBox.Text = machineCode;
            if (!string.IsNullOrEmpty(message)) ShowError(message);
            CodeBox.Focus();
        }

        /// <summary>
        /// Clipboard failures are swallowed silently; the button label changes only after a
        /// successful copy.
        /// </summary>
        private void CopyMachineCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(_machineCode);
                if (sender is System.Windows.Controls.Button b) b.Content = "已复制";
            }
            catch { }
        }

        /// <summary>
        /// 输入自动格式化为 XXXX-XXXX-XXXX-XXXX
        /// </summary>
        private void CodeBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Setting CodeBox.Text below raises TextChanged again; the flag makes that nested call
            // return immediately.
            if (_formatting) return;
            _formatting = true;
            try
            {
                // Keeps only ASCII letters and digits, upper-cases them and caps the result at 16;
                // for example "ab12 cd34-ef" becomes "AB12CD34EF".
                string raw = Regex.Replace(CodeBox.Text ?? "", "[^A-Za-z0-9]", "").ToUpper();
                if (raw.Length > 16) raw = raw.Substring(0, 16);
                // Inserts a dash after each 4-character group unless it ends the string, so
                // "AB12CD34EF" becomes "AB12-CD34-EF" and a full code gets no trailing dash.
                string formatted = Regex.Replace(raw, @"(.{4})(?!$)", "$1-");

                if (formatted != CodeBox.Text)
                {
                    // The caret is placed at the end of the new text, so an edit in the middle
                    // moves the caret to the end.
                    int caret = formatted.Length;
                    CodeBox.Text = formatted;
                    CodeBox.CaretIndex = caret;
                }
                // The button is enabled only at exactly 16 characters, not counting dashes.
                ActivateBtn.IsEnabled = raw.Length == 16;
            }
            finally { _formatting = false; }
        }

        private void CodeBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter activates only when the button is enabled, which means a full code is present.
            if (e.Key == Key.Return && ActivateBtn.IsEnabled)
                Activate_Click(sender, e);
        }

        /// <summary>
        /// 点击"激活"按钮
        /// </summary>
        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            string code = CodeBox.Text?.Trim().ToUpper();
            // Validates again without relying on button state, counting characters with dashes
            // removed; Purchase_Click also reaches here with a code set from code.
            if (string.IsNullOrEmpty(code) || code.Replace("-", "").Length != 16)
            {
                ShowError("请输入完整的16位授权码");
                return;
            }

            ActivateBtn.IsEnabled = false;
            ActivateBtn.Content = "激活中...";
            HideError();

            try
            {
                // Any exception from here on skips ShowMain; an ApiException's message is shown as
                // is, and every other exception gets a generic network message.
                await LicenseService.ActivateAsync(code);

                // 激活后确保有可用账号内容 token
                // 激活前若是扫码账号,其 token 已是有效内容 token,必须保留该账号内容链路
                if (SessionService.IsLoggedIn && !SessionService.Current.IsDefault)
                {
                    // Hands the scanned account's token to ApiClient and skips the default login,
                    // so that account stays in use.
                    ApiClient.Token = SessionService.Current.Token;
                }
                else
                {
                    await SessionService.DefaultLoginAsync();
                }

                // 进主窗口
                App.ShowMain();
                // ShowMain has already made the main window the application's MainWindow, so
                // closing this window does not end the process.
                Close();
            }
            catch (ApiException ex)
            {
                ShowError(ex.Message);
            }
            catch (Exception)
            {
                ShowError("激活失败，请检查网络后重试");
            }
            finally
            {
                // Runs after both success and failure, restoring the button's label and enabled
                // state.
                ActivateBtn.IsEnabled = true;
                ActivateBtn.Content = "激 活";
            }
        }

        /// <summary>
        /// 点击"购买授权"：打开购买弹窗，支付成功后把授权码填入
        /// </summary>
        private void Purchase_Click(object sender, RoutedEventArgs e)
        {
            // The Owner keeps the dialog above this window, and ShowDialog blocks until it closes.
            var win = new PurchaseWindow { Owner = this };
            if (win.ShowDialog() == true)
            {
                // 已自动激活 → 直接进主窗口
                if (win.AutoActivated)
                {
                    App.ShowMain();
                    Close();
                    return;
                }

                if (!string.IsNullOrEmpty(win.PurchasedCode))
                {
                    // Setting Text runs the formatter; Activate_Click is async void, so activation
                    // starts without being awaited here.
                    CodeBox.Text = win.PurchasedCode;
                    Activate_Click(ActivateBtn, e);
                }
            }
        }

        #region 错误提示

        /// <summary>
        /// The error bar stays visible until HideError runs at the start of the next activation
        /// attempt.
        /// </summary>
        private void ShowError(string msg)
        {
            ErrorText.Text = msg;
            ErrorBar.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            ErrorBar.Visibility = Visibility.Collapsed;
        }

        #endregion
    }
}
