/*
 * Captures webcam frames through the Video for Windows avicap32 API on a dedicated background
 * thread. Start launches CaptureLoop, which creates a hidden capture window, connects the driver,
 * reports the result through a callback and signals an event that Start waits on for up to eight
 * seconds. While running, the loop grabs a frame and saves it to a temp DIB file; PublishFrame
 * then reloads it into _latest and hands each FrameReady handler its own copy. Stop clears
 * _running, joins the thread and disposes _latest, and _frameLock guards _latest between the
 * capture thread and GetLatestFrame callers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TheoryDesktop.Services
{
    /// <summary>
    /// 摄像头（Windows 自带的 avicap32 / Video for Windows）：在摄像头自己的线程上建隐藏的采集窗口并连接驱动，
    /// 每秒抓取数帧（抓帧后存为临时 DIB 再读回，与摄像头输出格式无关）；
    /// 每个 FrameReady 处理者得到自己的 Bitmap 副本并负责释放，GetLatestFrame 返回最新一帧的副本。
    /// </summary>
    public class CameraService
    {
        private const int WM_USER = 0x400;
        private const int WM_CAP_DRIVER_CONNECT = WM_USER + 10;
        private const int WM_CAP_DRIVER_DISCONNECT = WM_USER + 11;
        private const int WM_CAP_FILE_SAVEDIB = WM_USER + 25;
        private const int WM_CAP_GRAB_FRAME_NOSTOP = WM_USER + 61;
        private const int WS_POPUP = unchecked((int)0x80000000);
        private const uint PM_REMOVE = 1;

        private readonly object _frameLock = new object();
        private Thread _thread;
        /// <summary>
        /// The capture thread reads this on every pass while Start, Stop and the loop's exit write
        /// it, hence volatile.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// A value of -1 means no device; it lets Start skip a restart when asked for the same
        /// index.
        /// </summary>
        private int _deviceIndex = -1;
        private Bitmap _latest;

        public bool IsRunning => _running;

        public event Action<Bitmap> FrameReady;

        /// <summary>已安装的采集驱动名称</summary>
        public static string[] ListDevices()
        {
            var devices = new List<string>();
            try
            {
                // Only driver indexes 0 through 9 are probed, each one tried separately, so a gap
                // does not hide later drivers.
                for (int i = 0; i < 10; i++)
                {
                    var name = new StringBuilder(256);
                    var version = new StringBuilder(256);
                    if (capGetDriverDescriptionW(i, name, name.Capacity, version, version.Capacity))
                        devices.Add(name.ToString());
                }
            }
            catch (Exception) { /* 无 avicap32 时视为没有摄像头 */ }
            return devices.ToArray();
        }

        /// <summary>打开指定摄像头；已在同一设备上运行时直接返回 true</summary>
        public bool Start(int deviceIndex)
        {
            // A repeated Start for the running device returns at once; any other index first tears
            // down the current capture.
            if (_running && _deviceIndex == deviceIndex) return true;
            Stop();
            bool connected = false;
            var started = new ManualResetEventSlim();
            _running = true;
            _deviceIndex = deviceIndex;
            // The capture window is created and pumped on this same thread, so all avicap work
            // happens inside CaptureLoop.
            _thread = new Thread(() => CaptureLoop(deviceIndex, started, ok => connected = ok)) { IsBackground = true, Name = "Camera" };
            _thread.Start();
            // If the thread does not report within eight seconds, connected stays false and the
            // capture is stopped.
            started.Wait(TimeSpan.FromSeconds(8));
            if (!connected) Stop();
            return connected;
        }

        public void Stop()
        {
            _running = false;
            // The capture thread cannot join itself, so that case is skipped; otherwise the join
            // waits at most three seconds.
            if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(3000);
            _thread = null;
            _deviceIndex = -1;
            lock (_frameLock)
            {
                _latest?.Dispose();
                _latest = null;
            }
        }

        /// <summary>最新一帧的副本（调用方释放），没有画面时为 null</summary>
        public Bitmap GetLatestFrame()
        {
            lock (_frameLock) return _latest == null ? null : new Bitmap(_latest);
        }

        private void CaptureLoop(int deviceIndex, ManualResetEventSlim started, Action<bool> report)
        {
            IntPtr hwnd = IntPtr.Zero;
            // A unique temp name per loop keeps two instances from writing to the same frame file.
            string temp = Path.Combine(Path.GetTempPath(), "TheoryDesktop_cam_" + Guid.NewGuid().ToString("N") + ".bmp");
            try
            {
                hwnd = capCreateCaptureWindowW("TheoryDesktopCamera", WS_POPUP, 0, 0, 640, 480, IntPtr.Zero, 0);
                // A connection needs both a created window and a nonzero reply to the
                // driver-connect message.
                bool connected = hwnd != IntPtr.Zero
                    && SendMessage(hwnd, WM_CAP_DRIVER_CONNECT, (IntPtr)deviceIndex, IntPtr.Zero) != IntPtr.Zero;
                report(connected);
                // The event is set after report, so Start reads connected only once it has been
                // stored.
                started.Set();
                while (connected && _running)
                {
                    if (SendMessage(hwnd, WM_CAP_GRAB_FRAME_NOSTOP, IntPtr.Zero, IntPtr.Zero) != IntPtr.Zero
                        && SendMessage(hwnd, WM_CAP_FILE_SAVEDIB, IntPtr.Zero, temp) != IntPtr.Zero)
                    {
                        PublishFrame(temp);
                    }
                    // Messages for the capture window are delivered only on the thread that
                    // created it, so they are drained on every pass.
                    while (PeekMessage(out var msg, IntPtr.Zero, 0, 0, PM_REMOVE))
                    {
                        TranslateMessage(ref msg);
                        DispatchMessage(ref msg);
                    }
                    // With the 150 ms pause, each pass takes at least that long, which caps
                    // capture at roughly six to seven frames a second.
                    Thread.Sleep(150);
                }
            }
            catch (Exception)
            {
                // Unblocks Start with a false result when the failure happens before the
                // connection was reported.
                report(false);
                started.Set();
            }
            finally
            {
                if (hwnd != IntPtr.Zero)
                {
                    SendMessage(hwnd, WM_CAP_DRIVER_DISCONNECT, IntPtr.Zero, IntPtr.Zero);
                    DestroyWindow(hwnd);
                }
                try { File.Delete(temp); } catch { }
                // Clearing the flag lets IsRunning reflect a loop that ended on its own, for
                // example after a failed connect.
                _running = false;
            }
        }

        private void PublishFrame(string dibFile)
        {
            // Copies are made under the lock, but the handlers run after it is released, so a slow
            // handler does not block GetLatestFrame or the next frame.
            var copies = new List<(Action<Bitmap> Handler, Bitmap Frame)>();
            lock (_frameLock)
            {
                // 复制一份再释放文件,下一次抓帧才能覆盖它
                using (var file = new Bitmap(dibFile))
                {
                    // Disposing the previous frame does not affect GetLatestFrame callers, because
                    // they hold their own copies.
                    _latest?.Dispose();
                    _latest = new Bitmap(file);
                }
                if (FrameReady != null)
                    foreach (Action<Bitmap> handler in FrameReady.GetInvocationList())
                        copies.Add((handler, new Bitmap(_latest)));
            }
            foreach (var (handler, frame) in copies)
            {
                // A handler that throws loses its copy, which is disposed here; a handler that
                // returns normally must dispose the copy itself.
                try { handler(frame); } catch { frame.Dispose(); }
            }
        }

        /// <summary>
        /// The sequential layout mirrors the native MSG record, with its point split into x and y,
        /// so PeekMessage can fill it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int x;
            public int y;
        }

        [DllImport("avicap32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr capCreateCaptureWindowW(string windowName, int style, int x, int y, int width, int height, IntPtr parent, int id);

        [DllImport("avicap32.dll", CharSet = CharSet.Unicode)]
        private static extern bool capGetDriverDescriptionW(int driverIndex, StringBuilder name, int nameLength, StringBuilder version, int versionLength);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool PeekMessage(out MSG msg, IntPtr hWnd, uint filterMin, uint filterMax, uint remove);

        [DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref MSG msg);

        [DllImport("user32.dll")]
        private static extern IntPtr DispatchMessage(ref MSG msg);
    }
}
