/*
 * A confirmation dialog for closing the main window that records the choice of minimize, exit or
 * cancel, plus the "don't ask again" tick. The caller reads Choice and Remember after ShowDialog
 * returns. Choice defaults to "cancel", so closing from the title bar also reports cancel.
 */
using System.Windows;
using TheoryDesktop.Services;

namespace TheoryDesktop.Views
{
    /// <summary>
    /// 关闭主窗口时的二次确认弹窗:最小化到托盘 / 退出软件 / 取消
    /// DialogResult=true 表示有选择（取消按钮走 false）
    /// </summary>
    public partial class CloseConfirmWindow : Window
    {
        /// <summary>"minimize"、"exit" 或 "cancel"</summary>
        public string Choice { get; private set; } = "cancel";

        /// <summary>是否勾选了"不再提示"</summary>
        public bool Remember => RememberCheck.IsChecked == true;

        public CloseConfirmWindow()
        {
            InitializeComponent();
            // 没在计时时,别误导用户"最小化后继续计时"
            if (!TimingService.Instance.IsTiming)
                TimingHintRun.Text = "";
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            Choice = "minimize";
            DialogResult = true;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Choice = "exit";
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Choice = "cancel";
            // False closes the dialog just as true does, but ShowDialog then returns false.
            DialogResult = false;
        }
    }
}
