/*
 * Lets a signed-in user pick local files, choose how recipients may receive them and for how many
 * days, then upload them through WebTransferService and view the returned code or link. On load
 * the page forces sign-in, then asks the API once whether the user is a member. That cached answer
 * both greys out the longer durations and is rechecked on send. The upload runs on a worker thread
 * with a 30-minute token while reporting percent and speed, and the _busy flag plus the disabled
 * Send button block overlapping sends. The last code and link stay in fields so the copy and open
 * buttons act on the latest result.
 */
using TeltaVel.Windows.Helpers;
using TeltaVel.Windows.Models;
using TeltaVel.Windows.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace TeltaVel.Windows.Pages
{
    /// <summary>
    /// 互传 → 分享文件（云端外链）。
    /// 流程：选文件 → 选接收方式(手机号/邮箱/授权码/直链) → 选有效期 → 上传换取授权码/链接。
    /// 会员限制：7/14/30 天仅会员可用（由 ApiClient.IsLoggedInMemberAsync 判断）。
    /// 上传时显示进度与传输速度。
    /// </summary>
    public partial class WebSendPage : Page
    {
        /// <summary>
        /// Both ends are anchored, so only exactly 11 digits starting with 1 match; ten digits, or
        /// digits with spaces or a prefix, fail.
        /// </summary>
        private static readonly Regex PhoneRe = new Regex(@"^1\d{10}$", RegexOptions.Compiled);
        private static readonly Regex EmailRe = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

        private class FilePicked
        {
            public string Path { get; set; } = "";      // 完整路径
            public string Display { get; set; } = "";   // 文件名    大小
        }

        /// <summary>
        /// Bound to FileList in the constructor, so adding or removing here updates the list
        /// immediately.
        /// </summary>
        private readonly ObservableCollection<FilePicked> _files = new ObservableCollection<FilePicked>();
        /// <summary>
        /// True means member, false means not, and null means unknown or the query failed. Only
        /// true unlocks the 7-day and longer options.
        /// </summary>
        private bool? _isMember;      // null=待查询
        private bool _busy = false;
        private string _lastCode = "";        // 分享成功后的授权码（复制按钮使用）
        private string _lastFullLink = "";    // 分享成功后的完整直链（复制/打开按钮使用）

        public WebSendPage()
        {
            InitializeComponent();
            FileList.ItemsSource = _files;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// This handler is async void. Sign-in must finish before the member query runs, because
        /// the query uses the stored token.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // 未登录则先打开登录弹窗（不跳登录页），关闭后仍未登录就离开本页
            if (string.IsNullOrEmpty(SettingsHelper.GetUserToken()))
            {
                var lw = new LoginWindow { Owner = Window.GetWindow(this) };
                lw.ShowDialog();
                // Checked again after the dialog, because closing it without signing in leaves the
                // token empty.
                if (string.IsNullOrEmpty(SettingsHelper.GetUserToken()))
                {
                    NavigationService?.GoBack();    // 取消登录 → 返回
                    return;
                }
            }
            // A failed query counts as unknown, which FillDuration and BtnSend treat the same as
            // non-member.
            try { _isMember = await ApiClient.IsLoggedInMemberAsync(); }
            catch { _isMember = null; }
            // Runs after the member query so the disabled items reflect its answer.
            FillDuration();
        }

        // 根据登录会员状态填充有效期下拉。
        // 7/14/30 天仅会员可选，非会员时这些选项置灰。
        private void FillDuration()
        {
            CmbDuration.Items.Clear();
            foreach (var d in new[] { 1, 3, 7, 14, 30 })
            {
                var item = new ComboBoxItem
                {
                    Content = d + " 天" + (d >= 7 ? "（会员）" : ""),
                    Tag = d
                };
                // For 7, 14 and 30 the item is disabled unless _isMember is true, so both null and
                // false lock them.
                if (d >= 7 && _isMember != true)
                    item.IsEnabled = false;
                CmbDuration.Items.Add(item);
            }
            // Index 1 of {1, 3, 7, 14, 30} is 3 days, an item that is never disabled.
            CmbDuration.SelectedIndex = 1;  // 默认选 3 天
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.GoBack();
        }

        private void BtnPickFiles_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择要发送的文件",
                Filter = "所有文件 (*.*)|*.*",
                Multiselect = true
            };
            if (dlg.ShowDialog() != true) return;

            foreach (var f in dlg.FileNames)
            {
                // Paths are compared case-insensitively, so a file picked twice, even with
                // different letter case, is listed once.
                if (_files.Any(x => string.Equals(x.Path, f, StringComparison.OrdinalIgnoreCase))) continue;
                long size = 0;
                // An unreadable file is still listed, showing size 0.
                try { size = new FileInfo(f).Length; } catch { }
                _files.Add(new FilePicked
                {
                    Path = f,
                    Display = Path.GetFileName(f) + "    " + LocalTransferHistory.FormatSize(size)
                });
            }
        }

        private void BtnRemoveFile_Click(object sender, RoutedEventArgs e)
        {
            if (FileList.SelectedItem is FilePicked fp)
                _files.Remove(fp);
        }

        /// <summary>
        /// Each text box is enabled only while its check box is ticked. Sending rereads the check
        /// boxes rather than relying on this.
        /// </summary>
        private void ChkPhone_Changed(object sender, RoutedEventArgs e) { TxtPhone.IsEnabled = ChkPhone.IsChecked == true; }
        private void ChkEmail_Changed(object sender, RoutedEventArgs e) { TxtEmail.IsEnabled = ChkEmail.IsChecked == true; }

        private async void BtnSend_Click(object sender, RoutedEventArgs e)
        {
            // Reentry guard: a click during an upload returns here while _busy is set.
            if (_busy) return;
            if (_files.Count == 0) { MessageBox.Show("请先添加要发送的文件。", "提示"); return; }

            bool byPhone = ChkPhone.IsChecked == true;
            bool byEmail = ChkEmail.IsChecked == true;
            bool byCode = ChkCode.IsChecked == true;
            bool byDirect = ChkDirect.IsChecked == true;
            if (!byPhone && !byEmail && !byCode && !byDirect)
            { MessageBox.Show("请至少勾选一种接收方式。", "提示"); return; }

            string phone = TxtPhone.Text?.Trim() ?? "";
            string email = TxtEmail.Text?.Trim() ?? "";
            // Only ticked channels are validated, so an unticked phone or email box may hold
            // anything.
            if (byPhone && !PhoneRe.IsMatch(phone)) { MessageBox.Show("请输入正确的 11 位手机号。", "提示"); return; }
            if (byEmail && !EmailRe.IsMatch(email)) { MessageBox.Show("请输入正确的邮箱地址。", "提示"); return; }

            // 取有效天数（Tag 为 int；ComboBox 选项为 ComboBoxItem）
            int days = 0;
            // Tag is the boxed int set by FillDuration. No selection, or an item without an int
            // tag, stops the send here.
            if (CmbDuration.SelectedItem is ComboBoxItem cbi && cbi.Tag is int d) days = d;
            else { MessageBox.Show("请选择有效天数。", "提示"); return; }
            // 会员校验：7/14/30 天只能会员选择（使用页面加载时查询到的会员状态）
            if (days >= 7 && _isMember != true)
            { MessageBox.Show("7/14/30 天有效期需要会员，当前只能选 1 天或 3 天。", "需要会员"); return; }

            // Taken as a snapshot, so removing files during the upload does not change what is
            // sent.
            var paths = _files.Select(x => x.Path).ToList();

            SetBusy(true, "正在上传，0%");
            try
            {
                // The token cancels after 30 minutes and is passed into SendInitAsync.
                using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30));
                long lastSent = 0;
                // 速度计时：按两次进度回报之间的间隔计算
                var sw = Stopwatch.StartNew();
                // The Progress object is created on the UI thread, so its callback runs there.
                // lastSent and sw are therefore only touched from that callback.
                var progress = new Progress<(long sent, long total)>(p =>
                {
                    // Multiplying before dividing keeps integer math from truncating. For example,
                    // 25 of 100 bytes gives 2500 / 100 = 25.
                    int pct = p.total > 0 ? (int)(p.sent * 100 / p.total) : 0;
                    // Speed is bytes since the last report divided by milliseconds since then,
                    // scaled to one second. For example, 512,000 bytes over 250 ms gives 512,000 ×
                    // 1000 / 250 = 2,048,000 bytes per second.
                    long speed = sw.ElapsedMilliseconds > 0 ? (p.sent - lastSent) * 1000L / Math.Max(1, sw.ElapsedMilliseconds) : 0;
                    lastSent = p.sent;
                    sw.Restart();
                    Dispatcher.Invoke(() =>
                    {
                        ProgressBar.Value = pct;
                        TxtProgress.Text = $"正在上传 {pct}%\u3000{WebTransferService.FormatSpeed(speed)}/s" +
                            $"（{LocalTransferHistory.FormatSize(p.sent)}/{LocalTransferHistory.FormatSize(p.total)}）";
                    });
                });

                // Task.Run moves the upload off the UI thread. The lambda forwards each (sent,
                // total) pair into progress, which posts it back to the UI.
                var r = await Task.Run(() => WebTransferService.SendInitAsync(
                    paths, days, byPhone, phone, byEmail, email, byCode, byDirect,
                    (s, t) => ((IProgress<(long, long)>)progress).Report((s, t)), cts.Token));

                // Reached only when SendInitAsync completes; any exception it throws goes to the
                // catch below instead.
                ShowResult(r, days);
            }
            catch (Exception ex)
            {
                MessageBox.Show("分享失败：" + ex.Message, "提示");
                TxtProgress.Text = "上传失败";
            }
            finally
            {
                // Runs on success and failure alike, clearing _busy, re-enabling Send and hiding
                // the progress controls.
                SetBusy(false, "");
            }
        }

        private void ShowResult(SendResult r, int days)
        {
            _lastCode = r.Code ?? "";
            // An empty DirectUrl leaves the link empty, which later hides the copy and open link
            // buttons.
            _lastFullLink = string.IsNullOrEmpty(r.DirectUrl) ? "" : "https://www.share-host.example" + r.DirectUrl;
            var sb = new StringBuilder();
            // A queued share reports its queue position instead of saying the recipient can
            // receive it now.
            if (r.Status == "queued")
                sb.AppendLine($"服务器空间暂不足，已进入排队，当前第 {r.QueuedPos} 位，空间释放后自动开始。");
            else
                sb.AppendLine("分享成功，对方现在就可以接收。");

            if (!string.IsNullOrEmpty(_lastCode)) sb.AppendLine("授权码：" + _lastCode);
            if (!string.IsNullOrEmpty(_lastFullLink)) sb.AppendLine("直链：" + _lastFullLink);
            sb.Append($"有效期 {r.DurationDays} 天，共 {r.Files.Count} 个文件，到期时间 {r.ExpireAt}");

            TxtResult.Text = sb.ToString();
            ResultBorder.Visibility = Visibility.Visible;
            BtnCopyCode.Visibility = string.IsNullOrEmpty(_lastCode) ? Visibility.Collapsed : Visibility.Visible;
            BtnCopyLink.Visibility = string.IsNullOrEmpty(_lastFullLink) ? Visibility.Collapsed : Visibility.Visible;
            // Open follows Copy, so both buttons appear only when a link exists.
            BtnOpenLink.Visibility = BtnCopyLink.Visibility;
            TrySpeak("分享成功");
        }

        private void SetBusy(bool busy, string prog)
        {
            _busy = busy;
            BtnSend.IsEnabled = !busy;
            ProgressBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            TxtProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // Bar and text are reset only when turning busy on. When turning it off they are just
            // hidden, and prog is ignored.
            if (busy) { ProgressBar.Value = 0; TxtProgress.Text = prog; }
        }

        // ---- 分享成功后的操作按钮 ----

        private void BtnCopyCode_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_lastCode))
            { Clipboard.SetText(_lastCode); Toast("授权码已复制"); }
        }

        private void BtnCopyLink_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(_lastFullLink))
            { Clipboard.SetText(_lastFullLink); Toast("直链已复制"); }
        }

        private void BtnOpenLink_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_lastFullLink)) return;
            try
            {
                // UseShellExecute hands the link to the shell, which opens it in the default
                // browser rather than trying to run it as a program.
                Process.Start(new ProcessStartInfo { FileName = _lastFullLink, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开浏览器：" + ex.Message, "提示");
            }
        }

        // 轻量 toast（复用 ToastWindow）
        private static void Toast(string msg)
        {
            // Failures to show the toast are swallowed, so the copy that already happened is not
            // reported as an error.
            try { ToastWindow.Show(msg); } catch { }
        }

        // 语音播报（静默忽略错误，避免影响主流程）
        private static void TrySpeak(string msg)
        {
            try { SpeechHelper.Speak(msg); } catch { }
        }
    }
}
