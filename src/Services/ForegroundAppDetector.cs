/*
 * Finds which process owns the foreground window using Win32 calls. GetForegroundAppPath goes from
 * the window handle to the process id to the executable path. It tries Process.MainModule first,
 * then falls back to OpenProcess with limited query rights and QueryFullProcessImageName.
 * IsForegroundSelf compares the owner's id with this process. IsFenlaliaFamilyPath classifies a
 * path by its file name, either by fixed substrings or by matching an installed plugin name. Every
 * failure ends as an empty string or false instead of an exception.
 */
using System.Runtime.InteropServices;

namespace TeltaVel.Windows.Services;

using System;
using System.Diagnostics;
using System.Text;
using TeltaVel.Windows.Models;

/// <summary>
/// 当前前台应用检测：通过 Win32 API 查询前台窗口所属进程的路径。
/// </summary>
public static class ForegroundAppDetector
{
    /// <summary>
    /// Handles are pointer-sized integers, and a zero handle means there is no foreground window.
    /// </summary>
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint QueryFullProcessImageName(nint hProcess, uint dwFlags, StringBuilder lpExeName, ref uint lpdwSize);
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint hObject);

    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>获取当前前台窗口所属进程的完整路径；失败返回空字符串。</summary>
    public static string GetForegroundAppPath()
    {
        try
        {
            var hWnd = GetForegroundWindow();
            if (hWnd == IntPtr.Zero) return "";
            // pid stays 0 when the window is gone or the call fails.
            GetWindowThreadProcessId(hWnd, out uint pid);
            if (pid == 0) return "";

            using var proc = Process.GetProcessById((int)pid);
            try
            {
                // MainModule throws when this process may not read the target's modules, which
                // leads to the catch below.
                var path = proc.MainModule?.FileName;
                return path ?? "";
            }
            catch
            {
                // Process.Handle asks for full access, which an elevated process denies; the
                // limited-query right is enough for the image name.
                var hProcess = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (hProcess == 0) return "";
                try
                {
                    // cap goes in as the buffer's capacity in characters and comes back as the
                    // number written. A nonzero return means success.
                    var sb = new StringBuilder(1024);
                    uint cap = (uint)sb.Capacity;
                    if (QueryFullProcessImageName(hProcess, 0, sb, ref cap) != 0)
                        return sb.ToString();
                }
                catch { }
                finally { CloseHandle(hProcess); }
                return "";
            }
        }
        catch { return ""; }
    }

    /// <summary>当前前台进程是否就是乐享工具箱自身。</summary>
    public static bool IsForegroundSelf()
    {
        try
        {
            var hWnd = GetForegroundWindow();
            if (hWnd == IntPtr.Zero) return false;
            GetWindowThreadProcessId(hWnd, out uint pid);
            // True only when the foreground window belongs to this very process.
            return (int)pid == Environment.ProcessId;
        }
        catch { return false; }
    }

    /// <summary>
    /// 判定当前前台应用是否属于乐享系列应用。匹配规则：
    ///   1) 进程文件名包含 "draderia" 或 "Fenlalia"
    ///   2) 进程文件名与已安装的插件名（<see cref="PluginInfo.Name"/>）一致（忽略大小写）
    /// </summary>
    public static bool IsForegroundFenlaliaFamily()
    {
        var path = GetForegroundAppPath();
        if (string.IsNullOrEmpty(path)) return false;
        return IsFenlaliaFamilyPath(path);
    }

    public static bool IsFenlaliaFamilyPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Only the file name without extension is compared. "C:\\Apps\\MyPlugin.exe" gives
        // "MyPlugin", which matches a plugin named "myplugin" because case is ignored.
        var name = System.IO.Path.GetFileNameWithoutExtension(path);
        if (name.IndexOf("draderia", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (name.IndexOf("Fenlalia", StringComparison.OrdinalIgnoreCase) >= 0) return true;

        try
        {
            // A failed plugin lookup is ignored, so the path simply does not match.
            var plugins = PluginManager.Instance.GetAllPlugins();
            foreach (var p in plugins)
            {
                if (p == null || string.IsNullOrEmpty(p.Name)) continue;
                if (name.Equals(p.Name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch { }
        return false;
    }
}
