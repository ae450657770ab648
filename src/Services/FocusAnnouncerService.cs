/*
 * Speaks the shortcut of the control that has keyboard focus. It is switched on and off through a
 * stored "true"/"false" setting, and Start and Stop add or remove a UI Automation focus-changed
 * handler. For each focus change, the handler reads the element's automation id, name, control
 * type and owning process name, and asks ScopedHotkeyService for a display string. It then queues
 * speech on the WPF dispatcher. A process-and-shortcut pair spoken less than five seconds earlier
 * is skipped. _running records whether the handler is registered, and the cooldown table is
 * accessed under _lock.
 */
namespace TeltaVel.Windows.Services;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Automation;
using TeltaVel.Windows.Helpers;

/// <summary>
/// 焦点播报服务：监听窗口焦点变化，当焦点落在声明了快捷键的控件上时，
/// 自动语音播报快捷键。同一快捷键 5 秒内不重复播报。
/// </summary>
public static class FocusAnnouncerService
{
    private const string SettingsKey = "hotkey_focus_announce";
    private static bool _running;
    /// <summary>
    /// Key is "process|display", and the value is when that pair was last spoken.
    /// </summary>
    private static readonly Dictionary<string, DateTime> _lastSpoken = new();
    private static readonly object _lock = new();
    private const int CooldownSeconds = 5;

    public static bool IsEnabled()
    {
        // Any stored value other than the exact text "true" counts as disabled.
        return SettingsHelper.GetSetting(SettingsKey, "false") == "true";
    }

    public static void SetEnabled(bool enabled)
    {
        SettingsHelper.SetSetting(SettingsKey, enabled ? "true" : "false");
        if (enabled)
            Start();
        else
            Stop();
    }

    public static void ApplyFromSettings()
    {
        if (IsEnabled())
            Start();
        else
            Stop();
    }

    public static void Start()
    {
        if (_running) return;
        try
        {
            // _running is set only after the handler was added, so a failed Start can be retried.
            Automation.AddAutomationFocusChangedEventHandler(OnFocusChanged);
            _running = true;
        }
        catch { }
    }

    public static void Stop()
    {
        if (!_running) return;
        _running = false;
        // RemoveAllEventHandlers removes every UI Automation handler this process registered, not
        // just this one.
        try { Automation.RemoveAllEventHandlers(); } catch { }
        // Emptying the cooldowns lets a restarted service speak at once.
        lock (_lock) { _lastSpoken.Clear(); }
    }

    private static void OnFocusChanged(object sender, AutomationFocusChangedEventArgs e)
    {
        try
        {
            if (!_running) return;
            var focusElement = sender as AutomationElement;
            if (focusElement == null) return;

            var processName = "";
            var autoId = "";
            var name = "";
            var controlType = "";

            // Each property is read separately, so one failed read leaves only that value empty.
            try { autoId = focusElement.Current.AutomationId ?? ""; } catch { }
            try { name = focusElement.Current.Name ?? ""; } catch { }
            try { controlType = focusElement.Current.ControlType.ProgrammaticName; } catch { }

            try
            {
                using var proc = Process.GetProcessById(focusElement.Current.ProcessId);
                processName = proc.ProcessName ?? "";
            }
            catch { }
            // Without a process name, no lookup is made.
            if (string.IsNullOrEmpty(processName)) return;

            var display = ScopedHotkeyService.Instance.FindDisplayForFocus(processName, autoId, name, controlType);
            if (string.IsNullOrEmpty(display)) return;

            var key = processName + "|" + display;
            lock (_lock)
            {
                // The time is recorded before speaking. If a pair is spoken at 0 s, focus at 3 s
                // is skipped, and focus at 6 s speaks again and resets the time.
                if (_lastSpoken.TryGetValue(key, out var last) && (DateTime.Now - last).TotalSeconds < CooldownSeconds)
                    return;
                _lastSpoken[key] = DateTime.Now;
            }

            // For example, "Ctrl+Shift+S" is spoken as "快捷键 Ctrl 加 Shift 加 S".
            var text = "快捷键 " + display.Replace("+", " 加 ");
            try
            {
                // BeginInvoke queues the speech on the UI thread and does not wait for it. Without
                // a current Application, nothing is spoken.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { SpeechHelper.Speak(text); } catch { }
                }));
            }
            catch { }
        }
        catch { }
    }
}
