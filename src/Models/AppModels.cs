/*
 * Plain data holders for the device list and hotkey settings. A device pairs a name with an IP
 * address, and hotkey bindings are gathered per plugin into groups for display.
 */
using System.Collections.Generic;

namespace TeltaVel.Windows.Models
{
    public class DeviceInfo
    {
        public string Ip { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Two-line label with the name above the IP. ToString returns the same text, so list
        /// controls that show an item's string get both lines.
        /// </summary>
        public string DisplayText => Name + "\n" + Ip;
        public override string ToString() => DisplayText;
    }

    /// <summary>
    /// 一条快捷键绑定。Modifiers 与 RegisterHotKey 一致：1 Alt、2 Ctrl、4 Shift；
    /// PluginId 为空表示工具箱本体的功能。
    /// </summary>
    public class HotkeyItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Display { get; set; } = "";
        public string Scope { get; set; } = "";
        public string Level { get; set; } = "";
        public string PluginId { get; set; } = "";
        /// <summary>
        /// Modifier flags are summed, so Ctrl+Shift is 2 + 4 = 6.
        /// </summary>
        public int Modifiers { get; set; }
        public int VirtualKey { get; set; }
        public bool Enabled { get; set; }
    }

    public class SoftwareHotkeyGroup
    {
        public string PluginId { get; set; } = "";
        public string Name { get; set; } = "";
        public string SubText { get; set; } = "";
        public List<HotkeyItem> Items { get; set; } = new List<HotkeyItem>();
    }
}
