/*
 * Builds and caches an in-memory list of launchable search entries and opens a chosen entry. The
 * entries come from fixed tables of Settings URIs and Control Panel names, system tools that exist
 * on disk, Start menu and desktop .lnk files, registry uninstall keys, and the UWP application
 * repository. BuildEntries runs the sources in a fixed order and shares one case-insensitive set
 * of targets among the app sources, so an earlier source wins a duplicate. GetAllEntries builds
 * the list lazily on first use, and RefreshAsync rebuilds it on a pool thread and swaps it in
 * under the same lock. Launch either brings an already running process's window to the front or
 * hands the command to the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using TeltaVel.Windows.Models;
using Microsoft.Win32;

namespace TeltaVel.Windows.Services;

/// <summary>
/// 全局搜索服务。
///
/// Windows 搜索的两个核心点：
///   1. 索引来源要多 ——「开始菜单」常见项但不止这一处：
///      开始菜单 .lnk、桌面快捷方式、已安装程序（卸载项）、控制面板项、设置页面、系统工具
///   2. 应用启动要稳 ——优先激活已有窗口：
///      用进程名精准匹配，而不是按窗口标题模糊匹配
/// </summary>
public sealed class GlobalSearchService
{
    // ---------------- 单例 ----------------

    private static readonly Lazy<GlobalSearchService> _instance = new Lazy<GlobalSearchService>(() => new GlobalSearchService());

    /// <summary>
    /// Lazy&lt;T&gt; in its default thread-safe mode runs the constructor once, even if several
    /// threads touch Instance at the same moment.
    /// </summary>
    public static GlobalSearchService Instance => _instance.Value;

    /// <summary>
    /// Guards every read and write of _cache, so GetAllEntries and RefreshAsync never see a
    /// half-assigned reference.
    /// </summary>
    private readonly object _lock = new object();
    /// <summary>
    /// Null until the first GetAllEntries call or the first finished RefreshAsync. After that it is
    /// only ever replaced by a whole new list and never mutated in place.
    /// </summary>
    private List<SearchEntry>?                     _cache;

    // ---------------- 索引来源：固定列表 ----------------

    // ms-settings: 协议对应的所有设置页面
    private static readonly (string Title, string Uri)[] MsSettingsPages =
    [
        ("设置-系统",               "ms-settings:system"),
        ("设置-显示",               "ms-settings:display"),
        ("设置-显示-高级",           "ms-settings:display-advanced"),
        ("设置-显示-图形设置",       "ms-settings:display-graphics"),
        ("设置-声音",               "ms-settings:sound"),
        ("设置-通知和操作",          "ms-settings:notifications"),
        ("设置-专注助手",            "ms-settings:quietmomentshome"),
        ("设置-电源和睡眠",          "ms-settings:powersleep"),
        ("设置-电池",               "ms-settings:batterysaver"),
        ("设置-存储",               "ms-settings:storagesense"),
        ("设置-平板模式",            "ms-settings:tabletmode"),
        ("设置-多任务",             "ms-settings:multitasking"),
        ("设置-投影到此电脑",        "ms-settings:project"),
        ("设置-共享体验",            "ms-settings:crossdevice"),
        ("设置-剪贴板",             "ms-settings:clipboard"),
        ("设置-远程桌面",            "ms-settings:remotedesktop"),
        ("设置-关于",               "ms-settings:about"),
        ("设置-蓝牙和其他设备",      "ms-settings:bluetooth"),
        ("设置-打印机和扫描仪",       "ms-settings:printers"),
        ("设置-鼠标",               "ms-settings:mousetouchpad"),
        ("设置-触摸板",             "ms-settings:devices-touchpad"),
        ("设置-输入",               "ms-settings:typing"),
        ("设置-笔和 Windows Ink",  "ms-settings:pen"),
        ("设置-自动播放",            "ms-settings:autoplay"),
        ("设置-USB",               "ms-settings:usb"),
        ("设置-手机",               "ms-settings:mobile-devices"),
        ("设置-网络和 Internet",   "ms-settings:network"),
        ("设置-Wi-Fi",             "ms-settings:network-wifi"),
        ("设置-以太网",             "ms-settings:network-ethernet"),
        ("设置-移动热点",            "ms-settings:network-mobilehotspot"),
        ("设置-飞行模式",            "ms-settings:network-airplanemode"),
        ("设置-VPN",              "ms-settings:network-vpn"),
        ("设置-数据使用量",          "ms-settings:datausage"),
        ("设置-拨号",               "ms-settings:network-dialup"),
        ("设置-代理",               "ms-settings:network-proxy"),
        ("设置-个性化",             "ms-settings:personalization"),
        ("设置-个性化-背景",         "ms-settings:personalization-background"),
        ("设置-个性化-颜色",         "ms-settings:personalization-colors"),
        ("设置-个性化-锁屏界面",     "ms-settings:lockscreen"),
        ("设置-个性化-主题",         "ms-settings:themes"),
        ("设置-个性化-任务栏",       "ms-settings:taskbar"),
        ("设置-个性化-开始",         "ms-settings:personalization-start"),
        ("设置-应用-应用和功能",     "ms-settings:appsfeatures"),
        ("设置-应用-默认应用",       "ms-settings:defaultapps"),
        ("设置-应用-启动",           "ms-settings:startupapps"),
        ("设置-应用-可选功能",       "ms-settings:optionalfeatures"),
        ("设置-应用-网站应用",       "ms-settings:apps"),
        ("设置-账户",               "ms-settings:accounts"),
        ("设置-账户-登录选项",       "ms-settings:signinoptions"),
        ("设置-账户-其他用户",       "ms-settings:otherusers"),
        ("设置-账户-家庭和其他用户",  "ms-settings:otherusers"),
        ("设置-账户-工作单位访问",    "ms-settings:workplace"),
        ("设置-账户-同步设置",       "ms-settings:sync"),
        ("设置-账户-电子邮件和账户",  "ms-settings:emailandaccounts"),
        ("设置-账户-账户信息",       "ms-settings:accountpicture"),
        ("设置-时间和语言",          "ms-settings:dateandtime"),
        ("设置-时间和语言-区域",     "ms-settings:regionlanguage"),
        ("设置-时间和语言-语言",     "ms-settings:regionlanguage-languageoptions"),
        ("设置-时间和语言-键盘",     "ms-settings:keyboard"),
        ("设置-时间和语言-语音",     "ms-settings:speech"),
        ("设置-游戏",               "ms-settings:gaming"),
        ("设置-游戏-游戏模式",       "ms-settings:gaming-gamemode"),
        ("设置-游戏-Xbox 网络",     "ms-settings:gaming-xboxnetworking"),
        ("设置-辅助功能",            "ms-settings:easeofaccess"),
        ("设置-辅助功能-讲述人",     "ms-settings:easeofaccess-narrator"),
        ("设置-辅助功能-放大镜",     "ms-settings:easeofaccess-magnifier"),
        ("设置-辅助功能-颜色滤镜",   "ms-settings:easeofaccess-colorfilter"),
        ("设置-辅助功能-高对比度",   "ms-settings:easeofaccess-highcontrast"),
        ("设置-辅助功能-键盘",       "ms-settings:easeofaccess-keyboard"),
        ("设置-辅助功能-鼠标",       "ms-settings:easeofaccess-mouse"),
        ("设置-辅助功能-音频",       "ms-settings:easeofaccess-audio"),
        ("设置-辅助功能-字幕",       "ms-settings:easeofaccess-closedcaptioning"),
        ("设置-辅助功能-语音识别",   "ms-settings:easeofaccess-speechrecognition"),
        ("设置-搜索",               "ms-settings:search"),
        ("设置-Cortana",           "ms-settings:cortana"),
        ("设置-隐私",               "ms-settings:privacy"),
        ("设置-隐私-账户信息",       "ms-settings:privacy-accountinfo"),
        ("设置-隐私-活动历史记录",   "ms-settings:privacy-activityhistory"),
        ("设置-隐私-应用诊断",       "ms-settings:privacy-appdiagnostics"),
        ("设置-隐私-自动文件下载",   "ms-settings:privacy-automaticfiledownloads"),
        ("设置-隐私-后台应用",       "ms-settings:privacy-backgroundapps"),
        ("设置-隐私-日历",           "ms-settings:privacy-calendar"),
        ("设置-隐私-通话历史记录",   "ms-settings:privacy-callhistory"),
        ("设置-隐私-相机",           "ms-settings:privacy-webcam"),
        ("设置-隐私-联系人",         "ms-settings:privacy-contacts"),
        ("设置-隐私-文档",           "ms-settings:privacy-documents"),
        ("设置-隐私-电子邮件",        "ms-settings:privacy-email"),
        ("设置-隐私-文件系统",        "ms-settings:privacy-broadfilesystemaccess"),
        ("设置-隐私-位置",           "ms-settings:privacy-location"),
        ("设置-隐私-消息传递",        "ms-settings:privacy-messaging"),
        ("设置-隐私-麦克风",         "ms-settings:privacy-microphone"),
        ("设置-隐私-运动",           "ms-settings:privacy-motion"),
        ("设置-隐私-通知",           "ms-settings:privacy-notifications"),
        ("设置-隐私-电话",           "ms-settings:privacy-phonecalls"),
        ("设置-隐私-无线电收发器",    "ms-settings:privacy-radios"),
        ("设置-隐私-语音",           "ms-settings:privacy-speech"),
        ("设置-隐私-任务",           "ms-settings:privacy-tasks"),
        ("设置-隐私-诊断信息",        "ms-settings:privacy-feedback"),
        ("设置-更新-Windows 更新",  "ms-settings:windowsupdate"),
        ("设置-更新-检查更新",       "ms-settings:windowsupdate-action"),
        ("设置-更新-查看更新历史",   "ms-settings:windowsupdate-history"),
        ("设置-更新-高级选项",       "ms-settings:windowsupdate-options"),
        ("设置-更新-传递优化",       "ms-settings:windowsupdate-deliveryoptimization"),
        ("设置-安全-Windows 安全中心", "ms-settings:windowsdefender"),
        ("设置-更新-备份",           "ms-settings:backup"),
        ("设置-更新-疑难解答",       "ms-settings:troubleshoot"),
        ("设置-更新-恢复",           "ms-settings:recovery"),
        ("设置-更新-激活",           "ms-settings:activation"),
        ("设置-更新-开发者选项",     "ms-settings:developers"),
        ("设置-更新-Windows 预览体验计划", "ms-settings:windowsinsider"),
        ("设置-更新-可选诊断数据",   "ms-settings:diagnostics"),
    ];

    // 控制面板项
    private static readonly (string Title, string Dll)[] ControlPanelItems =
    [
        ("控制面板-系统",                "Microsoft.System"),
        ("控制面板-显示",                "Microsoft.Display"),
        ("控制面板-设备",                "Microsoft.DevicesAndPrinters"),
        ("控制面板-程序和功能",           "Microsoft.ProgramsAndFeatures"),
        ("控制面板-用户账户",            "Microsoft.UsersAndAccounts"),
        ("控制面板-轻松使用",            "Microsoft.EaseOfAccessCenter"),
        ("控制面板-网络和共享中心",       "Microsoft.NetworkAndSharingCenter"),
        ("控制面板-电源选项",            "Microsoft.PowerOptions"),
        ("控制面板-安全和维护",           "Microsoft.SecurityAndMaintenance"),
        ("控制面板-时间和区域",           "Microsoft.ClockLanguageRegion"),
        ("控制面板-备份和还原",           "Microsoft.BackupAndRestore"),
        ("控制面板-恢复",                "Microsoft.Recovery"),
        ("控制面板-鼠标",                "Microsoft.Mouse"),
        ("控制面板-声音",                "Microsoft.Sound"),
        ("控制面板-蓝牙设备",            "Microsoft.BluetoothDevices"),
        ("控制面板-默认程序",            "Microsoft.DefaultPrograms"),
        ("控制面板-疑难解答",            "Microsoft.Troubleshooting"),
        ("控制面板-管理工具",            "Microsoft.AdministrativeTools"),
        ("控制面板-凭证管理器",           "Microsoft.CredentialManager"),
        ("控制面板-字体",                "Microsoft.Fonts"),
        ("控制面板-索引选项",            "Microsoft.IndexingOptions"),
        ("控制面板-Internet 选项",       "Microsoft.InternetOptions"),
        ("控制面板-键盘",                "Microsoft.Keyboard"),
        ("控制面板-颜色管理",            "Microsoft.ColorManagement"),
        ("控制面板-日期和时间",          "Microsoft.DateAndTime"),
        ("控制面板-设备管理器",          "Microsoft.DeviceManager"),
        ("控制面板-文件夹选项",          "Microsoft.FolderOptions"),
        ("控制面板-家庭组",             "Microsoft.HomeGroup"),
        ("控制面板-红外线设备",          "Microsoft.Infrared"),
        ("控制面板-位置和其他传感器",     "Microsoft.LocationAndOtherSensors"),
        ("控制面板-笔和触控",           "Microsoft.PenAndTouch"),
        ("控制面板-个性化",             "Microsoft.Personalization"),
        ("控制面板-电话和调制解调器",     "Microsoft.PhoneAndModem"),
        ("控制面板-性能信息和工具",       "Microsoft.PerformanceInformationAndTools"),
        ("控制面板-区域和语言",          "Microsoft.RegionalAndLanguageOptions"),
        ("控制面板-远程App和桌面连接",    "Microsoft.RemoteAppAndDesktopConnections"),
        ("控制面板-语音识别",            "Microsoft.SpeechRecognition"),
        ("控制面板-同步中心",           "Microsoft.SyncCenter"),
        ("控制面板-平板电脑设置",        "Microsoft.TabletPCSettings"),
        ("控制面板-文本到语音转换",       "Microsoft.TextToSpeech"),
        ("控制面板-Windows Defender",   "Microsoft.WindowsDefender"),
        ("控制面板-Windows 防火墙",      "Microsoft.WindowsFirewall"),
        ("控制面板-Windows 更新",        "Microsoft.WindowsUpdate"),
        ("控制面板-任务栏和开始菜单",     "Microsoft.TaskbarAndStartMenu"),
        ("控制面板-工作文件夹",           "Microsoft.WorkFolders"),
        ("控制面板-远程设置",            "Microsoft.RemoteSettings"),
        ("控制面板-电话",               "Microsoft.Phone"),
        ("控制面板-打印机",             "Microsoft.Printers"),
        ("控制面板-扫描仪和相机",         "Microsoft.ScannersAndCameras"),
    ];

    // ---------------- 公开 API ----------------

    /// <summary>返回全部缓存条目（只读快照）</summary>
    public IReadOnlyList<SearchEntry> GetAllEntries()
    {
        // The build runs inside the lock on first use, so a second caller waits for it instead of
        // starting a parallel scan.
        lock (_lock)
        {
            // Only the first call pays for the registry, COM and file-system scan; later calls
            // return the same list reference.
            _cache ??= BuildEntries();
            return _cache;
        }
    }

    /// <summary>重建索引（后台线程调用，避免阻塞 UI）</summary>
    public Task RefreshAsync()
    {
        // BuildEntries runs outside the lock, so GetAllEntries can keep returning the old list
        // during the slow scan.
        return Task.Run(() =>
        {
            var fresh = BuildEntries();
            // A caller that already holds the old list keeps a consistent copy, because the new
            // list replaces it rather than changing it.
            lock (_lock) _cache = fresh;
        });
    }

    // ---------------- 打开条目 ----------------

    /// <summary>
    /// 打开一个搜索条目。应用类条目尝试"激活已运行实例"，返回是否命中；
    /// 其他条目交给外壳打开，失败返回 false。
    /// </summary>
    public static bool Launch(SearchEntry entry)
    {
        // A null entry is treated like any other failure and reports false instead of throwing.
        if (entry == null) return false;

        switch (entry.Type)
        {
            // App and Uninstall entries only try to focus a running process with the same name; no
            // new process is started for them here, so the result is false when none is running.
            case SearchEntryType.App:
            case SearchEntryType.Uninstall:
                return TryActivateRunning(entry.Command);

            // System and Protocol entries go to the shell. A ms-settings: URI, control.exe with
            // "/name X", or explorer.exe with "shell:AppsFolder\aumid" all start this way.
            default:
                try
                {
                    var psi = new ProcessStartInfo { UseShellExecute = true, FileName = entry.Command };
                    // Arguments is set only when non-empty, so a plain URI or executable starts
                    // with no argument string at all.
                    if (!string.IsNullOrEmpty(entry.Args))
                        psi.Arguments = entry.Args;
                    Process.Start(psi);
                    return true;
                }
                catch { return false; }
        }
    }

    /// <summary>
    /// 尝试激活已运行的同名进程窗口。
    /// 进程名精准匹配，而不是按标题模糊匹配——防止把任意含相同子串的窗口误当目标。
    /// 找不到主窗口也视为未命中，返回 false。
    /// </summary>
    public static bool TryActivateRunning(string exePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(exePath)) return false;
            // Matching is by bare file name, so "C:\Apps\foo.exe" looks for processes named "foo".
            // Any running foo process matches, whatever folder it was started from.
            var prefix = Path.GetFileNameWithoutExtension(exePath);
            // Processes with the same name are tried in the order GetProcessesByName returns them,
            // and the first one with a main window wins.
            foreach (var p in Process.GetProcessesByName(prefix))
            {
                try
                {
                    // Background or windowless instances have a zero handle and are skipped, so a
                    // tray-only process does not count as a hit.
                    if (p.MainWindowHandle == IntPtr.Zero) continue;
                    SetForegroundWindow(p.MainWindowHandle);
                    // The result of SetForegroundWindow is not checked; true means a window handle
                    // was found and passed on, not that focus actually moved.
                    return true;
                }
                catch { /* 单个进程不可访问就看下一个 */ }
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Native Win32 call used to bring a process's main window to the front.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    // ---------------- 条目构建 ----------------

    private static List<SearchEntry> BuildEntries()
    {
        // Entries keep the order in which the sources add them: settings, Control Panel and system
        // tools first, then Start menu, desktop, uninstall keys and UWP apps.
        var list = new List<SearchEntry>();
        // Shared by every app source and compared without regard to case, so "C:\App\X.EXE" and
        // "c:\app\x.exe" count as one target. Because Start menu runs before uninstall keys, an
        // exe found in both keeps only its Start menu entry.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 系统项（设置页面 + 控制面板 + 系统工具）
        EnumerateSystemEntries(list);

        // 应用（开始菜单 .lnk — 主力来源，最精准）
        EnumerateStartMenuEntries(list, seen);

        // 应用（桌面快捷方式）
        EnumerateDesktopEntries(list, seen);

        // 已安装程序（注册表 Uninstall 项 — 补足开始菜单没收录的）
        EnumerateUninstallEntries(list, seen);

        // UWP 商店应用
        EnumerateUwpEntries(list, seen);

        return list;
    }

    // ---------------- 按来源枚举 ----------------

    /// <summary>设置×系统 — 设置页面、控制面板、常用系统工具</summary>
    private static void EnumerateSystemEntries(List<SearchEntry> list)
    {
        // 设置页面
        foreach (var (title, uri) in MsSettingsPages)
        {
            // Settings pages bypass the seen set, so two table rows that share one URI both
            // appear. Command is the URI itself, which Launch passes to the shell.
            list.Add(new SearchEntry
            {
                Title    = title,
                Type     = SearchEntryType.System,
                Command  = uri,
                Args     = "",
                Keywords = title + " " + uri,
                Source   = "设置",
            });
        }

        // 控制面板项
        foreach (var (title, dll) in ControlPanelItems)
        {
            // Every Control Panel item runs control.exe with "/name" and the canonical name. For
            // example "Microsoft.Mouse" becomes the arguments "/name Microsoft.Mouse".
            list.Add(new SearchEntry
            {
                Title    = title,
                Type     = SearchEntryType.System,
                Command  = "control.exe",
                Args     = "/name " + dll,
                Keywords = title + " " + dll + " 控制面板",
                Source   = "控制面板",
            });
        }

        // 系统工具
        var systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // Unlike AddConsoleEntries, these three tools are added without checking that the file
        // exists.
        list.Add(new SearchEntry
        {
            Title    = "讲述人（Narrator）",
            Type     = SearchEntryType.System,
            Command  = Path.Combine(systemDir, "Narrator.exe"),
            Args     = "",
            Keywords = "讲述人 Narrator 读屏 朗读",
            Source   = "系统",
        });
        list.Add(new SearchEntry
        {
            Title    = "Windows 激活",
            Type     = SearchEntryType.System,
            Command  = Path.Combine(systemDir, "slui.exe"),
            Args     = "4",
            Keywords = "激活 slui Windows 激活",
            Source   = "系统",
        });
        list.Add(new SearchEntry
        {
            Title    = "Windows 版本信息",
            Type     = SearchEntryType.System,
            Command  = Path.Combine(systemDir, "winver.exe"),
            Args     = "",
            Keywords = "版本 winver Windows 版本",
            Source   = "系统",
        });
        // Console tools come last among the system entries and are filtered by existence on this
        // machine.
        AddConsoleEntries(list);
    }

    /// <summary>各种系统管理工具 — 仅收录本机存在的</summary>
    private static void AddConsoleEntries(List<SearchEntry> list)
    {
        // Every tool in the table below is looked up only in the system folder, so a tool stored
        // elsewhere is never found.
        var syswinPath = Environment.GetFolderPath(Environment.SpecialFolder.System);

        (string Title, string Exe, string Keywords)[] items =
        [
            ("组策略编辑器",       "gpedit.msc",          "组策略 gpedit 策略 计算机管理"),
            ("Windows 沙盒",      "WindowsSandbox.exe",    "沙盒 sandbox 虚拟机 隔离"),
            ("计算机管理",         "compmgmt.msc",        "计算机管理 compmgmt 管理"),
            ("设备管理器",         "devmgmt.msc",         "设备管理器 devmgmt 驱动 硬件"),
            ("磁盘管理",           "diskmgmt.msc",        "磁盘管理 diskmgmt 分区 磁盘"),
            ("服务",               "services.msc",        "服务 services 系统服务"),
            ("事件查看器",          "eventvwr.msc",        "事件查看器 eventvwr 日志 事件"),
            ("性能监视器",          "perfmon.msc",          "性能监视器 perfmon 性能 资源"),
            ("本机用户和组",        "lusrmgr.msc",         "本机用户和组 lusrmgr 账户 用户"),
            ("任务管理器",         "taskmgr.exe",          "任务管理器 taskmgr 进程 性能"),
            ("系统配置",           "msconfig.exe",         "系统配置 msconfig 启动 配置"),
            ("注册表编辑器",        "regedit.exe",         "注册表 regedit 注册表编辑器"),
        ];

        // Each row becomes at most one entry. The title and its extra keywords are joined, then "
        // 系统 管理" is appended so every tool also matches those words.
        foreach (var (title, exe, kw) in items)
        {
            var exePath = Path.Combine(syswinPath, exe);
            // Tools that are absent, such as a snap-in missing on some editions, are left out
            // instead of producing an entry that fails to open.
            if (File.Exists(exePath))
            {
                list.Add(new SearchEntry
                {
                    Title    = title,
                    Type     = SearchEntryType.System,
                    Command  = exePath,
                    Args     = "",
                    Keywords = title + " " + kw + " 系统 管理",
                    Source   = "系统",
                });
            }
        }
    }

    /// <summary>开始菜单 .lnk — 主力来源，最精准</summary>
    private static void EnumerateStartMenuEntries(List<SearchEntry> list, HashSet<string> seen)
    {
        // The per-user Programs folder comes before the all-users one, so when both hold a
        // shortcut to the same target, the per-user shortcut's name becomes the title.
        var paths = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Start Menu", "Programs"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Microsoft", "Windows", "Start Menu", "Programs"),
        };

        foreach (var start in paths)
        {
            if (!Directory.Exists(start)) continue;
            try
            {
                // Subfolders are searched recursively. An exception part-way through ends only
                // this root, and entries added before it stay in the list.
                foreach (var lnk in Directory.EnumerateFiles(start, "*.lnk", SearchOption.AllDirectories))
                {
                    // A null result means the shortcut was filtered out or was a duplicate.
                    var e = BuildFromShortcut(lnk, seen, "开始菜单");
                    if (e != null) list.Add(e);
                }
            }
            catch { /* 目录访问失败则跳过该路径，不让一个坏目录拖垮整个索引构建 */ }
        }
    }

    /// <summary>桌面快捷方式</summary>
    private static void EnumerateDesktopEntries(List<SearchEntry> list, HashSet<string> seen)
    {
        var paths = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        };

        foreach (var desktop in paths)
        {
            if (!Directory.Exists(desktop)) continue;
            try
            {
                // Only the top level of each desktop is scanned, unlike the recursive Start menu
                // scan.
                foreach (var lnk in Directory.EnumerateFiles(desktop, "*.lnk"))
                {
                    var e = BuildFromShortcut(lnk, seen, "桌面");
                    if (e != null) list.Add(e);
                }
            }
            catch { /* 用户没有桌面访问权限等情况 */ }
        }
    }

    /// <summary>
    /// 从 .lnk 快捷方式构建搜索条目。
    /// 用 WScript.Shell（CreateShortcut/TargetPath/Arguments）一次性读出需要的字段。
    /// 同时统一过滤卸载器/非应用文件，避免与"已安装程序"重复。
    /// </summary>
    private static SearchEntry? BuildFromShortcut(string lnkPath, HashSet<string> seen, string source)
    {
        try
        {
            // On any COM failure this comes back as empty strings, and the next check drops the
            // shortcut.
            var (targetPath, arguments) = ResolveShortcut(lnkPath);

            if (string.IsNullOrEmpty(targetPath)) return null;
            // Targets containing "://" are web or protocol links rather than files, so they are
            // dropped.
            if (targetPath!.IndexOf("://", StringComparison.OrdinalIgnoreCase) >= 0) return null;

            var fileName = Path.GetFileName(targetPath);
            // Drops uninstaller executables by name, for example "unins000.exe" by its prefix,
            // plus two exact names. Otherwise the menu would offer uninstallers as apps.
            if (fileName.StartsWith("unins", StringComparison.OrdinalIgnoreCase))           return null;
            if (fileName.Equals("uninstall.exe", StringComparison.OrdinalIgnoreCase))        return null;
            if (fileName.Equals("uninstaller.exe", StringComparison.OrdinalIgnoreCase))      return null;
            // Any target whose path contains this fixed name is excluded, anywhere in the path.
            if (targetPath.IndexOf("TeltaVel", StringComparison.OrdinalIgnoreCase) >= 0)    return null;

            // The title is the shortcut's own file name, not the target's, so "My Editor.lnk"
            // pointing at "ed.exe" is titled "My Editor".
            var title = Path.GetFileNameWithoutExtension(lnkPath);
            if (string.IsNullOrWhiteSpace(title)) return null;

            // Dedup happens after all filters, so a rejected shortcut never reserves a target that
            // a later source could still use.
            if (!seen.Add(targetPath)) return null;   // 同一可执行文件不重复

            // Keywords pair the title with the target's base name, so the example above searches
            // as "My Editor ed".
            return new SearchEntry
            {
                Title    = title!.Trim(),
                Type     = SearchEntryType.App,
                Command  = targetPath,
                Args     = arguments ?? "",
                Keywords = title.Trim() + " " + Path.GetFileNameWithoutExtension(targetPath),
                Source   = source,
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// 用 WScript.Shell 解析 .lnk，读出目标路径和参数。
    /// </summary>
    private static (string? TargetPath, string? Arguments) ResolveShortcut(string lnkPath)
    {
        try
        {
            // The shell object is looked up by ProgID and created again for each shortcut; without
            // it every shortcut resolves to empty.
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return ("", "");
            // dynamic late binding is used to call CreateShortcut, TargetPath and Arguments on the
            // COM object without an interop assembly.
            dynamic shell = Activator.CreateInstance(t)!;
            dynamic sc    = shell.CreateShortcut(lnkPath);
            string? tp = sc.TargetPath;
            // A null TargetPath becomes "", so the caller can treat missing and empty the same
            // way.
            if (tp == null) tp = "";
            string args = sc.Arguments;
            return (tp, args ?? "");
        }
        catch { return ("", ""); }
    }

    // =====================================================
    //  已安装程序（注册表 Uninstall 项）——补足开始菜单没收录的
    // =====================================================

    /// <summary>
    /// 枚举注册表卸载项，补足开始菜单漏收的已安装程序。
    /// LocalMachine 和 CurrentUser 两份 Uninstall 都要读。
    /// </summary>
    private static void EnumerateUninstallEntries(List<SearchEntry> list, HashSet<string> seen)
    {
        // The 64-bit view and the WOW6432Node view of the uninstall list are both read, so
        // programs registered under either one are found.
        var roots = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        };

        // Each path is opened under LocalMachine and then CurrentUser, which gives four key reads
        // in all.
        foreach (var subPath in roots)
        {
            EnumerateUninstallKey(Registry.LocalMachine, subPath, list, seen);
            EnumerateUninstallKey(Registry.CurrentUser, subPath, list, seen);
        }
    }

    private static void EnumerateUninstallKey(RegistryKey root, string subPath,
        List<SearchEntry> list, HashSet<string> seen)
    {
        // A missing key returns null and the whole root is skipped. A failure while opening is not
        // caught here.
        using var openKey = root.OpenSubKey(subPath);
        if (openKey == null) return;   // key 不存在 → 跳过

        foreach (var name in openKey.GetSubKeyNames())
        {
            try
            {
                // Each subkey is handled inside its own try, so one bad value skips only that
                // program.
                using var key = openKey.OpenSubKey(name);
                if (key == null) continue;

                // ---- 过滤掉不需要展示的条目 ----

                // 系统组件（SystemComponent=1）和子组件/更新（ParentKeyName 非空）
                if (Convert.ToInt32(key.GetValue("SystemComponent", 0)) == 1) continue;
                // A ParentKeyName string of length one or more marks an update or a child
                // component, which is dropped.
                if (key.GetValue("ParentKeyName") is string { Length: > 0 }) continue;

                var displayName = key.GetValue("DisplayName") as string;
                if (string.IsNullOrWhiteSpace(displayName)) continue;
                // A display name starting with "KB", in any case, is treated as an update entry
                // and skipped.
                if (displayName!.StartsWith("KB", StringComparison.OrdinalIgnoreCase))
                    continue;    // 某些系统会把 Windows 更新标成普通程序

                // ---- 优先 DisplayIcon（最精准）；Fallback：InstallLocation 扫 .exe ----

                var exePath = ExtractExeFromIcon(key.GetValue("DisplayIcon") as string);
                // Used only when DisplayIcon gave no .exe path.
                if (string.IsNullOrEmpty(exePath))
                {
                    var installLoc = key.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrEmpty(installLoc) && Directory.Exists(installLoc))
                    {
                        // The fallback picks the largest .exe in the top level of InstallLocation.
                        // For example, a 40 MB app.exe beats a 1 MB helper.exe.
                        exePath = Directory
                            .GetFiles(installLoc!, "*.exe", SearchOption.TopDirectoryOnly)
                            .OrderByDescending(f => new FileInfo(f).Length)
                            .FirstOrDefault();
                    }
                }
                exePath ??= "";

                // With no executable there is nothing to activate, so the program is left out.
                if (string.IsNullOrEmpty(exePath)) continue;

                // ---- 过滤：排除自身 + 去重 ----
                if (exePath!.IndexOf("TeltaVel", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // Checked against paths that earlier shortcut or uninstall entries already
                // claimed, so a program that has a Start menu shortcut is not listed twice.
                if (!seen.Add(exePath)) continue;

                var dn = displayName!.Trim();
                list.Add(new SearchEntry
                {
                    Title    = dn,
                    Type     = SearchEntryType.Uninstall,
                    Command  = exePath,
                    Args     = "",
                    Keywords = dn + " 卸载 已安装",
                    Source   = "已安装程序",
                });
            }
            catch { /* 单个注册表项异常，跳过 */ }
        }
    }

    /// <summary>
    /// DisplayIcon 是最理想的入口：直接指向应用可执行文件。
    /// 格式通常是 "C:\path\to.exe,0" 或 C:\path\to.exe（也可能带双引号）。
    /// </summary>
    private static string ExtractExeFromIcon(string? icon)
    {
        // Null, empty or blank input gives "", which callers treat as "no exe".
        if (string.IsNullOrWhiteSpace(icon)) return "";
        var s = icon?.Trim() ?? "";

        // Quoted form: keep the text between the first two quotes. For example "\"C:\P\a.exe\",0"
        // becomes C:\P\a.exe.
        if (s.StartsWith("\""))     // 去掉头部引号
        {
            int end = s.IndexOf('"', 1);
            // When there is no closing quote, the quote characters at the ends are trimmed
            // instead.
            if (end > 0) s = s.Substring(1, end - 1);   // 截到第二个引号
            else s = s.Trim('"');
        }
        else                       // 去掉图标索引 ",0"
        {
            int comma = s.IndexOf(',');
            // Unquoted form: cut at the first comma. For example "C:\P\a.exe,0" becomes
            // C:\P\a.exe. A comma at index 0 is left in place.
            if (comma > 0) s = s.Substring(0, comma);
        }

        // A final trim removes spaces or stray quotes that the cut may have left behind.
        s = s.Trim().Trim('"');
        // Anything not ending in ".exe", such as "C:\P\a.ico", yields "", so icon files never
        // become launch targets.
        if (!s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return "";
        return s;
    }

    // =====================================================
    //  UWP 商店应用（AUMID → 桌面启动）
    // =====================================================

    /// <summary>
    /// 枚举 UWP 商店应用。这类软件没有传统安装包，
    /// 通过 AUMID + explorer.exe shell:AppsFolder\ 启动。
    /// </summary>
    private static void EnumerateUwpEntries(List<SearchEntry> list, HashSet<string> seen)
    {
        // 注册表 AppModel 仓库——记录每个 UWP 应用的信息
        var repoRoots = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\AppModel\Repository\Applications",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\AppModel\Repository\Applications",
        };

        // Only LocalMachine is read here, unlike the uninstall scan, which also reads CurrentUser.
        foreach (var regPath in repoRoots)
        {
            // A missing repository key is skipped quietly; this open is not inside the per-app
            // try.
            using var repo = Registry.LocalMachine.OpenSubKey(regPath);
            if (repo == null) continue;

            foreach (var appUserModelId in repo.GetSubKeyNames())
            {
                try
                {
                    using var k = repo.OpenSubKey(appUserModelId);
                    var aumid = k?.GetValue("AppUserModelID") as string;
                    if (string.IsNullOrEmpty(aumid)) continue;

                    // The "uwp:" prefix keeps these keys apart from file paths in the shared seen
                    // set, and it also drops an AUMID that appears under both repository roots.
                    if (!seen.Add("uwp:" + aumid)) continue;

                    var display = k!.GetValue("DisplayName") as string;
                    // An AUMID is always present at this point, so a usable title can be derived
                    // even when DisplayName is missing or is only a resource reference.
                    string title = ResolveUwpTitle(display, aumid!);

                    // Protocol entries skip window activation in Launch and open through
                    // explorer.exe with a shell:AppsFolder path built from the AUMID.
                    list.Add(new SearchEntry
                    {
                        Title    = title,
                        Type     = SearchEntryType.Protocol,   // 专用协议类型
                        Command  = "explorer.exe",             // 系统启动壳
                        Args     = "shell:AppsFolder\\" + aumid,
                        Keywords = title + " " + aumid + " UWP 应用",
                        Source   = "UWP 应用",
                    });
                }
                catch { /* 单个条目异常则跳过，不影响其他条目 */ }
            }
        }
    }

    /// <summary>
    /// 根据 UWP 注册表的 DisplayName 和 AUMID 解析可读名称。
    /// </summary>
    private static string ResolveUwpTitle(string? display, string aumid)
    {
        // DisplayName 有值且不是资源引用（如 "@{ms-resource:XXX}"）
        if (!string.IsNullOrWhiteSpace(display) &&
            !display.StartsWith("@{", StringComparison.Ordinal))
        {
            // A literal DisplayName is used as-is, apart from trimming.
            return display.Trim();
        }

        // AUMID 形如 "家族名!应用ID"，应用ID 不是默认的 "App" 时附在名称后面
        var bang = aumid.IndexOf('!');
        // Text before the "!" is the family part. With no "!" the whole AUMID is used and the
        // suffix is empty.
        var family = bang >= 0 ? aumid.Substring(0, bang) : aumid;
        // For example "Pkg.Name_pub!Viewer" gives the family "Pkg.Name_pub" and the suffix
        // "Viewer".
        var suffix = bang >= 0 ? aumid.Substring(bang + 1) : "";

        // 去掉 "_" 之后的发布者段，只留前面的包名
        var packageName = family.Contains('_') ? family.Substring(0, family.IndexOf('_')) : family;

        // The suffix "App" is dropped, so "Pkg.Name_pub!App" gives "Pkg.Name", while
        // "Pkg.Name_pub!Viewer" gives "Pkg.Name Viewer".
        return string.IsNullOrEmpty(suffix) || suffix == "App"
            ? packageName
            : packageName + " " + suffix;
    }
}
