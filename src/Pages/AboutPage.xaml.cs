/*
 * Implements the About page: it shows the app's version label, goes back, and opens the agreement
 * and plugin-documentation dialogs. It also checks for updates. The update check sends the package
 * and version constants to an API endpoint and reads the JSON reply. If an update is offered, it
 * shows a prompt and then acts on the user's choice: open the download link, download and launch
 * the installer, or open the Windows Store.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TeltaVel.Windows.Helpers;

namespace TeltaVel.Windows.Pages
{
    public partial class AboutPage : Page
    {
        /// <summary>
        /// These three constants together form the query of the update check. The version name also
        /// appears in the page label and in the update prompt.
        /// </summary>
        private const string PackageName = "com.fenlalia.toolbox.pc";
        private const string AppVersionName = "0.0.5";
        private const int AppVersionCode = 5;
        /// <summary>
        /// Selects the label suffix and is passed to UpdatePromptWindow.Create.
        /// </summary>
        private static readonly bool IsStoreEdition;

        public AboutPage()
        {
            InitializeComponent();
            TxtVersion.Text = IsStoreEdition
                ? $"版本 {AppVersionName}（商店版）" : $"版本 {AppVersionName}（PC版）";
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // NavigationService is null when the page is not hosted in a navigation container, so
            // the click then does nothing.
            NavigationService?.GoBack();
        }

        private void BtnAgreement_Click(object sender, RoutedEventArgs e)
        {
            // A verbatim literal takes the source file's line endings, so CRLF is normalized to LF
            // before display. Setting Owner keeps the modal dialog tied to the window hosting this
            // page.
            new AgreementViewWindow("服务协议", @"为明确甲乙双方权利与义务，保障双方合法权益，用户在使用乐享盲人工作室旗下全部线上软件及网络服务前，请认真阅读本协议全部条款。您下载、安装、注册、登录、使用本工作室任意线上产品及服务，即视为已阅读、理解并自愿同意本协议全部条款。若不接受本协议内容，请立即停止使用所有相关产品与服务。

第一条 协议主体
甲方：乐享盲人工作室
乙方：使用甲方线上软件及网络服务的全体个人用户
甲方为个人开发者，仅提供线上软件应用与网络服务，不提供任何线下实体产品。

第二条 服务范围
甲方专注研发运营无障碍相关线上软件与配套网络服务，提供技术适配及工具类相关服务。
甲方可根据版本迭代、运营调整、合规要求，对软件功能、服务规则、免费及付费体系进行调整、升级、暂停或下线，无需单独通知用户。
服务分为基础免费服务与付费增值服务，付费用户可享受对应高阶功能与专属权益。
旗下部分服务支持乐享账号登录使用，未登录状态下可正常使用基础功能。

第三条 账号使用规则
乐享账号所有权归甲方所有，用户仅享有个人非商用使用权。
禁止出租、出售、转借、共享、倒卖账号，因账号保管不当产生的一切损失由用户自行承担。
用户可对相关程序进行反编译、反汇编操作；甲方原创核心内容，禁止拆解后在公开平台二次发布、传播，禁止恶意诋毁、抹黑甲方。服务内转载引用的第三方内容，不受上述发布限制。
禁止利用相关服务从事违法违规、散播不良信息、骚扰开发者、恶意造谣等违规行为。
出现违规行为，甲方有权限制功能、封禁账号、终止服务，已支付费用不予退还。

第四条 付费约定
会员、权限解锁、增值特权等所有线上付费项目均为虚拟数字服务，一经购买激活，一律不予退款，无任何例外。
付费权益仅限本人单账号使用，严禁多人共用、倒卖分销，违规将直接封禁账号、终止服务。
未满十八周岁未成年人禁止任何充值付费行为，后续将上线实名认证机制，管控未成年人消费行为。
因用户更换设备、卸载软件、重置系统、修改运行环境、个人误操作等自身原因导致权益丢失、功能失效的，甲方不负责无偿恢复，不提供退款与补偿。

第五条 隐私与信息保护
甲方遵守个人信息保护相关法律法规，仅收集服务运行必要的基础设备信息与运行日志，用于功能适配、故障修复、安全风控与服务优化。
甲方不会私自向第三方出售、泄露用户隐私数据。
用户主动向第三方泄露信息、自行授权应用获取隐私所造成的损失，由用户自行承担，甲方概不负责。
甲方将在隐私政策中明确区分原创内容与第三方转载内容，清晰公示内容来源。

第六条 免责条款
甲方软件与服务仅作为无障碍技术辅助工具使用，不具备医疗、金融、法律专业效力，用户自主操作产生的所有后果自行承担。
因不可抗力、网络故障、服务器维护、政策监管、系统权限限制等非甲方可控因素造成服务中断、功能异常的，甲方无需承担违约责任。
用户私自刷机、修改系统底层、安装非官方改版程序造成设备故障、数据丢失、账号异常的，责任全部由用户自行承担。
服务内第三方链接与第三方资源由第三方独立运营，甲方不承担相关安全及内容连带责任。

第七条 协议修改与服务终止
甲方可依据法律法规及运营情况修订本协议，修订后以官方公告形式公示，用户继续使用服务即视为接受新版协议。
用户可随时主动停止使用服务、注销账号，自主终止双方服务关系。
用户存在严重侵权、违规、违法行为的，甲方可单方面永久终止服务，无需提前通知。

第八条 知识产权
甲方原创的软件源码、文案设计、功能模块、原创资源，均受著作权及知识产权法律保护。
未经甲方书面授权，任何主体不得擅自盗用、复刻、篡改、二次打包、公开发布甲方原创内容，甲方保留全部合法追责权利。

第九条 联系方式与争议解决
服务使用过程中产生咨询或争议，可通过官方邮箱协商沟通：contact@studio.example
双方协商无法达成一致的，任意一方均可向河南省商丘市人民法院提起诉讼。

第十条 其他约定
本协议自用户首次使用甲方任意线上产品及服务之日起正式生效。
本协议未尽事宜，甲方发布的补充规则、用户须知、隐私政策等官方公告，与本协议具有同等法律效力。
本协议任一条款被依法认定无效，不影响其余条款的法律效力与执行。
本协议最终解释权归乐享盲人工作室所有。".Replace("\r\n", "\n"))
            { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // With the shown constants the path is
            // /app/check?package=com.fenlalia.toolbox.pc&version=0.0.5&version_code=5. A null
            // response is treated as a network failure.
            var response = await ApiClient.GetAsync(
                $"/app/check?package={PackageName}&version={AppVersionName}&version_code={AppVersionCode}");

            if (response == null)
            {
                ToastWindow.Show("检查更新失败，请检查网络或稍后再试");
                return;
            }

            // The catch also handles a non-boolean has_update or non-string fields, because
            // GetBoolean and GetString throw on the wrong JSON kind.
            try
            {
                using var doc = JsonDocument.Parse(response);

                // A missing data object, a missing has_update, or false all count as up to date.
                if (!doc.RootElement.TryGetProperty("data", out var data) ||
                    !data.TryGetProperty("has_update", out var hu) || !hu.GetBoolean())
                {
                    ToastWindow.Show("已是最新版本");
                    return;
                }

                // Absent fields become empty strings, while a JSON null makes GetString return
                // null. The string.IsNullOrEmpty checks below cover both cases.
                string latest = data.TryGetProperty("latest_version", out var lv) ? lv.GetString() : "";
                string changelog = data.TryGetProperty("changelog", out var cl) ? cl.GetString() : "";
                // Property lookup is case-sensitive, so this key must be camelCase exactly, unlike
                // the snake_case keys above.
                string downloadUrl = data.TryGetProperty("downloadUrl", out var du) ? du.GetString() : "";

                var prompt = UpdatePromptWindow.Create(IsStoreEdition,
                    $"新版本：{latest}（当前 {AppVersionName}）",
                    string.IsNullOrEmpty(changelog) ? "暂无更新说明" : changelog);
                prompt.Owner = Window.GetWindow(this);
                prompt.ShowDialog();

                // ShowDialog has returned by now, so Choice holds the final selection. Browser and
                // Direct do nothing without a URL, and any other choice falls through with no
                // action.
                switch (prompt.Choice)
                {
                    case UpdateChoice.Browser:
                        if (!string.IsNullOrEmpty(downloadUrl)) OpenInBrowser(downloadUrl);
                        break;
                    case UpdateChoice.Direct:
                        if (!string.IsNullOrEmpty(downloadUrl)) await DownloadAndRunAsync(downloadUrl);
                        break;
                    case UpdateChoice.Store:
                        OpenInBrowser("ms-windows-store://");
                        break;
                }
            }
            catch
            {
                ToastWindow.Show("解析更新信息失败");
            }
        }

        private void OpenInBrowser(string url)
        {
            try
            {
                // UseShellExecute lets the shell hand a URL or protocol URI to its registered
                // handler instead of treating it as an executable path.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                ToastWindow.Show("无法打开浏览器");
            }
        }

        private static async Task DownloadAndRunAsync(string url)
        {
            // The file name is fixed, so each download overwrites the previous installer.
            string tempFile = Path.Combine(Path.GetTempPath(), "FenlaliaToolboxPC_setup.exe");
            try
            {
                // The 300-second timeout covers the whole request, and the entire file is held in
                // memory before it is written.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(300) };
                ToastWindow.Show("正在下载更新，请稍候...");
                byte[] data = await client.GetByteArrayAsync(url);
                await File.WriteAllBytesAsync(tempFile, data);
                ToastWindow.Show("下载完成，开始安装");
                // The installer is only started, not awaited, so this method returns while it
                // runs.
                Process.Start(new ProcessStartInfo(tempFile) { UseShellExecute = true });
            }
            catch
            {
                ToastWindow.Show("下载失败，请改用浏览器更新");
            }
        }

        private void BtnPluginDoc_Click(object sender, RoutedEventArgs e)
        {
            new PluginDocWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        }
    }
}
