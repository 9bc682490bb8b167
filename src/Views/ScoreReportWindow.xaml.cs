/*
 * Shows exam statistics for one subject at a time. The Loaded event or a subject button starts
 * LoadAsync, which fetches stats from ExamService and stores them in _stats. It then fills the
 * text fields through RenderStats and redraws the chart through DrawTrend. DrawTrend also runs on
 * every canvas resize, reading the same _stats and rebuilding the chart from scratch. A sequence
 * counter lets the newest load win over an older one still in flight.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    /// <summary>
    /// 成绩-考试报告窗口.
    /// 顶部按科目切换；展示考试通过率、总考试数/通过数/平均分/最高分、成绩走势折线（取前10次）.
    /// </summary>
    public partial class ScoreReportWindow : Window
    {
        private int _subject;
        private ExamStats _stats;
        /// <summary>Counter for stats loads; a load that is no longer the latest drops its result.</summary>
        private int _loadSeq;

        public ScoreReportWindow(int subject)
        {
            InitializeComponent();
            _subject = subject;
            Loaded += OnLoaded;
            // DrawTrend needs the canvas ActualWidth and ActualHeight, which are zero before
            // layout, so the chart is drawn again once the canvas gets a real size.
            TrendCanvas.SizeChanged += (s, e) => DrawTrend();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            RefreshButtons();
            await LoadAsync();
        }

        private void RefreshButtons()
        {
            // Only subjects 1 and 4 have buttons; any other subject value leaves both in the
            // outline style.
            Subject1Btn.Style = (Style)FindResource(_subject == 1 ? "PrimaryButton" : "OutlineButton");
            Subject4Btn.Style = (Style)FindResource(_subject == 4 ? "PrimaryButton" : "OutlineButton");
        }

        private async void Subject_Click(object sender, RoutedEventArgs e)
        {
            var s = int.Parse((string)((Button)sender).Tag);
            // Clicking the subject that is already active triggers no reload.
            if (s == _subject) return;
            _subject = s;
            RefreshButtons();
            await LoadAsync();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            // Each call takes a new number; after the await, a result whose number is no longer
            // the latest is dropped, so a slow reply for an earlier subject cannot overwrite a
            // newer one.
            int seq = ++_loadSeq;
            try
            {
                var stats = await ExamService.GetExamStatsAsync(_subject);
                if (seq != _loadSeq) return;
                _stats = stats;
            }
            catch (ApiException ex)
            {
                if (seq != _loadSeq) return;
                MessageBox.Show(this, ex.Message, "加载失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                // An empty ExamStats takes the place of the failed result so the render calls
                // below still have an object to read; only ApiException is caught here.
                _stats = new ExamStats();
            }
            RenderStats();
            DrawTrend();
        }

        private void RenderStats()
        {
            int pass = (int)Math.Round(_stats.PassRate);
            PassRateText.Text = pass + "%";
            // The threshold is checked against the rounded rate, so 69.6 rounds to 70 and counts
            // as good.
            bool good = pass >= 70;
            PassRateText.Foreground =
                (Brush)FindResource(good ? "SuccessBrush" : "DangerBrush");
            PassStatusText.Text = good ? "考试通过可能性较高,可以参加真实考试" : "考试通过可能性较低,建议继续练习";
            PassStatusText.Foreground =
                (Brush)FindResource(good ? "SuccessBrush" : "DangerBrush");
            PassStatusTag.Background = good
                ? new SolidColorBrush(Color.FromRgb(0xE0, 0xF7, 0xF3))
                : new SolidColorBrush(Color.FromRgb(0xFF, 0xF1, 0xF0));

            TotalCountText.Text = _stats.TotalCount.ToString();
            PassCountText.Text = _stats.PassCount.ToString();
            AvgScoreText.Text = ((int)Math.Round(_stats.AvgScore)).ToString();
            MaxScoreText.Text = _stats.MaxScore.ToString();
        }

        /// <summary>绘制成绩走势.虚线 90 分线 + 折线 + 点位标注（90+ 绿/其它 红）.</summary>
        private void DrawTrend()
        {
            TrendCanvas.Children.Clear();
            // SizeChanged can fire before the first load finishes, when there is nothing to draw
            // yet.
            if (_stats == null) return;

            // Takes at most the first 10 entries, in the order the list holds them.
            var pts = _stats.ScoreTrend.Take(10).ToList();
            NoTrendText.Visibility = pts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (pts.Count == 0) return;

            double w = TrendCanvas.ActualWidth, h = TrendCanvas.ActualHeight;
            if (w <= 0 || h <= 0) return;
            double padL = 30, padR = 12, padT = 12, padB = 22;
            double plotW = w - padL - padR, plotH = h - padT - padB;
            // Scores are clamped to 0..100 and inverted so higher scores sit higher; on a
            // 200-pixel-high canvas plotH is 166, so Y(90) = 12 + 166 × 0.1 = 28.6.
            double Y(double score) => padT + plotH * (1 - Math.Max(0, Math.Min(100, score)) / 100.0);
            // Points are spread evenly from the left edge of the plot to the right edge, and a
            // single point is centred; with plotW 258 and three points, x is 30, 159 and 288.
            double X(int i) => pts.Count == 1 ? padL + plotW / 2 : padL + plotW * (i / (double)(pts.Count - 1));

            // 90 分虚线
            TrendCanvas.Children.Add(new Line
            {
                X1 = padL, X2 = w - padR, Y1 = Y(90), Y2 = Y(90),
                Stroke = (Brush)FindResource("DangerBrush"), StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 3 },
            });

            // 折线
            var polyline = new Polyline
            {
                Stroke = (Brush)FindResource("PrimaryBrush"),
                StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round,
            };
            for (int i = 0; i < pts.Count; i++) polyline.Points.Add(new Point(X(i), Y(pts[i].Score)));
            TrendCanvas.Children.Add(polyline);

            // 点 + 分数
            for (int i = 0; i < pts.Count; i++)
            {
                bool ok = pts[i].Score >= 90;
                var dot = new Ellipse
                {
                    Width = 8, Height = 8,
                    Fill = (Brush)FindResource(ok ? "SuccessBrush" : "DangerBrush"),
                };
                // Offsetting by half of the 8-pixel size centres each dot on its point.
                Canvas.SetLeft(dot, X(i) - 4); Canvas.SetTop(dot, Y(pts[i].Score) - 4);
                TrendCanvas.Children.Add(dot);

                var label = new TextBlock
                {
                    Text = ((int)Math.Round(pts[i].Score)).ToString(),
                    FontSize = 10,
                    Foreground = (Brush)FindResource("SubTextBrush"),
                };
                // The label is shifted left and 20 pixels up so it sits above its dot.
                Canvas.SetLeft(label, X(i) - 8); Canvas.SetTop(label, Y(pts[i].Score) - 20);
                TrendCanvas.Children.Add(label);
            }
        }
    }
}
