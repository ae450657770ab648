/*
 * Gives WPF windows a blurred or translucent backdrop by calling DWM and user32 APIs on the window
 * handle. It chooses the effect by Windows version and moves down a fallback chain when an attempt
 * reports failure. ApplyGlass applies the effect, registers WndProc on the window's HwndSource so
 * the effect is set again when DWM composition changes, and then asks for a dark title bar;
 * RemoveGlass removes that hook and disables the accent policy. The accent effects pass an
 * AccentPolicy through unmanaged memory to SetWindowCompositionAttribute. Failures are swallowed
 * throughout, so the window keeps its default look.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TeltaVel.Windows.Helpers
{
    /// <summary>
    /// DWM 毛玻璃效果工具
    /// Windows 11: Mica / Acrylic 模糊
    /// Windows 10: Acrylic 模糊
    /// Windows 7:  Aero Glass
    /// </summary>
    public static class GlassHelper
    {
        // ── DWM / Accent API ──────────────────────────────────

        [DllImport("user32.dll", EntryPoint = "SetWindowCompositionAttribute")]
        private static extern int SetWindowCompositionAttribute(nint hwnd, ref WindowCompositionAttributeData data);

        [DllImport("dwmapi.dll", EntryPoint = "DwmExtendFrameIntoClientArea")]
        private static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref Margins margins);

        [DllImport("dwmapi.dll", EntryPoint = "DwmIsCompositionEnabled")]
        private static extern int DwmIsCompositionEnabled(out bool enabled);

        /// <summary>
        /// Returns an HRESULT where 0 means success; TryApplySystemBackdrop relies on that value,
        /// and the other callers ignore it.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

        // ── Win10/11 系统特效 ───────────────────────────────────

        private const int DWMWA_USE_IMMERSIVE_DARK_MODE     = 20;
        /// <summary>
        /// The integer value of this attribute selects the backdrop kind from the DWMSBT_
        /// constants; ApplyGlass writes MAINWINDOW and RemoveGlass writes NONE.
        /// </summary>
        private const int DWMWA_SYSTEMBACKDROP_TYPE         = 38;
        private const int DWMWA_MICA                        = 1029;
        private const int DWMSBT_AUTO                       = 0;
        private const int DWMSBT_NONE                       = 1;
        private const int DWMSBT_MAINWINDOW                 = 2;  // Mica
        private const int DWMSBT_TRANSIENTWINDOW            = 3;  // Acrylic
        private const int DWMSBT_TABBEDWINDOW               = 4;  // Tabbed

        // ── 应用毛玻璃 ──────────────────────────────────────────

        /// <summary>
        /// 为窗口添加 DWM 毛玻璃效果
        /// </summary>
        public static void ApplyGlass(Window window)
        {
            // Performance mode skips everything, including the hook and the dark title bar, so the
            // window keeps its default frame.
            if (SettingsHelper.IsPerformanceMode()) return;

            // EnsureHandle creates the native window if it does not exist yet, so this can run
            // before the window is first shown.
            var hwnd = new WindowInteropHelper(window).EnsureHandle();

            // Hook WndProc for accent policy reset
            var source = HwndSource.FromHwnd(hwnd);
            // FromHwnd yields null when no WPF source owns the handle; the effect is still applied
            // in that case, but it is not set again on composition changes.
            source?.AddHook(WndProc);

            // 尝试 Win11 Mica
            if (IsWindows11OrLater())
            {
                // On Windows 11 the order is Mica system backdrop, then acrylic if the DWM call
                // fails, then plain blur, whose result is not checked.
                if (!TryApplySystemBackdrop(hwnd, DWMSBT_MAINWINDOW))
                    if (!TryApplyAcrylic(hwnd))
                        TryApplyBlurBehind(hwnd);
            }
            // 尝试 Win10 Acrylic
            else if (IsWindows10OrLater())
            {
                if (!TryApplyAcrylic(hwnd))
                    TryApplyBlurBehind(hwnd);
            }
            else
            {
                // Windows 7: Aero Glass
                TryApplyAero(hwnd);
            }

            // 深色标题栏
            TryApplyDarkMode(hwnd);
        }

        /// <summary>
        /// 移除窗口毛玻璃效果
        /// </summary>
        public static void RemoveGlass(Window window)
        {
            try
            {
                var hwnd = new WindowInteropHelper(window).EnsureHandle();
                // 移除 ApplyGlass 加的钩子，系统合成变化时不再重新应用毛玻璃
                HwndSource.FromHwnd(hwnd)?.RemoveHook(WndProc);
                // Disabling the accent policy undoes what TryApplyAcrylic or TryApplyBlurBehind
                // set.
                var accent = new AccentPolicy
                {
                    AccentState = AccentState.ACCENT_DISABLED,
                    AccentFlags = 0,
                    GradientColor = 0
                };
                // The policy has to sit in unmanaged memory because the data struct carries only a
                // pointer and a size; the block is freed right after the call.
                var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(accent));
                Marshal.StructureToPtr(accent, ptr, false);
                var data = new WindowCompositionAttributeData
                {
                    Attribute = WindowCompositionAttribute.WCA_ACCENT_POLICY,
                    SizeOfData = Marshal.SizeOf(accent),
                    Data = ptr
                };
                SetWindowCompositionAttribute(hwnd, ref data);
                Marshal.FreeHGlobal(ptr);

                // 恢复系统默认
                if (IsWindows11OrLater())
                {
                    // Setting the backdrop type to none clears the Mica backdrop that ApplyGlass
                    // chose on Windows 11.
                    int none = DWMSBT_NONE;
                    DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref none, sizeof(int));
                }
            }
            catch { }
        }

        // ── 系统版本检测 ────────────────────────────────────────

        public static bool IsWindows10OrLater()
        {
            // Any major version of 10 or higher counts, which includes Windows 11; lower versions
            // take the Aero path in ApplyGlass.
            return Environment.OSVersion.Version.Major >= 10;
        }

        public static bool IsWindows11OrLater()
        {
            if (Environment.OSVersion.Version.Major < 10) return false;
            // Windows 11 = 10.0.22000+
            try
            {
                // The registry build number is checked first; if the key or value is missing,
                // unparsable or below 22000, or if reading throws, the build from
                // Environment.OSVersion decides. Example: "22631" returns true here, while "19045"
                // falls through to the second check.
                using var key = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                var buildStr = key?.GetValue("CurrentBuildNumber")?.ToString();
                if (int.TryParse(buildStr, out int build) && build >= 22000)
                    return true;
            }
            catch { }
            return Environment.OSVersion.Version.Build >= 22000;
        }

        public static string GetOsVersion()
        {
            if (IsWindows11OrLater()) return "Windows 11";
            if (IsWindows10OrLater()) return "Windows 10";
            // Every version below 10 is reported as Windows 7.
            return "Windows 7";
        }

        // ── 内部方法 ────────────────────────────────────────────

        /// <summary>尝试 Win11 系统 Backdrop（Mica / Acrylic / Tabbed）</summary>
        private static bool TryApplySystemBackdrop(nint hwnd, int backdropType)
        {
            try
            {
                int result = DwmSetWindowAttribute(
                    hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref backdropType, sizeof(int));
                // Example: S_OK (0) returns true; any failing HRESULT returns false and lets
                // ApplyGlass try acrylic next.
                return result == 0;
            }
            catch { return false; }
        }

        /// <summary>Win10 Acrylic 模糊效果</summary>
        private static bool TryApplyAcrylic(nint hwnd)
        {
            try
            {
                var accent = new AccentPolicy
                {
                    AccentState = AccentState.ACCENT_ENABLE_ACRYLICBLURBEHIND,
                    AccentFlags = 2,          // 绘制所有边框
                    GradientColor = 0x661A1A1A // 半透明深灰叠加色
                };
                var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(accent));
                Marshal.StructureToPtr(accent, ptr, false);
                var data = new WindowCompositionAttributeData
                {
                    Attribute = WindowCompositionAttribute.WCA_ACCENT_POLICY,
                    SizeOfData = Marshal.SizeOf(accent),
                    Data = ptr
                };
                int result = SetWindowCompositionAttribute(hwnd, ref data);
                Marshal.FreeHGlobal(ptr);
                // SetWindowCompositionAttribute 成功时返回非零
                return result != 0;
            }
            catch { return false; }
        }

        /// <summary>Windows 7 Aero Glass 或通用 BlurBehind</summary>
        private static void TryApplyBlurBehind(nint hwnd)
        {
            try
            {
                var accent = new AccentPolicy
                {
                    AccentState = AccentState.ACCENT_ENABLE_BLURBEHIND,
                    AccentFlags = 0,
                    GradientColor = 0
                };
                var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(accent));
                Marshal.StructureToPtr(accent, ptr, false);
                var data = new WindowCompositionAttributeData
                {
                    Attribute = WindowCompositionAttribute.WCA_ACCENT_POLICY,
                    SizeOfData = Marshal.SizeOf(accent),
                    Data = ptr
                };
                // The result is ignored because this is the last fallback and nothing follows it.
                SetWindowCompositionAttribute(hwnd, ref data);
                Marshal.FreeHGlobal(ptr);
            }
            catch { }
        }

        /// <summary>Windows 7 Aero Glass（DWM 框扩展）</summary>
        private static void TryApplyAero(nint hwnd)
        {
            try
            {
                // The frame is extended only when the query succeeds and reports composition
                // enabled; otherwise the window is left unchanged.
                if (DwmIsCompositionEnabled(out var enabled) == 0 && enabled)
                {
                    // A value of -1 on every side asks DWM to extend the frame across the whole
                    // client area.
                    var margins = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
                    DwmExtendFrameIntoClientArea(hwnd, ref margins);
                }
            }
            catch { }
        }

        /// <summary>Win10/11 深色标题栏</summary>
        private static void TryApplyDarkMode(nint hwnd)
        {
            if (IsWindows10OrLater())
            {
                try
                {
                    int trueVal = 1;
                    // The HRESULT is ignored, so a system that rejects this attribute keeps its
                    // default title bar.
                    DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref trueVal, sizeof(int));
                }
                catch { }
            }
        }

        /// <summary>
        /// WndProc hook: re-apply glass effects when DWM composition changes.
        /// </summary>
        private static nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            const int WM_DWMCOMPOSITIONCHANGED = 0x031E;
            if (msg == WM_DWMCOMPOSITIONCHANGED)
            {
                ReapplyToHwnd(hwnd);
            }
            // Returning zero without setting handled lets WPF and any other hooks still process
            // every message, including this one.
            return nint.Zero;
        }

        /// <summary>Re-apply glass effects to an existing hwnd.</summary>
        private static void ReapplyToHwnd(nint hwnd)
        {
            if (IsWindows11OrLater())
            {
                // On Windows 11 only the system backdrop is tried again here, without the acrylic
                // or blur fallbacks that ApplyGlass uses.
                TryApplySystemBackdrop(hwnd, DWMSBT_MAINWINDOW);
            }
            else if (IsWindows10OrLater())
            {
                if (!TryApplyAcrylic(hwnd))
                    TryApplyBlurBehind(hwnd);
            }
            else
            {
                TryApplyAero(hwnd);
            }
        }

        // ── P/Invoke structs ────────────────────────────────────

        [StructLayout(LayoutKind.Sequential)]
        private struct AccentPolicy
        {
            /// <summary>
            /// Sequential layout marshals the fields in declaration order, so their order and types
            /// form the native layout; every caller leaves AnimationId at 0.
            /// </summary>
            public AccentState AccentState;
            public int AccentFlags;
            public int GradientColor;
            public int AnimationId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Margins
        {
            public int Left, Right, Top, Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowCompositionAttributeData
        {
            /// <summary>
            /// Sequential layout places the pointer after the attribute, with padding on 64-bit, so
            /// reordering fields would change what the native call reads.
            /// </summary>
            public WindowCompositionAttribute Attribute;
            public nint Data;
            public int SizeOfData;
        }

        private enum WindowCompositionAttribute
        {
            /// <summary>
            /// The only attribute used; it tells SetWindowCompositionAttribute that Data points to
            /// an AccentPolicy.
            /// </summary>
            WCA_ACCENT_POLICY = 19
        }

        private enum AccentState
        {
            ACCENT_DISABLED = 0,
            ACCENT_ENABLE_GRADIENT = 1,
            ACCENT_ENABLE_TRANSPARENTGRADIENT = 2,
            ACCENT_ENABLE_BLURBEHIND = 3,
            ACCENT_ENABLE_ACRYLICBLURBEHIND = 4,
            ACCENT_ENABLE_HOSTBACKDROP = 5,
            ACCENT_INVALID_STATE = 6
        }
    }
}
