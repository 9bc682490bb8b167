/*
 * Runs one pass over the questions from QuestionService. Render draws question _index with one
 * button per option and loads its image. Option_Click grades only the first click, using _answered
 * to lock the rest, and Next_Click either advances or shows the final count. _correct counts right
 * first clicks, and _imageSeq discards images that arrive after the user has moved on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TheoryDesktop.Models;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    /// <summary>三力测试：逐题作答，点选即判并显示正确答案，记忆题带标记，最后给出答对题数</summary>
    public partial class SanliTestWindow : Window
    {
        private List<QuestionItem> _questions = new List<QuestionItem>();
        private int _index;
        private int _correct;
        private bool _answered;
        private int _imageSeq;

        public SanliTestWindow()
        {
            InitializeComponent();
            Loaded += async (s, e) =>
            {
                _questions = await QuestionService.GetSanliQuestionsAsync();
                LoadingText.Visibility = Visibility.Collapsed;
                // The empty case closes before Render runs, because Render indexes
                // _questions[_index] unconditionally.
                if (_questions.Count == 0)
                {
                    MessageBox.Show(this, "暂无三力测试题目", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    Close();
                    return;
                }
                Render();
            };
        }

        private async void Render()
        {
            var q = _questions[_index];
            _answered = false;
            ProgressText.Text = $"第 {_index + 1} / {_questions.Count} 题 · {q.TypeName}";
            MemoryTag.Visibility = q.IsMemory ? Visibility.Visible : Visibility.Collapsed;
            QuestionText.Text = q.Question;
            ResultText.Text = "";
            NextBtn.IsEnabled = false;
            // On the last question the button leads to the score instead of the next question.
            NextBtn.Content = _index == _questions.Count - 1 ? "查看结果" : "下一题";

            OptionsPanel.Children.Clear();
            // Type 1 always gets two buttons whatever its Options hold. Other types count the
            // non-blank options, and the buttons take that many entries from the front of Options,
            // so a count of 3 shows Options[0] to Options[2].
            int count = q.Type == 1 ? 2 : q.Options.Count(o => !string.IsNullOrWhiteSpace(o));
            for (int i = 0; i < count; i++)
            {
                var btn = new Button
                {
                    Content = (char)('A' + i) + ". " + q.Options[i],
                    Tag = i,
                    Height = 40,
                    Margin = new Thickness(0, 0, 0, 8),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Style = (Style)FindResource("OutlineButton")
                };
                btn.Click += Option_Click;
                OptionsPanel.Children.Add(btn);
            }

            QuestionImage.Visibility = Visibility.Collapsed;
            if (string.IsNullOrEmpty(q.ImageUrl)) return;
            // Each image load takes a new number. When a load finishes after a later load has
            // started, for example question 1's slow image arriving after question 2's load began
            // (seq 1 against 2), it is dropped.
            int seq = ++_imageSeq;
            var image = await ImageLoader.LoadAsync(q.ImageUrl);
            if (seq != _imageSeq || image == null) return;
            QuestionImage.Source = image;
            QuestionImage.Visibility = Visibility.Visible;
        }

        private void Option_Click(object sender, RoutedEventArgs e)
        {
            if (_answered) return;
            _answered = true;
            var q = _questions[_index];
            int chosen = (int)((Button)sender).Tag;
            // Check and CorrectAnswers work with one-based numbers, so the zero-based Tag is
            // shifted by one here and at the comparison below.
            bool ok = q.Check(new List<int> { chosen + 1 });
            if (ok) _correct++;

            foreach (Button btn in OptionsPanel.Children)
            {
                int i = (int)btn.Tag;
                // Every correct option turns green and a wrong choice turns red, while the
                // remaining buttons keep their style.
                if (q.CorrectAnswers.Contains(i + 1)) Paint(btn, "SuccessBrush");
                else if (i == chosen) Paint(btn, "DangerBrush");
            }
            ResultText.Text = ok ? "回答正确" : "回答错误,正确答案:" + q.CorrectText;
            ResultText.Foreground = (Brush)FindResource(ok ? "SuccessBrush" : "DangerBrush");
            NextBtn.IsEnabled = true;
        }

        private void Paint(Button btn, string brushKey)
        {
            btn.Background = (Brush)FindResource(brushKey);
            btn.BorderBrush = btn.Background;
            btn.Foreground = Brushes.White;
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            if (!_answered) return;
            if (_index < _questions.Count - 1)
            {
                _index++;
                Render();
                return;
            }
            QuestionPanel.Visibility = Visibility.Collapsed;
            MemoryTag.Visibility = Visibility.Collapsed;
            NextBtn.Visibility = Visibility.Collapsed;
            ProgressText.Text = "";
            // _correct counts only first clicks, because later clicks return early once _answered
            // is set.
            ScoreText.Text = $"共 {_questions.Count} 题,答对 {_correct} 题";
            FinishPanel.Visibility = Visibility.Visible;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
