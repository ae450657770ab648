/*
 * Defines display-label constants for the three hotkey layers and a Flags enum of modifier keys
 * that can be combined bitwise.
 */
using System;

namespace TeltaVel.Windows.Models
{
    /// <summary>
    /// 快捷键层级常量
    /// </summary>
    public static class HotkeyLevels
    {
        /// <summary>功能层（Alt）</summary>
        public const string Alt = "功能层";
        /// <summary>开关层（Ctrl）</summary>
        public const string Ctrl = "开关层";
        /// <summary>系统直达层（Shift）</summary>
        public const string Shift = "系统直达层";
    }

    /// <summary>
    /// 快捷键修饰键
    /// </summary>
    [Flags]
    public enum HotkeyModifiers
    {
        None = 0,
        /// <summary>
        /// Each modifier is its own power of two, so combinations OR together without overlap:
        /// Alt|Ctrl is 3, and Ctrl|Shift|Win is 14.
        /// </summary>
        Alt = 1,
        Ctrl = 2,
        Shift = 4,
        Win = 8,
    }
}
