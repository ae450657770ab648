/*
 * Shows the signed-in user's drift bottles in a borderless window and lets them send a new one. On
 * load, and again after each successful send, LoadBottlesAsync fetches /bottles through ApiClient,
 * rebuilds the Bottles collection that the list is bound to, and switches between the list and an
 * empty-state message. BtnSend_Click posts the trimmed text as a JSON object with a single content
 * field and treats a code of 200 in the reply as success. BottleItem carries one parsed bottle and
 * derives a masked phone and a display status for the bindings.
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
    public partial class DriftBottleWindow : Window
    {
        /// <summary>
        /// Bound once as the list's ItemsSource in the constructor; each load clears and refills
        /// this same instance rather than replacing it, so the binding stays attached.
        /// </summary>
        public ObservableCollection<BottleItem> Bottles { get; } = new();

        public DriftBottleWindow()
        {
            InitializeComponent();
            BottleList.ItemsSource = Bottles;
            // The first fetch runs when the window has loaded, not in the constructor, so the
            // window is on screen before the network call finishes.
            Loaded += async (_, _) => await LoadBottlesAsync();
        }

        /// <summary>
        /// Lets the custom title bar drag the window: on a left press it releases mouse capture and
        /// then sends a message to the window's own handle, obtained through WindowInteropHelper
        /// because a WPF window has no handle property of its own, so the system carries out the
        /// move.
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
        /// Empty or whitespace-only input is rejected before any request; the button stays disabled
        /// and the progress bar visible while the post is pending, so a second send cannot start
        /// meanwhile.
        /// </summary>
        private async void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            var content = TxtContent.Text.Trim();
            if (string.IsNullOrEmpty(content))
            {
                MessageBox.Show("请输入内容", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            BtnSend.IsEnabled = false;
            ProgressBar.Visibility = Visibility.Visible;

            var body = JsonSerializer.Serialize(new { content });
            // A null result is reported below as a network error.
            var result = await ApiClient.PostAsync("/bottle/send", body);

            BtnSend.IsEnabled = true;
            ProgressBar.Visibility = Visibility.Collapsed;

            if (result != null)
            {
                try
                {
                    // A reply without code is read as -1, so only an explicit 200 counts as
                    // success; a body that is not JSON, or a code that is not a number, throws and
                    // ends in the network-error message.
                    var doc = JsonDocument.Parse(result).RootElement;
                    var code = doc.TryGetProperty("code", out var c) ? c.GetInt32() : -1;
                    if (code == 200)
                    {
                        TxtContent.Text = "";
                        // The list is reloaded from the server rather than appended locally, so it
                        // shows what the server stored.
                        await LoadBottlesAsync();
                    }
                    else
                    {
                        // The server's msg text is shown when present, otherwise a generic failure
                        // text.
                        MessageBox.Show(doc.TryGetProperty("msg", out var m) ? m.GetString() : "发送失败", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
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
        /// Without a stored token it shows a login prompt as the empty-state text, hides the list
        /// and makes no request.
        /// </summary>
        private async Task LoadBottlesAsync()
        {
            var token = SettingsHelper.GetUserToken();
            if (string.IsNullOrEmpty(token))
            {
                TxtEmpty.Text = "请先登录后查看漂流瓶";
                TxtEmpty.Visibility = Visibility.Visible;
                BottleList.Visibility = Visibility.Collapsed;
                ProgressBar.Visibility = Visibility.Collapsed;
                return;
            }

            ProgressBar.Visibility = Visibility.Visible;
            var result = await ApiClient.GetAsync("/bottles");
            ProgressBar.Visibility = Visibility.Collapsed;

            // Cleared before parsing, so any failure (null result, non-200 code, missing data or
            // bottles, bad JSON) leaves an empty list and the empty-state text visible; items
            // added before a mid-loop failure remain.
            Bottles.Clear();
            if (result != null)
            {
                try
                {
                    var doc = JsonDocument.Parse(result).RootElement;
                    var code = doc.TryGetProperty("code", out var c) ? c.GetInt32() : -1;
                    if (code == 200 && doc.TryGetProperty("data", out var data))
                    {
                        if (data.TryGetProperty("bottles", out var bottles))
                        {
                            // Expects data.bottles to be an array; each absent field falls back to
                            // 0 or an empty string, and a JSON null string also becomes empty.
                            foreach (var b in bottles.EnumerateArray())
                            {
                                Bottles.Add(new BottleItem
                                {
                                    Id = b.TryGetProperty("id", out var id) ? id.GetInt32() : 0,
                                    Phone = b.TryGetProperty("phone", out var p) ? p.GetString() ?? "" : "",
                                    Content = b.TryGetProperty("content", out var ct) ? ct.GetString() ?? "" : "",
                                    Status = b.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "",
                                    CreatedAt = b.TryGetProperty("created_at", out var ca) ? ca.GetString() ?? "" : ""
                                });
                            }
                        }
                    }
                }
                catch { }
            }

            // The two visibilities are always opposite, so exactly one of the list and the empty
            // text shows after a load.
            TxtEmpty.Visibility = Bottles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            BottleList.Visibility = Bottles.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Holds one bottle as parsed from the server; properties are set once at creation and the two
    /// computed ones are read by the bindings.
    /// </summary>
    public class BottleItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public int Id { get; set; }
        public string Phone { get; set; } = "";
        public string Content { get; set; } = "";
        public string Status { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        /// <summary>
        /// Keeps the first three and last four characters, for example 13812345678 becomes
        /// 138****5678; strings shorter than seven characters are shown unchanged.
        /// </summary>
        public string MaskedPhone => Phone.Length >= 7
            ? $"{Phone[..3]}****{Phone[^4..]}"
            : Phone;
        /// <summary>
        /// Maps the four known server status values to display text; any other value, including
        /// empty, passes through as is.
        /// </summary>
        public string StatusText => Status switch
        {
            "pending" => "进行中",
            "processing" => "处理中",
            "done" => "已完成",
            "abandoned" => "已放弃",
            _ => Status
        };
    }
}
