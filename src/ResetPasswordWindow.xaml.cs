/*
 * Lets a user request a verification code for a phone number or email, then submit that code with
 * a new password. The send and reset handlers use the same account check: exactly 11 digits counts
 * as a phone, and anything containing '@' counts as an email. That choice picks the endpoint for
 * sending and the JSON field name for both requests. A successful send starts a 60-second
 * countdown that keeps the send button disabled and shows the seconds left. Server replies are
 * read as JSON whose 'code' property must be 200 for success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TeltaVel.Windows.Helpers;

namespace TeltaVel.Windows;

public partial class ResetPasswordWindow : Window {
    /// <summary>
    /// Only one countdown timer is live at a time, because StartCountdown stops the previous one
    /// before replacing it.
    /// </summary>
    DispatcherTimer? _codeTimer;
    int _codeCountdown;

    public ResetPasswordWindow() { InitializeComponent(); }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) {
        if (e.ChangedButton == MouseButton.Left) {
            // Releasing mouse capture and then sending the non-client left-button-down message
            // with the caption hit-test hands the drag to Windows, so the borderless window moves
            // as if its title bar were grabbed.
            ReleaseCapture();
            SendMessage(new System.Windows.Interop.WindowInteropHelper(this).Handle, 0xA1, 0x02, IntPtr.Zero);
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private async void BtnSendCode_Click(object sender, RoutedEventArgs e) {
        string account = TxtAccount.Text.Trim();
        if (string.IsNullOrEmpty(account)) {
            MessageBox.Show("请输入手机号或邮箱", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The two tests cannot both be true, because an all-digit string has no '@'; for example
        // '12345678901' is a phone, while '1234567890' with no '@' is rejected.
        bool isPhone = account.Length == 11 && account.All(char.IsDigit);
        bool isEmail = account.Contains('@');
        if (!isPhone && !isEmail) {
            MessageBox.Show("请输入正确的手机号或邮箱", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // On success the button stays disabled, and only the failure paths below or the
        // countdown's end enable it again.
        BtnSendCode.IsEnabled = false;
        ProgressBar.Visibility = Visibility.Visible;

        string endpoint = isPhone ? "/send-code" : "/send-email-code";
        string field = isPhone ? "phone" : "email";
        // The body is a single-field object, either {"phone": account} or {"email": account}.
        var req = JsonSerializer.Serialize(new Dictionary<string, string> { [field] = account });
        // A null result is treated as a network failure below.
        var result = await ApiClient.PostAsync(endpoint, req);

        ProgressBar.Visibility = Visibility.Collapsed;

        if (result != null) {
            try {
                var json = JsonDocument.Parse(result).RootElement;
                // A missing 'code' property yields 0 and counts as failure; a 'code' that is not
                // an integer throws and lands in the catch, which shows the network error.
                int code = json.TryGetProperty("code", out var c) ? c.GetInt32() : 0;
                if (code == 200) {
                    StartCountdown();
                } else {
                    string? msg = json.TryGetProperty("message", out var m) ? m.GetString() : "发送失败";
                    MessageBox.Show(msg, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    BtnSendCode.IsEnabled = true;
                }
            } catch { MessageBox.Show("网络错误", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); BtnSendCode.IsEnabled = true; }
        } else {
            MessageBox.Show("网络错误", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            BtnSendCode.IsEnabled = true;
        }
    }

    void StartCountdown() {
        // The counter starts at 60 and each one-second tick decrements it, so the button reads
        // 60s, 59s … 1s and is enabled again on the tick that reaches 0.
        _codeCountdown = 60;
        _codeTimer?.Stop();
        _codeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _codeTimer.Tick += (_, _) => {
            _codeCountdown--;
            if (_codeCountdown <= 0) {
                _codeTimer!.Stop();
                BtnSendCode.Content = "获取验证码";
                BtnSendCode.IsEnabled = true;
            } else {
                BtnSendCode.Content = $"{_codeCountdown}s";
            }
        };
        _codeTimer.Start();
        // The first label is set directly because the first tick only arrives one second after
        // Start.
        BtnSendCode.Content = "60s";
    }

    private async void BtnReset_Click(object sender, RoutedEventArgs e) {
        string account = TxtAccount.Text.Trim();
        string code = TxtCode.Text.Trim();
        string newPassword = TxtNewPassword.Text.Trim();

        if (string.IsNullOrEmpty(account)) {
            MessageBox.Show("请输入手机号或邮箱", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        bool isPhone = account.Length == 11 && account.All(char.IsDigit);
        bool isEmail = account.Contains('@');
        if (!isPhone && !isEmail) {
            MessageBox.Show("请输入正确的手机号或邮箱", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only lengths are checked after trimming: the code needs at least 4 characters and the
        // password at least 6.
        if (code.Length < 4) { MessageBox.Show("请输入验证码", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (newPassword.Length < 6) { MessageBox.Show("新密码至少6位", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        BtnReset.IsEnabled = false;
        ProgressBar.Visibility = Visibility.Visible;

        Dictionary<string, string> body = new() { { "code", code }, { "newPassword", newPassword } };
        // The account goes under 'phone' or 'email' by the same rule used when the code was sent.
        if (isPhone) body["phone"] = account; else body["email"] = account;

        var req = JsonSerializer.Serialize(body);
        var result = await ApiClient.PostAsync("/forgot-password", req);

        // The button is enabled again before the reply is inspected, so every outcome leaves it
        // usable.
        BtnReset.IsEnabled = true;
        ProgressBar.Visibility = Visibility.Collapsed;

        if (result != null) {
            try {
                var json = JsonDocument.Parse(result).RootElement;
                int replyCode = json.TryGetProperty("code", out var c) ? c.GetInt32() : 0;
                if (replyCode == 200) {
                    MessageBox.Show("密码重置成功，请重新登录", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    // The window closes only on a 200 reply; any other reply keeps the entered
                    // values so the user can retry.
                    Close();
                } else {
                    string? msg = json.TryGetProperty("message", out var m) ? m.GetString() : "重置失败";
                    MessageBox.Show(msg, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            } catch { MessageBox.Show("网络错误", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); }
        } else {
            MessageBox.Show("网络错误", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ContactAdmin_MouseDown(object sender, MouseButtonEventArgs e) {
        var result = MessageBox.Show(
            "如需联系管理员更正邮箱或手机号，请通过以下方式：\n\n邮箱：support@mail.example\n手机号：13000000000\n\n是否复制手机号？",
            "联系管理员", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (result == MessageBoxResult.Yes) {
            // Any exception from the clipboard is ignored, so a failed copy just leaves the
            // clipboard unchanged.
            try { Clipboard.SetText("13000000000"); } catch { }
        }
    }
}
