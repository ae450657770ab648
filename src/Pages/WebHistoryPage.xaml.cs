/*
 * Shows two transfer histories in one page: local transfer records read from LocalTransferHistory,
 * and network shares fetched from WebTransferService. Switch toggles the visible panels and action
 * bars, then reloads the list for the chosen tab. It first runs on Loaded, using the tab picked in
 * the constructor. The web tab requires a stored user token; if none exists, a login dialog opens,
 * and the page falls back to the local tab when login still yields no token. The detail, cancel
 * and delete actions use the selected row's Share.Id, and cancel and delete reload the list after
 * they succeed.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TeltaVel.Windows.Helpers;
using TeltaVel.Windows.Models;
using TeltaVel.Windows.Services;

namespace TeltaVel.Windows.Pages
{
    /// <summary>
    /// 传输历史：本地互传记录与网络分享历史两个标签页。
    /// </summary>
    public partial class WebHistoryPage : Page
    {
        /// <summary>
        /// Opens on the local tab; any initialTab value other than "web" also selects local.
        /// </summary>
        public WebHistoryPage() : this("local") { }

        /// <param name="initialTab">"local" 默认，"web" 直接打开网络分享历史</param>
        public WebHistoryPage(string initialTab)
        {
            InitializeComponent();
            // Both lists stay bound to these page-owned collections, so reloads clear and refill
            // them in place rather than replacing ItemsSource.
            LocalList.ItemsSource = _local;
            WebList.ItemsSource = _web;
            WebList.DisplayMemberPath = "Display";
            // Deferred until Loaded, when the page sits inside a window, because EnsureAndLoadWeb
            // uses Window.GetWindow(this) as the owner of the login dialog.
            Loaded += (_, _) => Switch(initialTab == "web");
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
            => NavigationService?.GoBack();

        private void BtnTabLocal_Click(object sender, RoutedEventArgs e) => Switch(false);
        private void BtnTabWeb_Click(object sender, RoutedEventArgs e) => Switch(true);

        /// <summary>
        /// Shared tab-button backgrounds: Active marks the selected tab and Idle marks the other
        /// one.
        /// </summary>
        private static readonly SolidColorBrush Active = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4));
        private static readonly SolidColorBrush Idle = new SolidColorBrush(Color.FromRgb(0x22, 0xFF, 0xFF));

        /// <summary>
        /// The panels and the action bars flip together, so only one tab's list and buttons are
        /// visible. Every call reloads: local synchronously, web as a discarded task. That is
        /// acceptable because LoadWeb catches its own exceptions. EnsureAndLoadWeb may call back
        /// into Switch(false) after a failed login.
        /// </summary>
        private void Switch(bool web)
        {
            PanelLocal.Visibility = web ? Visibility.Collapsed : Visibility.Visible;
            PanelWeb.Visibility = web ? Visibility.Visible : Visibility.Collapsed;
            LocalActions.Visibility = web ? Visibility.Collapsed : Visibility.Visible;
            WebActions.Visibility = web ? Visibility.Visible : Visibility.Collapsed;
            BtnTabLocal.Background = web ? Idle : Active;
            BtnTabWeb.Background = web ? Active : Idle;
            if (!web) { LoadLocal(); }
            else _ = EnsureAndLoadWeb();
        }

        // ---------------- 本地历史 ----------------

        private readonly ObservableCollection<LocalRow> _local = new ObservableCollection<LocalRow>();

        /// <summary>
        /// Rebuilds the list from scratch on each call. Each row reads as direction tag, file name,
        /// formatted size and local "MM-dd HH:mm" time, separated by four spaces.
        /// </summary>
        private void LoadLocal()
        {
            _local.Clear();
            foreach (var r in LocalTransferHistory.GetAll())
            {
                string time;
                try
                {
                    // Timestamp is in Unix milliseconds. An out-of-range value makes
                    // FromUnixTimeMilliseconds throw; the catch then leaves the time blank instead
                    // of dropping the row.
                    var dt = DateTimeOffset.FromUnixTimeMilliseconds(r.Timestamp).LocalDateTime;
                    time = dt.ToString("MM-dd HH:mm");
                }
                catch { time = ""; }
                _local.Add(new LocalRow
                {
                    Rec = r,
                    Display = (r.IsReceive ? "[接收] " : "[发送] ")
                              + r.FileName + "    "
                              + LocalTransferHistory.FormatSize(r.FileSize) + "    " + time
                });
            }
            // Placeholder row keeps a default Rec, so OpenSelected's empty-FilePath guard skips
            // it.
            if (_local.Count == 0)
            {
                _local.Add(new LocalRow { Display = "暂无本地互传记录（可在设置里开启保存历史）" });
            }
        }

        private void BtnClearLocal_Click(object sender, RoutedEventArgs e)
        {
            // Only an explicit Yes proceeds; No or closing the box leaves the history untouched.
            if (MessageBox.Show("确定清空全部本地互传记录吗？（不会删除已传输的文件）",
                    "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            LocalTransferHistory.Clear();
            // Reload so the list reflects the cleared store, which usually means the placeholder
            // row.
            LoadLocal();
        }

        private void BtnOpenLocal_Click(object sender, RoutedEventArgs e) => OpenSelected();

        private void LocalList_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => OpenSelected();

        private void OpenSelected()
        {
            // Ignores empty selection, placeholder rows and records saved without a path.
            if (!(LocalList.SelectedItem is LocalRow row) || string.IsNullOrEmpty(row.Rec.FilePath))
                return;
            try
            {
                var path = row.Rec.FilePath;
                // A file is highlighted in its folder via explorer's /select switch, a folder is
                // opened through the shell, and a missing path only shows a toast.
                if (File.Exists(path))
                {
                    // The path is quoted so that spaces in it stay part of one argument.
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
                }
                else if (Directory.Exists(path))
                {
                    Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                }
                else
                {
                    Toast("原文件已不在该位置");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开失败：" + ex.Message, "提示");
            }
        }

        // ---------------- 网络历史 ----------------

        private async Task EnsureAndLoadWeb()
        {
            // The token is checked before and after the dialog, and the dialog's own result is
            // ignored; only whether a token now exists decides the outcome.
            if (string.IsNullOrEmpty(SettingsHelper.GetUserToken()))
            {
                var login = new LoginWindow { Owner = Window.GetWindow(this) };
                login.ShowDialog();
                if (string.IsNullOrEmpty(SettingsHelper.GetUserToken()))
                {
                    MessageBox.Show("查看网络分享历史需要先登录。", "提示");
                    // Reverts the tab buttons and panels and loads the local list instead.
                    Switch(false);
                    return;
                }
            }
            await LoadWeb();
        }

        private readonly ObservableCollection<WebRow> _web = new ObservableCollection<WebRow>();

        private async Task LoadWeb()
        {
            // Disabled during a load to prevent overlapping refreshes; the finally block
            // re-enables it after success, failure or timeout.
            BtnRefresh.IsEnabled = false;
            try
            {
                // A 20-second limit. If the service call observes the token, a timeout surfaces as
                // an exception in the catch below.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
                // Task.Run keeps the request off the UI thread. The continuation resumes on the UI
                // thread, where _web may be modified.
                var list = await Task.Run(() => WebTransferService.GetHistoryAsync(cts.Token));
                // Cleared only after the fetch succeeds, so a failed load leaves the previous rows
                // visible.
                _web.Clear();
                foreach (var s in list)
                {
                    // The authorization code is appended only when the share has one.
                    var codeTxt = string.IsNullOrEmpty(s.Code) ? "" : "  授权码 " + s.Code;
                    _web.Add(new WebRow
                    {
                        Share = s,
                        Display = $"[{s.StatusText}] {s.FileCount}个文件 {LocalTransferHistory.FormatSize(s.TotalBytes)}  {s.DurationDays}天  到期 {s.ExpireAt}{codeTxt}"
                    });
                }
                if (_web.Count == 0)
                {
                    _web.Add(new WebRow { Display = "暂无网络分享记录" });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载网络历史失败：" + ex.Message, "提示");
            }
            finally
            {
                BtnRefresh.IsEnabled = true;
            }
        }

        /// <summary>
        /// async void because it is an event handler; LoadWeb handles its own errors.
        /// </summary>
        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
            => await LoadWeb();

        private async void BtnDetail_Click(object sender, RoutedEventArgs e)
        {
            if (!(WebList.SelectedItem is WebRow row))
            {
                MessageBox.Show("请先选中一条分享。", "提示");
                return;
            }
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                var d = await Task.Run(() => WebTransferService.GetDetailAsync(row.Share.Id, cts.Token));
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"状态：{d.StatusText}");
                sb.AppendLine($"有效期：{d.DurationDays} 天");
                sb.AppendLine($"创建：{d.CreatedAt}");
                sb.AppendLine($"到期：{d.ExpireAt}");
                // Optional recipient, code and link lines are omitted when they are empty.
                if (!string.IsNullOrEmpty(d.ReceivePhone)) sb.AppendLine($"接收手机号：{d.ReceivePhone}");
                if (!string.IsNullOrEmpty(d.ReceiveEmail)) sb.AppendLine($"接收邮箱：{d.ReceiveEmail}");
                if (!string.IsNullOrEmpty(d.Code)) sb.AppendLine($"授权码：{d.Code}");
                // DirectUrl is treated as a path and appended to a fixed site address.
                if (!string.IsNullOrEmpty(d.DirectUrl)) sb.AppendLine($"直链：https://www.toolbox.example{d.DirectUrl}");
                sb.AppendLine("文件：");
                foreach (var f in d.Files)
                {
                    sb.AppendLine($"  · {f.Name}（{LocalTransferHistory.FormatSize(f.Size)}）");
                }
                MessageBox.Show(sb.ToString(), "分享详情");
            }
            catch (Exception ex)
            {
                MessageBox.Show("获取详情失败：" + ex.Message, "提示");
            }
        }

        private async void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (!(WebList.SelectedItem is WebRow row))
            {
                MessageBox.Show("请先选中一条分享。", "提示");
                return;
            }
            // Checked against the Status cached from the last load, not a fresh server value.
            if (row.Share.Status != "active" && row.Share.Status != "queued")
            {
                MessageBox.Show("只有进行中或排队中的分享可以取消。", "提示");
                return;
            }
            if (MessageBox.Show("确定取消这次分享吗？对方将无法再接收，服务器文件也会删除。", "确认",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                await Task.Run(() => WebTransferService.CancelAsync(row.Share.Id, cts.Token));
                Toast("已取消分享");
                // Reload so the cancelled share's new status appears; failures there are reported
                // by LoadWeb itself.
                await LoadWeb();
            }
            catch (Exception ex)
            {
                MessageBox.Show("取消失败：" + ex.Message, "提示");
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!(WebList.SelectedItem is WebRow row))
            {
                MessageBox.Show("请先选中一条分享。", "提示");
                return;
            }
            // Unlike cancel, delete applies to a share in any status.
            if (MessageBox.Show("确定删除这条历史记录吗？服务器文件会一并删除。", "确认",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                await Task.Run(() => WebTransferService.DeleteAsync(row.Share.Id, cts.Token));
                Toast("已删除");
                await LoadWeb();
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "提示");
            }
        }

        /// <summary>
        /// Swallows any failure so that a notification problem never interrupts the action that
        /// raised it.
        /// </summary>
        private static void Toast(string msg)
        {
            try { ToastWindow.Show(msg); } catch { /* 忽略 */ }
        }

        /// <summary>
        /// Pairs a record with its display text; the default Rec keeps placeholder rows non-null
        /// for OpenSelected.
        /// </summary>
        private class LocalRow
        {
            public LocalTransferHistory.LocalRecord Rec = new LocalTransferHistory.LocalRecord();
            public string Display { get; set; } = "";
        }
        /// <summary>
        /// Pairs a share summary with its display text; the default Share keeps row.Share non-null
        /// on placeholder rows.
        /// </summary>
        private class WebRow
        {
            public ShareSummary Share = new ShareSummary();
            public string Display { get; set; } = "";
        }
    }
}
