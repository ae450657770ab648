/*
 * Runs a login dialog that signs a user in by phone or email, with either a password or a one-time
 * code, or passes the job to a QR-code dialog. Two flags, _isPhoneMode and _isPasswordMode, choose
 * the input hint, which fields are shown, which code-sending endpoint is called and which of four
 * login endpoints gets the request. A server reply counts as success only if its JSON has a code
 * property equal to 200. On success the token and phone are stored through SettingsHelper,
 * LoginSuccess and Phone are set, and the window closes so the window that opened it can read
 * them. After a code is sent, the send button stays disabled until a 60-second DispatcherTimer
 * countdown ends.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TeltaVel.Windows.Helpers;

namespace TeltaVel.Windows
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Starts in phone mode. The constructor calls UpdateToggleUI, so the initial highlight and
        /// placeholder match these defaults.
        /// </summary>
        private bool _isPhoneMode = true;
        private bool _isPasswordMode = true;
        /// <summary>
        /// The code-countdown timer is created again for each countdown. It is kept in a field so
        /// the previous one can be stopped first.
        /// </summary>
        private DispatcherTimer? _codeTimer;
        private int _codeCountdown;
        private DispatcherTimer? _qrTimer;
        private string? _qrSessionId;
        private int _currentTab;

        /// <summary>
        /// The window that opened this dialog reads this after it closes. It is set to true only by
        /// a completed password/code login or by a successful QR login.
        /// </summary>
        public bool LoginSuccess { get; private set; }
        public string? Phone { get; private set; }

        public LoginWindow()
        {
            InitializeComponent();
            UpdateToggleUI();
        }

        /// <summary>
        /// Capture is released before SendMessage, so the window itself handles the press and the
        /// borderless dialog can be dragged by its title bar.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                ReleaseCapture();
                SendMessage(new System.Windows.Interop.WindowInteropHelper(this).Handle, 0xA1, 0x02, IntPtr.Zero);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The tabs are numbered 0 to 2. Any other value greys out every tab and collapses every
        /// panel.
        /// </summary>
        private void SwitchTab(int tab)
        {
            _currentTab = tab;
            TabFenlalia.Foreground = tab == 0 ? new SolidColorBrush(Color.FromRgb(255, 215, 0)) : new SolidColorBrush(Color.FromRgb(136, 136, 136));
            TabMicrosoft.Foreground = tab == 1 ? new SolidColorBrush(Color.FromRgb(255, 215, 0)) : new SolidColorBrush(Color.FromRgb(136, 136, 136));
            TabQrcode.Foreground = tab == 2 ? new SolidColorBrush(Color.FromRgb(255, 215, 0)) : new SolidColorBrush(Color.FromRgb(136, 136, 136));
            PanelFenlalia.Visibility = tab == 0 ? Visibility.Visible : Visibility.Collapsed;
            PanelMicrosoft.Visibility = tab == 1 ? Visibility.Visible : Visibility.Collapsed;
            PanelQrcode.Visibility = tab == 2 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TabFenlalia_Click(object sender, RoutedEventArgs e) => SwitchTab(0);
        private void TabMicrosoft_Click(object sender, RoutedEventArgs e) => SwitchTab(1);
        private void TabQrcode_Click(object sender, RoutedEventArgs e) => SwitchTab(2);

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

        private void TogglePassword_Click(object sender, RoutedEventArgs e)
        {
            _isPasswordMode = true;
            UpdateToggleUI();
        }

        private void ToggleCode_Click(object sender, RoutedEventArgs e)
        {
            _isPasswordMode = false;
            UpdateToggleUI();
        }

        /// <summary>
        /// Every toggle clears the typed account, including a switch between password and code.
        /// Callers that want to prefill the account must set it after this call.
        /// </summary>
        private void UpdateToggleUI()
        {
            TogglePhone.Foreground = _isPhoneMode ? new SolidColorBrush(Color.FromRgb(255, 215, 0)) : new SolidColorBrush(Color.FromRgb(136, 136, 136));
            ToggleEmail.Foreground = !_isPhoneMode ? new SolidColorBrush(Color.FromRgb(255, 215, 0)) : new SolidColorBrush(Color.FromRgb(136, 136, 136));
            TogglePassword.Foreground = _isPasswordMode ? new SolidColorBrush(Color.FromRgb(255, 215, 0)) : new SolidColorBrush(Color.FromRgb(136, 136, 136));
            ToggleCode.Foreground = !_isPasswordMode ? new SolidColorBrush(Color.FromRgb(255, 215, 0)) : new SolidColorBrush(Color.FromRgb(136, 136, 136));

            // Tag holds the hint text that matches the current account type.
            TxtAccount.Tag = _isPhoneMode ? "请输入手机号" : "请输入邮箱";
            TxtAccount.Text = "";
            TxtPassword.Visibility = _isPasswordMode ? Visibility.Visible : Visibility.Collapsed;
            LayoutCode.Visibility = _isPasswordMode ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Input is only checked loosely here. A phone must be exactly 11 characters after
        /// trimming, and an email must contain an '@'. No other format check is made before the
        /// request is sent.
        /// </summary>
        private async void BtnSendCode_Click(object sender, RoutedEventArgs e)
        {
            var account = TxtAccount.Text.Trim();
            if (_isPhoneMode)
            {
                if (account.Length != 11)
                {
                    MessageBox.Show("请输入正确的11位手机号", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                await SendSmsCode(account);
            }
            else
            {
                if (!account.Contains('@'))
                {
                    MessageBox.Show("请输入有效的邮箱地址", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                await SendEmailCode(account);
            }
        }

        /// <summary>
        /// The send button stays disabled after the request. HandleCodeResponse turns it back on
        /// for a failure, or the countdown does so when it ends.
        /// </summary>
        private async Task SendSmsCode(string phone)
        {
            BtnSendCode.IsEnabled = false;
            ProgressBar.Visibility = Visibility.Visible;
            var resp = await ApiClient.PostAsync("/send-code", JsonSerializer.Serialize(new { phone }));
            ProgressBar.Visibility = Visibility.Collapsed;
            HandleCodeResponse(resp);
        }

        private async Task SendEmailCode(string email)
        {
            BtnSendCode.IsEnabled = false;
            ProgressBar.Visibility = Visibility.Visible;
            var resp = await ApiClient.PostAsync("/send-email-code", JsonSerializer.Serialize(new { email }));
            ProgressBar.Visibility = Visibility.Collapsed;
            // The success message is passed in and shown by HandleCodeResponse on success.
            HandleCodeResponse(resp, "验证码已发送到邮箱");
        }

        /// <summary>
        /// A null reply, malformed JSON and a non-numeric code all fall through to the
        /// network-error message. A parsed reply whose code is not 200 shows its message property,
        /// or a generic failure text. Every failure path turns the send button back on so the user
        /// can retry.
        /// </summary>
        private void HandleCodeResponse(string? resp, string successMsg = "验证码已发送")
        {
            if (resp != null)
            {
                try
                {
                    using var doc = JsonDocument.Parse(resp);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("code", out var codeEl) && codeEl.GetInt32() == 200)
                    {
                        StartCodeCountdown();
                        MessageBox.Show(successMsg, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show(root.TryGetProperty("message", out var m) ? m.GetString() : "发送失败", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                        BtnSendCode.IsEnabled = true;
                    }
                }
                catch
                {
                    MessageBox.Show("网络错误", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    BtnSendCode.IsEnabled = true;
                }
            }
            else
            {
                MessageBox.Show("网络错误", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                BtnSendCode.IsEnabled = true;
            }
        }

        /// <summary>
        /// Trace: the label shows "60s" at once. Each tick lowers the count, so the first tick
        /// shows "59s", and on the sixtieth tick the count reaches 0, the original label comes back
        /// and the button is enabled again.
        /// </summary>
        private void StartCodeCountdown()
        {
            _codeCountdown = 60;
            // Stops any countdown still running, so two timers never tick against the same
            // counter.
            _codeTimer?.Stop();
            _codeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _codeTimer.Tick += (_, _) =>
            {
                _codeCountdown--;
                if (_codeCountdown <= 0)
                {
                    _codeTimer.Stop();
                    BtnSendCode.Content = "获取验证码";
                    BtnSendCode.IsEnabled = true;
                }
                else
                {
                    BtnSendCode.Content = $"{_codeCountdown}s";
                }
            };
            _codeTimer.Start();
            BtnSendCode.Content = "60s";
        }

        /// <summary>
        /// Checks the input for the active mode first (non-empty account, password of at least 6
        /// characters, or code of at least 4), then posts to one of four endpoints chosen by the
        /// two mode flags.
        /// </summary>
        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            var account = TxtAccount.Text.Trim();
            var password = TxtPassword.Text.Trim();
            var code = TxtCode.Text.Trim();

            if (string.IsNullOrEmpty(account))
            {
                MessageBox.Show(_isPhoneMode ? "请输入手机号" : "请输入邮箱", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_isPasswordMode)
            {
                if (password.Length < 6)
                {
                    MessageBox.Show("密码至少6位", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                if (code.Length < 4)
                {
                    MessageBox.Show("请输入验证码", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            BtnLogin.IsEnabled = false;
            ProgressBar.Visibility = Visibility.Visible;

            string endpoint;
            object body;
            // Each pair of flags maps to one endpoint. For example, email plus code, where both
            // flags are false, reaches the final else and sends an email/code body to
            // "/login-email-code".
            if (_isPhoneMode && _isPasswordMode)
            {
                endpoint = "/login-password";
                body = new { phone = account, password };
            }
            else if (_isPhoneMode && !_isPasswordMode)
            {
                endpoint = "/login";
                body = new { phone = account, code };
            }
            else if (!_isPhoneMode && _isPasswordMode)
            {
                endpoint = "/login-email-password";
                body = new { email = account, password };
            }
            else
            {
                endpoint = "/login-email-code";
                body = new { email = account, code };
            }

            var resp = await ApiClient.PostAsync(endpoint, JsonSerializer.Serialize(body));
            // The button and progress bar are restored before the reply is checked, so they
            // recover on every outcome, including an early close on success.
            BtnLogin.IsEnabled = true;
            ProgressBar.Visibility = Visibility.Collapsed;

            if (resp != null)
            {
                try
                {
                    using var doc = JsonDocument.Parse(resp);
                    var root = doc.RootElement;
                    // Success needs code 200, a data object and a non-empty token. A 200 reply
                    // with no token falls through to the message box below.
                    if (root.TryGetProperty("code", out var codeEl) && codeEl.GetInt32() == 200 && root.TryGetProperty("data", out var data))
                    {
                        var token = data.TryGetProperty("token", out var t) ? t.GetString() ?? "" : "";
                        if (!string.IsNullOrEmpty(token))
                        {
                            SettingsHelper.SetUserToken(token);
                            // A missing user gives a default JsonElement, whose ValueKind is not
                            // Object. The phone then falls back to the account that was typed in.
                            var user = data.TryGetProperty("user", out var u) ? u : default;
                            // A user object with a phone property set to null gives an empty
                            // string here, not the typed account.
                            var phone = user.ValueKind == JsonValueKind.Object && user.TryGetProperty("phone", out var ph) ? ph.GetString() ?? "" : account;
                            SettingsHelper.SetUserPhone(phone);
                            LoginSuccess = true;
                            Phone = phone;
                            Close();
                            return;
                        }
                    }
                    MessageBox.Show(root.TryGetProperty("message", out var m) ? m.GetString() : "登录失败", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch
                {
                    MessageBox.Show("网络错误", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                MessageBox.Show("网络错误", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            var resetWindow = new ResetPasswordWindow { Owner = this };
            resetWindow.ShowDialog();
        }

        private void BtnRegister_Click(object sender, RoutedEventArgs e)
        {
            var registerWindow = new RegisterWindow { Owner = this };
            registerWindow.ShowDialog();
            // A successful registration switches to password mode and prefills the new
            // credentials. UpdateToggleUI runs first because it clears the account box.
            if (registerWindow.Registered && !string.IsNullOrEmpty(registerWindow.Phone))
            {
                _isPhoneMode = !registerWindow.IsEmail;
                _isPasswordMode = true;
                UpdateToggleUI();
                TxtAccount.Text = registerWindow.Phone;
                TxtPassword.Text = registerWindow.Password ?? "";
            }
        }

        private void BtnMicrosoftLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the sign-in page in the default browser. The result has to come back
                // through the redirect URI scheme, not through this window.
                var url = "https://login.live.com/oauth20_authorize.srf?client_id=YOUR_MICROSOFT_CLIENT_ID&response_type=code&redirect_uri=teltavel://auth/microsoft&scope=openid%20profile%20email";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show("无法打开浏览器，请手动访问微软登录页面", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Asks the server for a QR session, sending the machine name. A parse error, a code other
        /// than 200 or an empty session_id ends at the single failure message below.
        /// </summary>
        private async void BtnQrcodeAction_Click(object sender, RoutedEventArgs e)
        {
            BtnQrcodeAction.IsEnabled = false;
            ProgressBar.Visibility = Visibility.Visible;
            var json = JsonSerializer.Serialize(new { platform = "windows", device_name = Environment.MachineName });
            var resp = await ApiClient.PostAsync("/qrcode/generate", json);
            if (resp != null)
            {
                try
                {
                    using var doc = JsonDocument.Parse(resp);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("code", out var codeEl) && codeEl.GetInt32() == 200 && root.TryGetProperty("data", out var data))
                    {
                        var sessionId = data.TryGetProperty("session_id", out var sid) ? sid.GetString() ?? "" : "";
                        if (!string.IsNullOrEmpty(sessionId))
                        {
                            ShowQrCode(sessionId);
                            return;
                        }
                    }
                }
                catch { }
            }
            // Reached only on failure. On success ShowQrCode returns early and resets these
            // controls itself.
            ProgressBar.Visibility = Visibility.Collapsed;
            BtnQrcodeAction.IsEnabled = true;
            MessageBox.Show("生成二维码失败，请重试", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// The QR dialog is modal, so this method returns only after it closes. The login outcome
        /// is copied over only if that dialog reports success.
        /// </summary>
        private void ShowQrCode(string sessionId)
        {
            ProgressBar.Visibility = Visibility.Collapsed;
            BtnQrcodeAction.IsEnabled = true;

            var qrWindow = new QrLoginWindow { Owner = this };
            qrWindow.ShowDialog();
            if (qrWindow.LoginSuccess)
            {
                LoginSuccess = true;
                Phone = qrWindow.Phone;
                Close();
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
    }
}
