/*
 * Small floating panel that mirrors the shared TimingService singleton and leads back to the main
 * window. The constructor subscribes to the service's state and per-second events. Both handlers
 * marshal onto the UI thread with Dispatcher.BeginInvoke before touching controls. A left press
 * drags the window; on release, a click or a drag of under 6 pixels opens the main window, showing
 * its timing view while timing runs and restoring it otherwise. Cleanup detaches the handlers.
 */
using System;
using System.Windows;
using System.Windows.Input;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    public partial class MiniPanelWindow : Window
    {
        private readonly MainWindow _main;
        /// <summary>
        /// Press position in screen coordinates, compared on release to tell a click from a real
        /// drag.
        /// </summary>
        private Point _dragStart;
        private bool _dragged;

        public MiniPanelWindow(MainWindow main)
        {
            InitializeComponent();
            _main = main;
            TimingService.Instance.StateChanged += OnTimingStateChanged;
            TimingService.Instance.SecondTick += OnSecondTick;
            Loaded += (s, e) => SyncState();
        }

        /// <summary>停靠到屏幕右侧中部。</summary>
        public void DockRight()
        {
            var area = SystemParameters.WorkArea;
            Left = area.Right - Width - 12;
            // With a work area starting at 0 with height 1040 and a 200-pixel panel, Top is 420;
            // the next line keeps the panel at least 12 pixels below the work area top.
            Top = area.Top + (area.Height - ActualHeight) / 2;
            if (Top < area.Top + 12) Top = area.Top + 12;
        }

        private void SyncState()
        {
            var ts = TimingService.Instance;
            bool timing = ts.IsTiming;
            TimingInfo.Visibility = timing ? Visibility.Visible : Visibility.Collapsed;
            IdleText.Visibility = timing ? Visibility.Collapsed : Visibility.Visible;
            if (timing)
            {
                SubjectText.Text = ts.Subject == 4 ? "科目四" : "科目一";
                ElapsedText.Text = TimeSpan.FromSeconds(ts.ElapsedSeconds).ToString(@"hh\:mm\:ss");
                NextPhotoText.Text = TimeSpan.FromSeconds(ts.NextPhotoRemainSeconds).ToString(@"mm\:ss");
            }
        }

        private void OnTimingStateChanged() => Dispatcher.BeginInvoke(new Action(SyncState));

        private void OnSecondTick(int elapsed) =>
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var ts = TimingService.Instance;
                ElapsedText.Text = TimeSpan.FromSeconds(elapsed).ToString(@"hh\:mm\:ss");
                NextPhotoText.Text = TimeSpan.FromSeconds(ts.NextPhotoRemainSeconds).ToString(@"mm\:ss");
            }));

        // ---------- 拖动 / 点击 ----------

        private void Panel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 1 && e.ButtonState == MouseButtonState.Pressed)
            {
                _dragStart = PointToScreen(e.GetPosition(this));
                _dragged = false;
                DragMoveSafe();
            }
        }

        private void DragMoveSafe()
        {
            // DragMove throws if the left button is already up; the exception is swallowed and
            // _dragged stays false, so the release counts as a plain click.
            try { DragMove(); _dragged = true; } catch { }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_dragged)
            {
                var p = PointToScreen(e.GetPosition(this));
                // A press at (100,200) released at (104,203) opens the target; released at
                // (110,200) it does not.
                if (Math.Abs(p.X - _dragStart.X) < 6 && Math.Abs(p.Y - _dragStart.Y) < 6)
                    OpenTarget();
            }
            else
            {
                OpenTarget();
            }
            _dragged = false;
        }

        private void OpenTarget()
        {
            if (TimingService.Instance.IsTiming)
                _main.OpenTimingFromPanel();
            else
                _main.RestoreFromTray();
        }

        private void Hide_Click(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled stops it bubbling on to ancestor handlers such as the
            // panel's drag and click handling.
            e.Handled = true;
            Hide();
        }

        public void Cleanup()
        {
            // The singleton holds these delegates, and through them this window, until they are
            // removed.
            TimingService.Instance.StateChanged -= OnTimingStateChanged;
            TimingService.Instance.SecondTick -= OnSecondTick;
        }
    }
}
