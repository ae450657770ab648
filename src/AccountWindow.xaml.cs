using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TeltaVel.Windows.Helpers;

namespace TeltaVel.Windows
{
    /// <summary>
    /// 账号窗口：会员中心、个人信息、修改密码三个面板，InitialPanel 决定先显示哪一个。
    /// </summary>
    public partial class AccountWindow : Window
    {
        /// <summary>member_center / personal_info / reset_password</summary>
        public string InitialPanel { get; set; } = "member_center";

        public AccountWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            SwitchPanel(InitialPanel);
            TxtPhone.Text = SettingsHelper.GetUserPhone();
            TxtNickname.Text = SettingsHelper.GetSetting("nickname", "");

            bool? isMember = await ApiClient.IsLoggedInMemberAsync();
            TxtMemberStatus.Text = isMember switch
            {
                true => "✦ 您是尊享会员",
                false => "您还不是会员",
                null => "暂时无法获取会员状态，请检查网络或重新登录"
            };
        }

        private void SwitchPanel(string panel)
        {
            var active = new SolidColorBrush(Color.FromRgb(255, 215, 0));
            var idle = new SolidColorBrush(Color.FromRgb(136, 136, 136));
            TabMember.Foreground = panel == "member_center" ? active : idle;
            TabInfo.Foreground = panel == "personal_info" ? active : idle;
            TabPassword.Foreground = panel == "reset_password" ? active : idle;
            PanelMember.Visibility = panel == "member_center" ? Visibility.Visible : Visibility.Collapsed;
            PanelInfo.Visibility = panel == "personal_info" ? Visibility.Visible : Visibility.Collapsed;
            PanelPassword.Visibility = panel == "reset_password" ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TabMember_Click(object sender, RoutedEventArgs e) => SwitchPanel("member_center");
        private void TabInfo_Click(object sender, RoutedEventArgs e) => SwitchPanel("personal_info");
        private void TabPassword_Click(object sender, RoutedEventArgs e) => SwitchPanel("reset_password");

        private void BtnSaveNickname_Click(object sender, RoutedEventArgs e)
        {
            SettingsHelper.SetSetting("nickname", TxtNickname.Text.Trim());
            ToastWindow.Show("昵称已保存");
        }

        private void BtnResetPassword_Click(object sender, RoutedEventArgs e)
        {
            new ResetPasswordWindow { Owner = this }.ShowDialog();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                ReleaseCapture();
                SendMessage(new System.Windows.Interop.WindowInteropHelper(this).Handle, 0xA1, 0x02, IntPtr.Zero);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
    }
}
