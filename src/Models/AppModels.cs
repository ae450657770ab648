using System.Collections.Generic;

namespace TeltaVel.Windows.Models
{
    /// <summary>
    /// Display text puts the name above the IP on two lines; ToString returns the same so plain
    /// bindings match it.
    /// </summary>
    public class DeviceInfo
    {
        public string Ip { get; set; } = "";
        public string Name { get; set; } = "";
        public string DisplayText => Name + "\n" + Ip;
        public override string ToString() => DisplayText;
    }

    public class SoftwareHotkeyGroup
    {
        public string PluginId { get; set; } = "";
        public string Name { get; set; } = "";
        public string SubText { get; set; } = "";
        public List<HotkeyItem> Items { get; set; } = new List<HotkeyItem>();
    }
}
