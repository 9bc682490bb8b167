/*
 * Modal picker for the question-bank type code. License categories and occupational-qualification
 * categories each become a grid of custom buttons, and a click only moves the highlight. Confirm
 * reduces the choice to its first slash-separated code and fetches subject one and four question
 * counts for that code and city. After a yes answer it exposes the option through Selected with
 * DialogResult true. Choosing the code already in use ends the dialog with DialogResult false
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    public partial class ModelSelectWindow : Window
    {
        /// <summary>驾照类别(上):(名称, 题库 carModel 代码)。</summary>
        private static readonly ModelOption[] LicenseModels = new[]
        {
            new ModelOption { Name = "小车", Code = "C1/C2/C3" },
            new ModelOption { Name = "货车", Code = "A2/B2" },
            new ModelOption { Name = "客车", Code = "A1/A3/B1" },
            new ModelOption { Name = "摩托车", Code = "D/E/F" },
            new ModelOption { Name = "轻型牵引挂车", Code = "C6" },
        };

        /// <summary>从业资格类别(下)。</summary>
        private static readonly ModelOption[] QualificationModels = new[]
        {
            new ModelOption { Name = "出租车", Code = "CZ" },
            new ModelOption { Name = "网约车", Code = "WY" },
            new ModelOption { Name = "客运", Code = "KY" },
            new ModelOption { Name = "货运", Code = "HY" },
            new ModelOption { Name = "危险品", Code = "WX" },
            new ModelOption { Name = "危险品押运", Code = "WXYY" },
            new ModelOption { Name = "危险品装卸", Code = "WXZX" },
            new ModelOption { Name = "叉车", Code = "CC" },
            new ModelOption { Name = "教练员", Code = "JL" },
        };

        private readonly string _currentCode;
        private readonly int _cityId;
        /// <summary>
        /// Highlighted option, changed on every click; Selected receives it only after
        /// confirmation.
        /// </summary>
        private ModelOption _selected;

        /// <summary>用户确认选择的题库类型。</summary>
        public ModelOption Selected { get; private set; }

        /// <summary>
        /// Every created button in creation order, so RefreshButtons can restyle both groups in one
        /// pass.
        /// </summary>
        private readonly List<Button> _buttons = new List<Button>();

        public ModelSelectWindow(string currentCarModel, int cityId)
        {
            InitializeComponent();
            _currentCode = currentCarModel;
            _cityId = cityId;

            BuildGroup(LicenseGrid, LicenseModels);
            BuildGroup(QualificationGrid, QualificationModels);

            // An option whose split codes contain the current code starts highlighted, e.g. "C2"
            // inside "C1/C2/C3"; an unmatched code falls back to the first license option.
            _selected = LicenseModels.Concat(QualificationModels)
                              .FirstOrDefault(m => m.Code.Split('/').Contains(_currentCode))
                          ?? LicenseModels[0];
            RefreshButtons();
        }

        private void BuildGroup(UniformGrid grid, IEnumerable<ModelOption> models)
        {
            foreach (var model in models)
            {
                var btn = new Button
                {
                    Content = BuildCell(model),
                    Tag = model,
                    Margin = new Thickness(0, 0, 8, 8),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                };
                // 去掉默认模板,避免出现按钮自带的底框/边框
                btn.Template = new ControlTemplate(typeof(Button))
                {
                    VisualTree = new FrameworkElementFactory(typeof(ContentPresenter))
                };
                // The Tag holds the option instance itself, which RefreshButtons compares by
                // reference against _selected.
                btn.Click += (s, e) =>
                {
                    _selected = (ModelOption)((Button)s).Tag;
                    RefreshButtons();
                };
                _buttons.Add(btn);
                grid.Children.Add(btn);
            }
        }

        /// <summary>
        /// RefreshButtons depends on this exact shape through its casts: a Border holding a
        /// StackPanel whose first TextBlock is the name and whose second is the code.
        /// </summary>
        private static object BuildCell(ModelOption model)
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 12, 10, 12),
                BorderThickness = new Thickness(1.5)
            };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = model.Name,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            stack.Children.Add(new TextBlock
            {
                Text = model.Code,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0)
            });
            border.Child = stack;
            return border;
        }

        private void RefreshButtons()
        {
            // FindResource throws when a key is missing, so these four brushes must be defined in
            // reachable resources.
            var primary = (Brush)FindResource("PrimaryBrush");
            var border = (Brush)FindResource("BorderBrush");
            var textBrush = (Brush)FindResource("TextBrush");
            var subText = (Brush)FindResource("SubTextBrush");

            foreach (var btn in _buttons)
            {
                var model = (ModelOption)btn.Tag;
                bool selected = _selected == model;
                var cell = (Border)btn.Content;
                var stack = (StackPanel)cell.Child;
                cell.Background = selected
                    ? new SolidColorBrush(Color.FromRgb(0xEA, 0xF2, 0xFF))
                    : Brushes.White;
                cell.BorderBrush = selected ? primary : border;
                ((TextBlock)stack.Children[0]).Foreground = selected ? primary : textBrush;
                ((TextBlock)stack.Children[1]).Foreground = subText;
            }
        }

        private async void Confirm_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null) return;
            // Only the first code is applied. Choosing 小车 gives "C1", so with a current code of
            // "C2" the codes differ and the switch proceeds even though that option was
            // preselected.
            string newCode = _selected.Code.Split('/')[0];
            if (newCode == _currentCode)
            {
                DialogResult = false;
                return;
            }

            // 切换前显示该类型的题库数量
            var btn = (Button)sender;
            btn.IsEnabled = false;
            btn.Content = "查询中...";
            string countInfo = "";
            try
            {
                // Counts for subjects one and four are fetched one after the other. Any exception
                // leaves countInfo empty, and the line is also omitted when both counts are zero.
                int c1 = await QuestionService.GetQuestionCountAsync(newCode, 1, _cityId);
                int c4 = await QuestionService.GetQuestionCountAsync(newCode, 4, _cityId);
                if (c1 > 0 || c4 > 0)
                    countInfo = $"\n\n科目一 {c1} 题 · 科目四 {c4} 题";
            }
            catch { }
            // The button is restored before the message box so that a declined switch leaves it
            // usable.
            btn.IsEnabled = true;
            btn.Content = "确  定";

            var confirm = MessageBox.Show(this,
                $"题库切换至「{_selected.Name}({newCode})」{countInfo}\n\n切换后将清空原题库缓存并重新加载,确定切换吗?",
                "确认切换", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // A no answer returns above and keeps the dialog open for another choice.
            Selected = _selected;
            DialogResult = true;
        }

        /// <summary>
        /// Plain name/code pair with no equality override, so instances compare by reference.
        /// </summary>
        public class ModelOption
        {
            public string Name { get; set; }
            public string Code { get; set; }
        }
    }
}
