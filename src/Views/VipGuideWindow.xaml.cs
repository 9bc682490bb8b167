/*
 * Fills the prompt from its flags. needLogin shows only Login; otherwise Purchase always shows and
 * ClaimVip shows only when hasPending. Each button sets Action and then DialogResult, which closes
 * the dialog. A cancel leaves Action at its default Login, so callers must check DialogResult
 * before reading it.
 */
using System.Windows;

namespace TheoryDesktop.Views
{
    /// <summary>
    /// 功能引导：需要登录或VIP时提示，并给出登录 / 领取VIP(有待领天数时) / 购买；
    /// 选择后 Action 有值且 DialogResult=true，取消为 false
    /// </summary>
    public partial class VipGuideWindow : Window
    {
        public enum GuideAction { Login, ClaimVip, Purchase }

        public GuideAction Action { get; private set; }

        public VipGuideWindow(string featureName, bool needLogin, bool hasPending, int pendingDays)
        {
            InitializeComponent();
            FeatureText.Text = featureName;
            MessageText.Text = needLogin
                ? "「" + featureName + "」需要先扫码登录个人账号。"
                : "「" + featureName + "」为VIP功能,开通VIP后即可使用。";
            LoginBtn.Visibility = needLogin ? Visibility.Visible : Visibility.Collapsed;
            ClaimBtn.Visibility = !needLogin && hasPending ? Visibility.Visible : Visibility.Collapsed;
            // The day count is set even when the button stays hidden.
            ClaimBtn.Content = "领取VIP(" + pendingDays + "天)";
            PurchaseBtn.Visibility = needLogin ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Login_Click(object sender, RoutedEventArgs e) => Choose(GuideAction.Login);
        private void Claim_Click(object sender, RoutedEventArgs e) => Choose(GuideAction.ClaimVip);
        private void Purchase_Click(object sender, RoutedEventArgs e) => Choose(GuideAction.Purchase);

        private void Choose(GuideAction action)
        {
            Action = action;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
