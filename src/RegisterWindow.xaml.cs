/*
 * Collects a phone number or email address, a password and a verification code, and registers the
 * account with the backend. _isPhoneMode selects the label, length limit, validation rule,
 * code-sending endpoint and the field name sent to /register, and switching modes clears the
 * account box. Sending a code disables its button and, on success, starts a 60-second
 * DispatcherTimer countdown that re-enables it. A successful registration stores the token and
 * account through SettingsHelper and exposes Registered, IsEmail, Phone and Password to the caller
 * before closing.
 */
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TeltaVel.Windows.Helpers;

namespace TeltaVel.Windows;

public partial class RegisterWindow : Window
{
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    /// <summary>
    /// These are set together only on a successful registration. Phone holds the account text in
    /// either mode, and IsEmail tells which mode it was.
    /// </summary>
    public bool Registered { get; private set; }
    public string? Phone { get; private set; }
    public string? Password { get; private set; }
    public bool IsEmail { get; private set; } // 是否使用邮箱注册
    private System.Windows.Threading.DispatcherTimer? _codeTimer;
    /// <summary>
    /// Seconds left before another code may be requested, counting down from 60 to 0.
    /// </summary>
    private int _codeCountdown;
    private bool _isPhoneMode = true; // true=手机号模式, false=邮箱模式

    public RegisterWindow()
    {
        InitializeComponent();
        // Applies phone mode at startup so the label, MaxLength and hint match _isPhoneMode before
        // any toggle is clicked.
        UpdateToggleUI();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            ReleaseCapture();
            SendMessage(new System.Windows.Interop.WindowInteropHelper(this).Handle, 0xA1, 0x2, IntPtr.Zero);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    // ---------- 切换手机号/邮箱 ----------

    private void TogglePhone_Click(object sender, RoutedEventArgs e)
    {
        _isPhoneMode = true;
        UpdateToggleUI();
    }

    private void ToggleEmail_Click(object sender, RoutedEventArgs e)
    {
        _isPhoneMode = false;
        UpdateToggleUI();
    }

    private void UpdateToggleUI()
    {
        var accentBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xD7, 0x00));
        var mutedBrush = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));

        TogglePhone.Foreground = _isPhoneMode ? accentBrush : mutedBrush;
        ToggleEmail.Foreground = _isPhoneMode ? mutedBrush : accentBrush;

        LblAccount.Text = _isPhoneMode ? "手机号" : "邮箱";
        // Clearing the box keeps a phone number from being checked as an email after a switch, or
        // the reverse.
        TxtAccount.Text = "";
        // 11 matches the exact phone length that ValidateAccount requires, while 60 only caps
        // email input.
        TxtAccount.MaxLength = _isPhoneMode ? 11 : 60;
        LblHint.Text = _isPhoneMode
            ? "注册后可用手机号或邮箱登录"
            : "验证码会发送到你的邮箱，收不到请翻一下垃圾邮件";
    }

    private void BtnSendCode_Click(object sender, RoutedEventArgs e)
    {
        var account = TxtAccount.Text.Trim();
        // Validation runs before the async send, so a bad account shows a warning and the button
        // stays enabled.
        if (!ValidateAccount(account)) return;
        // The task is discarded, and SendCodeAsync manages the button's enabled state itself.
        _ = SendCodeAsync(account);
    }

    private async Task SendCodeAsync(string account)
    {
        // The button is re-enabled on failure. On success it stays disabled until the countdown
        // ends.
        BtnSendCode.IsEnabled = false;
        ProgressBar.Visibility = Visibility.Visible;
        string? result;
        if (_isPhoneMode)
        {
            result = await ApiClient.PostAsync("/send-code",
                JsonSerializer.Serialize(new { phone = account }));
        }
        else
        {
            result = await ApiClient.PostAsync("/send-email-code",
                JsonSerializer.Serialize(new { email = account, type = "register" }));
        }
        ProgressBar.Visibility = Visibility.Collapsed;

        if (result != null)
        {
            try
            {
                // A body that is not JSON, or a non-numeric code, throws into the catch and falls
                // through to the network error message below.
                var root = JsonDocument.Parse(result).RootElement;
                if (root.TryGetProperty("code", out var c) && c.GetInt32() == 200)
                {
                    StartCountdown();
                    MessageBox.Show(_isPhoneMode ? "验证码已发送" : "验证码已发送到邮箱",
                        "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // Shows the server's message when there is one, otherwise a generic failure
                    // text.
                    MessageBox.Show(root.TryGetProperty("message", out var m) ? m.GetString() : "发送失败",
                        "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    BtnSendCode.IsEnabled = true;
                }
                // Returns after any parsed response, so the network error message appears only for
                // a null result or a parse failure.
                return;
            }
            catch { }
        }
        MessageBox.Show("网络错误", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        BtnSendCode.IsEnabled = true;
    }

    private void StartCountdown()
    {
        _codeCountdown = 60;
        // Stopping the old timer first keeps two timers from decrementing the same counter when a
        // countdown restarts.
        _codeTimer?.Stop();
        _codeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Example: after 59 ticks the counter is 1 and the button reads 1s. The 60th tick reaches
        // 0, stops the timer and restores the label.
        _codeTimer.Tick += (_, _) =>
        {
            _codeCountdown--;
            if (_codeCountdown <= 0)
            {
                _codeTimer.Stop();
                BtnSendCode.Content = "获取验证码";
                BtnSendCode.IsEnabled = true;
            }
            else BtnSendCode.Content = $"{_codeCountdown}s";
        };
        _codeTimer.Start();
        // The label is set immediately because the first Tick fires only after one second.
        BtnSendCode.Content = "60s";
    }

    private async void BtnRegister_Click(object sender, RoutedEventArgs e)
    {
        var account = TxtAccount.Text.Trim();
        // The password is trimmed before the length check, so leading or trailing spaces neither
        // count toward the six characters nor get sent.
        var password = TxtPassword.Text.Trim();
        var code = TxtCode.Text.Trim();

        if (!ValidateAccount(account)) return;
        if (password.Length < 6)
        { MessageBox.Show("密码至少6位", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // Only a minimum length of 4 is checked here, and the server verifies the code itself.
        if (code.Length < 4)
        { MessageBox.Show("请输入验证码", "提示", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        BtnRegister.IsEnabled = false;
        ProgressBar.Visibility = Visibility.Visible;
        string? result;
        if (_isPhoneMode)
        {
            result = await ApiClient.PostAsync("/register",
                JsonSerializer.Serialize(new { phone = account, password, code }));
        }
        else
        {
            result = await ApiClient.PostAsync("/register",
                JsonSerializer.Serialize(new { email = account, password, code }));
        }
        // Re-enabled before parsing, so every outcome below leaves the button usable.
        BtnRegister.IsEnabled = true;
        ProgressBar.Visibility = Visibility.Collapsed;

        if (result != null)
        {
            try
            {
                var root = JsonDocument.Parse(result).RootElement;
                if (root.TryGetProperty("code", out var c) && c.GetInt32() == 200 &&
                    root.TryGetProperty("data", out var data))
                {
                    var token = data.TryGetProperty("token", out var t) ? t.GetString() ?? "" : "";
                    // A 200 response without a token counts as failure and falls through to the
                    // message below.
                    if (!string.IsNullOrEmpty(token))
                    {
                        SettingsHelper.SetUserToken(token);
                        // In email mode this still stores the email address through SetUserPhone.
                        SettingsHelper.SetUserPhone(account);
                        Registered = true;
                        IsEmail = !_isPhoneMode;
                        Phone = account;
                        // The plain password stays available to the caller after the window
                        // closes.
                        Password = password;
                        MessageBox.Show("注册成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        Close();
                        return;
                    }
                }
                MessageBox.Show(root.TryGetProperty("message", out var m) ? m.GetString() : "注册失败",
                    "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            catch { }
        }
        MessageBox.Show("网络错误", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// warn defaults to true, and passing false validates without a message box. Phone mode checks
    /// only for exactly 11 characters, and email mode only for an @. For example, "a@b" passes.
    /// </summary>
    private bool ValidateAccount(string account, bool warn = true)
    {
        string? msg = null;
        if (string.IsNullOrEmpty(account))
            msg = _isPhoneMode ? "请输入手机号" : "请输入邮箱地址";
        else if (_isPhoneMode && account.Length != 11)
            msg = "请输入正确的11位手机号";
        else if (!_isPhoneMode && !account.Contains('@'))
            msg = "请输入有效的邮箱地址";

        if (msg != null)
        {
            if (warn) MessageBox.Show(msg, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return true;
    }
}
