/*
 * Hosts a borderless settings window in which a category list on the left shows one of several
 * stacked panels: general and transfer options, account and membership, agreement texts, plugins,
 * update checks and hotkey remapping. The constructor maps each category caption to its panel and
 * fills the controls from SettingsHelper. Picking a category shows only the matching panel, and
 * the account, plugin and shortcut panels reload their data at that point. Most handlers write
 * straight back through SettingsHelper, PluginManager, HotkeyManager or ApiClient and then refresh
 * what is shown. The hotkey panel keeps _currentGroup and the list selections across rebuilds. A
 * keystroke in that panel either binds at once or, while the shared HotkeyRecorder is recording,
 * is only recorded until it is confirmed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using TeltaVel.Windows.Helpers;
using TeltaVel.Windows.Models;
using TeltaVel.Windows.Services;
using Microsoft.Win32;

namespace TeltaVel.Windows
{
    public partial class TransferSettingsWindow : Window
    {
        // ---------------- 窗口拖动 ----------------
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// Sent together in TitleBar_MouseDown, these make Windows treat the click as a press on
        /// the caption bar, so the system's own move loop drags the window.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 2;

        // ---------------- 版本信息 ----------------
        private const string PcPackageName = "com.fenlalia.toolbox.pc";
        /// <summary>
        /// The version name and code are sent as query parameters on the update check, and the name
        /// is also shown and spoken in the update results.
        /// </summary>
        private const string PcVersionName = "0.0.5";
        private const int PcVersionCode = 4;

        /// <summary>
        /// Read only when the update prompt is built, as the first argument to
        /// UpdatePromptWindow.Create.
        /// </summary>
        private static readonly bool IsStoreEdition = false;

        // 修饰键位（与 RegisterHotKey 一致）
        private const int MOD_ALT = 1;
        /// <summary>
        /// The flag values are distinct bits and combine with |. For example, Ctrl+Shift gives 2|4
        /// = 6. BuildKeyDisplay tests each bit to rebuild the text.
        /// </summary>
        private const int MOD_CONTROL = 2;
        private const int MOD_SHIFT = 4;

        // 列表导航用的按键，不参与改键
        private static readonly HashSet<Key> NavigationKeys = new HashSet<Key>
        {
            Key.Up, Key.Down, Key.Left, Key.Right,
            Key.Tab, Key.Home, Key.End, Key.PageUp, Key.PageDown,
            Key.Escape, Key.Back, Key.Enter
        };

        /// <summary>
        /// Root folder for received files, read from settings at construction. After a folder is
        /// picked with Browse it always ends in a separator. UpdateStorageUsage measures this
        /// folder.
        /// </summary>
        private string _saveDir;
        /// <summary>
        /// The group whose items currently fill HotkeyList. RefreshHotkeyList reads its PluginId to
        /// select the same group again after rebuilding.
        /// </summary>
        private SoftwareHotkeyGroup _currentGroup;
        /// <summary>
        /// The keys must equal the Content text of the CategoryList items, because selection
        /// compares the caption string to these keys. A caption with no entry collapses every
        /// panel.
        /// </summary>
        private readonly Dictionary<string, StackPanel> _panels = new Dictionary<string, StackPanel>();
        /// <summary>
        /// Rebuilt on each RefreshHotkeyList and bound to SoftwareList as its items source.
        /// </summary>
        private List<SoftwareHotkeyGroup> _softwareGroups = new List<SoftwareHotkeyGroup>();

        public TransferSettingsWindow()
        {
            // Must run first: the named panels and controls used below are only assigned here.
            InitializeComponent();
            // Glass is applied once the window has loaded rather than in the constructor;
            // performance mode can skip it.
            Loaded += OnLoaded;

            _saveDir = SettingsHelper.GetTransferPath();

            // Each panel is registered under the exact caption text of its category item.
            _panels["通用"] = PanelGeneral;
            _panels["文件互传"] = PanelTransfer;
            _panels["语音"] = PanelVoice;
            _panels["远程控制"] = PanelRemote;
            _panels["插件"] = PanelPlugin;
            _panels["快捷键"] = PanelShortcut;
            _panels["关于"] = PanelAbout;
            _panels["会员与账号"] = PanelAccount;

            // Runs after the panel map is built. Setting the checkboxes here can raise their
            // change handlers, so those handlers must tolerate being called with the value that is
            // already saved.
            LoadSettings();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Uses the same flag that CbPerformanceMode_Changed saves, so a window opened later
            // follows the last choice.
            if (!SettingsHelper.IsPerformanceMode())
                GlassHelper.ApplyGlass(this);
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the left button starts a drag; other buttons get normal handling.
            if (e.ChangedButton != MouseButton.Left) return;
            // The mouse capture WPF took on the press is released first, so the system can start
            // its own move.
            ReleaseCapture();
            // A non-client left-button-down at the caption hit-test hands the drag to Windows,
            // which moves the window until the button is released.
            SendMessage(new WindowInteropHelper(this).Handle, WM_NCLBUTTONDOWN, HTCAPTION, IntPtr.Zero);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // ---------------- 分类切换 ----------------
        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection or an item that is not a ListBoxItem changes nothing.
            if (CategoryList.SelectedItem is not ListBoxItem item) return;

            // Null content becomes an empty string, which matches no key, so every panel is
            // collapsed.
            string category = item.Content?.ToString() ?? "";
            // At most one panel stays visible: the one whose key equals the caption.
            foreach (var pair in _panels)
                pair.Value.Visibility = pair.Key == category ? Visibility.Visible : Visibility.Collapsed;

            if (category == "会员与账号")
            {
                // Started without awaiting, so the panel appears at once and the async method
                // fills it in when the profile request returns.
                _ = RefreshAccountPanelAsync();
                return;
            }
            if (category == "插件")
            {
                // The plugin and shortcut lists are loaded only when their panel is opened, so
                // each visit shows the current state.
                RefreshPluginList();
                return;
            }
            if (category == "快捷键")
                RefreshHotkeyList();
        }

        /// <summary>
        /// Lets callers open the window at a given category. Setting SelectedItem raises
        /// CategoryList_SelectionChanged, which switches the panel and runs any refresh. A caption
        /// that matches no item leaves the selection as it is.
        /// </summary>
        public void SelectPanel(string category)
        {
            foreach (ListBoxItem item in CategoryList.Items)
            {
                if (item.Content?.ToString() == category)
                {
                    CategoryList.SelectedItem = item;
                    return;
                }
            }
        }

        // ---------------- 通用 ----------------
        private void CbPerformanceMode_Changed(object sender, RoutedEventArgs e)
        {
            bool enabled = CbPerformanceMode.IsChecked == true;
            // The flag is saved first, so OnLoaded in windows opened later sees it; then glass is
            // removed from or applied to this window at once.
            SettingsHelper.SetPerformanceMode(enabled);
            if (enabled)
                GlassHelper.RemoveGlass(this);
            else
                GlassHelper.ApplyGlass(this);
        }

        private void LoadSettings()
        {
            // Each control is set from its stored value; the checkbox handlers see the same value
            // and return without acting.
            CbPerformanceMode.IsChecked = SettingsHelper.IsPerformanceMode();
            TxtDeviceName.Text = SettingsHelper.GetDeviceName();
            TxtSavePath.Text = _saveDir;
            CbSaveHistory.IsChecked = SettingsHelper.IsSaveHistoryEnabled();
            CbAnnounceFocus.IsChecked = FocusAnnouncerService.IsEnabled();
            // The storage figure is computed here and again after a new folder is chosen; it is
            // not recomputed while files arrive.
            UpdateStorageUsage();
        }

        // ---------------- 文件互传 ----------------
        private void TxtDeviceName_LostFocus(object sender, RoutedEventArgs e)
        {
            SettingsHelper.SetDeviceName(TxtDeviceName.Text);
            // Reads the name back after saving, so the box shows the stored value rather than the
            // raw typed text.
            TxtDeviceName.Text = SettingsHelper.GetDeviceName();
        }

        private void BtnBrowsePath_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "选择文件保存目录",
                InitialDirectory = _saveDir
            };
            // Cancelling the dialog leaves the current folder, setting and usage figure unchanged.
            if (dialog.ShowDialog() != true) return;

            _saveDir = dialog.FolderName;
            // Keeps the stored path ending in a separator. For example, C:\Recv becomes C:\Recv\,
            // and a path that already ends in one is kept as is.
            if (!_saveDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                _saveDir += Path.DirectorySeparatorChar;

            TxtSavePath.Text = _saveDir;
            // The folder is saved before the usage is recomputed for it.
            SettingsHelper.SetTransferPath(_saveDir);
            UpdateStorageUsage();
        }

        private void CbSaveHistory_Changed(object sender, RoutedEventArgs e)
        {
            SettingsHelper.SetSaveHistory(CbSaveHistory.IsChecked == true);
        }

        private void CbAnnounceFocus_Changed(object sender, RoutedEventArgs e)
        {
            bool enabled = CbAnnounceFocus.IsChecked == true;
            // 打开窗口时按保存的设置勾选，不重复设置也不播报
            if (enabled == FocusAnnouncerService.IsEnabled()) return;
            // Speech confirms only a real change, which the guard above ensures.
            FocusAnnouncerService.SetEnabled(enabled);
            SpeechHelper.Speak(enabled ? "已开启焦点快捷键播报" : "已关闭焦点快捷键播报");
        }

        private void UpdateStorageUsage()
        {
            try
            {
                // A missing folder shows a fixed message instead of 0 B.
                if (Directory.Exists(_saveDir))
                {
                    long size = GetDirectorySize(new DirectoryInfo(_saveDir));
                    TxtStorageUsage.Text = "已使用 " + FormatFileSize(size);
                }
                else
                {
                    TxtStorageUsage.Text = "目录不存在";
                }
            }
            catch
            {
                // Any exception from the existence check or the sizing shows a fixed message
                // instead of a size.
                TxtStorageUsage.Text = "无法计算";
            }
        }

        /// <summary>
        /// Adds up file lengths recursively. Each level catches its own exceptions and returns what
        /// it has counted so far. If listing subfolders fails after the files were counted, those
        /// files still count, so the total can be partial.
        /// </summary>
        private static long GetDirectorySize(DirectoryInfo dir)
        {
            long size = 0;
            try
            {
                // Sizes of the files directly in this folder.
                foreach (var file in dir.GetFiles())
                    size += file.Length;
                // Each subfolder adds its own total, which it guards itself, so one unreadable
                // subfolder does not lose its siblings.
                foreach (var sub in dir.GetDirectories())
                    size += GetDirectorySize(sub);
            }
            catch
            {
                // 无权限访问的目录跳过
            }
            return size;
        }

        /// <summary>
        /// Uses powers of 1024 with one decimal. For example, 1536 gives 1536/1024.0 = 1.5, shown
        /// as "1.5 KB", and 5,000,000 gives 4.77, shown as "4.8 MB". Anything under 1024 is shown
        /// as whole bytes.
        /// </summary>
        private static string FormatFileSize(long size)
        {
            if (size < 1024) return $"{size} B";
            if (size < 1024 * 1024) return $"{size / 1024.0:F1} KB";
            if (size < 1024L * 1024 * 1024) return $"{size / (1024.0 * 1024):F1} MB";
            // Every size from 1 GB upward stays in GB; for example, 2 TB shows as "2048.0 GB".
            return $"{size / (1024.0 * 1024 * 1024):F1} GB";
        }

        // ---------------- 关于 ----------------
        private void BtnFeedback_Click(object sender, RoutedEventArgs e)
        {
            // Feedback and the drift bottle need an account; EnsureLogin returns false if the user
            // declines or the login fails.
            if (!EnsureLogin()) return;
            new FeedbackWindow { Owner = this }.ShowDialog();
        }

        private void BtnDriftBottle_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureLogin()) return;
            new DriftBottleWindow { Owner = this }.ShowDialog();
        }

        private void BtnSponsor_Click(object sender, RoutedEventArgs e)
        {
            // Sponsoring is available without logging in.
            new SponsorWindow { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Returns true at once if a token is stored. Otherwise it asks, opens a modal LoginWindow
        /// on Yes and returns its LoginSuccess. Answering No, or a failed login, returns false so
        /// the caller drops the action.
        /// </summary>
        private bool EnsureLogin()
        {
            if (!string.IsNullOrEmpty(SettingsHelper.GetUserToken())) return true;

            if (MessageBox.Show("此功能需要登录，是否现在登录？", "需要登录",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                var login = new LoginWindow { Owner = this };
                login.ShowDialog();
                if (login.LoginSuccess) return true;
            }
            return false;
        }

        // ---------------- 会员与账号 ----------------
        private async Task RefreshAccountPanelAsync()
        {
            // With no token, the login prompt is shown without contacting the server.
            if (string.IsNullOrEmpty(SettingsHelper.GetUserToken()))
            {
                AccountLoginPrompt.Visibility = Visibility.Visible;
                AccountLoggedInPanel.Visibility = Visibility.Collapsed;
                return;
            }

            AccountLoginPrompt.Visibility = Visibility.Collapsed;
            // The logged-in panel appears before the request finishes, keeping the text it last
            // showed until new data arrives.
            AccountLoggedInPanel.Visibility = Visibility.Visible;

            string json = await ApiClient.GetAsync("/user/profile");
            // A null response leaves the panel as it is, without any message.
            if (json == null) return;

            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A missing code becomes -1, which matches neither branch below, so the display is
                // left untouched.
                int code = root.TryGetProperty("code", out var codeEl) ? codeEl.GetInt32() : -1;

                // A 401 means the stored token is no longer accepted. Both token and phone are
                // cleared, so other features such as EnsureLogin also treat the user as logged
                // out.
                if (code == 401)
                {
                    SettingsHelper.SetUserToken("");
                    SettingsHelper.SetUserPhone("");
                    AccountLoginPrompt.Visibility = Visibility.Visible;
                    AccountLoggedInPanel.Visibility = Visibility.Collapsed;
                    MessageBox.Show("登录已过期，请重新登录", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (code == 200 && root.TryGetProperty("data", out var data))
                {
                    // A missing or null field becomes an empty string.
                    string nickname = data.TryGetProperty("nickname", out var nickEl) ? nickEl.GetString() ?? "" : "";
                    string phone = data.TryGetProperty("phone", out var phoneEl) ? phoneEl.GetString() ?? "" : "";
                    // Membership counts only when is_member is the number 1; a missing field
                    // counts as non-member. A value that is not an integer throws into the catch
                    // below before any control changes.
                    bool isMember = data.TryGetProperty("is_member", out var memberEl) && memberEl.GetInt32() == 1;

                    if (!string.IsNullOrEmpty(nickname))
                    {
                        AccountNicknameText.Text = nickname;
                    }
                    else
                    {
                        // Without a server nickname, the locally saved one is used, and then a
                        // fixed default name.
                        string saved = SettingsHelper.GetSetting("nickname", "");
                        AccountNicknameText.Text = !string.IsNullOrEmpty(saved) ? saved : "乐享用户";
                    }

                    AccountPhoneText.Text = phone;
                    AccountMemberBadge.Text = isMember ? "✦ 尊享会员" : "非会员";
                    // Members get a gold badge and non-members a grey one (#999999).
                    AccountMemberBadge.Foreground = isMember
                        ? new SolidColorBrush(Colors.Gold)
                        : new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99));
                }
            }
            catch
            {
                // 返回内容无法解析时保持当前显示
            }
        }

        private void BtnAccountLogin_Click(object sender, RoutedEventArgs e)
        {
            var login = new LoginWindow { Owner = this };
            login.ShowDialog();
            // Refreshes only after a successful login; a cancelled login leaves the panel on the
            // prompt.
            if (login.LoginSuccess)
                _ = RefreshAccountPanelAsync();
        }

        private void BtnAccountMemberCenter_Click(object sender, RoutedEventArgs e)
        {
            new AccountWindow { Owner = this, InitialPanel = "member_center" }.ShowDialog();
            // Refreshes after the modal window closes, so any membership or profile changes made
            // there show here.
            _ = RefreshAccountPanelAsync();
        }

        private void BtnAccountPersonalInfo_Click(object sender, RoutedEventArgs e)
        {
            new AccountWindow { Owner = this, InitialPanel = "personal_info" }.ShowDialog();
            _ = RefreshAccountPanelAsync();
        }

        private void BtnAccountResetPassword_Click(object sender, RoutedEventArgs e)
        {
            new AccountWindow { Owner = this, InitialPanel = "reset_password" }.ShowDialog();
            _ = RefreshAccountPanelAsync();
        }

        private void BtnAccountLogout_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("确定要退出登录吗？", "确认",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Logout only clears the locally stored token and phone here; no request is sent to
            // the server.
            SettingsHelper.SetUserToken("");
            SettingsHelper.SetUserPhone("");
            AccountLoginPrompt.Visibility = Visibility.Visible;
            AccountLoggedInPanel.Visibility = Visibility.Collapsed;
        }

        // ---------------- 协议 ----------------
        private void BtnServiceAgreement_Click(object sender, RoutedEventArgs e)
        {
            // Each agreement button opens the same modal viewer with a fixed title and body text,
            // owned by this window.
            new AgreementViewWindow("服务协议", "为明确甲乙双方权利与义务，保障双方合法权益，用户在使用乐享盲人工作室旗下全部线上软件及网络服务前，请认真阅读本协议全部条款。您下载、安装、注册、登录、使用本工作室任意线上产品及服务，即视为已阅读、理解并自愿同意本协议全部条款。若不接受本协议内容，请立即停止使用所有相关产品与服务。\n\n第一条 协议主体\n甲方：乐享盲人工作室\n乙方：使用甲方线上软件及网络服务的全体个人用户\n甲方为个人开发者，仅提供线上软件应用与网络服务，不提供任何线下实体产品。\n\n第二条 服务范围\n甲方专注研发运营无障碍相关线上软件与配套网络服务，提供技术适配及工具类相关服务。\n甲方可根据版本迭代、运营调整、合规要求，对软件功能、服务规则、免费及付费体系进行调整、升级、暂停或下线，无需单独通知用户。\n服务分为基础免费服务与付费增值服务，付费用户可享受对应高阶功能与专属权益。\n旗下部分服务支持乐享账号登录使用，未登录状态下可正常使用基础功能。\n\n第三条 账号使用规则\n乐享账号所有权归甲方所有，用户仅享有个人非商用使用权。\n禁止出租、出售、转借、共享、倒卖账号，因账号保管不当产生的一切损失由用户自行承担。\n用户可对相关程序进行反编译、反汇编操作；甲方原创核心内容，禁止拆解后在公开平台二次发布、传播，禁止恶意诋毁、抹黑甲方。服务内转载引用的第三方内容，不受上述发布限制。\n禁止利用相关服务从事违法违规、散播不良信息、骚扰开发者、恶意造谣等违规行为。\n出现违规行为，甲方有权限制功能、封禁账号、终止服务，已支付费用不予退还。\n\n第四条 付费约定\n会员、权限解锁、增值特权等所有线上付费项目均为虚拟数字服务，一经购买激活，一律不予退款，无任何例外。\n付费权益仅限本人单账号使用，严禁多人共用、倒卖分销，违规将直接封禁账号、终止服务。\n未满十八周岁未成年人禁止任何充值付费行为，后续将上线实名认证机制，管控未成年人消费行为。\n因用户更换设备、卸载软件、重置系统、修改运行环境、个人误操作等自身原因导致权益丢失、功能失效的，甲方不负责无偿恢复，不提供退款与补偿。\n\n第五条 隐私与信息保护\n甲方遵守个人信息保护相关法律法规，仅收集服务运行必要的基础设备信息与运行日志，用于功能适配、故障修复、安全风控与服务优化。\n甲方不会私自向第三方出售、泄露用户隐私数据。\n用户主动向第三方泄露信息、自行授权应用获取隐私所造成的损失，由用户自行承担，甲方概不负责。\n甲方将在隐私政策中明确区分原创内容与第三方转载内容，清晰公示内容来源。\n\n第六条 免责条款\n甲方软件与服务仅作为无障碍技术辅助工具使用，不具备医疗、金融、法律专业效力，用户自主操作产生的所有后果自行承担。\n因不可抗力、网络故障、服务器维护、政策监管、系统权限限制等非甲方可控因素造成服务中断、功能异常的，甲方无需承担违约责任。\n用户私自刷机、修改系统底层、安装非官方改版程序造成设备故障、数据丢失、账号异常的，责任全部由用户自行承担。\n服务内第三方链接与第三方资源由第三方独立运营，甲方不承担相关安全及内容连带责任。\n\n第七条 协议修改与服务终止\n甲方可依据法律法规及运营情况修订本协议，修订后以官方公告形式公示，用户继续使用服务即视为接受新版协议。\n用户可随时主动停止使用服务、注销账号，自主终止双方服务关系。\n用户存在严重侵权、违规、违法行为的，甲方可单方面永久终止服务，无需提前通知。\n\n第八条 知识产权\n甲方原创的软件源码、文案设计、功能模块、原创资源，均受著作权及知识产权法律保护。\n未经甲方书面授权，任何主体不得擅自盗用、复刻、篡改、二次打包、公开发布甲方原创内容，甲方保留全部合法追责权利。\n\n第九条 联系方式与争议解决\n服务使用过程中产生咨询或争议，可通过官方邮箱协商沟通：contact@studio.example\n双方协商无法达成一致的，任意一方均可向河南省商丘市人民法院提起诉讼。\n\n第十条 其他约定\n本协议自用户首次使用甲方任意线上产品及服务之日起正式生效。\n本协议未尽事宜，甲方发布的补充规则、用户须知、隐私政策等官方公告，与本协议具有同等法律效力。\n本协议任一条款被依法认定无效，不影响其余条款的法律效力与执行。\n本协议最终解释权归乐享盲人工作室所有。") { Owner = this }.ShowDialog();
        }

        private void BtnPrivacyPolicy_Click(object sender, RoutedEventArgs e)
        {
            new AgreementViewWindow("隐私政策", "乐享盲人工作室隐私政策\n前言\n本隐私政策适用于乐享盲人工作室旗下所有线上软件及网络虚拟产品与服务。我方为个人开发者，始终尊重并严格保护每一位用户的个人隐私与数据安全。\n用户在使用我方相关产品与服务前，请认真阅读本隐私政策。您安装、打开、使用我方产品，即代表您已知晓、理解并同意本隐私政策全部内容。若您不认可本政策任意内容，请立即停止使用我方所有产品及服务。\n\n第一条 信息收集原则\n我方遵循最小必要、主动授权原则，所有权限与信息收集，均会在使用前向用户明文弹窗提示，用户不同意授权则绝不收集对应信息。\n线下咨询、资源代办、物品代购、第三方平台交易等相关场景，我方不会主动收集、留存用户任何个人隐私信息。\n我方绝大部分数据与权限处理均在用户设备本地完成，无强制后台上传用户数据至服务器的行为，不私自分析、统计用户使用行为数据。\n旗下所有产品无任何广告植入，不集成、不使用任何广告SDK，不会为广告用途收集用户信息。\n后续产品新增功能如需新增权限，仍严格遵守先提示、再授权，未授权不收集的核心原则。\n\n第二条 产品当前收集的权限与信息范围\n我方旗下线上虚拟产品，根据不同功能模块，仅在用户主动授权后收集对应权限：\n乐享桌面：悬浮窗权限、设置为默认桌面权限\n文件快传：设备存储权限、附近设备访问权限\n应用活动：读取设备已安装应用列表权限\n识别与避障：相机使用权限\n乐享读屏：无障碍服务权限\n赞助及机器码获取场景：经用户主动同意后，可收集安卓ID、手机设备型号、设备序列号、IMEI设备识别码\n\n第三条 信息使用方式\n所有已授权获取的权限与设备信息，仅用于对应功能正常运行，仅在用户设备本地进行运算与处理。\n仅识别与避障及后续部分新增功能，因需调用第三方API接口，会将必要的功能请求数据传输至对应接口服务商，不会向任何第三方主动共享、出售、泄露用户个人隐私信息。\n收集的设备识别类信息，仅用于用户身份核验、赞助权益绑定、设备有效性校验，不作其他任何用途。\n我方不会利用已获取信息开展用户画像搭建、行为追踪、精准推送等无关行为。\n\n第四条 信息共享、转让与公开披露\n除用户主动授权调用第三方API接口产生的必要数据传输外，我方不会向任何第三方共享、转让、出售用户个人隐私信息。\n不会在未经用户许可的前提下，公开展示、披露任何用户个人数据。\n如遇法律法规、司法机关法定要求需提供相关信息时，我方将按照法定程序配合执行。\n\n第五条 本地数据存储与安全保护\n绝大多数用户权限数据、功能运行数据均留存于用户设备本地，我方无云端自动上传、永久备份用户隐私数据的机制。\n我方采取合理的基础安全防护措施，保护用户本地运行数据不被非法窃取、泄露、篡改。\n用户可随时在手机系统设置中，手动关闭已授予我方的各项权限，权限关闭后我方即刻停止对应信息的获取与使用。\n\n第六条 未成年人隐私保护\n我方严格遵守未成年人个人信息保护相关法律法规，未满18周岁未成年人禁止进行任何付费、赞助相关操作。\n我方不会主动诱导未成年人授权敏感权限、提交个人隐私信息，若发现未成年人私自提交隐私信息，将第一时间进行清理保护。\n\n第七条 用户权利\n用户拥有自主选择权，可自由选择是否授予各项应用权限，可随时在系统设置中关闭、撤回已授权权限。\n用户有权要求我方停止非必要的信息收集行为。\n用户可通过官方联系渠道，咨询隐私相关问题、提出相关建议。\n\n第八条 政策更新\n我方有权根据产品功能迭代、法律法规更新，适时修订本隐私政策。政策修订后将通过产品内公告进行公示，用户继续使用我方产品及服务，即视为自动接受更新后的隐私政策。\n\n第九条 联系方式\n如您对本隐私政策、个人信息收集使用有任何疑问、异议或相关诉求，可通过官方邮箱联系我方进行沟通：\n联系邮箱：contact@studio.example\n\n第十条 其他\n本隐私政策仅适用于乐享盲人工作室旗下全部线上虚拟产品与网络服务。\n本隐私政策最终解释权归乐享盲人工作室所有。") { Owner = this }.ShowDialog();
        }

        private void BtnMemberAgreement_Click(object sender, RoutedEventArgs e)
        {
            new AgreementViewWindow("会员协议", "乐享盲人工作室会员服务协议\n\n一、协议总则\n本会员服务协议，仅适用于乐享盲人工作室旗下线上虚拟产品乐享工具箱的会员相关服务。\n本协议用于规范用户开通、使用会员及积分相关全部行为，所有用户在办理、使用会员服务前，需认真阅读本协议。用户通过官方渠道办理开通会员，即代表已阅读、理解并自愿同意遵守本协议全部条款。若不认可本协议任意内容，请立即停止办理及使用会员服务。\n\n二、会员类型适用范围\n目前开放的会员类型为：周卡、月卡、季卡、年卡。\n会员权益、积分体系仅在乐享工具箱内生效，现阶段不适用工作室其他任意产品与服务。\n本应用暂未开通线上自助支付通道，无自动续费、连续包月相关功能，所有会员均需用户联系开发者线下人工办理开通。\n\n三、充值积分规则\n积分统一换算比例：1元 = 100积分，开通对应会员档位，即可按照该标准自动发放等额积分。\n积分主要用途：后续工具箱上线识别类、生成类工具，调用第三方API接口时，消耗对应积分使用；基础常规功能使用，仅需开通会员即可，无需消耗积分。\n积分补充方式：除开通会员获取积分外，用户可主动联系开发者进行手动积分充值，充值依旧遵循1元=100积分的统一比例。\n积分永久保留，不受会员到期影响，会员过期后积分仍可正常留存、正常使用。\n\n四、会员权益说明\n开通会员期间，用户可免费使用学习园地功能，会员到期后将自动收回该功能使用权限。\n开通月卡、季卡、年卡档位会员，每月可享受对应积分赠送福利；仅开通周卡短期档位，不享有月度积分赠送权益。\n后续版本更新中，工作室会根据产品发展，持续新增、扩充会员专属权益，新增权益同样受本协议约束。\n\n五、账号登录与使用规则\n会员账号支持手机、平板多设备登录使用，暂不开放其他设备类型的登录权限。\n禁止私自将会员账号外借、共享、转赠、倒卖给他人使用，后期版本会逐步上线账号使用限制相关机制，规范账号使用行为。\n\n六、退款相关规则\n所有会员一经开通、积分一经充值到账，全程无任何特殊情况，一律不予退款。\n无论用户自身原因、主观意愿变更、功能使用不习惯等各类情形，均不受理退款申请，请用户办理开通前谨慎考虑。\n\n七、违规行为与处理机制\n用户若出现账号外借、账号共享、倒卖账号、破解程序、篡改程序、恶意传播、恶意滥用接口等违规行为，我方将按照阶梯式规则进行处理：\n首次违规：进行官方善意警告提醒；\n二次违规：扣除部分已有积分；\n多次违规：清空账号全部积分；\n屡教不改、情节严重：直接封禁账号，取消全部会员权益及账号使用资格。\n\n八、协议修订\n我方有权根据产品功能更新、运营需求及相关法规要求，适时修订本会员服务协议。协议修订后将通过产品内公告进行公示，用户后续继续使用会员及积分相关服务，即视为默认接受修订后的最新协议内容。\n\n九、联系方式\n在会员开通、积分使用、协议规则方面有任何疑问与异议，均可通过官方邮箱联系沟通：\ncontact@studio.example\n\n十、其他\n本会员服务协议，仅针对乐享工具箱会员及积分相关服务有效。\n本协议最终解释权归乐享盲人工作室所有。") { Owner = this }.ShowDialog();
        }

        // ---------------- 插件 ----------------
        private void RefreshPluginList()
        {
            // The plugin list is rebound to the manager's current list, and the empty hint shows
            // only when that list has no entries.
            List<PluginInfo> plugins = PluginManager.Instance.GetAllPlugins();
            PluginList.ItemsSource = plugins;
            PluginEmptyHint.Visibility = plugins.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnRefreshPlugins_Click(object sender, RoutedEventArgs e)
        {
            RefreshPluginList();
            // A toast confirms the manual refresh, because the list may look unchanged.
            ToastWindow.Show("插件列表已刷新");
        }

        private async void BtnImportPlugin_Click(object sender, RoutedEventArgs e)
        {
            // Three outcomes are handled: null is treated as not logged in, false as a non-member
            // and true as a member.
            bool? isMember = await ApiClient.IsLoggedInMemberAsync();

            // 未登录：先引导登录
            if (isMember == null)
            {
                if (MessageBox.Show("导入外部插件需登录会员身份。\n\n是否现在登录？", "需要会员",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

                var login = new LoginWindow { Owner = this };
                login.ShowDialog();
                if (!login.LoginSuccess) return;

                // Membership is checked again with the new login before going on.
                isMember = await ApiClient.IsLoggedInMemberAsync();
            }

            // Only an explicit false stops the import here.
            if (isMember == false)
            {
                SpeechHelper.Speak("导入外部插件需要会员身份，暂不支持非会员导入");
                MessageBox.Show("导入外部插件需要会员身份。\n\n乐享系官方插件可从「插件市场」安装；第三方外部插件仅会员可导入。", "需要会员",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "选择插件包 (zip / lxp)",
                Filter = "插件包 (*.zip;*.lxp)|*.zip;*.lxp|所有文件 (*.*)|*.*"
            };
            // The picker is modal to this window; cancelling ends the import.
            if (dialog.ShowDialog(this) != true) return;

            string path = dialog.FileName;
            // The button stays disabled while InstallPlugin runs, so a second import cannot start
            // at the same time.
            BtnImportPlugin.IsEnabled = false;
            ToastWindow.Show("正在导入插件...");

            // The install runs on a thread-pool thread so the window stays responsive; the await
            // resumes on the UI thread before any control is touched.
            bool success = await Task.Run(() => PluginManager.Instance.InstallPlugin(path));
            BtnImportPlugin.IsEnabled = true;

            if (success)
            {
                SpeechHelper.Speak("插件导入成功");
                ToastWindow.Show("插件导入成功");
                // The list is reloaded so the new plugin appears.
                RefreshPluginList();
            }
            else
            {
                MessageBox.Show("插件导入失败：请确认所选文件是有效的插件包（含 plugin.json）。", "导入插件",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnShowPluginDetail_Click(object sender, RoutedEventArgs e)
        {
            // The plugin id comes from the button's Tag; if that is not a string, it falls back to
            // the sender's Uid.
            string pluginId = (sender as Button)?.Tag as string ?? (sender as FrameworkElement)?.Uid;
            if (string.IsNullOrEmpty(pluginId)) return;

            PluginInfo plugin = PluginManager.Instance.GetPluginById(pluginId);
            // The plugin may have been removed since the list was built, so the id is looked up
            // again.
            if (plugin == null)
            {
                MessageBox.Show("插件不存在或已被移除。", "插件详情", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            new PluginDetailWindow(plugin) { Owner = this }.ShowDialog();
            // Reloads the list after the detail window closes, in case the plugin's state changed
            // there.
            RefreshPluginList();
        }

        private void BtnUninstallPlugin_Click(object sender, RoutedEventArgs e)
        {
            // Only a button whose Tag holds a string id can uninstall.
            if ((sender as Button)?.Tag is not string pluginId) return;

            if (MessageBox.Show("确定卸载该插件吗？插件目录将被删除。", "卸载插件",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The list is reloaded after uninstalling, so the removed entry disappears.
            PluginManager.Instance.UninstallPlugin(pluginId);
            ToastWindow.Show("插件已卸载");
            RefreshPluginList();
        }

        private void BtnShortcutPlugin_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is not string pluginId) return;

            // A desktop shortcut needs a native EXE path; an empty path shows a message and stops.
            if (string.IsNullOrEmpty(PluginManager.Instance.GetPluginExePath(pluginId)))
            {
                MessageBox.Show("该插件不是原生 EXE 插件，无法创建桌面快捷方式。", "创建快捷方式",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // CreateDesktopShortcut returns a bool, which picks the toast text.
            ToastWindow.Show(PluginManager.Instance.CreateDesktopShortcut(pluginId)
                ? "桌面快捷方式已创建"
                : "创建快捷方式失败，请稍后再试");
        }

        private void BtnPluginDoc_Click(object sender, RoutedEventArgs e)
        {
            new PluginDocWindow { Owner = this }.ShowDialog();
        }

        // ---------------- 检查更新 ----------------
        private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Stops any speech in progress so the status announcement is heard at once.
            SpeechHelper.Stop();
            SpeechHelper.Speak("正在检查更新，请稍候");
            ToastWindow.Show("正在检查更新...");

            // Sends the package name, version name and version code as query parameters.
            string json = await ApiClient.GetAsync(
                $"/app/check?package={PcPackageName}&version={PcVersionName}&version_code={PcVersionCode}");
            // A null response is treated as a network or server failure.
            if (json == null)
            {
                SpeechHelper.Speak("检查更新失败，请检查网络后重试");
                MessageBox.Show("检查更新失败。\n\n可能原因：网络不可用，或服务器暂不可达。\n请检查网络后重试。", "检查更新",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                using var doc = JsonDocument.Parse(json);
                // A missing data object, a missing has_update or a false has_update all count as
                // up to date. A has_update that is not a JSON boolean throws into the catch below.
                if (!doc.RootElement.TryGetProperty("data", out var data)
                    || !data.TryGetProperty("has_update", out var hasUpdate)
                    || !hasUpdate.GetBoolean())
                {
                    SpeechHelper.Speak("当前已是最新版本，版本号 " + PcVersionName);
                    MessageBox.Show("已是最新版本。\n\n当前版本：" + PcVersionName, "检查更新",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // A missing field becomes an empty string. An empty changelog shows a placeholder,
                // and an empty URL disables both download choices.
                string latestVersion = data.TryGetProperty("latest_version", out var verEl) ? verEl.GetString() : "";
                string changelog = data.TryGetProperty("changelog", out var logEl) ? logEl.GetString() : "";
                string downloadUrl = data.TryGetProperty("downloadUrl", out var urlEl) ? urlEl.GetString() : "";

                SpeechHelper.Speak("发现新版本 " + latestVersion + "，当前版本 " + PcVersionName);

                var prompt = UpdatePromptWindow.Create(IsStoreEdition,
                    $"新版本：{latestVersion}（当前 {PcVersionName}）",
                    string.IsNullOrEmpty(changelog) ? "暂无更新说明" : changelog);
                prompt.Owner = this;
                prompt.ShowDialog();

                // The choice made in the modal prompt; a value not listed here does nothing.
                switch (prompt.Choice)
                {
                    case UpdateChoice.Browser:
                        // The browser choice opens the download URL with the default handler.
                        if (!string.IsNullOrEmpty(downloadUrl))
                            OpenUrl(downloadUrl);
                        break;
                    case UpdateChoice.Direct:
                        // The direct choice waits while the installer downloads and starts.
                        if (!string.IsNullOrEmpty(downloadUrl))
                            await DownloadAndInstallAsync(downloadUrl);
                        break;
                    case UpdateChoice.Store:
                        // The ms-windows-store: protocol opens the Microsoft Store app.
                        OpenUrl("ms-windows-store://");
                        break;
                }
            }
            catch
            {
                SpeechHelper.Speak("解析更新信息失败，请稍后重试");
                MessageBox.Show("解析更新信息失败，请稍后重试。", "检查更新",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute must be true for a URL to open through its registered handler;
                // with the .NET default of false, a URL cannot be started as a process.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                ToastWindow.Show("无法打开浏览器");
            }
        }

        /// <summary>
        /// Downloads the whole installer into memory, writes it to a fixed name in the temp folder
        /// and starts it. A file left by an earlier download is overwritten.
        /// </summary>
        private static async Task DownloadAndInstallAsync(string url)
        {
            string tempFile = Path.Combine(Path.GetTempPath(), "FenlaliaToolboxPC_setup.exe");
            try
            {
                // A five-minute timeout covers the whole download.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(300) };
                ToastWindow.Show("正在下载更新，请稍候...");
                byte[] data = await client.GetByteArrayAsync(url);
                await File.WriteAllBytesAsync(tempFile, data);
                ToastWindow.Show("下载完成，开始安装");
                // Shell execute starts the installer as a normal program, so Windows can show its
                // elevation prompt if needed.
                Process.Start(new ProcessStartInfo(tempFile) { UseShellExecute = true });
            }
            catch
            {
                // A failure while downloading, writing or starting the file shows this one
                // message.
                ToastWindow.Show("下载失败，请改用浏览器更新");
            }
        }

        // ---------------- 快捷键 ----------------
        private void RefreshHotkeyList()
        {
            // The group and item ids are captured before rebuilding, because rebinding clears both
            // selections.
            string keepGroupId = _currentGroup?.PluginId;
            string keepItemId = (HotkeyList.SelectedItem as HotkeyItem)?.Id;

            _softwareGroups = BuildSoftwareGroups();
            // The source is cleared before it is set again, so the list rebuilds from the new
            // groups.
            SoftwareList.ItemsSource = null;
            SoftwareList.ItemsSource = _softwareGroups;

            if (_softwareGroups.Count > 0)
            {
                // Reselects the previous group by PluginId and otherwise falls back to the first
                // one. The main group's id is empty, so it is also restored through the fallback,
                // since it is always at index 0.
                SoftwareHotkeyGroup group = string.IsNullOrEmpty(keepGroupId)
                    ? null
                    : _softwareGroups.FirstOrDefault(x => x.PluginId == keepGroupId);
                // Setting the selection raises SoftwareList_SelectionChanged, which fills
                // HotkeyList before the search below.
                if (group != null)
                    SoftwareList.SelectedItem = group;
                else
                    SoftwareList.SelectedIndex = 0;
            }
            else
            {
                // With no groups, the hotkey list is emptied.
                HotkeyList.ItemsSource = null;
            }

            // 恢复之前选中的快捷键项
            if (keepItemId == null || HotkeyList.Items.Count == 0) return;
            // Matches by Id because the item objects may differ after the rebuild. Selecting one
            // can raise HotkeyList_SelectionChanged, which retargets the recorder while it is
            // recording.
            foreach (object obj in HotkeyList.Items)
            {
                if (obj is HotkeyItem item && item.Id == keepItemId)
                {
                    HotkeyList.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Builds the groups in this order: the main program's own items (empty PluginId), then one
        /// group per plugin id, then the scoped groups for external software. GroupBy keeps the
        /// order in which each plugin id first appears.
        /// </summary>
        private static List<SoftwareHotkeyGroup> BuildSoftwareGroups()
        {
            var groups = new List<SoftwareHotkeyGroup>
            {
                new SoftwareHotkeyGroup
                {
                    // An empty id marks the main program; RefreshHotkeyList relies on this group
                    // being first.
                    PluginId = "",
                    Name = "乐享工具箱",
                    SubText = "本体",
                    Items = HotkeyManager.Instance.Items.Where(i => i.PluginId.Length == 0).ToList()
                }
            };

            try
            {
                foreach (var pluginGroup in HotkeyManager.Instance.Items
                             .Where(i => i.PluginId.Length > 0)
                             .GroupBy(i => i.PluginId))
                {
                    // A plugin id with no known plugin uses the id as the name and an empty
                    // subtitle.
                    PluginInfo plugin = PluginManager.Instance.GetPluginById(pluginGroup.Key);
                    groups.Add(new SoftwareHotkeyGroup
                    {
                        PluginId = pluginGroup.Key,
                        Name = plugin?.Name ?? pluginGroup.Key,
                        SubText = plugin?.TypeLabel ?? "",
                        Items = pluginGroup.ToList()
                    });
                }
            }
            catch
            {
                // 插件信息读取失败时只显示本体
            }

            // 外部软件：Alt+空格 录制的作用域快捷键
            groups.AddRange(ScopedHotkeyService.Instance.GetGroupsForSettings());
            // The scoped groups are added outside the try, so they are listed even when plugin
            // lookup fails.
            return groups;
        }

        private void SoftwareList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SoftwareList.SelectedItem is not SoftwareHotkeyGroup group) return;

            // Set before rebinding, so a later refresh can restore this group.
            _currentGroup = group;
            // The title names the group whose shortcuts are listed below.
            ShortcutListTitle.Text = group.Name + " · 功能快捷键";
            HotkeyList.ItemsSource = null;
            // The list is cleared first, so the new group's items replace the old ones.
            HotkeyList.ItemsSource = group.Items;
        }

        private void HotkeyList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var recorder = HotkeyRecorder.Instance;
            // Outside recording, a selection change needs no action here.
            if (recorder.CurrentMode != HotkeyRecorder.Mode.Recording) return;

            // While recording, moving the selection points the recorder at the newly selected
            // item.
            if (HotkeyList.SelectedItem is HotkeyItem item)
                recorder.Retarget(item);
        }

        private void HotkeyList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys are handled only when an item is selected; otherwise the list handles them
            // normally.
            if (HotkeyList.SelectedItem is not HotkeyItem item) return;

            // With Alt held, WPF reports Key.System and puts the real key in SystemKey. For
            // example, Alt+F arrives as Key.System with SystemKey F.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            var recorder = HotkeyRecorder.Instance;

            // 录制中按 Esc 取消
            if (key == Key.Escape && recorder.CurrentMode == HotkeyRecorder.Mode.Recording)
            {
                // Marked handled so Escape does not also reach the list or the window.
                e.Handled = true;
                recorder.Cancel();
                // The list is rebuilt so it shows the cancelled state.
                RefreshHotkeyList();
                return;
            }

            // 导航键交给列表自身处理
            if (NavigationKeys.Contains(key)) return;

            // 单独按下修饰键时忽略
            if (key is Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt)
            {
                // A modifier pressed alone is swallowed, so the user can build a combination
                // without a warning toast.
                e.Handled = true;
                return;
            }

            // The navigation check runs before this point, so combinations built on navigation
            // keys, such as Ctrl+Up or Alt+Enter, are never bound here.
            bool alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

            if (!alt && !ctrl && !shift)
            {
                e.Handled = true;
                // A plain key without a modifier is refused with a hint and is not bound.
                ToastWindow.Show("改键需同时按下 Alt / Ctrl / Shift 加一个按键");
                return;
            }

            e.Handled = true;

            // The WPF key is converted to the Win32 virtual-key code stored on the item.
            int vk = KeyInterop.VirtualKeyFromKey(key);
            int modifiers = 0;
            if (alt) modifiers |= MOD_ALT;
            if (ctrl) modifiers |= MOD_CONTROL;
            // For example, Ctrl+Shift+K gives modifiers 2|4 = 6, vk 0x4B and the display
            // "Ctrl+Shift+K".
            if (shift) modifiers |= MOD_SHIFT;
            string display = BuildKeyDisplay(modifiers, vk);

            // 录制模式：只记录，待确认后生效
            if (recorder.CurrentMode == HotkeyRecorder.Mode.Recording)
            {
                // The recorder is pointed at the focused item, then the combination is stored. In
                // this branch nothing is saved to HotkeyManager.
                recorder.Retarget(item);
                recorder.Record(modifiers, vk, display);
                RefreshHotkeyList();
                try
                {
                    // Speech errors are ignored so they cannot stop the recording flow.
                    SpeechHelper.Speak("待改：" + display + "，再按 Alt 加空格确认，或按 Esc 取消");
                }
                catch
                {
                }
                return;
            }

            // CheckConflict returns a message when the combination clashes, and null otherwise.
            string conflict = HotkeyManager.Instance.CheckConflict(item, modifiers, vk, display);
            if (conflict != null)
            {
                ToastWindow.Show(conflict);
                try
                {
                    SpeechHelper.Speak(conflict);
                }
                catch
                {
                }
                // On a conflict, the item keeps its old binding.
                return;
            }

            // A new binding also enables the item, then the item is saved and the list rebuilt to
            // show it.
            item.Modifiers = modifiers;
            item.VirtualKey = vk;
            item.Display = display;
            item.Enabled = true;
            HotkeyManager.Instance.SaveItem(item);
            RefreshHotkeyList();
            ToastWindow.Show("已绑定：" + item.Name + " → " + display);
        }

        private void BtnModifyHotkey_Click(object sender, RoutedEventArgs e)
        {
            if (HotkeyList.SelectedItem is not HotkeyItem item) return;

            // Starts recording for this item; later keystrokes in HotkeyList_PreviewKeyDown take
            // the recording branch.
            HotkeyRecorder.Instance.Enter(item);
            try
            {
                SpeechHelper.Speak("请按下您需要的组合键，再按 Alt 加空格确认");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Public so a caller outside this window can commit the recorded combination and close the
        /// window in one step.
        /// </summary>
        public void CommitRecordingAndClose()
        {
            HotkeyRecorder.Instance.Commit();
            Close();
        }

        private void MenuToggleHotkey_Click(object sender, RoutedEventArgs e)
        {
            if (HotkeyList.SelectedItem is not HotkeyItem item) return;

            // Flips the enabled flag only and keeps the key binding, so enabling again restores
            // the same keys.
            item.Enabled = !item.Enabled;
            HotkeyManager.Instance.SaveItem(item);
            RefreshHotkeyList();
            ToastWindow.Show(item.Enabled ? "已启用 " + item.Name : "已禁用 " + item.Name);
        }

        private void BtnToggleHotkey_Click(object sender, RoutedEventArgs e)
        {
            // The toolbar button and the menu entry share one handler, both acting on the selected
            // item.
            MenuToggleHotkey_Click(sender, e);
        }

        private void MenuDeleteHotkey_Click(object sender, RoutedEventArgs e)
        {
            if (HotkeyList.SelectedItem is not HotkeyItem item) return;

            // Removes the binding but keeps the item: zero modifiers and key, disabled and shown
            // with a placeholder.
            item.Enabled = false;
            item.Modifiers = 0;
            item.VirtualKey = 0;
            item.Display = "（无）";
            HotkeyManager.Instance.SaveItem(item);
            RefreshHotkeyList();
            ToastWindow.Show("已删除 " + item.Name + " 的按键绑定");
        }

        private void BtnRestoreHotkeys_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("确定恢复全部快捷键为出厂默认映射吗？\n当前的自定义绑定将被清除。", "恢复默认",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Only runs after the user confirms; the list is then rebuilt from the restored items.
            HotkeyManager.Instance.RestoreDefaults();
            RefreshHotkeyList();
            ToastWindow.Show("已恢复默认快捷键");
        }

        /// <summary>
        /// Parts are always in the order Ctrl, Alt, Shift, whatever the bit order. For example,
        /// modifiers 7 with vk 0x41 gives "Ctrl+Alt+Shift+A".
        /// </summary>
        private static string BuildKeyDisplay(int modifiers, int vk)
        {
            var parts = new List<string>();
            if ((modifiers & MOD_CONTROL) != 0) parts.Add("Ctrl");
            if ((modifiers & MOD_ALT) != 0) parts.Add("Alt");
            if ((modifiers & MOD_SHIFT) != 0) parts.Add("Shift");
            parts.Add(VkToName(vk));
            return string.Join("+", parts);
        }

        private static string VkToName(int vk)
        {
            switch (vk)
            {
                // A few keys get fixed display names before the general lookup below.
                case 0x20: return "空格";
                case 0x09: return "Tab";
                case 0x0D: return "回车";
                case 0x1B: return "Esc";
                case 0x08: return "退格";
            }

            // F1 ~ F12
            if (vk >= 0x70 && vk <= 0x7B)
                return "F" + (vk - 0x6F);

            // F1–F12 were handled above: 0x70 − 0x6F = 1 gives F1, and 0x7B gives F12. Other codes
            // use the WPF Key name, for example 0x41 gives "A" and 0x31 gives "D1". A code with no
            // Key shows as VK followed by its hex value.
            Key key = KeyInterop.KeyFromVirtualKey(vk);
            return key != Key.None ? key.ToString() : $"VK{vk:X}";
        }
    }
}
