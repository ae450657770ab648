/*
 * Runs a QR-code sign-in for the desktop client. On load it asks the backend for a session, draws
 * the returned session ID as a QR image locally, then polls that session's status every two
 * seconds until it is confirmed, expired or cancelled. The session ID in _sessionId is shared by
 * generation, polling and cancellation, and an empty ID ends the flow before polling starts. A
 * confirmed status stores the token and phone through SettingsHelper, sets LoginSuccess and Phone
 * for the caller, and closes the window. Closing without success cancels polling through _cts and
 * asks the backend to cancel the session.
 */
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using QRCoder;
using TeltaVel.Windows.Helpers;

namespace TeltaVel.Windows;

/// <summary>
/// PC 端二维码登录窗口
/// 流程：生成二维码 → 显示 → 轮询 confirmed → 登录成功后关闭窗口
/// </summary>
public partial class QrLoginWindow : Window
{
    /// <summary>
    /// Empty means no session was created, and OnClosed and CancelSessionAsync then skip the
    /// backend call.
    /// </summary>
    private string _sessionId = "";
    /// <summary>
    /// Created in OnLoaded and cancelled in OnClosed. Cancelling it ends the polling loop through
    /// the cancelled Task.Delay.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Read by the caller after the window closes. It is set, together with Phone, only when a
    /// confirmed status carried both a token and a user object.
    /// </summary>
    public bool LoginSuccess { get; private set; }
    public string? Phone { get; private set; }

    public QrLoginWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Closed += OnClosed;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _cts = new CancellationTokenSource();
        TxtQrStatus.Visibility = Visibility.Visible;
        TxtQrStatus.Text = "正在生成二维码...";
        ProgressBar.Visibility = Visibility.Visible;

        // 1. 调用后端接口生成二维码
        try
        {
            var bodyJson = JsonSerializer.Serialize(new { deviceType = "windows" });
            var result = await ApiClient.PostAsync("/qrcode/generate", bodyJson);
            if (result != null)
            {
                using var doc = JsonDocument.Parse(result);
                var root = doc.RootElement;
                // GetInt32 throws if code is not a number. The catch below swallows that and
                // leaves _sessionId empty, so the failure branch runs.
                if (root.TryGetProperty("code", out var codeEl) && codeEl.GetInt32() == 200 &&
                    root.TryGetProperty("data", out var data))
                {
                    _sessionId = data.TryGetProperty("session_id", out var sidEl) ? sidEl.GetString() ?? "" : "";
                }
            }
        }
        catch { /* 降级：生成失败则无法扫码 */ }

        if (string.IsNullOrEmpty(_sessionId))
        {
            TxtQrStatus.Text = "生成失败";
            TxtHint.Text = "无法生成二维码，请检查网络连接后重试";
            ProgressBar.Visibility = Visibility.Collapsed;
            return;
        }

        // 2. 在本机生成二维码图片并显示（会话ID 不发给任何外部服务）
        bool loaded = false;
        try
        {
            // Uses error-correction level M and 8 pixels per module. The PNG bytes are built in
            // process from the session ID alone.
            var imgData = PngByteQRCodeHelper.GetQRCode(_sessionId, QRCodeGenerator.ECCLevel.M, 8);
            using var stream = new MemoryStream(imgData);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the image outlives the MemoryStream
            // disposed at the end of this block. Freeze makes the bitmap read-only.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();

            QrImage.Source = bitmap;
            QrImage.Visibility = Visibility.Visible;
            TxtQrStatus.Visibility = Visibility.Collapsed;
            TxtHint.Text = $"请使用乐享工具箱手机版\n扫描二维码确认登录\n\n会话ID: {_sessionId}";
            ProgressBar.Visibility = Visibility.Collapsed;
            loaded = true;
        }
        catch { }

        // If drawing the image threw, the session still exists, so the ID is shown as text for
        // manual entry and polling still starts.
        if (!loaded)
        {
            // 生成失败，提示手动输入会话ID
            TxtQrStatus.Text = "请手动输入";
            TxtHint.Text = $"二维码生成失败，请手动输入以下会话ID：\n\n{_sessionId}";
            ProgressBar.Visibility = Visibility.Collapsed;
        }

        // 3. 开始轮询
        await PollStatusAsync(_cts.Token);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _cts?.Cancel();
        // The LoginSuccess check keeps a confirmed session from being cancelled when the confirmed
        // branch itself calls Close.
        if (!string.IsNullOrEmpty(_sessionId) && !LoginSuccess)
        {
            // 用户中途关闭，通知后端取消
            _ = CancelSessionAsync();
        }
    }

    /// <summary>轮询二维码登录状态</summary>
    private async Task PollStatusAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The delay runs before each request, so the first status check comes two seconds
                // after polling starts. A cancelled token throws TaskCanceledException here, which
                // the outer catch absorbs.
                await Task.Delay(2000, ct);
                if (string.IsNullOrEmpty(_sessionId)) continue;

                var result = await ApiClient.GetAsync($"/qrcode/status/{_sessionId}");
                // A null result, an unparsable body, or any status other than the three handled
                // below leaves the UI as it is and waits for the next tick.
                if (result == null) continue;

                try
                {
                    using var doc = JsonDocument.Parse(result);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("data", out var data))
                    {
                        var status = data.TryGetProperty("status", out var sEl) ? sEl.GetString() ?? "" : "";
                        // The JsonElement values are read inside this synchronous Invoke callback,
                        // so doc is still undisposed when they are used.
                        Dispatcher.Invoke(() =>
                        {
                            switch (status)
                            {
                                case "confirmed":
                                    var token = data.TryGetProperty("token", out var tEl) ? tEl.GetString() ?? "" : "";
                                    // A confirmed status without a token or a user object changes
                                    // nothing, and polling continues.
                                    if (!string.IsNullOrEmpty(token) && data.TryGetProperty("user", out var userEl))
                                    {
                                        SettingsHelper.SetUserToken(token);
                                        var phone = userEl.TryGetProperty("phone", out var pEl) ? pEl.GetString() ?? "" : "";
                                        SettingsHelper.SetUserPhone(phone);
                                        LoginSuccess = true;
                                        Phone = phone;
                                        Close();
                                    }
                                    break;
                                case "expired":
                                    TxtQrStatus.Visibility = Visibility.Visible;
                                    TxtQrStatus.Text = "已过期";
                                    TxtHint.Text = "二维码已过期，请关闭后重新生成";
                                    ProgressBar.Visibility = Visibility.Collapsed;
                                    break;
                                case "cancelled":
                                    TxtQrStatus.Visibility = Visibility.Visible;
                                    TxtQrStatus.Text = "已取消";
                                    TxtHint.Text = "操作已取消";
                                    ProgressBar.Visibility = Visibility.Collapsed;
                                    break;
                            }
                        });

                        // Expired and cancelled are final, so the loop stops. Confirmed needs no
                        // break because Close raises OnClosed, which cancels the token.
                        if (status == "expired" || status == "cancelled")
                            break;
                    }
                }
                catch { }
            }
        }
        catch (TaskCanceledException) { }
    }

    /// <summary>取消会话</summary>
    private async Task CancelSessionAsync()
    {
        try
        {
            if (string.IsNullOrEmpty(_sessionId)) return;
            var body = JsonSerializer.Serialize(new { sessionId = _sessionId });
            await ApiClient.PostAsync("/qrcode/cancel", body);
        }
        catch { }
    }

    // ---- 窗口事件 ----

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            ReleaseCapture();
            // ReleaseCapture first drops the mouse capture WPF took on the button press, so the
            // message sent to the window handle lets Windows drag the window from this title bar.
            SendMessage(new System.Windows.Interop.WindowInteropHelper(this).Handle, 0xA1, 0x2, IntPtr.Zero);
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        _ = CancelSessionAsync();
        Close();
    }
}
