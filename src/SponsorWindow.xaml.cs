/*
 * Shows a ranked list of top sponsors, fetched when the window loads. LoadSponsorsAsync refills
 * the Sponsors collection that backs the list, numbering entries from 1 in the order the server
 * returns them. It then shows either the list or an empty-state text. SponsorItem holds one row's
 * raw fields and derives the display strings, including a masked phone number when no nickname is
 * present.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using TeltaVel.Windows.Helpers;

namespace TeltaVel.Windows;

public partial class SponsorWindow : Window {
    /// <summary>
    /// This same instance is set as ItemsSource, so it is cleared and refilled rather than
    /// replaced.
    /// </summary>
    public ObservableCollection<SponsorItem> Sponsors { get; } = new();

    public SponsorWindow() {
        InitializeComponent();
        SponsorList.ItemsSource = Sponsors;
        // Loading runs on the Loaded event, after InitializeComponent has created the progress bar
        // and list.
        Loaded += async (_, _) => await LoadSponsorsAsync();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) {
        if (e.ChangedButton == MouseButton.Left) {
            ReleaseCapture();
            SendMessage(new System.Windows.Interop.WindowInteropHelper(this).Handle, 0xA1, 0x02, IntPtr.Zero);
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private async Task LoadSponsorsAsync() {
        ProgressBar.Visibility = Visibility.Visible;
        string? result = await ApiClient.GetAsync("/sponsors/top");
        ProgressBar.Visibility = Visibility.Collapsed;

        // Clearing happens even when the request fails, so a failure shows the empty state rather
        // than old rows.
        Sponsors.Clear();
        if (result != null) {
            try {
                var json = JsonDocument.Parse(result).RootElement;
                // A missing 'code' defaults to -1, which never matches 200.
                int code = json.TryGetProperty("code", out var c) ? c.GetInt32() : -1;
                if (code == 200 && json.TryGetProperty("data", out var data)) {
                    int rank = 1;
                    // If 'data' is not an array, this throws; the catch keeps any rows already
                    // added, and the empty text appears only if none were added.
                    foreach (var item in data.EnumerateArray()) {
                        // A missing or null string property becomes an empty string, and rank
                        // follows array order.
                        Sponsors.Add(new SponsorItem {
                            Rank = rank++,
                            Phone = item.TryGetProperty("phone", out var ph) ? ph.GetString() ?? "" : "",
                            Nickname = item.TryGetProperty("nickname", out var nn) ? nn.GetString() ?? "" : "",
                            Channel = item.TryGetProperty("channel", out var ch) ? ch.GetString() ?? "" : "",
                            Amount = item.TryGetProperty("amount", out var am) ? ParseAmount(am) : 0
                        });
                    }
                }
            } catch { }
        }

        // Both visibilities come from the same count, so exactly one of the list and the empty
        // text is shown.
        TxtEmpty.Visibility = Sponsors.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SponsorList.Visibility = Sponsors.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string; anything else gives 0. A string is read with the
    /// invariant culture, so the decimal mark is always a dot.
    /// </summary>
    private static double ParseAmount(JsonElement el) {
        if (el.ValueKind == JsonValueKind.Number) return el.GetDouble();
        if (el.ValueKind == JsonValueKind.String && double.TryParse(el.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
        return 0;
    }
}

public class SponsorItem : INotifyPropertyChanged {
    public int Rank { get; set; }
    public string Phone { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string Channel { get; set; } = "";
    public double Amount { get; set; }

    public string RankDisplay => Rank.ToString();
    public string DisplayName {
        get {
            if (!string.IsNullOrEmpty(Nickname)) return Nickname;
            // A phone of 7 or more characters keeps its first three and last four characters, e.g.
            // '12345678901' becomes '123****8901'; shorter values are shown unmasked.
            if (Phone.Length >= 7) return Phone[..3] + "****" + Phone[^4..];
            return Phone;
        }
    }
    /// <summary>
    /// N2 gives two decimals with the current culture's group separator, e.g. 1234.5 becomes
    /// ¥1,234.50 under en-US.
    /// </summary>
    public string AmountDisplay => $"¥{Amount:N2}";
    /// <summary>
    /// Collapses the channel element when the sponsor has no channel, so empty channels take no
    /// space.
    /// </summary>
    public Visibility ChannelVisible => !string.IsNullOrEmpty(Channel) ? Visibility.Visible : Visibility.Collapsed;

    public event PropertyChangedEventHandler? PropertyChanged;
}
