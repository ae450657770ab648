/*
 * Shows one plugin's details and lets the user change its settings and toggle, run, pin or
 * uninstall it. The constructor fills every panel at once from the PluginInfo it is given: header
 * text first, then settings, actions and permissions. Each settings control writes its own changes
 * through SettingsHelper, keyed by plugin id and setting id. Enabling, running, shortcut creation
 * and uninstalling go through the shared PluginManager instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using TeltaVel.Windows.Helpers;
using TeltaVel.Windows.Models;
using TeltaVel.Windows.Services;

namespace TeltaVel.Windows;

/// <summary>
/// 插件设置页 Windows 版 —— PluginDetailWindow。
/// 对应安卓 PluginDetailActivity：展示插件信息 + 启用开关 + 设置项
/// + 操作列表 + 权限声明。并可删除插件、创建桌面快捷方式、启动 native 插件。
/// </summary>
public partial class PluginDetailWindow : Window
{
    private readonly PluginManager _pm = PluginManager.Instance;
    private readonly PluginInfo _plugin;
    /// <summary>
    /// Guard flag: while it is 1, CbEnabled_Changed returns at once, so BuildUi can set the
    /// checkbox without enabling or disabling the plugin or showing a toast.
    /// </summary>
    private int _enabledUpdating;

    public PluginDetailWindow(PluginInfo plugin)
    {
        InitializeComponent();
        _plugin = plugin;
        // The glass effect is applied once the window has loaded, and is skipped entirely in
        // performance mode.
        Loaded += (_, _) =>
        {
            if (!SettingsHelper.IsPerformanceMode())
                GlassHelper.ApplyGlass(this);
        };
        // Runs after InitializeComponent, because it writes into the named XAML elements that call
        // creates.
        BuildUi();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void BuildUi()
    {
        TxtName.Text = _plugin.Name;
        if (_plugin.IsOfficial)
            OfficialTag.Visibility = Visibility.Visible;

        // Missing author or category fall back to fixed labels, e.g. Author null and Category "工具"
        // gives "作者 未知 · 分类 工具".
        TxtMeta.Text =
            $"版本 {_plugin.Version} · 作者 {_plugin.Author ?? "未知"} · 分类 {_plugin.Category ?? "插件"} · 类型 {_plugin.TypeLabel}";
        TxtDesc.Text = string.IsNullOrEmpty(_plugin.Description) ? "暂无描述" : _plugin.Description;

        // Sets the flag before assigning IsChecked and clears it right after, so only the user's
        // own clicks reach SetPluginEnabled.
        _enabledUpdating = 1;
        CbEnabled.IsChecked = _plugin.Enabled;
        _enabledUpdating = 0;

        // native 插件或带 exe 的插件显示「运行」
        if (string.Equals(_plugin.PluginType, "native", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(_pm.GetPluginExePath(_plugin.Id)))
        {
            BtnRun.Visibility = Visibility.Visible;
        }

        BuildSettings();
        BuildActions();
        BuildPermissions();
    }

    private void BuildSettings()
    {
        var list = _plugin.Settings;
        if (list is null || list.Count == 0)
        {
            SettingsPanel.Children.Add(MakeHintText("此插件无设置项"));
            return;
        }

        foreach (var setting in list)
        {
            // Hidden settings get no card at all, not even a name.
            if (string.Equals(setting.Type, "hidden", StringComparison.OrdinalIgnoreCase))
                continue;

            var card = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
            card.Children.Add(new TextBlock
            {
                Text = setting.Name, FontSize = 14,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF)),
                Margin = new Thickness(0, 0, 0, 2)
            });
            if (!string.IsNullOrEmpty(setting.Description))
            {
                card.Children.Add(new TextBlock
                {
                    Text = setting.Description, FontSize = 12,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88)),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6)
                });
            }

            // Reads the stored value, falling back to the declared default and then to an empty
            // string, so current is never null for the controls below.
            string current = SettingsHelper.GetPluginSetting(_plugin.Id, setting.Id,
                setting.DefaultValue ?? "");
            // A null Type stays null and falls through to the plain text box.
            string type = setting.Type?.ToLowerInvariant();

            switch (type)
            {
                case "boolean":
                    {
                        var cb = new CheckBox
                        {
                            Content = setting.Name,
                            IsChecked = string.Equals(current, "true", StringComparison.OrdinalIgnoreCase),
                            FontSize = 13,
                            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF))
                        };
                        // Checked and Unchecked each save the box state as the literal string
                        // "true" or "false".
                        cb.Checked += delegate { SaveSetting(setting.Id, cb.IsChecked == true ? "true" : "false"); };
                        cb.Unchecked += delegate { SaveSetting(setting.Id, cb.IsChecked == true ? "true" : "false"); };
                        card.Children.Add(cb);
                        break;
                    }
                case "select":
                    {
                        // A select with no options keeps its name and description card; continue
                        // skips the add at the loop's end, so the card is added only once.
                        if (setting.Options is not { Length: > 0 })
                        {
                            SettingsPanel.Children.Add(card);
                            continue;
                        }
                        var combo = new ComboBox
                        {
                            FontSize = 13,
                            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
                            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)),
                            Margin = new Thickness(0, 2, 0, 0)
                        };
                        foreach (var opt in setting.Options)
                            combo.Items.Add(opt);
                        // A stored value not among the options falls back to the first one, e.g.
                        // options ["a","b"] with stored "c" shows "a".
                        int idx = Array.IndexOf(setting.Options, current);
                        combo.SelectedIndex = idx >= 0 ? idx : 0;
                        // The handler is attached after SelectedIndex is set, so the initial or
                        // fallback selection is not saved until the user picks an option.
                        combo.SelectionChanged += (_, _) =>
                        {
                            if (combo.SelectedIndex >= 0)
                                SaveSetting(setting.Id, setting.Options[combo.SelectedIndex]);
                        };
                        card.Children.Add(combo);
                        break;
                    }
                case "activity":
                    {
                        // 跳转某个 Activity（插件内 exe 或设置页）
                        var btn = new Button
                        {
                            Content = "打开设置",
                            Height = 32,
                            FontSize = 13,
                            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
                            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x44, 0x44, 0x44)),
                            BorderThickness = new Thickness(0),
                            Margin = new Thickness(0, 2, 0, 0)
                        };
                        // The button passes the setting's DefaultValue as the action id, not the
                        // stored value read above.
                        btn.Click += (_, _) => LaunchActivity(setting.DefaultValue ?? "");
                        card.Children.Add(btn);
                        break;
                    }
                default: // 纯文本
                    {
                        var tb = new TextBox
                        {
                            Text = current,
                            FontSize = 13,
                            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF)),
                            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
                            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
                            Padding = new Thickness(6, 4, 6, 4),
                            CaretBrush = System.Windows.Media.Brushes.White,
                            Margin = new Thickness(0, 2, 0, 0)
                        };
                        // Text is saved each time the box loses focus, whether or not it changed.
                        tb.LostFocus += (_, _) => SaveSetting(setting.Id, tb.Text);
                        card.Children.Add(tb);
                        break;
                    }
            }

            // Each shown setting's card is added here in the same order as the list.
            SettingsPanel.Children.Add(card);
        }
    }

    private void BuildActions()
    {
        var list = _plugin.Actions;
        // With no actions the whole actions section is collapsed rather than showing a hint.
        if (list is null || list.Count == 0)
        {
            ActionsBox.Visibility = Visibility.Collapsed;
            return;
        }

        foreach (var act in list)
        {
            var card = new StackPanel { Margin = new Thickness(0, 6, 0, 6) };
            var title = new TextBlock
            {
                Text = act.Name, FontSize = 14,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF))
            };
            // Official plugins get a prefix on every action title. The cards are display only and
            // have no click handlers.
            if (_plugin.IsOfficial)
                title.Text = "[官方] " + title.Text;
            card.Children.Add(title);
            if (!string.IsNullOrEmpty(act.Description))
            {
                card.Children.Add(new TextBlock
                {
                    Text = act.Description, FontSize = 12,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88)),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
                });
            }
            ActionsPanel.Children.Add(card);
        }
    }

    private void BuildPermissions()
    {
        var perms = _plugin.Permissions;
        // A null permissions object and one with no flags set both show the same hint.
        if (perms is null)
        {
            PermissionsPanel.Children.Add(MakeHintText("此插件未申请特殊权限"));
            return;
        }

        var items = new List<string>();
        // Labels are added in a fixed order, whatever order the flags appear in.
        if (perms.AccessNetwork) items.Add("🌐 网络访问");
        if (perms.AccessFiles) items.Add("📁 文件访问");
        if (perms.AccessTTS) items.Add("🔊 语音播报");
        if (perms.AccessScreen) items.Add("🖥\uFE0F 屏幕访问");
        if (perms.AccessSystem) items.Add("⚙\uFE0F 系统设置");
        if (perms.SimulateActions) items.Add("🖱 模拟操作");

        if (items.Count == 0)
        {
            PermissionsPanel.Children.Add(MakeHintText("此插件未申请特殊权限"));
            return;
        }

        foreach (var it in items)
        {
            PermissionsPanel.Children.Add(new TextBlock
            {
                Text = it, FontSize = 13,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
                Margin = new Thickness(0, 4, 0, 4)
            });
        }
    }

    /// <summary>
    /// Grey placeholder text shared by the settings and permissions panels.
    /// </summary>
    private static TextBlock MakeHintText(string text)
    {
        return new TextBlock
        {
            Text = text, FontSize = 13,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88)),
            Padding = new Thickness(4, 10, 4, 10)
        };
    }

    private void SaveSetting(string settingId, string value)
    {
        // Only the persisted store is updated; the Settings list on _plugin is not changed.
        SettingsHelper.SetPluginSetting(_plugin.Id, settingId, value);
    }

    private void LaunchActivity(string activityId)
    {
        // An empty id does nothing and the window stays open.
        if (string.IsNullOrEmpty(activityId)) return;
        _pm.ExecutePluginAction(_plugin.Id, activityId);
        // Closes the window after the plugin action starts.
        Close();
    }

    private void CbEnabled_Changed(object sender, RoutedEventArgs e)
    {
        if (_enabledUpdating == 1) return;
        // An indeterminate (null) IsChecked counts as disabled, for both the call and the toast.
        _pm.SetPluginEnabled(_plugin.Id, CbEnabled.IsChecked == true);
        ToastWindow.Show(CbEnabled.IsChecked == true ? "插件已启用" : "插件已禁用");
    }

    private void BtnRun_Click(object sender, RoutedEventArgs e)
    {
        // Run prefers the first declared action. Only a plugin with no actions falls back to
        // launching the native exe with an empty action id. PluginManager gives every loaded plugin
        // an Actions list, even when the manifest has "actions": null.
        if (_plugin.Actions.Count > 0)
            _pm.ExecutePluginAction(_plugin.Id, _plugin.Actions[0].Id);
        else
            _pm.ExecuteNativePlugin(_plugin, "");
    }

    private void BtnShortcut_Click(object sender, RoutedEventArgs e)
    {
        // The toast's failure text suggests the plugin is probably not a native EXE plugin.
        bool ok = _pm.CreateDesktopShortcut(_plugin.Id);
        ToastWindow.Show(ok ? "桌面快捷方式已创建" : "创建快捷方式失败（该插件可能不是原生 EXE 插件）");
    }

    private void BtnUninstall_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show(
            $"确定卸载插件「{_plugin.Name}」吗？此操作不可恢复。",
            "卸载插件", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Only an explicit Yes continues; No or closing the dialog leaves the plugin installed.
        if (confirm != MessageBoxResult.Yes) return;

        _pm.UninstallPlugin(_plugin.Id);
        ToastWindow.Show("插件已卸载");
        // The window closes after uninstalling, so no other button can act on the removed plugin's
        // id.
        Close();
    }
}
