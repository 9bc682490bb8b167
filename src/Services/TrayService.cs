/*
 * Shows a notification-area icon with a context menu and turns menu clicks and double-clicks into
 * events for the host to handle. Init must run first: until then, and again after Dispose,
 * UpdateStatus and Balloon return without doing anything. The disabled first menu item serves as a
 * status line, which UpdateStatus rewrites together with the hover tooltip.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TheoryDesktop.Services
{
    /// <summary>
    /// 系统托盘图标（对标 Electron 的右下角托盘）。
    /// 托盘菜单提供「打开主面板」「学习计时」「退出程序」。
    /// </summary>
    public class TrayService : IDisposable
    {
        private NotifyIcon _icon;
        private ToolStripMenuItem _statusItem;

        public event Action OpenMainRequested;
        public event Action OpenTimingRequested;
        public event Action ExitRequested;

        public void Init()
        {
            // Repeated calls keep the existing icon instead of adding a second one to the tray.
            if (_icon != null) return;

            var menu = new ContextMenuStrip();
            _statusItem = new ToolStripMenuItem("未在计时") { Enabled = false };
            menu.Items.Add(_statusItem);
            menu.Items.Add(new ToolStripSeparator());
            var openItem = new ToolStripMenuItem("打开主面板");
            // Handlers use ?.Invoke, so a click with no subscriber does nothing.
            openItem.Click += (s, e) => OpenMainRequested?.Invoke();
            menu.Items.Add(openItem);
            var timingItem = new ToolStripMenuItem("学习计时");
            timingItem.Click += (s, e) => OpenTimingRequested?.Invoke();
            menu.Items.Add(timingItem);
            menu.Items.Add(new ToolStripSeparator());
            var exitItem = new ToolStripMenuItem("退出程序");
            exitItem.Click += (s, e) => ExitRequested?.Invoke();
            menu.Items.Add(exitItem);

            _icon = new NotifyIcon
            {
                Text = "智驾易学驾驶理论学习系统",
                Icon = LoadIcon(),
                Visible = true,
                ContextMenuStrip = menu
            };
            // Double-clicking the icon raises the same event as the open-main-panel menu item.
            _icon.DoubleClick += (s, e) => OpenMainRequested?.Invoke();
        }

        /// <summary>按后台计时状态更新托盘显示（每秒调用）</summary>
        public void UpdateStatus(bool isTiming, int elapsedSeconds, int nextPhotoSeconds)
        {
            if (_icon == null) return;
            string tip;
            if (isTiming)
            {
                // For example, 3725 elapsed seconds and 90 seconds until the next photo render as
                // "01:02:05" and "00:01:30".
                tip = "计时中 " + Format(elapsedSeconds) + " | 下次拍照 " + Format(nextPhotoSeconds);
                _statusItem.Text = tip;
            }
            else
            {
                tip = "智驾易学驾驶理论学习系统";
                _statusItem.Text = "未在计时";
            }
            // NotifyIcon.Text 最长 63 字符
            _icon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        }

        /// <summary>托盘气泡提示（拍照通知）</summary>
        public void Balloon(string title, string message)
        {
            if (_icon == null) return;
            // Shown for 3000 ms; any exception from the shell call is swallowed, so a notification
            // never interrupts the caller.
            try { _icon.ShowBalloonTip(3000, title, message, ToolTipIcon.Info); } catch { }
        }

        private static string Format(int seconds)
        {
            // Negative values are clamped to zero before formatting.
            var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return t.ToString(@"hh\:mm\:ss");
        }

        private static Icon LoadIcon()
        {
            try
            {
                // The icon is read from the WPF application's embedded resources; a missing
                // resource or any error falls back to the stock application icon.
                var uri = new Uri("pack://application:,,,/Assets/logo.ico");
                var stream = System.Windows.Application.GetResourceStream(uri)?.Stream;
                if (stream != null) return new Icon(stream);
            }
            catch { }
            return SystemIcons.Application;
        }

        public void Dispose()
        {
            if (_icon != null)
            {
                // Hiding before disposing removes the icon from the tray immediately, and clearing
                // the field lets a later Init build a fresh one.
                _icon.Visible = false;
                _icon.Dispose();
                _icon = null;
            }
        }
    }
}
