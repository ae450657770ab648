/*
 * Finds, installs, removes and runs plugins stored as subfolders of a per-user local app data
 * folder, each described by a plugin.json file. Scanning or lookup parses that file into
 * PluginInfo, fills in its folder, enabled flag, official flag and default settings, and caches it
 * by plugin Id; GetAllPlugins rebuilds that cache from disk. Installation stages the source in a
 * temp folder, validates it the same way, then moves it to a folder named after the Id. Running an
 * action dispatches by plugin type to the shared script engine or to a bundled executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using TeltaVel.Windows.Helpers;
using TeltaVel.Windows.Models;

namespace TeltaVel.Windows.Services
{
    public class PluginManager
    {
        private static PluginManager _instance;
        private static readonly object _lock = new object();
        private readonly string _pluginRootDir;
        /// <summary>
        /// Keyed by the Id declared in plugin.json, not by folder name; it is filled by scans,
        /// installs and lookups and only rebuilt from disk by GetAllPlugins.
        /// </summary>
        private readonly Dictionary<string, PluginInfo> _loadedPlugins = new Dictionary<string, PluginInfo>();
        private const string PluginDirName = "fenlalia_plugins";
        private const string PluginMetaFile = "plugin.json";
        private const string AppVersion = "0.0.1";

        public PluginScriptEngine ScriptEngine { get; } = new PluginScriptEngine();

        private PluginManager()
        {
            _pluginRootDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltaVel", PluginDirName);
            Directory.CreateDirectory(_pluginRootDir);
        }

        /// <summary>
        /// Double-checked locking: the outer check skips the lock once created, the inner one stops
        /// two threads that both saw null from constructing twice.
        /// </summary>
        public static PluginManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new PluginManager();
                    }
                }
                return _instance;
            }
        }

        public string PluginRootDir => _pluginRootDir;

        /// <summary>
        /// Clearing first drops plugins whose folders were deleted since the last scan.
        /// </summary>
        public List<PluginInfo> GetAllPlugins()
        {
            _loadedPlugins.Clear();
            ScanPluginDirectory();
            return _loadedPlugins.Values.ToList();
        }

        private void ScanPluginDirectory()
        {
            if (!Directory.Exists(_pluginRootDir)) return;
            // A folder that fails to load is skipped without stopping the scan; when two folders
            // declare the same Id, the later one enumerated replaces the earlier.
            foreach (var pluginDir in Directory.GetDirectories(_pluginRootDir))
            {
                try
                {
                    var info = LoadPluginFromDir(pluginDir);
                    if (info != null)
                        _loadedPlugins[info.Id] = info;
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns null when plugin.json is missing, unparsable or lacks Id or Name; property names
        /// match case-insensitively. Loading also writes default plugin settings for any unset
        /// keys.
        /// </summary>
        public PluginInfo LoadPluginFromDir(string pluginDir)
        {
            var metaPath = Path.Combine(pluginDir, PluginMetaFile);
            if (!File.Exists(metaPath)) return null;
            try
            {
                var json = File.ReadAllText(metaPath);
                var info = JsonSerializer.Deserialize<PluginInfo>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (info == null || string.IsNullOrEmpty(info.Id) || string.IsNullOrEmpty(info.Name))
                    return null;
                info.PluginDir = pluginDir;
                info.Actions ??= new List<PluginAction>();
                info.Enabled = ReadPluginEnabled(info);
                CheckOfficialPlugin(info);
                InitializePluginSettings(info);
                return info;
            }
            catch { return null; }
        }

        /// <summary>
        /// Marks the plugin official when its name or description contains one marker, its author
        /// contains another, or its Signature field is non-empty.
        /// </summary>
        private void CheckOfficialPlugin(PluginInfo info)
        {
            if (info.Name.Contains("draderia") || (info.Description?.Contains("draderia") ?? false))
                info.IsOfficial = true;
            if (info.Author.Contains("乐享盲人工作室"))
                info.IsOfficial = true;
            if (!string.IsNullOrEmpty(info.Signature))
                info.IsOfficial = true;
        }

        /// <summary>
        /// Accepts a folder, which is copied, or a .zip or .lxp archive, which is extracted; any
        /// other path fails. Staging in a fresh temp folder keeps an invalid package out of the
        /// plugin root, and every failure path deletes the temp folder.
        /// </summary>
        public bool InstallPlugin(string pluginFilePath)
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "lx_plugin_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tempDir);
                if (Directory.Exists(pluginFilePath))
                {
                    CopyDirectory(pluginFilePath, tempDir);
                }
                else if (pluginFilePath.EndsWith(".zip") ||
                         pluginFilePath.EndsWith(".lxp"))
                {
                    System.IO.Compression.ZipFile.ExtractToDirectory(pluginFilePath, tempDir);
                }
                else { DeleteDirectory(tempDir); return false; }

                var info = LoadPluginFromDir(tempDir);
                if (info == null) { DeleteDirectory(tempDir); return false; }

                // The target folder is named after the declared Id and must resolve inside the
                // root; an existing install with the same Id is deleted before the move, so
                // reinstalling replaces it wholesale.
                var finalDir = ResolvePluginDir(info.Id);
                if (finalDir == null) { DeleteDirectory(tempDir); return false; }
                if (Directory.Exists(finalDir)) DeleteDirectory(finalDir);
                Directory.Move(tempDir, finalDir);
                // PluginDir still points at the temp folder from validation and must follow the
                // move.
                info.PluginDir = finalDir;
                _loadedPlugins[info.Id] = info;
                return true;
            }
            catch { DeleteDirectory(tempDir); return false; }
        }

        /// <summary>
        /// Returns true whether or not the plugin existed, after dropping the cache entry and
        /// unloading it from the script engine.
        /// </summary>
        public bool UninstallPlugin(string pluginId)
        {
            var dir = ResolvePluginDir(pluginId);
            if (dir != null && Directory.Exists(dir)) DeleteDirectory(dir);
            _loadedPlugins.Remove(pluginId);
            ScriptEngine.UnloadPlugin(pluginId);
            return true;
        }

        /// <summary>
        /// On a cache miss, e.g. before any scan, it loads from the folder named after the Id;
        /// returns null if neither yields a plugin.
        /// </summary>
        public PluginInfo GetPluginById(string pluginId)
        {
            if (_loadedPlugins.TryGetValue(pluginId, out var info))
                return info;
            var dir = ResolvePluginDir(pluginId);
            if (dir != null && Directory.Exists(dir))
            {
                info = LoadPluginFromDir(dir);
                if (info != null) _loadedPlugins[pluginId] = info;
            }
            return info;
        }

        /// <summary>
        /// Disabled plugins, unknown action Ids and unknown plugin types do nothing. For hybrid
        /// plugins the script extension picks the engine: "main.LUA" runs as Lua, "a.js" as
        /// JavaScript, and anything else, including no script, starts the native executable.
        /// </summary>
        public void ExecutePluginAction(string pluginId, string actionId)
        {
            var info = GetPluginById(pluginId);
            if (info == null || !info.Enabled) return;
            var action = info.Actions.Find(a => a.Id == actionId);
            if (action == null) return;

            switch (info.PluginType)
            {
                case "lua":
                    ExecuteLuaScript(info, action.Script);
                    break;
                case "javascript":
                    ExecuteJsScript(info, action.Script);
                    break;
                case "hybrid":
                    var ext = (action.Script ?? "").ToLowerInvariant();
                    if (ext.EndsWith(".lua")) ExecuteLuaScript(info, action.Script ?? "");
                    else if (ext.EndsWith(".js")) ExecuteJsScript(info, action.Script ?? "");
                    else ExecuteNativePlugin(info, actionId);
                    break;
                case "native":
                    ExecuteNativePlugin(info, actionId);
                    break;
            }
        }

        /// <summary>
        /// An entry without its own action runs the plugin's first action; with no actions at all a
        /// toast is shown.
        /// </summary>
        public void ExecuteHomeEntry(string pluginId, string homeEntryId)
        {
            var info = GetPluginById(pluginId);
            if (info == null || !info.Enabled) return;
            var entry = info.HomeEntries.Find(e => e.Id == homeEntryId);
            if (entry == null) return;

            if (!string.IsNullOrEmpty(entry.ActionId))
                ExecutePluginAction(pluginId, entry.ActionId);
            else if (info.Actions.Count > 0)
                ExecutePluginAction(pluginId, info.Actions[0].Id);
            else
                ToastWindow.Show("插件「" + info.Name + "」暂无可用动作");
        }

        public void ExecuteLuaScript(PluginInfo info, string scriptFile)
        {
            if (info.PluginDir == null) return;
            ScriptEngine.ExecuteLua(info.Id, info.PluginDir, scriptFile);
        }

        public void ExecuteJsScript(PluginInfo info, string scriptFile)
        {
            if (info.PluginDir == null) return;
            ScriptEngine.ExecuteJs(info.Id, info.PluginDir, scriptFile);
        }

        /// <summary>
        /// Launches the first .exe found anywhere under the plugin folder, passing the plugin Id
        /// and action Id as arguments; nothing happens when none exists, and a start failure shows
        /// a toast.
        /// </summary>
        public void ExecuteNativePlugin(PluginInfo info, string actionId)
        {
            if (info.PluginDir == null) return;
            var exes = Directory.GetFiles(info.PluginDir, "*.exe", SearchOption.AllDirectories);
            if (exes.Length > 0)
            {
                try
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = exes[0],
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    startInfo.ArgumentList.Add("--plugin-id=" + info.Id);
                    startInfo.ArgumentList.Add("--action=" + actionId);
                    Process.Start(startInfo);
                }
                catch { Toast("插件「" + info.Name + "」启动失败"); }
            }
        }

        private static void Toast(string message)
        {
            ToastWindow.Show(message);
        }

        public string GetPluginExePath(string pluginId)
        {
            var info = GetPluginById(pluginId);
            if (info == null || info.PluginDir == null) return null;
            var exes = Directory.GetFiles(info.PluginDir, "*.exe", SearchOption.AllDirectories);
            return exes.Length > 0 ? exes[0] : null;
        }

        /// <summary>
        /// Creates a desktop .lnk named after the plugin through the WScript.Shell COM object,
        /// pointing at the same first executable that native actions launch; any failure returns
        /// false.
        /// </summary>
        public bool CreateDesktopShortcut(string pluginId)
        {
            var info = GetPluginById(pluginId);
            var exePath = GetPluginExePath(pluginId);
            if (info == null || exePath == null) return false;

            try
            {
                var shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), info.Name + ".lnk");
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return false;
                dynamic shell = Activator.CreateInstance(shellType);
                if (shell == null) return false;
                var lnk = shell.CreateShortcut(shortcutPath);
                lnk.TargetPath = exePath;
                lnk.WorkingDirectory = Path.GetDirectoryName(exePath);
                lnk.Description = string.IsNullOrEmpty(info.Description) ? info.Name : info.Description;
                lnk.Save();
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Stored as text in plugin settings and also set on the cached instance, so later lookups
        /// see it without a rescan.
        /// </summary>
        public void SetPluginEnabled(string pluginId, bool enabled)
        {
            SettingsHelper.SetPluginSetting(pluginId, "_enabled", enabled ? "true" : "false");
            if (_loadedPlugins.TryGetValue(pluginId, out var info))
                info.Enabled = enabled;
        }

        /// <summary>
        /// An absent or empty value counts as enabled, so new plugins start on; otherwise only the
        /// exact text "true" enables.
        /// </summary>
        private bool ReadPluginEnabled(PluginInfo info)
        {
            var val = SettingsHelper.GetPluginSetting(info.Id, "_enabled", "");
            return string.IsNullOrEmpty(val) || val == "true";
        }

        /// <summary>
        /// Writes each declared default only when the stored value is empty, so user choices
        /// survive rescans.
        /// </summary>
        private void InitializePluginSettings(PluginInfo info)
        {
            foreach (var setting in info.Settings)
            {
                if (string.IsNullOrEmpty(SettingsHelper.GetPluginSetting(info.Id, setting.Id, "")))
                    SettingsHelper.SetPluginSetting(info.Id, setting.Id, setting.DefaultValue);
            }
        }

        /// <summary>
        /// Compares dot- or dash-separated parts numerically and returns their difference, not just
        /// -1, 0 or 1: "1.2.10" against "1.2.9" gives 1, and "1.0" equals "1" because missing parts
        /// count as 0.
        /// </summary>
        public static int CompareVersions(string v1, string v2)
        {
            if (v1 == null) v1 = "0";
            if (v2 == null) v2 = "0";
            var parts1 = v1.Split('.', '-');
            var parts2 = v2.Split('.', '-');
            var max = Math.Max(parts1.Length, parts2.Length);
            for (int i = 0; i < max; i++)
            {
                var p1 = i < parts1.Length ? ParseVersionPart(parts1[i]) : 0;
                var p2 = i < parts2.Length ? ParseVersionPart(parts2[i]) : 0;
                if (p1 != p2) return p1 - p2;
            }
            return 0;
        }

        /// <summary>
        /// Keeps only the digits of a part, so "rc2" becomes 2 and "beta" becomes 0.
        /// </summary>
        private static int ParseVersionPart(string part)
        {
            var digits = new string(part.Where(char.IsDigit).ToArray());
            return int.TryParse(digits, out int n) ? n : 0;
        }

        /// <summary>
        /// Recursive copy that overwrites files already at the destination.
        /// </summary>
        private static void CopyDirectory(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (var file in Directory.GetFiles(src))
                File.Copy(file, Path.Combine(dst, Path.GetFileName(file)), true);
            foreach (var sub in Directory.GetDirectories(src))
                CopyDirectory(sub, Path.Combine(dst, Path.GetFileName(sub)));
        }

        /// <summary>
        /// Returns the full path of the Id's folder only when it lies strictly below the root:
        /// "demo" maps to root\demo, while an Id resolving to the root itself or outside it, such
        /// as "..", gives null, as do empty Ids and paths GetFullPath rejects.
        /// </summary>
        private string ResolvePluginDir(string pluginId)
        {
            if (string.IsNullOrEmpty(pluginId)) return null;
            try
            {
                var root = Path.GetFullPath(_pluginRootDir);
                var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
                var dir = Path.GetFullPath(Path.Combine(root, pluginId));
                return dir.Length > prefix.Length && dir.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? dir : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Errors are swallowed so cleanup failures never change the caller's result.
        /// </summary>
        private static void DeleteDirectory(string dir)
        {
            try
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
            catch { }
        }
    }
}
