/*
 * Shows one market plugin's details and lets the user download and install it. The constructor
 * stores the plugin and fills every display field once through BindData, putting placeholder text
 * in place of blank values. The install handler downloads to a temp folder on a worker thread and
 * sends progress back to the UI through the Dispatcher. It then passes the downloaded path to
 * PluginManager.Instance.InstallPlugin, also off the UI thread. The install button stays disabled
 * and the progress bar visible until the finally block restores them, whatever the outcome.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TeltaVel.Windows.Helpers;
using TeltaVel.Windows.Services;

namespace TeltaVel.Windows.Pages
{
    /// <summary>插件详情页。</summary>
    public partial class PluginDetailPage : Page
    {
        private readonly PluginMarketService.MarketPlugin _plugin;

        public PluginDetailPage(PluginMarketService.MarketPlugin plugin)
        {
            InitializeComponent();
            // A null argument becomes an empty MarketPlugin, so BindData and the install handler
            // can read properties without null checks.
            _plugin = plugin ?? new PluginMarketService.MarketPlugin();
            BindData();
        }

        private void BindData()
        {
            var p = _plugin;
            TxtName.Text = string.IsNullOrWhiteSpace(p.Name) ? "未知插件" : p.Name;
            BadgeOfficial.Visibility = p.Official ? Visibility.Visible : Visibility.Collapsed;
            TxtVersion.Text = "版本 " + (string.IsNullOrWhiteSpace(p.Version) ? "1.0.0" : p.Version);
            // A blank type is shown as LXP. Any other type is upper-cased for display, so "lua"
            // becomes "LUA".
            string ty = string.IsNullOrWhiteSpace(p.Type) ? "LXP" : p.Type;
            TxtType.Text = ty.ToUpperInvariant();
            TxtCategory.Text = "分类：" + (string.IsNullOrWhiteSpace(p.Category) ? "其他" : p.Category);
            TxtAuthor.Text = "作者：" + (string.IsNullOrWhiteSpace(p.Author) ? "未知" : p.Author);
            TxtDesc.Text = string.IsNullOrWhiteSpace(p.Description) ? "暂无描述" : p.Description;
            TxtReleaseNotes.Text = string.IsNullOrWhiteSpace(p.ReleaseNotes) ? "暂无更新日志" : p.ReleaseNotes;
            // Only a positive size is formatted. Zero or a negative value shows as unknown.
            TxtFileSize.Text = "文件大小：" + (p.FileSize > 0 ? LocalTransferHistory.FormatSize(p.FileSize) : "未知");
            TxtDownloadCount.Text = p.DownloadCount > 0 ? "下载次数：" + FormatCount(p.DownloadCount) : "下载次数：暂无数据";
            TxtMinVersion.Text = "最低乐享工具箱版本：" + (string.IsNullOrWhiteSpace(p.MinAppVersion) ? "1.0.0" : p.MinAppVersion);
            // This reads the raw Type, not the LXP fallback, so a blank type counts as non-script.
            // Lower-casing lets "JS" or "Lua" match. Script types get the "download and enable"
            // label and all others get "download and install".
            string low = (p.Type ?? "").ToLowerInvariant();
            bool isScript = low == "lua" || low == "javascript" || low == "js";
            BtnInstall.Content = isScript ? "下载并启用" : "下载并安装";
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.GoBack();
        }

        private async void BtnInstall_Click(object sender, RoutedEventArgs e)
        {
            // Without a URL the handler returns before the button or progress bar is touched, so
            // the finally block never runs in this case.
            if (string.IsNullOrWhiteSpace(_plugin.DownloadUrl))
            {
                MessageBox.Show("该插件暂无下载链接。", "提示");
                return;
            }

            BtnInstall.IsEnabled = false;
            ProgressBar.Visibility = Visibility.Visible;
            TxtStatus.Text = "准备下载…";

            try
            {
                // All downloads go into a TeltaVelMarket subfolder of the system temp directory.
                string tmp = Path.Combine(Path.GetTempPath(), "TeltaVelMarket");
                // The 30-minute limit applies only to the download; the token is not passed to
                // InstallPlugin.
                using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30)))
                {
                    string path = await Task.Run(() =>
                        PluginMarketService.DownloadAsync(_plugin, tmp, pct =>
                        {
                            // The progress callback runs off the UI thread, so control updates
                            // must go through the Dispatcher. Invoke is synchronous, so the
                            // download waits for each UI update to finish.
                            Dispatcher.Invoke(() =>
                            {
                                ProgressBar.Value = pct;
                                TxtStatus.Text = $"正在下载 {pct}%";
                            });
                        }, cts.Token));

                    TxtStatus.Text = "正在安装/启用…";
                    // After each await the handler resumes on the UI thread, so the status and
                    // progress controls below are written directly.
                    bool ok = await Task.Run(() => PluginManager.Instance.InstallPlugin(path));
                    if (ok)
                    {
                        ProgressBar.Value = 100;
                        TxtStatus.Text = "完成，返回市场或主页即可看到该插件。";
                        TrySpeak("插件安装成功");
                        MessageBox.Show("插件安装成功，返回主页即可看到新插件。", "完成");
                        // The package is deleted only after a successful install, and any delete
                        // error is ignored. After a failed install the file stays in the temp
                        // folder.
                        try { File.Delete(path); } catch { }
                    }
                    else
                    {
                        TxtStatus.Text = "安装失败，安装包可能不适配电脑版。";
                        MessageBox.Show("插件安装失败，安装包可能不适配电脑版。", "提示");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception lands here, including cancellation when the 30-minute token fires.
                TxtStatus.Text = "失败：" + ex.Message;
                MessageBox.Show("下载安装失败：" + ex.Message, "提示");
            }
            finally
            {
                ProgressBar.Visibility = Visibility.Collapsed;
                BtnInstall.IsEnabled = true;
            }
        }

        private static string FormatCount(int count)
        {
            // Below 10000 the count is shown as is. From 10000 it uses 万 with one decimal (12345 →
            // 1.2万). From 100000000 it uses 亿 (250000000 → 2.5亿).
            if (count < 10000) return count.ToString();
            if (count < 100000000) return (count / 10000.0).ToString("0.0") + "万";
            return (count / 100000000.0).ToString("0.0") + "亿";
        }

        private static void TrySpeak(string msg)
        {
            // Speech errors are swallowed so that a speech failure cannot interrupt the success
            // path.
            try { SpeechHelper.Speak(msg); } catch { }
        }
    }
}
