/*
 * Consent window that shows shortened summaries of two agreement texts and keeps its Agree button
 * disabled until both checkboxes are ticked. It reports the user's choice through Agreed. Agreeing
 * also stores acceptance through SettingsHelper, while disagreeing stores nothing. The two links
 * open AgreementViewWindow as a modal child holding the full text. The title bar drags the window
 * the same way AgreementViewWindow does, and callers read Agreed after the window closes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using TeltaVel.Windows.Helpers;

namespace TeltaVel.Windows
{
    public partial class AgreementWindow : Window
    {
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// Stays false unless the Agree button was clicked, so closing the window any other way
        /// counts as not agreeing.
        /// </summary>
        public bool Agreed { get; private set; }

        public AgreementWindow()
        {
            InitializeComponent();

            // GetSummary cuts each full text down to roughly its first 300 characters. The full
            // text shown by the links below is a separate copy of the same literal, so an edit
            // must go into both places to keep the summary and the full view in step.
            TxtPrivacySummary.Text = GetSummary(@"fendano隐私政策
前言
本隐私政策适用于fendano旗下所有线上软件及网络虚拟产品与服务。我方为个人开发者，始终尊重并严格保护每一位用户的个人隐私与数据安全。
用户在使用我方相关产品与服务前，请认真阅读本隐私政策。您安装、打开、使用我方产品，即代表您已知晓、理解并同意本隐私政策全部内容。若您不认可本政策任意内容，请立即停止使用我方所有产品及服务。

第一条 信息收集原则
我方遵循最小必要、主动授权原则，所有权限与信息收集，均会在使用前向用户明文弹窗提示，用户不同意授权则绝不收集对应信息。
线下咨询、资源代办、物品代购、第三方平台交易等相关场景，我方不会主动收集、留存用户任何个人隐私信息。
我方绝大部分数据与权限处理均在用户设备本地完成，无强制后台上传用户数据至服务器的行为，不私自分析、统计用户使用行为数据。
旗下所有产品无任何广告植入，不集成、不使用任何广告SDK，不会为广告用途收集用户信息。
后续产品新增功能如需新增权限，仍严格遵守先提示、再授权，未授权不收集的核心原则。

第二条 产品当前收集的权限与信息范围
我方旗下线上虚拟产品，根据不同功能模块，仅在用户主动授权后收集对应权限：
乐享桌面：悬浮窗权限、设置为默认桌面权限
文件快传：设备存储权限、附近设备访问权限
应用活动：读取设备已安装应用列表权限
识别与避障：相机使用权限
乐享读屏：无障碍服务权限
赞助及机器码获取场景：经用户主动同意后，可收集安卓ID、手机设备型号、设备序列号、IMEI设备识别码

第三条 信息使用方式
所有已授权获取的权限与设备信息，仅用于对应功能正常运行，仅在用户设备本地进行运算与处理。
仅识别与避障及后续部分新增功能，因需调用第三方API接口，会将必要的功能请求数据传输至对应接口服务商，不会向任何第三方主动共享、出售、泄露用户个人隐私信息。
收集的设备识别类信息，仅用于用户身份核验、赞助权益绑定、设备有效性校验，不作其他任何用途。
我方不会利用已获取信息开展用户画像搭建、行为追踪、精准推送等无关行为。

第四条 信息共享、转让与公开披露
除用户主动授权调用第三方API接口产生的必要数据传输外，我方不会向任何第三方共享、转让、出售用户个人隐私信息。
不会在未经用户许可的前提下，公开展示、披露任何用户个人数据。
如遇法律法规、司法机关法定要求需提供相关信息时，我方将按照法定程序配合执行。

第五条 本地数据存储与安全保护
绝大多数用户权限数据、功能运行数据均留存于用户设备本地，我方无云端自动上传、永久备份用户隐私数据的机制。
我方采取合理的基础安全防护措施，保护用户本地运行数据不被非法窃取、泄露、篡改。
用户可随时在手机系统设置中，手动关闭已授予我方的各项权限，权限关闭后我方即刻停止对应信息的获取与使用。

第六条 未成年人隐私保护
我方严格遵守未成年人个人信息保护相关法律法规，未满18周岁未成年人禁止进行任何付费、赞助相关操作。
我方不会主动诱导未成年人授权敏感权限、提交个人隐私信息，若发现未成年人私自提交隐私信息，将第一时间进行清理保护。

第七条 用户权利
用户拥有自主选择权，可自由选择是否授予各项应用权限，可随时在系统设置中关闭、撤回已授权权限。
用户有权要求我方停止非必要的信息收集行为。
用户可通过官方联系渠道，咨询隐私相关问题、提出相关建议。

第八条 政策更新
我方有权根据产品功能迭代、法律法规更新，适时修订本隐私政策。政策修订后将通过产品内公告进行公示，用户继续使用我方产品及服务，即视为自动接受更新后的隐私政策。

第九条 联系方式
如您对本隐私政策、个人信息收集使用有任何疑问、异议或相关诉求，可通过官方邮箱联系我方进行沟通：
联系邮箱：contact@studio.example

第十条 其他
本隐私政策仅适用于fendano旗下全部线上虚拟产品与网络服务。
本隐私政策最终解释权归fendano所有。");

            TxtMemberSummary.Text = GetSummary(@"fendano会员服务协议

一、协议总则
本会员服务协议，仅适用于fendano旗下线上虚拟产品乐享工具箱的会员相关服务。
本协议用于规范用户开通、使用会员及积分相关全部行为，所有用户在办理、使用会员服务前，需认真阅读本协议。用户通过官方渠道办理开通会员，即代表已阅读、理解并自愿同意遵守本协议全部条款。若不认可本协议任意内容，请立即停止办理及使用会员服务。

二、会员类型适用范围
目前开放的会员类型为：周卡、月卡、季卡、年卡。
会员权益、积分体系仅在乐享工具箱内生效，现阶段不适用工作室其他任意产品与服务。
本应用暂未开通线上自助支付通道，无自动续费、连续包月相关功能，所有会员均需用户联系开发者线下人工办理开通。

三、充值积分规则
积分统一换算比例：1元 = 100积分，开通对应会员档位，即可按照该标准自动发放等额积分。
积分主要用途：后续工具箱上线识别类、生成类工具，调用第三方API接口时，消耗对应积分使用；基础常规功能使用，仅需开通会员即可，无需消耗积分。
积分补充方式：除开通会员获取积分外，用户可主动联系开发者进行手动积分充值，充值依旧遵循1元=100积分的统一比例。
积分永久保留，不受会员到期影响，会员过期后积分仍可正常留存、正常使用。

四、会员权益说明
开通会员期间，用户可免费使用学习园地功能，会员到期后将自动收回该功能使用权限。
开通月卡、季卡、年卡档位会员，每月可享受对应积分赠送福利；仅开通周卡短期档位，不享有月度积分赠送权益。
后续版本更新中，工作室会根据产品发展，持续新增、扩充会员专属权益，新增权益同样受本协议约束。

五、账号登录与使用规则
会员账号支持手机、平板多设备登录使用，暂不开放其他设备类型的登录权限。
禁止私自将会员账号外借、共享、转赠、倒卖给他人使用，后期版本会逐步上线账号使用限制相关机制，规范账号使用行为。

六、退款相关规则
所有会员一经开通、积分一经充值到账，全程无任何特殊情况，一律不予退款。
无论用户自身原因、主观意愿变更、功能使用不习惯等各类情形，均不受理退款申请，请用户办理开通前谨慎考虑。

七、违规行为与处理机制
用户若出现账号外借、账号共享、倒卖账号、破解程序、篡改程序、恶意传播、恶意滥用接口等违规行为，我方将按照阶梯式规则进行处理：
首次违规：进行官方善意警告提醒；
二次违规：扣除部分已有积分；
多次违规：清空账号全部积分；
屡教不改、情节严重：直接封禁账号，取消全部会员权益及账号使用资格。

八、协议修订
我方有权根据产品功能更新、运营需求及相关法规要求，适时修订本会员服务协议。协议修订后将通过产品内公告进行公示，用户后续继续使用会员及积分相关服务，即视为默认接受修订后的最新协议内容。

九、联系方式
在会员开通、积分使用、协议规则方面有任何疑问与异议，均可通过官方邮箱联系沟通：
contact@studio.example

十、其他
本会员服务协议，仅针对乐享工具箱会员及积分相关服务有效。
本协议最终解释权归fendano所有。");
        }

        /// <summary>
        /// Builds the summary line by line, adding whole lines while the running count of
        /// characters added so far is under 300. No line is ever cut in half, so the result can run
        /// past 300 by up to one line, and newline characters are not counted. Example: lines of
        /// 120, 150 and 40 characters give counts of 120, 270 and 310. The third line is still
        /// added because 270 &lt; 300, and the loop stops before the fourth.
        /// </summary>
        private static string GetSummary(string fullText)
        {
            var lines = fullText.Split('\n');
            var summary = "";
            int charCount = 0;
            foreach (var line in lines)
            {
                // The check comes before the append, so the first line is always kept. An empty
                // input yields one empty line, which TrimEnd removes, leaving only the appended
                // hint.
                if (charCount >= 300) break;
                summary += line + "\n";
                charCount += line.Length;
            }
            // TrimEnd drops the trailing newline and any blank lines before the fixed hint
            // pointing at the full-text links is appended.
            return summary.TrimEnd() + "\n\n...（点击下方链接查看完整协议）";
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // Same drag sequence as AgreementViewWindow: capture is released before the
                // message is sent to the window's native handle.
                ReleaseCapture();
                SendMessage(new WindowInteropHelper(this).Handle, 0xA1, 0x2, IntPtr.Zero);
            }
        }

        private void Checkbox_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing it with true treats an indeterminate box
            // like an unchecked one.
            BtnAgree.IsEnabled = CbPrivacy.IsChecked == true && CbMember.IsChecked == true;
        }

        private void BtnAgree_Click(object sender, RoutedEventArgs e)
        {
            // Agreed is set and persisted before Close, so a caller reading it after ShowDialog
            // returns sees the final value.
            Agreed = true;
            SettingsHelper.SetAgreementsAccepted(true);
            Close();
        }

        private void BtnDisagree_Click(object sender, RoutedEventArgs e)
        {
            // Only the in-memory flag is cleared and nothing is written to settings, so any
            // earlier stored acceptance is left as it was.
            Agreed = false;
            Close();
        }

        private void LnkPrivacyFull_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the full privacy text in its own viewer; this literal must match the one
            // summarised in the constructor.
            var viewWin = new AgreementViewWindow("隐私政策", @"fendano隐私政策
前言
本隐私政策适用于fendano旗下所有线上软件及网络虚拟产品与服务。我方为个人开发者，始终尊重并严格保护每一位用户的个人隐私与数据安全。
用户在使用我方相关产品与服务前，请认真阅读本隐私政策。您安装、打开、使用我方产品，即代表您已知晓、理解并同意本隐私政策全部内容。若您不认可本政策任意内容，请立即停止使用我方所有产品及服务。

第一条 信息收集原则
我方遵循最小必要、主动授权原则，所有权限与信息收集，均会在使用前向用户明文弹窗提示，用户不同意授权则绝不收集对应信息。
线下咨询、资源代办、物品代购、第三方平台交易等相关场景，我方不会主动收集、留存用户任何个人隐私信息。
我方绝大部分数据与权限处理均在用户设备本地完成，无强制后台上传用户数据至服务器的行为，不私自分析、统计用户使用行为数据。
旗下所有产品无任何广告植入，不集成、不使用任何广告SDK，不会为广告用途收集用户信息。
后续产品新增功能如需新增权限，仍严格遵守先提示、再授权，未授权不收集的核心原则。

第二条 产品当前收集的权限与信息范围
我方旗下线上虚拟产品，根据不同功能模块，仅在用户主动授权后收集对应权限：
乐享桌面：悬浮窗权限、设置为默认桌面权限
文件快传：设备存储权限、附近设备访问权限
应用活动：读取设备已安装应用列表权限
识别与避障：相机使用权限
乐享读屏：无障碍服务权限
赞助及机器码获取场景：经用户主动同意后，可收集安卓ID、手机设备型号、设备序列号、IMEI设备识别码

第三条 信息使用方式
所有已授权获取的权限与设备信息，仅用于对应功能正常运行，仅在用户设备本地进行运算与处理。
仅识别与避障及后续部分新增功能，因需调用第三方API接口，会将必要的功能请求数据传输至对应接口服务商，不会向任何第三方主动共享、出售、泄露用户个人隐私信息。
收集的设备识别类信息，仅用于用户身份核验、赞助权益绑定、设备有效性校验，不作其他任何用途。
我方不会利用已获取信息开展用户画像搭建、行为追踪、精准推送等无关行为。

第四条 信息共享、转让与公开披露
除用户主动授权调用第三方API接口产生的必要数据传输外，我方不会向任何第三方共享、转让、出售用户个人隐私信息。
不会在未经用户许可的前提下，公开展示、披露任何用户个人数据。
如遇法律法规、司法机关法定要求需提供相关信息时，我方将按照法定程序配合执行。

第五条 本地数据存储与安全保护
绝大多数用户权限数据、功能运行数据均留存于用户设备本地，我方无云端自动上传、永久备份用户隐私数据的机制。
我方采取合理的基础安全防护措施，保护用户本地运行数据不被非法窃取、泄露、篡改。
用户可随时在手机系统设置中，手动关闭已授予我方的各项权限，权限关闭后我方即刻停止对应信息的获取与使用。

第六条 未成年人隐私保护
我方严格遵守未成年人个人信息保护相关法律法规，未满18周岁未成年人禁止进行任何付费、赞助相关操作。
我方不会主动诱导未成年人授权敏感权限、提交个人隐私信息，若发现未成年人私自提交隐私信息，将第一时间进行清理保护。

第七条 用户权利
用户拥有自主选择权，可自由选择是否授予各项应用权限，可随时在系统设置中关闭、撤回已授权权限。
用户有权要求我方停止非必要的信息收集行为。
用户可通过官方联系渠道，咨询隐私相关问题、提出相关建议。

第八条 政策更新
我方有权根据产品功能迭代、法律法规更新，适时修订本隐私政策。政策修订后将通过产品内公告进行公示，用户继续使用我方产品及服务，即视为自动接受更新后的隐私政策。

第九条 联系方式
如您对本隐私政策、个人信息收集使用有任何疑问、异议或相关诉求，可通过官方邮箱联系我方进行沟通：
联系邮箱：contact@studio.example

第十条 其他
本隐私政策仅适用于fendano旗下全部线上虚拟产品与网络服务。
本隐私政策最终解释权归fendano所有。");
            // Owner ties the viewer to this window, and ShowDialog blocks here until the viewer
            // closes, so the consent window can't be used in the meantime.
            viewWin.Owner = this;
            viewWin.ShowDialog();
        }

        private void LnkMemberFull_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Same pattern as the privacy link, using the membership agreement text.
            var viewWin = new AgreementViewWindow("会员协议", @"fendano会员服务协议

一、协议总则
本会员服务协议，仅适用于fendano旗下线上虚拟产品乐享工具箱的会员相关服务。
本协议用于规范用户开通、使用会员及积分相关全部行为，所有用户在办理、使用会员服务前，需认真阅读本协议。用户通过官方渠道办理开通会员，即代表已阅读、理解并自愿同意遵守本协议全部条款。若不认可本协议任意内容，请立即停止办理及使用会员服务。

二、会员类型适用范围
目前开放的会员类型为：周卡、月卡、季卡、年卡。
会员权益、积分体系仅在乐享工具箱内生效，现阶段不适用工作室其他任意产品与服务。
本应用暂未开通线上自助支付通道，无自动续费、连续包月相关功能，所有会员均需用户联系开发者线下人工办理开通。

三、充值积分规则
积分统一换算比例：1元 = 100积分，开通对应会员档位，即可按照该标准自动发放等额积分。
积分主要用途：后续工具箱上线识别类、生成类工具，调用第三方API接口时，消耗对应积分使用；基础常规功能使用，仅需开通会员即可，无需消耗积分。
积分补充方式：除开通会员获取积分外，用户可主动联系开发者进行手动积分充值，充值依旧遵循1元=100积分的统一比例。
积分永久保留，不受会员到期影响，会员过期后积分仍可正常留存、正常使用。

四、会员权益说明
开通会员期间，用户可免费使用学习园地功能，会员到期后将自动收回该功能使用权限。
开通月卡、季卡、年卡档位会员，每月可享受对应积分赠送福利；仅开通周卡短期档位，不享有月度积分赠送权益。
后续版本更新中，工作室会根据产品发展，持续新增、扩充会员专属权益，新增权益同样受本协议约束。

五、账号登录与使用规则
会员账号支持手机、平板多设备登录使用，暂不开放其他设备类型的登录权限。
禁止私自将会员账号外借、共享、转赠、倒卖给他人使用，后期版本会逐步上线账号使用限制相关机制，规范账号使用行为。

六、退款相关规则
所有会员一经开通、积分一经充值到账，全程无任何特殊情况，一律不予退款。
无论用户自身原因、主观意愿变更、功能使用不习惯等各类情形，均不受理退款申请，请用户办理开通前谨慎考虑。

七、违规行为与处理机制
用户若出现账号外借、账号共享、倒卖账号、破解程序、篡改程序、恶意传播、恶意滥用接口等违规行为，我方将按照阶梯式规则进行处理：
首次违规：进行官方善意警告提醒；
二次违规：扣除部分已有积分；
多次违规：清空账号全部积分；
屡教不改、情节严重：直接封禁账号，取消全部会员权益及账号使用资格。

八、协议修订
我方有权根据产品功能更新、运营需求及相关法规要求，适时修订本会员服务协议。协议修订后将通过产品内公告进行公示，用户后续继续使用会员及积分相关服务，即视为默认接受修订后的最新协议内容。

九、联系方式
在会员开通、积分使用、协议规则方面有任何疑问与异议，均可通过官方邮箱联系沟通：
contact@studio.example

十、其他
本会员服务协议，仅针对乐享工具箱会员及积分相关服务有效。
本协议最终解释权归fendano所有。");
            viewWin.Owner = this;
            viewWin.ShowDialog();
        }
    }
}
