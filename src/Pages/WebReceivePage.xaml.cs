/*
 * Resolves what the user typed (a phone number, email, authorization code or direct link) into a
 * share's file list through WebTransferService, then downloads chosen files into a save folder.
 * Direct links are probed first: a share that needs no verification is claimed at once, otherwise
 * verification boxes appear and the token is stored in _directToken for BtnDoVerify_Click to
 * submit. Every successful claim path ends in ShowFiles, which refills _items, the collection
 * bound to FileList. Downloads run one file at a time through DownloadMany, guarded by _busy, with
 * progress marshalled back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TeltaVel.Windows.Helpers;
using TeltaVel.Windows.Models;
using TeltaVel.Windows.Services;
using Microsoft.Win32;

namespace TeltaVel.Windows.Pages
{
    /// <summary>
    /// 接收文件页：输入手机号 / 邮箱 / 授权码或直链 → 按需验证 → 领取文件列表 → 下载到本地保存目录。
    /// </summary>
    public partial class WebReceivePage : Page
    {
        public WebReceivePage()
        {
            InitializeComponent();
            // The default save folder comes from settings; BtnChooseDir_Click only changes
            // _saveDir for this page instance.
            _saveDir = SettingsHelper.GetTransferPath();
            TxtSaveDir.Text = _saveDir;
            // Binding once to the ObservableCollection lets ShowFiles update the list just by
            // clearing and adding items.
            FileList.ItemsSource = _items;
        }

        private readonly ObservableCollection<RecvItem> _items = new ObservableCollection<RecvItem>();
        /// <summary>
        /// Set by StartDirectAsync only when the link needs verification; BtnDoVerify_Click does
        /// nothing while it is empty.
        /// </summary>
        private string _directToken = ""; // 需要验证的直链
        private string _saveDir;
        /// <summary>
        /// Blocks overlapping DownloadMany runs; a second download click while one is running is
        /// ignored without a message.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Pairs a downloadable WebFile with the text shown for it in FileList.
        /// </summary>
        private class RecvItem
        {
            public WebFile File = new WebFile();
            public string Display { get; set; } = "";
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.GoBack();
        }

        private void BtnChooseDir_Click(object sender, RoutedEventArgs e)
        {
            var d = new OpenFolderDialog { Title = "选择保存位置" };
            if (d.ShowDialog() == true)
            {
                _saveDir = d.FolderName;
                TxtSaveDir.Text = _saveDir;
            }
        }

        // ---------- 领取 ----------
        private async void BtnClaim_Click(object sender, RoutedEventArgs e)
        {
            // A null Text becomes an empty string, so the whitespace check below also covers it.
            var q = TxtQuery.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(q)) { MessageBox.Show("请输入手机号、邮箱、授权码或直链。", "提示"); return; }

            // Direct links leave here before the claim path, and StartDirectAsync disables and
            // re-enables the button itself.
            if (WebTransferService.IsDirectLink(q))
            {
                var token = WebTransferService.ExtractToken(q);
                if (string.IsNullOrEmpty(token)) { MessageBox.Show("直链格式不正确。", "提示"); return; }
                await StartDirectAsync(token);
                return;
            }
            // 非直链：按手机号 / 邮箱 / 授权码领取
            BtnClaim.IsEnabled = false;
            try
            {
                // The 30-second limit covers the whole claim; a timeout surfaces as an exception
                // and lands in the catch below.
                using var cs = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
                // The service call runs on a worker thread, and after the await the handler
                // resumes on the UI thread, so ShowFiles can touch controls.
                var result = await Task.Run(() => WebTransferService.ClaimAsync(q, cs.Token));
                ShowFiles(result);
            }
            catch (Exception ex) { MessageBox.Show("领取失败：" + ex.Message, "提示"); }
            finally { BtnClaim.IsEnabled = true; }
        }

        /// <summary>直链：探测分享状态 → 无需验证时直接领取，否则显示所需的验证框。</summary>
        private async Task StartDirectAsync(string token)
        {
            BtnClaim.IsEnabled = false;
            // Hides any verification panel left from an earlier link, so stale boxes do not stay
            // on screen while probing.
            PanelVerify.Visibility = Visibility.Collapsed;
            try
            {
                using var cs = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
                var detail = await Task.Run(() => WebTransferService.ProbeDirectAsync(token, cs.Token));
                var state = detail.State;
                // Missing, expired, cancelled and queued shares each stop with their own message;
                // any other state goes on to the verification check.
                if (state == "missing") { MessageBox.Show("分享不存在，直链可能无效或已被删除。", "提示"); return; }
                if (state == "expired") { MessageBox.Show("该分享已过期，文件已被清理。", "提示"); return; }
                if (state == "cancelled") { MessageBox.Show("该分享已被发送方取消。", "提示"); return; }
                if (state == "queued") { MessageBox.Show("该分享仍在服务器排队，请稍后再试。", "提示"); return; }

                // When nothing is required, verifying with three empty values claims the share
                // straight away.
                if (detail.NeedCount == 0)
                {
                    using var cs2 = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
                    var result = await Task.Run(() => WebTransferService.VerifyDirectAsync(token, "", "", "", cs2.Token));
                    ShowFiles(result);
                    TrySpeak($"找到{result.Files.Count}个文件");
                    return;
                }

                _directToken = token;
                // 按需显示必填验证框
                EtVPhone.Visibility = detail.NeedPhone ? Visibility.Visible : Visibility.Collapsed;
                EtVEmail.Visibility = detail.NeedEmail ? Visibility.Visible : Visibility.Collapsed;
                EtVCode.Visibility = detail.NeedCode ? Visibility.Visible : Visibility.Collapsed;
                // Clears values typed for a previous link so they are not sent with this token.
                EtVPhone.Text = "";
                EtVEmail.Text = "";
                EtVCode.Text = "";
                // Exactly one requirement names that field; for example NeedCount 1 with neither
                // phone nor email needed asks for the 6-digit code. Two or more requirements get a
                // hint saying any one correct value is enough.
                TxtVerifyHint.Text = detail.NeedCount == 1
                    ? detail.NeedPhone ? "请输入发送方手机号后验证领取"
                    : detail.NeedEmail ? "请输入发送方邮箱后验证领取"
                    : "请输入6位授权码后验证领取"
                    : "请输入有效的验证信息（手机号 / 邮箱 / 授权码，任填一项正确即可）";
                PanelVerify.Visibility = Visibility.Visible;
                TrySpeak("该直链需要验证，请按提示填写");
            }
            catch (Exception ex) { MessageBox.Show("打开直链失败：" + ex.Message, "提示"); }
            finally { BtnClaim.IsEnabled = true; }
        }

        private async void BtnDoVerify_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_directToken)) return;
            BtnDoVerify.IsEnabled = false;
            try
            {
                using var cs = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
                // Text box values are copied into locals first because WPF controls may only be
                // read on the UI thread, not inside Task.Run.
                var token = _directToken;
                var phone = EtVPhone.Text;
                var email = EtVEmail.Text;
                var code = EtVCode.Text;
                var result = await Task.Run(() => WebTransferService.VerifyDirectAsync(token, phone, email, code, cs.Token));
                ShowFiles(result);
                // The panel is hidden only on success; after a failure it stays open with the
                // entries so the user can correct them.
                PanelVerify.Visibility = Visibility.Collapsed;
                TrySpeak($"验证通过，找到{result.Files.Count}个文件");
            }
            catch (Exception ex)
            {
                MessageBox.Show("验证失败：" + ex.Message + "，请核对后重新输入。", "提示");
            }
            finally { BtnDoVerify.IsEnabled = true; }
        }

        private void ShowFiles(ClaimResult result)
        {
            // Each claim replaces the list rather than adding to it.
            _items.Clear();
            foreach (var f in result.Files)
            {
                _items.Add(new RecvItem { File = f, Display = f.Name + "    " + LocalTransferHistory.FormatSize(f.Size) });
            }
            // Without a title the count is shown instead, for example "共 3 个文件" for three files.
            TxtShareTitle.Text = string.IsNullOrEmpty(result.Title) ? $"共 {result.Files.Count} 个文件" : result.Title;
            TxtShareTitle.Visibility = Visibility.Visible;
            if (result.Files.Count == 0)
            {
                MessageBox.Show("没有可下载的文件。", "提示");
            }
        }

        // ---------- 下载 ----------
        private async void BtnDownloadOne_Click(object sender, RoutedEventArgs e)
        {
            if (FileList.SelectedItem is not RecvItem it) { MessageBox.Show("请先选中一个文件。", "提示"); return; }
            await DownloadMany(new[] { it });
        }

        private async void BtnDownloadAll_Click(object sender, RoutedEventArgs e)
        {
            if (_items.Count == 0) { MessageBox.Show("请先领取文件。", "提示"); return; }
            // A snapshot is passed so a new claim that clears _items during a download cannot
            // change the list being iterated.
            await DownloadMany(_items.ToList());
        }

        private async Task DownloadMany(IList<RecvItem> targets)
        {
            if (_busy) return;
            _busy = true;
            ProgressBar.Visibility = Visibility.Visible;
            TxtProgress.Visibility = Visibility.Visible;
            var ok = 0;

            try
            {
                for (var i = 0; i < targets.Count; i++)
                {
                    var f = targets[i].File;
                    // A per-iteration copy for the progress callback, so it reports this file's
                    // position.
                    var idx = i;
                    SetProg(0, $"正在下载 {idx + 1}/{targets.Count}：{f.Name}");
                    // Each file gets its own two-hour limit.
                    using var cs = new System.Threading.CancellationTokenSource(TimeSpan.FromHours(2));
                    await Task.Run(() => WebTransferService.DownloadAsync(f.Url, _saveDir, f.Name,
                        (done, total, speed) => Dispatcher.Invoke(() =>
                        {
                            // For example 512 of 2048 bytes gives 25; an unknown total of 0 shows
                            // 0 instead of dividing by zero.
                            var pct = total > 0 ? (int)(done * 100 / total) : 0;
                            SetProg(pct, $"正在下载 {idx + 1}/{targets.Count}：{f.Name}  {pct}%\u3000{WebTransferService.FormatSpeed(speed)}/s");
                        }), cs.Token));
                    // An exception in any file stops the loop, so later files are skipped and the
                    // completion message is never shown.
                    ok++;
                }
                // Reached only when every file succeeded, so ok equals targets.Count here.
                SetProg(100, $"下载完成，共 {ok} 个文件，保存在：{_saveDir}");
                TrySpeak("下载完成");
                if (MessageBox.Show($"下载完成，共 {ok} 个文件。是否打开保存目录？", "完成", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = _saveDir, UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show("下载失败：" + ex.Message, "提示"); }
            finally { _busy = false; ProgressBar.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// Updates controls directly, so it must be called on the UI thread.
        /// </summary>
        private void SetProg(int pct, string text)
        {
            ProgressBar.Value = pct;
            TxtProgress.Text = text;
        }

        /// <summary>全局悬浮提示</summary>
        private static void Toast(string msg)
        {
            // Any exception from the toast window is swallowed, so a failed notification never
            // interrupts the caller.
            try { ToastWindow.Show(msg); } catch { }
        }
        /// <summary>语音播报</summary>
        private static void TrySpeak(string msg) { try { SpeechHelper.Speak(msg); } catch { } }
    }
}
