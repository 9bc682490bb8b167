/*
 * Enforces a single running instance through a named mutex, then picks the first window from the
 * stored license and this machine's code. A license that matches this machine and has not expired
 * is checked online; if it passes, the default account logs in and the main window opens, and
 * otherwise the activation window opens with a reason. With no stored license, a modal scan-login
 * dialog may come first, and then activation. ShutdownMode stays at explicit shutdown until
 * ShowMain or ShowActivate sets the main window. OnExit releases the mutex only if this instance
 * still holds it.
 */
using System;
using System.Threading;
using System.Windows;
using TheoryDesktop.Services;
using TheoryDesktop.Views;

namespace TheoryDesktop
{
    /// <summary>
    /// 应用入口:单实例互斥 → 本地授权校验 → 对话框序列 → 登录 → 主窗口
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Held for the life of the process; set to null when another instance already owns it, so
        /// OnExit never releases a mutex this process did not acquire.
        /// </summary>
        private static Mutex _mutex;

        /// <summary>
        /// OnStartup returns to WPF at its first await and resumes later on the UI thread; explicit
        /// shutdown mode keeps the process alive in the window-less gap.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // 关键:默认 OnLastWindowClose。登录窗口关闭后若授权无效会补开激活窗口,
            // 补开过程中无任何窗口,OnLastWindowClose 会直接把进程关了 ⇒ "一闪就没了"
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // 单实例：重复启动直接退出
            _mutex = new Mutex(true, "TheoryDesktop_{B7E2A1C4-9F3D-4E5A-8C6B-1D2E3F4A5B6C}_Mutex", out bool createdNew);
            // createdNew is false when another process already holds this name, and then this
            // instance never gained ownership despite passing true.
            if (!createdNew)
            {
                MessageBox.Show("软件已在运行中", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // 未持有互斥体,退出时不能释放
                _mutex.Dispose();
                _mutex = null;
                // Under explicit shutdown mode no window closing will end the process, so Shutdown
                // must be called here.
                Shutdown();
                return;
            }

            var license = LocalStore.LoadLicense();
            string machineCode = MachineCodeService.GetMachineCode();

            // 1) 本地授权匹配本机且未过期 → 在线校验,通过后登录默认账号进主窗口
            if (license != null && license.MachineCode == machineCode)
            {
                // The token is assigned before the expiry test, so it is already set even when the
                // expired branch leads to activation.
                ApiClient.Token = license.Token;
                // Compared against the local clock; only a license that is still unexpired locally
                // goes to the online check.
                if (license.ExpireTime > DateTime.Now)
                {
                    var check = await LicenseService.CheckOnlineAsync(license);
                    if (check.Passed)
                    {
                        await SessionService.DefaultLoginAsync();
                        ShowMain();
                        return;
                    }
                    // The online check's own message becomes the reason shown in the activation
                    // window.
                    ShowActivate(machineCode, check.Message);
                    return;
                }
                // 本地标记已过期:必须重新激活或续期
                ShowActivate(machineCode, "授权已到期，请重新激活或联系客服续期");
                return;
            }

            // 2) 没有本地授权 → 先扫码登录
            if (license == null)
            {
                // Scan login only runs when there is no session or the session is the default
                // account; ShowDialog blocks, and activation follows whatever its result.
                if (!SessionService.IsLoggedIn || SessionService.Current.IsDefault)
                {
                    var loginWin = new ScanLoginWindow { WindowStartupLocation = WindowStartupLocation.CenterScreen };
                    loginWin.ShowDialog();
                }
            }

            // 3) 其余情况 → 进激活窗口
            ShowActivate(machineCode, null);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Release before Dispose; the null checks skip both for a second instance whose mutex
            // was already disposed and nulled.
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// 显示主窗口(同时作为进程的最后一个窗口支撑关闭模式)
        /// </summary>
        public static void ShowMain()
        {
            var mainWin = new MainWindow();
            // Assigning MainWindow before switching the mode ties the process lifetime to this
            // window, so closing it ends the process.
            Current.MainWindow = mainWin;
            // 启动对话框序列已结束:此后关闭当前主窗口即结束进程(隐藏到托盘不算关闭)
            Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWin.Show();
        }

        /// <summary>
        /// 显示激活窗口(同时作为进程的最后一个窗口支撑关闭模式)
        /// </summary>
        public static void ShowActivate(string machineCode, string message)
        {
            var win = new ActivateWindow(machineCode, message);
            // Same pattern as ShowMain: the activation window becomes the window whose closing
            // ends the process.
            Current.MainWindow = win;
            Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            win.Show();
        }
    }
}
