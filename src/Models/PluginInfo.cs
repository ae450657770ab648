/*
 * Describes a plugin manifest as read and written by System.Text.Json: identity, type, entry
 * points, permissions, compatibility ranges, actions, settings and home-screen entries.
 * Initializers supply defaults, so a manifest that omits a field still yields a usable value.
 * PluginDir and TypeLabel are kept out of the JSON. TypeLabel maps the type string to a display
 * label. A separate update record carries the latest version, link, notes and size for one plugin
 * id.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TeltaVel.Windows.Services;

namespace TeltaVel.Windows.Models
{
    public class PluginInfo
    {
        /// <summary>
        /// Initializers such as version 0.0.1, category 插件 and Enabled true apply whenever the JSON
        /// leaves the field out.
        /// </summary>
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Version { get; set; } = "0.0.1";
        public string Author { get; set; } = "";
        public string Description { get; set; } = "";
        public string Category { get; set; } = "插件";
        public string Icon { get; set; } = "";
        public bool Enabled { get; set; } = true;

        /// <summary>插件类型：config / native / apk / voice / lua / javascript / hybrid</summary>
        [JsonPropertyName("type")]
        public string PluginType { get; set; } = "config";

        /// <summary>
        /// The nullable sections stay null when the manifest omits them, so readers must check them
        /// before use. The list members below start empty instead.
        /// </summary>
        public PluginEntryPoint? EntryPoint { get; set; }
        public PluginPermissions? Permissions { get; set; }
        public PluginCompatibility? Compatibility { get; set; }
        public List<string> SupportedPlatforms { get; set; } = new();
        public List<PluginAction> Actions { get; set; } = new();
        public List<PluginSetting> Settings { get; set; } = new();
        public List<PluginHomeEntry> HomeEntries { get; set; } = new();
        public string? Signature { get; set; }
        public bool IsOfficial { get; set; } = false;

        /// <summary>脚本列表</summary>
        public List<PluginScript> Scripts { get; set; } = new();

        /// <summary>
        /// JsonIgnore applies both ways. Saving never writes the local directory, and loading
        /// always leaves it null until code sets it.
        /// </summary>
        [JsonIgnore]
        public string? PluginDir { get; set; }

        /// <summary>
        /// Matching is exact and case-sensitive. A type of "Lua", or any unlisted value, falls
        /// through and is shown as the raw string.
        /// </summary>
        [JsonIgnore]
        public string TypeLabel => PluginType switch
        {
            "lua" => "Lua 脚本插件",
            "javascript" => "JavaScript 脚本插件",
            "hybrid" => "混合插件 (Lua/JS)",
            "native" => "原生 EXE 插件",
            "config" => "配置类插件",
            "voice" => "语音类插件",
            "apk" => "APK 插件（仅安卓）",
            _ => PluginType
        };
    }

    // ---- 动作、设置、首页入口、脚本 ----

    public class PluginAction
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>动作脚本文件，相对插件目录</summary>
        public string Script { get; set; } = "";
    }

    public class PluginSetting
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>boolean / select / activity / string / number / hidden</summary>
        public string Type { get; set; } = "";
        public string DefaultValue { get; set; } = "";
        /// <summary>
        /// Starts as an empty array, not null, when the manifest gives no options. DefaultValue is
        /// held as text whatever the Type.
        /// </summary>
        public string[] Options { get; set; } = Array.Empty<string>();
    }

    public class PluginHomeEntry
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Icon { get; set; } = "";
        /// <summary>点击时执行的动作；为空时执行第一个动作</summary>
        public string ActionId { get; set; } = "";
    }

    public class PluginScript
    {
    }

    // ---- 权限 ----

    public class PluginPermissions
    {
        /// <summary>
        /// Every permission defaults to false, so a manifest grants only the ones it sets to true.
        /// </summary>
        public bool AccessScreen { get; set; } = false;
        public bool AccessSystem { get; set; } = false;
        public bool AccessNetwork { get; set; } = false;
        public bool AccessFiles { get; set; } = false;
        public bool AccessTTS { get; set; } = false;
        public bool SimulateActions { get; set; } = false;
    }

    // ---- 入口点 ----

    public class PluginEntryPoint
    {
        public string? MainScript { get; set; }
        public string? MainActivity { get; set; }
        public string? OnLoad { get; set; }
        public string? OnUnload { get; set; }
        public string? OnEnable { get; set; }
        public string? OnDisable { get; set; }
    }

    // ---- 兼容性 ----

    public class PluginCompatibility
    {
        public AndroidCompatibility? Android { get; set; }
        public WindowsCompatibility? Windows { get; set; }
        public AppVersionCompatibility? AppVersion { get; set; }
    }

    public class AndroidCompatibility
    {
        /// <summary>
        /// Integer bounds default to 1 and 999, a range that stays open unless the manifest narrows
        /// it.
        /// </summary>
        public int MinVersion { get; set; } = 1;
        public int MaxVersion { get; set; } = 999;
        /// <summary>
        /// The default ABI list names all four entries, so a manifest that omits it claims every
        /// one of them.
        /// </summary>
        public string[] SupportedDevices { get; set; } = { "arm64-v8a", "armeabi-v7a", "x86", "x86_64" };
        public string Note { get; set; } = "";
    }

    public class WindowsCompatibility
    {
        public string MinVersion { get; set; } = "0.0.0.0";
        public string MaxVersion { get; set; } = "99.0.0.0";
        public string[] SupportedArchitectures { get; set; } = { "x64", "x86", "arm64" };
        public string Note { get; set; } = "";
    }

    public class AppVersionCompatibility
    {
        /// <summary>
        /// Defaults of 0.0.0 through 999.999.999 leave the app-version range open unless the
        /// manifest sets it.
        /// </summary>
        public string MinAppVersion { get; set; } = "0.0.0";
        public string MaxAppVersion { get; set; } = "999.999.999";
        public string Note { get; set; } = "";
    }

    // ---- 市场信息 ----

    public class PluginUpdateInfo
    {
        public string PluginId { get; set; } = "";
        public bool HasUpdate { get; set; }
        public string LatestVersion { get; set; } = "";
        public string UpdateUrl { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
        public int FileSize { get; set; }
    }
}
