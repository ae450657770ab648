/*
 * Lists the signed-in user's feedback entries in a borderless window and lets them submit a new
 * one of at most 30 characters. A live counter under the text box shows the current length against
 * the limit and changes color once it is exceeded, while BtnSend_Click re-checks the trimmed
 * length and the login token before posting the text to /feedback/send. After a reply with code
 * 200 it clears the box, confirms, and calls LoadFeedbacksAsync, which also runs on window load
 * and rebuilds the bound Feedbacks collection from /feedbacks. AddFeedbackItem turns each JSON
 * entry into a FeedbackItem, whose computed properties feed the list's display.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using TeltaVel.Windows.Helpers;

namespace TeltaVel.Windows
{
    public partial class FeedbackWindow : Window
    {
        /// <summary>
        /// Assigned once as the list's ItemsSource; each load empties and refills this same
        /// instance so the binding stays attached.
        /// </summary>
        public ObservableCollection<FeedbackItem> Feedbacks { get; } = new();

        public FeedbackWindow()
        {
            InitializeComponent();
            FeedbackList.ItemsSource = Feedbacks;
            // The first fetch happens on Loaded, after the window is shown, rather than in the
            // constructor.
            Loaded += async (_, _) => await LoadFeedbacksAsync();
        }

        /// <summary>
        /// On a left press it releases mouse capture and sends a message to the window's own
        /// handle, obtained through WindowInteropHelper, so the system moves the window with the
        /// mouse.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                ReleaseCapture();
                SendMessage(new WindowInteropHelper(this).Handle, 0xA1, 0x2, IntPtr.Zero);
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Counts the raw text including surrounding spaces, while the send check counts the
        /// trimmed text, so 29 characters plus two trailing spaces shows 31/30 here yet still
        /// passes on send; above 30 the counter uses the first brush, otherwise the second, and a
        /// new brush is created on every change.
        /// </summary>
        private void TxtContent_TextChanged(object sender, TextChangedEventArgs e)
        {
            var len = TxtContent.Text.Length;
            TxtCharCount.Text = $"{len}/30";
            TxtCharCount.Foreground = len > 30 ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x44, 0x44)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xAA, 0xAA, 0xAA));
        }

        private async void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in the order empty, too long, not logged in; each shows its own prompt
            // and returns before any request is sent.
            var content = TxtContent.Text.Trim();
            if (string.IsNullOrEmpty(content))
            {
                MessageBox.Show("请输入反馈内容", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (content.Length > 30)
            {
                MessageBox.Show("最多30个字", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var token = SettingsHelper.GetUserToken();
            if (string.IsNullOrEmpty(token))
            {
                MessageBox.Show("请先登录", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button is disabled and the progress bar shown only while the post is pending;
            // both are restored before the reply is parsed.
            BtnSend.IsEnabled = false;
            ProgressBar.Visibility = Visibility.Visible;

            var body = JsonSerializer.Serialize(new { content });
            var result = await ApiClient.PostAsync("/feedback/send", body);

            BtnSend.IsEnabled = true;
            ProgressBar.Visibility = Visibility.Collapsed;

            if (result != null)
            {
                try
                {
                    var doc = JsonDocument.Parse(result).RootElement;
                    // A missing code is read as -1, so only an explicit 200 is success; malformed
                    // JSON or a non-numeric code throws and is reported as a network error.
                    var code = doc.TryGetProperty("code", out var c) ? c.GetInt32() : -1;
                    if (code == 200)
                    {
                        TxtContent.Text = "";
                        MessageBox.Show("反馈已发送，感谢反馈！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        await LoadFeedbacksAsync();
                    }
                    else
                    {
                        // Error text prefers msg, then message, then a generic failure text.
                        MessageBox.Show(doc.TryGetProperty("msg", out var m) ? m.GetString() : (doc.TryGetProperty("message", out var me) ? me.GetString() : "发送失败"), "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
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

        /// <summary>
        /// With no stored token it shows a login prompt, hides the list and makes no request.
        /// </summary>
        private async Task LoadFeedbacksAsync()
        {
            var token = SettingsHelper.GetUserToken();
            if (string.IsNullOrEmpty(token))
            {
                TxtEmpty.Text = "请先登录后查看反馈";
                TxtEmpty.Visibility = Visibility.Visible;
                FeedbackList.Visibility = Visibility.Collapsed;
                ProgressBar.Visibility = Visibility.Collapsed;
                return;
            }

            ProgressBar.Visibility = Visibility.Visible;
            var result = await ApiClient.GetAsync("/feedbacks");
            ProgressBar.Visibility = Visibility.Collapsed;

            // Cleared before parsing, so a null result, non-200 code, missing data or bad JSON
            // leaves the list empty and the empty-state text visible.
            Feedbacks.Clear();
            if (result != null)
            {
                try
                {
                    var doc = JsonDocument.Parse(result).RootElement;
                    var code = doc.TryGetProperty("code", out var c) ? c.GetInt32() : -1;
                    if (code == 200 && doc.TryGetProperty("data", out var data))
                    {
                        // Accepts two response shapes, data itself as an array or an object whose
                        // feedbacks field is the array; the kind check comes first because
                        // TryGetProperty throws when data is an array rather than an object.
                        if (data.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var fb in data.EnumerateArray())
                            {
                                AddFeedbackItem(fb);
                            }
                        }
                        else if (data.TryGetProperty("feedbacks", out var feedbacks))
                        {
                            foreach (var fb in feedbacks.EnumerateArray())
                            {
                                AddFeedbackItem(fb);
                            }
                        }
                    }
                }
                catch { }
            }

            // The two visibilities are always opposite, so exactly one of the list and the empty
            // text shows after a load.
            TxtEmpty.Visibility = Feedbacks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            FeedbackList.Visibility = Feedbacks.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Absent fields default to 0 or an empty string, and a JSON null string also becomes
        /// empty; a non-integer id or non-string field throws, and the caller's catch then keeps
        /// only the items already added.
        /// </summary>
        private void AddFeedbackItem(JsonElement fb)
        {
            Feedbacks.Add(new FeedbackItem
            {
                Id = fb.TryGetProperty("id", out var id) ? id.GetInt32() : 0,
                Phone = fb.TryGetProperty("phone", out var p) ? p.GetString() ?? "" : "",
                Content = fb.TryGetProperty("content", out var ct) ? ct.GetString() ?? "" : "",
                Status = fb.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "",
                CreatedAt = fb.TryGetProperty("created_at", out var ca) ? ca.GetString() ?? "" : ""
            });
        }
    }

    /// <summary>
    /// One feedback entry as parsed from the server; its computed properties format the phone and
    /// status for display.
    /// </summary>
    public class FeedbackItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public int Id { get; set; }
        public string Phone { get; set; } = "";
        public string Content { get; set; } = "";
        public string Status { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        /// <summary>
        /// Keeps the first three and last four characters, for example 13812345678 becomes
        /// 138****5678; shorter strings are shown unchanged.
        /// </summary>
        public string MaskedPhone => Phone.Length >= 7
            ? $"{Phone[..3]}****{Phone[^4..]}"
            : Phone;
        /// <summary>
        /// Maps the four known status values to display text; others, including empty, pass through
        /// unchanged.
        /// </summary>
        public string StatusText => Status switch
        {
            "pending" => "待处理",
            "processing" => "处理中",
            "done" => "已完成",
            "abandoned" => "已放弃",
            _ => Status
        };
    }
}
