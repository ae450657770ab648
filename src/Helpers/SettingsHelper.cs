/*
 * Keeps user settings as string key-value pairs in a JSON file under the local application data
 * folder, loaded into an in-memory dictionary when the class is first used. Every read is served
 * from that dictionary, and every write updates it and then rewrites the whole file. Booleans are
 * stored as the strings "true" and "false", and plugin settings share the same dictionary under
 * prefixed keys. Read and write failures are swallowed, so defaults stay in effect.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TeltaVel.Windows.Helpers
{
    /// <summary>
    /// 使用 JSON 文件存储用户设置。
    /// 存储路径: %LOCALAPPDATA%\TeltaVel\retrobox_settings.json
    /// </summary>
    public static class SettingsHelper
    {
        private const string PrefName = "retrobox_settings";
        private const string KeySaveHistory = "save_history";
        private const string KeyTransferPath = "transfer_path";
        private const string KeyDeviceName = "device_name";
        private const string KeyPerformanceMode = "performance_mode";
        private const string KeyAgreementsAccepted = "agreements_accepted";
        private const string KeyUserToken = "user_token";
        private const string KeyUserPhone = "user_phone";
        private const string KeyApiBaseUrl = "api_base_url";
        /// <summary>
        /// Used whenever no api_base_url entry exists; none of the named setters write that key,
        /// though SetSetting can.
        /// </summary>
        private const string DefaultApiBaseUrl = "http://203.0.113.10/api";

        private static readonly string _settingsDir;
        private static readonly string _settingsFile;
        private static Dictionary<string, string> _cache;
        private static bool _loaded;

        static SettingsHelper()
        {
            _cache = new Dictionary<string, string>();
            _settingsDir = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "TeltaVel");
            _settingsFile = Path.Combine(_settingsDir, PrefName + ".json");
            // The folder is created before loading so later saves can write the file;
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(_settingsDir);
            Load();
        }

        private static void Load()
        {
            try
            {
                if (File.Exists(_settingsFile))
                {
                    var json = File.ReadAllText(_settingsFile);
                    // A JSON null gives a fresh dictionary; malformed JSON or any value that is
                    // not a string throws, and the catch starts over with an empty cache.
                    _cache = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
                }
            }
            catch { _cache = new(); }
            _loaded = true;
        }

        private static void Save()
        {
            try
            {
                var json = JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true });
                // The whole dictionary is written on each Set; if the write fails, the new value
                // still holds in memory for the rest of the process.
                File.WriteAllText(_settingsFile, json);
            }
            catch { }
        }

        private static string Get(string key, string defaultValue = "")
        {
            if (!_loaded) Load();
            // A missing key returns the default without storing it, so defaults never reach the
            // file.
            return _cache.TryGetValue(key, out var val) ? val : defaultValue;
        }

        private static void Set(string key, string value)
        {
            _cache[key] = value;
            Save();
        }

        // ── 省电模式 ────────────────────────────────────────────

        public static bool IsPerformanceMode()
        {
            // Only the exact string "true" counts; "True" or any other stored value reads as
            // false.
            return Get(KeyPerformanceMode, "false") == "true";
        }

        public static void SetPerformanceMode(bool enabled)
        {
            Set(KeyPerformanceMode, enabled ? "true" : "false");
        }

        // ── 传输站路径 ──────────────────────────────────────────

        public static string GetTransferPath()
        {
            var defaultPath = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                "TeltaVel", "Transfer");
            return Get(KeyTransferPath, defaultPath);
        }

        public static void SetTransferPath(string path)
        {
            Set(KeyTransferPath, path);
        }

        // ── 保存传输历史 ──────────────────────────────────────────

        public static bool IsSaveHistoryEnabled()
        {
            // A missing entry means enabled, but any stored value other than "true", such as
            // "TRUE", turns history off.
            return Get(KeySaveHistory, "true") == "true";
        }

        public static void SetSaveHistory(bool enabled)
        {
            Set(KeySaveHistory, enabled ? "true" : "false");
        }

        // ── 设备传输站名 ─────────────────────────────────────────

        public static string GetDeviceName()
        {
            var defaultName = System.Environment.MachineName;
            var name = Get(KeyDeviceName, defaultName);
            // A stored blank or whitespace name falls back to the machine name on every read.
            return string.IsNullOrWhiteSpace(name) ? defaultName : name;
        }

        public static void SetDeviceName(string name)
        {
            // 空白名称不保存，保留原来的名称
            if (string.IsNullOrWhiteSpace(name)) return;
            Set(KeyDeviceName, name);
        }

        // ── 协议同意状态 ─────────────────────────────────────────

        public static bool IsAgreementsAccepted()
        {
            return Get(KeyAgreementsAccepted, "false") == "true";
        }

        public static void SetAgreementsAccepted(bool accepted)
        {
            Set(KeyAgreementsAccepted, accepted ? "true" : "false");
        }

        // ── 用户 Token & 手机号 ───────────────────────────────────

        public static string GetUserToken() => Get(KeyUserToken);
        /// <summary>
        /// An empty token makes ApiClient send requests without an Authorization header.
        /// </summary>
        public static void SetUserToken(string token) => Set(KeyUserToken, token);

        public static string GetUserPhone() => Get(KeyUserPhone);
        public static void SetUserPhone(string phone) => Set(KeyUserPhone, phone);

        // ── 服务器地址（ApiClient、插件市场、网络分享共用） ──────────

        public static string GetApiBaseUrl() => Get(KeyApiBaseUrl, DefaultApiBaseUrl);

        // ── 通用插件配置 ────────────────────────────────────────

        public static string GetSetting(string key, string defaultValue = "")
        {
            return Get(key, defaultValue);
        }

        public static void SetSetting(string key, string value)
        {
            Set(key, value);
        }

        public static void RemoveSetting(string key)
        {
            // The file is rewritten only when the key was actually present.
            if (_cache.Remove(key))
                Save();
        }

        public static string GetPluginSetting(string pluginId, string key, string defaultValue = "")
        {
            // Example: plugin "clock" with key "color" is stored as "plugin_clock_color" in the
            // same dictionary as the built-in keys.
            return Get($"plugin_{pluginId}_{key}", defaultValue);
        }

        public static void SetPluginSetting(string pluginId, string key, string value)
        {
            Set($"plugin_{pluginId}_{key}", value);
        }
    }
}
