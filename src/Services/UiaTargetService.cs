/*
 * Reads the system UI Automation focus together with the foreground window's process name and
 * title, and later locates a matching element in the foreground window and triggers it.
 * CaptureFocus builds the snapshot. FindAndActivate first checks that the foreground process still
 * matches the snapshot's AppKey. FindElement then searches the window's descendants, and Activate
 * tries Invoke, Select, Toggle and Expand before falling back to SetFocus. Both public methods
 * catch their exceptions and report failure as null or false.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;

namespace TeltaVel.Windows.Services;

/// <summary>
/// AppKey holds the process name, and ControlType holds the control type's ProgrammaticName such as
/// "ControlType.Button".
/// </summary>
public class UiaTargetSnapshot
{
    public string AppKey { get; set; } = "";
    public string AppTitle { get; set; } = "";
    public string AutomationId { get; set; } = "";
    public string ElementName { get; set; } = "";
    public string ControlType { get; set; } = "";
}

public static class UiaTargetService
{
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    /// <summary>按 UIA 抓取当前焦点元素与前台进程信息。</summary>
    public static UiaTargetSnapshot? CaptureFocus()
    {
        try
        {
            // 读取系统 UIA 焦点元素。
            var focused = AutomationElement.FocusedElement;
            if (focused == null) return null;

            var info = new UiaTargetSnapshot();
            // Each property is read in its own try, so a failing read leaves only that field
            // empty.
            try { info.AutomationId = focused.Current.AutomationId ?? ""; } catch { }
            try { info.ElementName = focused.Current.Name ?? ""; } catch { }
            try { info.ControlType = focused.Current.ControlType.ProgrammaticName; } catch { }

            try
            {
                var hwnd = GetForegroundWindow();
                if (hwnd != IntPtr.Zero)
                {
                    GetWindowThreadProcessId(hwnd, out var pid);
                    if (pid > 0)
                    {
                        // ProcessName has no file extension; callers compare it without regard to
                        // case.
                        using var proc = Process.GetProcessById((int)pid);
                        info.AppKey = proc.ProcessName ?? "";

                        // At most 255 title characters are read. A blank title falls back to the
                        // process name, so AppTitle is never empty once AppKey is set.
                        var sb = new StringBuilder(256);
                        if (GetWindowText(hwnd, sb, sb.Capacity) > 0 && sb.ToString().Trim().Length > 0)
                            info.AppTitle = sb.ToString().Trim();
                        if (string.IsNullOrEmpty(info.AppTitle)) info.AppTitle = info.AppKey;
                    }
                }
            }
            catch { }

            // A snapshot needs a process name plus at least one of AutomationId or Name, because
            // those are what FindElement can search for.
            if (string.IsNullOrEmpty(info.AppKey)) return null;
            if (string.IsNullOrEmpty(info.AutomationId) && string.IsNullOrEmpty(info.ElementName)) return null;
            return info;
        }
        catch { return null; }
    }

    /// <summary>在前台进程内按保存的语义精确匹配元素并激活。</summary>
    public static bool FindAndActivate(UiaTargetSnapshot target)
    {
        try
        {
            if (target == null || string.IsNullOrEmpty(target.AppKey)) return false;
            var hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return false;
            GetWindowThreadProcessId(hwnd, out var pid);
            string curKey;
            using (var p = Process.GetProcessById((int)pid)) curKey = p.ProcessName ?? "";
            // If another process is now in front, nothing is searched or activated.
            if (!string.Equals(curKey, target.AppKey, StringComparison.OrdinalIgnoreCase)) return false;

            // The search root is the foreground window only, not other windows of the same
            // process.
            var root = AutomationElement.FromHandle(hwnd);
            if (root == null) return false;

            var el = FindElement(root, target);
            if (el == null) return false;
            return Activate(el);
        }
        catch { return false; }
    }

    private static AutomationElement? FindElement(AutomationElement root, UiaTargetSnapshot t)
    {
        // 先按 AutomationId 精确匹配。
        if (!string.IsNullOrEmpty(t.AutomationId))
        {
            // The AutomationId match is tried first, across all descendants of the window.
            var cond = new PropertyCondition(AutomationElement.AutomationIdProperty, t.AutomationId);
            var found = root.FindFirst(TreeScope.Descendants, cond);
            if (found != null) return found;
        }

        if (!string.IsNullOrEmpty(t.ElementName))
        {
            // When the stored control type cannot be parsed, the exact search uses the Name alone.
            Condition cond = new PropertyCondition(AutomationElement.NameProperty, t.ElementName);
            if (!string.IsNullOrEmpty(t.ControlType) && TryParseControlType(t.ControlType, out var ct))
                cond = new AndCondition(cond, new PropertyCondition(AutomationElement.ControlTypeProperty, ct));

            var found = root.FindFirst(TreeScope.Descendants, cond);
            if (found != null) return found;

            // 模糊匹配名称，仍保留原控件类型过滤。
            if (!string.IsNullOrEmpty(t.ControlType) && TryParseControlType(t.ControlType, out var ct2))
            {
                // Substring fallback restricted to the stored control type: a stored "Save"
                // matches the first button whose name contains it, e.g. "Save As". Without a
                // parsable type there is no fallback.
                var list = root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ct2));
                foreach (AutomationElement e in list)
                {
                    try
                    {
                        if ((e.Current.Name ?? "").Contains(t.ElementName, StringComparison.Ordinal)) return e;
                    }
                    catch { }
                }
            }
        }
        return null;
    }

    private static bool TryParseControlType(string programmaticName, out ControlType ct)
    {
        try
        {
            // ProgrammaticName 形如 "ControlType.Button"，取最后一段匹配静态属性。
            var shortName = programmaticName[(programmaticName.LastIndexOf('.') + 1)..];
            var propInfo = typeof(ControlType).GetProperty(shortName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (propInfo?.GetValue(null) is ControlType c) { ct = c; return true; }
        }
        catch { }
        // Custom is only a placeholder; callers use ct only when the method returns true.
        ct = ControlType.Custom;
        return false;
    }

    private static bool Activate(AutomationElement el)
    {
        try
        {
            // The first supported pattern wins, in the order Invoke, SelectionItem, Toggle,
            // ExpandCollapse. An element with none of them is just focused, and true is still
            // returned.
            if (el.TryGetCurrentPattern(InvokePattern.Pattern, out var p)) { ((InvokePattern)p).Invoke(); return true; }
            if (el.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var p2)) { ((SelectionItemPattern)p2).Select(); return true; }
            if (el.TryGetCurrentPattern(TogglePattern.Pattern, out var p3)) { ((TogglePattern)p3).Toggle(); return true; }
            if (el.TryGetCurrentPattern(ExpandCollapsePattern.Pattern, out var p4)) { ((ExpandCollapsePattern)p4).Expand(); return true; }
            el.SetFocus();
            return true;
        }
        catch { return false; }
    }
}
