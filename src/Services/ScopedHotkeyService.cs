/*
 * Runs a spoken, key-driven recording session that binds Alt/Ctrl/Shift key combinations to UI
 * Automation elements of one foreground application, and replays those bindings later by finding
 * and activating the element. BeginOrFinish captures the focused window and starts the session.
 * The keyboard hook then feeds each key to OnKey, which moves between AwaitingTarget (Enter
 * selects the focused element) and AwaitingKey (the next modified key is recorded into _pending).
 * Alt+Space, or Esc while waiting for a target, calls FinishCapture, which resets the session and
 * asks on the UI dispatcher whether to merge the pending list into _bindings. TryExecute, Delete,
 * GetGroupsForSettings and FindDisplayForFocus all read _bindings, which EnsureLoaded fills from
 * settings once.
 */
using System.Text.Json;
using System.Windows.Automation;
using TeltaVel.Windows.Helpers;
using TeltaVel.Windows.Models;
using HotkeyItem = TeltaVel.Windows.Models.HotkeyItem;

namespace TeltaVel.Windows.Services;

/// <summary>
/// 录制阶段：一次 Alt+空格 开始，录制多条作用域快捷键，再一次 Alt+空格 确认保存。
/// 保存的是"元素语义（AutomationId/Name/ControlType）"而非屏幕坐标。
/// </summary>
public sealed class ScopedHotkeyService
{
    #region 录制阶段与会话
    /// <summary>
    /// In Idle, OnKey lets every key through. AwaitingTarget waits for Enter on the element to
    /// bind. AwaitingKey waits for the combination to attach to that element.
    /// </summary>
    public enum Phase { Idle, AwaitingTarget, AwaitingKey }

    public Phase CurrentPhase { get; private set; } = Phase.Idle;
    /// <summary>
    /// Holds only the bindings recorded in the current session; they reach _bindings and storage
    /// only when the user answers Yes in ShowConfirmDialog.
    /// </summary>
    private readonly List<Binding> _pending = new();
    /// <summary>
    /// The window captured when the session started. Enter accepts only targets whose AppKey
    /// matches it, and OnKeyAwaitingKey binds it when no element is selected.
    /// </summary>
    private UiaTargetSnapshot? _sessionApp;
    private UiaTargetSnapshot? _currentTarget;

    private const int VK_MENU = 0x12;
    private const int VK_CONTROL = 0x11;
    private const int VK_SHIFT = 0x10;
    private const int VK_SPACE = 0x20;
    private const int VK_RETURN = 0x0D;
    private const int VK_ESCAPE = 0x1B;
    #endregion

    /// <summary>
    /// One lazily created instance holds both the recording session and the loaded bindings, so
    /// every caller sees the same state.
    /// </summary>
    private static readonly Lazy<ScopedHotkeyService> _instance = new(() => new ScopedHotkeyService());
    public static ScopedHotkeyService Instance => _instance.Value;
    private ScopedHotkeyService() { }

    /// <summary>是否处于录制阶段（任何阶段）</summary>
    public bool IsCapturing => CurrentPhase != Phase.Idle;

    #region 启动 / 完成录制
    /// <summary>
    /// 用户按下第一个 Alt+空格：读取当前窗口并进入录制阶段；
    /// 录制阶段再次按下则完成保存。
    /// </summary>
    public void BeginOrFinish()
    {
        // 已经在录制阶段，再次按下 Alt 空格就是完成保存
        if (CurrentPhase != Phase.Idle)
        {
            // 录制阶段再次 Alt+空格 = 完成保存
            FinishCapture();
            return;
        }

        // CaptureFocus returns null when there is no foreground process name or the focused
        // element has neither AutomationId nor Name, so such a window cannot start a session.
        var app = UiaTargetService.CaptureFocus();
        if (app == null || string.IsNullOrEmpty(app.AppKey))
        {
            try { SpeechHelper.Speak("未能识别当前窗口，无法录制"); } catch { }
            return;
        }

        _sessionApp = app;
        _currentTarget = null;
        // Any target or pending binding left from an earlier session is dropped before the new one
        // begins.
        _pending.Clear();
        CurrentPhase = Phase.AwaitingTarget;
        try { SpeechHelper.Speak($"已进入快捷键录制，当前软件：{app.AppTitle}。请用方向键或跳格键切换到要设置的功能，然后按回车键选定；全部设置完后，再按一次 Alt 加空格键保存。"); } catch { }
    }

    /// <summary>
    /// 结束录制：有录制过的快捷键才弹确认框保存，否则直接退出录制。
    /// </summary>
    private void FinishCapture()
    {
        // 在切换状态前先抓住参数，切完再弹窗（避免弹窗阻塞键盘钩子期间后续按键）
        var appName = _sessionApp?.AppTitle ?? "";
        List<Binding>? pendingList = null;
        // ToList copies the entries because ResetSession clears _pending on the next line; the
        // dialog runs later and would otherwise see an empty list.
        if (_pending.Count > 0) pendingList = _pending.ToList();

        ResetSession();

        // With nothing recorded, no dialog is shown; the session has already ended through
        // ResetSession above.
        if (pendingList != null)
        {
            // 弹窗切到 UI 线程，待钩子回调返回后再执行
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => ShowConfirmDialog(appName, pendingList)));
        }
        else
        {
            try { SpeechHelper.Speak("未录制任何快捷键，已退出录制"); } catch { }
        }
    }

    /// <summary>重置会话状态</summary>
    private void ResetSession()
    {
        CurrentPhase = Phase.Idle;
        _sessionApp = null;
        _currentTarget = null;
        _pending.Clear();
    }

    /// <summary>
    /// 弹最终确认框，"是"才保存。注意：这是弹窗回调，_pending 已经清空，用传入的 pendingList 保存。
    /// </summary>
    private void ShowConfirmDialog(string appName, List<Binding> pendingList)
    {
        try
        {
            var lines = pendingList.Select(b => $"{b.ElementName}　{b.Display}").ToArray();
            var r = System.Windows.MessageBox.Show(
                $"你当前设置了以下快捷键：\n\n{string.Join("\n", lines)}\n\n是否保存？",
                "保存快捷键",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question,
                System.Windows.MessageBoxResult.Yes);
            if (r == System.Windows.MessageBoxResult.Yes)
            {
                // Loading first matters: if _bindings were still unloaded and empty, SaveBindings
                // would write only this session's bindings over the stored list.
                EnsureLoaded();
                foreach (var b in pendingList)
                {
                    // A stored binding for the same app (case-insensitive) with the same modifier
                    // bits and key is replaced by the new one; bindings of other apps using the
                    // same keys are kept.
                    _bindings.RemoveAll(x => x.AppKey.Equals(b.AppKey, StringComparison.OrdinalIgnoreCase)
                                             && x.Modifiers == b.Modifiers && x.VirtualKey == b.VirtualKey);
                    _bindings.Add(b);
                }
                SaveBindings();
                try { SpeechHelper.Speak($"已保存 {pendingList.Count} 条快捷键"); } catch { }
            }
            else
            {
                try { SpeechHelper.Speak("已放弃本次设置"); } catch { }
            }
        }
        catch { }
    }
    #endregion

    #region 录制按键（核心键盘钩子分发）
    /// <summary>
    /// 由键盘钩子调用：录制阶段吸收指定按键。
    /// 返回 true 表示该按键已被录制吸收（丢弃），false 表示正常放行给系统/当前应用。
    /// </summary>
    public bool OnKey(int modifiers, int vk)
    {
        // With no session running, every key passes through to the system.
        if (CurrentPhase == Phase.Idle) return false;
        try
        {
            switch (CurrentPhase)
            {
                case Phase.AwaitingTarget: return OnKeyAwaitingTarget(modifiers, vk);
                case Phase.AwaitingKey: return OnKeyAwaitingKey(modifiers, vk);
            }
        }
        catch { }
        // An exception in either phase handler is swallowed and the key is passed through.
        return false;
    }

    /// <summary>
    /// 录制阶段「等待目标」阶段按键处理：
    /// 回车 → 按系统 UIA 焦点抓取当前元素；
    /// Esc → 结束录制；Alt+空格 → 完成保存。
    /// </summary>
    private bool OnKeyAwaitingTarget(int modifiers, int vk)
    {
        // 回车 → 按系统 UIA 焦点抓取当前元素
        if (vk == VK_RETURN)
        {
            // Focus is read again at Enter time. Focus inside a different process is rejected, and
            // Enter is consumed even then, so the target app never receives it.
            var target = UiaTargetService.CaptureFocus();
            if (target == null || !SameApp(target))
            {
                try { SpeechHelper.Speak("未能读取当前焦点，请再试一次"); } catch { }
                return true;
            }
            _currentTarget = target;
            CurrentPhase = Phase.AwaitingKey;
            try
            {
                // CaptureFocus guarantees that at least one of Name and AutomationId is non-empty,
                // so the spoken name is never blank.
                var name = string.IsNullOrEmpty(target.ElementName) ? target.AutomationId : target.ElementName;
                SpeechHelper.Speak($"已选定：{name}。请按下要指定的组合键，按 Esc 键重新选择。");
            }
            catch { }
            return true;  // 吸收回车
        }

        // Esc → 结束录制
        if (vk == VK_ESCAPE)
        {
            FinishCapture();
            return true;
        }

        // Alt + 空格 → 完成保存
        if (modifiers == 1 && vk == VK_SPACE)
        {
            // The check above needs modifiers to be exactly 1 (Alt alone). Ctrl+Alt+Space or
            // Alt+Shift+Space does not finish the session here and passes through.
            FinishCapture();
            return true;   // 吸收按键
        }

        return false;  // 其他按键走系统正常（跳格键、方向键等自动切换焦点）
    }

    /// <summary>
    /// 录制阶段「等待组合键」阶段按键处理：
    /// Esc → 放弃本次，回到等待目标；Alt+空格 → 完成保存；
    /// 修饰键（Alt/Ctrl/Shift/Win）→ 放行让系统处理；
    /// 其他按键 → 录制组合键（重复则覆盖），然后回到等待目标继续选择。
    /// </summary>
    private bool OnKeyAwaitingKey(int modifiers, int vk)
    {
        // Esc → 放弃本次，回到等待目标
        if (vk == VK_ESCAPE)
        {
            // Only the selected element is dropped; bindings already recorded in _pending stay for
            // the final save.
            _currentTarget = null;
            ResumeAwaitingTarget(); // 回到等待目标阶段
            try { SpeechHelper.Speak("请重新选择目标"); } catch { }
            return true;
        }

        // Alt + 空格 → 完成保存
        if (modifiers == 1 && vk == VK_SPACE)
        {
            FinishCapture();
            return true;
        }

        // 纯修饰键或 Win 键 → 放行，让系统有机会作为修饰键参与组合
        if (vk is VK_MENU or VK_CONTROL or VK_SHIFT or 0x5B or 0x5C) return false;

        // 必须带至少一个修饰键（Alt/Ctrl/Shift）才录制
        if ((modifiers & 7) == 0)
        {
            // For example, a bare F5 arrives with modifiers 0: it is refused but still consumed,
            // and the phase stays AwaitingKey.
            try { SpeechHelper.Speak("请加上 Alt、Ctrl 或 Shift 组合使用"); } catch { }
            return true;
        }

        // If no element was selected, the snapshot taken at session start is bound instead,
        // including the element that was focused then.
        var target = _currentTarget ?? _sessionApp;
        if (target != null)
        {
            var display = BuildDisplay(modifiers, vk);
            // 本次会话同一组合键覆盖（后设置的覆盖前面的）
            _pending.RemoveAll(b => b.Modifiers == modifiers && b.VirtualKey == vk);
            _pending.Add(new Binding
            {
                AppKey = target.AppKey,
                AppTitle = target.AppTitle,
                ElementName = string.IsNullOrEmpty(target.ElementName) ? target.AutomationId : target.ElementName,
                AutomationId = target.AutomationId,
                ControlType = target.ControlType,
                Modifiers = modifiers,
                VirtualKey = vk,
                Display = display,
                Enabled = true
            });
            _currentTarget = null;
            ResumeAwaitingTarget(); // 回到等待目标阶段，继续录制下一个目标
            try { SpeechHelper.Speak($"已记录：{display}。可继续选择下一个目标；设置完后按 Alt 加空格键保存。"); } catch { }
        }
        else
        {
            // Without any target nothing is recorded, but the key is still consumed.
            ResumeAwaitingTarget();
        }
        return true;
    }

    private void ResumeAwaitingTarget() => CurrentPhase = Phase.AwaitingTarget;

    /// <summary>判断目标是否和启动时是同一个软件（AppKey 相同）</summary>
    private bool SameApp(UiaTargetSnapshot target)
        => _sessionApp != null && target.AppKey.Equals(_sessionApp.AppKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>把修饰键组合格式化成"Alt+空格"这样的显示</summary>
    public static string BuildDisplay(int modifiers, int vk)
    {
        // Parts are always ordered Ctrl, Alt, Shift, then the key; modifiers 3 with vk 0x53 gives
        // "Ctrl+Alt+S".
        var parts = new List<string>();
        if ((modifiers & 2) != 0) parts.Add("Ctrl");
        if ((modifiers & 1) != 0) parts.Add("Alt");
        if ((modifiers & 4) != 0) parts.Add("Shift");
        parts.Add(VkToName(vk));
        return string.Join("+", parts);
    }

    /// <summary>虚拟键码转易读名称</summary>
    private static string VkToName(int vk) => vk switch
    {
        >= 0x41 and <= 0x5A => ((char)vk).ToString(),       // A-Z
        >= 0x30 and <= 0x39 => ((char)vk).ToString(),       // 0-9
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),           // F1-F24
        VK_SPACE => "空格",
        VK_RETURN => "回车",
        VK_ESCAPE => "Esc",
        0x09 => "Tab",
        0x08 => "退格",
        _ => $"键{vk}"
    };
    #endregion

    #region 执行：按 Alt+字母 等组合键用 UIA 打开功能
    /// <summary>
    /// 试图执行作用域快捷键：在当前前台软件里按保存的元素语义找到目标并激活。
    /// </summary>
    public bool TryExecute(int modifiers, int vk)
    {
        // Returns true when the combination counts as handled: a matching binding was dispatched,
        // or the "not set here" message was spoken. It returns false when nothing applies.
        EnsureLoaded();
        try
        {
            // 抓取当前前台软件
            var fg = UiaTargetService.CaptureFocus();
            if (fg == null || string.IsNullOrEmpty(fg.AppKey)) return false;

            // Takes the first enabled binding whose app and key combination match the foreground
            // process.
            var binding = _bindings.FirstOrDefault(b =>
                b.Enabled && b.AppKey.Equals(fg.AppKey, StringComparison.OrdinalIgnoreCase) &&
                b.Modifiers == modifiers && b.VirtualKey == vk);
            if (binding == null)
            {
                // 其他软件设置过这个组合键、而前台是乐享家族 → 仅语音提示
                if (_bindings.Any(b => b.Enabled && !b.AppKey.Equals(fg.AppKey, StringComparison.OrdinalIgnoreCase)
                                       && b.Modifiers == modifiers && b.VirtualKey == vk)
                    && ForegroundAppDetector.IsForegroundFenlaliaFamily())
                {
                    // Speaks the message and reports the key as handled only when another app
                    // binds the same keys and ForegroundAppDetector.IsForegroundFenlaliaFamily
                    // returns true.
                    try { SpeechHelper.Speak("当前软件未设置此快捷键"); } catch { }
                    return true;
                }
                return false;
            }

            // The background task gets a fresh snapshot and the name, rather than reading binding
            // itself.
            var target = new UiaTargetSnapshot
            {
                AppKey = binding.AppKey,
                AppTitle = binding.AppTitle,
                AutomationId = binding.AutomationId,
                ElementName = binding.ElementName,
                ControlType = binding.ControlType
            };
            var name = binding.ElementName;

            // 异步执行，避免阻塞键盘钩子
            _ = Task.Run(() =>
            {
                bool ok = UiaTargetService.FindAndActivate(target);
                try
                {
                    // The result is spoken through the UI dispatcher instead of from the
                    // thread-pool thread.
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { SpeechHelper.Speak(ok ? $"已打开 {name}" : "未找到目标，界面可能已切换"); } catch { }
                    }));
                }
                catch { }
            });
            return true;
        }
        catch { }
        return false;
    }
    #endregion

    #region 存储
    /// <summary>
    /// Settings key whose value is the JSON array of Binding objects.
    /// </summary>
    private const string StoreKey = "scoped_hotkey_bindings";
    private bool _bindingsLoaded;
    // 用户设置过的快捷键列表
    private List<Binding> _bindings = new();

    /// <summary>首次使用时加载存储的设置</summary>
    private void EnsureLoaded()
    {
        if (_bindingsLoaded) return;
        // The flag is set before reading, so a failed read or parse is not retried, and _bindings
        // stays empty for the rest of the run.
        _bindingsLoaded = true;
        try
        {
            var json = SettingsHelper.GetSetting(StoreKey, "");
            if (!string.IsNullOrEmpty(json))
                _bindings = JsonSerializer.Deserialize<List<Binding>>(json) ?? new();
        }
        catch { _bindings = new(); }
    }

    /// <summary>把当前设置全量写入存储（覆盖写即可）</summary>
    private void SaveBindings()
    {
        try { SettingsHelper.SetSetting(StoreKey, JsonSerializer.Serialize(_bindings)); } catch { }
    }

    /// <summary>删除指定快捷键条目（AppKey + Display 定位唯一条目）</summary>
    public bool Delete(string appKey, string display)
    {
        EnsureLoaded();
        // Every entry of that app with the same Display text is removed. The store is rewritten
        // only when at least one entry was removed.
        var n = _bindings.RemoveAll(b => b.AppKey.Equals(appKey, StringComparison.OrdinalIgnoreCase) && b.Display == display);
        if (n > 0) SaveBindings();
        return n > 0;
    }

    /// <summary>为设置面板提供"外部软件"分组数据：一个进程一组，组内每条是作用域快捷键</summary>
    public List<SoftwareHotkeyGroup> GetGroupsForSettings()
    {
        EnsureLoaded();
        var groups = new List<SoftwareHotkeyGroup>();
        try
        {
            // Only enabled bindings are listed, grouped by AppKey without regard to case. The
            // group title comes from the first binding's AppTitle, or the key if that is empty.
            foreach (var g in _bindings.Where(b => b.Enabled).GroupBy(b => b.AppKey, StringComparer.OrdinalIgnoreCase))
            {
                var first = g.First();
                groups.Add(new SoftwareHotkeyGroup
                {
                    PluginId = "ext:" + g.Key,
                    Name = string.IsNullOrEmpty(first.AppTitle) ? g.Key : first.AppTitle,
                    SubText = "外部软件（Alt+空格 录制）",
                    Items = g.Select(b => new HotkeyItem
                    {
                        Id = "scoped:" + g.Key + ":" + b.Display,
                        Name = b.ElementName,
                        Display = b.Display,
                        Scope = "作用域",
                        Level = HotkeyLevels.Alt,
                        PluginId = "ext:" + g.Key,
                        Modifiers = b.Modifiers,
                        VirtualKey = b.VirtualKey,
                        Enabled = true
                    }).ToList()
                });
            }
        }
        catch { }
        return groups;
    }

    /// <summary>查一下当前焦点元素有没有对应的作用域快捷键（供"当前窗口快捷键"提示）</summary>
    public string? FindDisplayForFocus(string appKey, string automationId, string elementName, string controlType)
    {
        EnsureLoaded();
        try
        {
            // A binding that has an AutomationId matches on the id alone. Otherwise it needs a
            // non-empty, equal Name, and an equal ControlType only when one was stored. The first
            // match's Display is returned.
            return _bindings.FirstOrDefault(b =>
                b.Enabled && b.AppKey.Equals(appKey, StringComparison.OrdinalIgnoreCase) &&
                ((!string.IsNullOrEmpty(b.AutomationId) && b.AutomationId == automationId) ||
                 (string.IsNullOrEmpty(b.AutomationId) && !string.IsNullOrEmpty(b.ElementName) && b.ElementName == elementName
                  && (string.IsNullOrEmpty(b.ControlType) || b.ControlType == controlType))))?.Display;
        }
        catch { return null; }
    }
    #endregion

    /// <summary>一条作用域快捷键绑定</summary>
    public sealed class Binding
    {
        public string AppKey { get; set; } = "";
        public string AppTitle { get; set; } = "";
        public string ElementName { get; set; } = "";
        public string AutomationId { get; set; } = "";
        public string ControlType { get; set; } = "";
        /// <summary>
        /// Bit flags as read by BuildDisplay: 1 Alt, 2 Ctrl, 4 Shift.
        /// </summary>
        public int Modifiers { get; set; }
        public int VirtualKey { get; set; }
        public string Display { get; set; } = "";
        /// <summary>
        /// TryExecute, GetGroupsForSettings and FindDisplayForFocus ignore disabled entries.
        /// </summary>
        public bool Enabled { get; set; } = true;
    }
}
