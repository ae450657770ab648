/*
 * Tests the shared PluginManager.Instance through installing from a zip or a folder, listing,
 * enable state, uninstalling and running actions. Results are checked through the manager, through
 * SettingsHelper and through files under PluginRootDir. Each test builds its plugin id with a Guid
 * suffix, because the manager and its folder keep every earlier test's plugins for the whole run.
 * Manifests without a name, or with an id that contains "..", are expected to be refused without
 * creating a folder.
 */
using TeltaVel.Windows.Helpers;
using TeltaVel.Windows.Services;
using Xunit;

namespace TeltaVel.Windows.Tests;

/// <summary>插件管理：导入（安装）、列表、详情中的设置与启用、卸载，以及原生 EXE 插件的动作。</summary>
public class PluginManagerTests
{
    /// <summary>
    /// One instance shared by every test, so installed plugins remain between tests.
    /// </summary>
    private static readonly PluginManager Pm = PluginManager.Instance;

    /// <summary>插件开发文档中的 Lua 示例，另加一个首页入口。</summary>
    private static string LuaManifest(string id) => $$"""
        {
          "id": "{{id}}",
          "name": "问候Lua版",
          "version": "1.0.0",
          "author": "乐享盲人工作室",
          "type": "lua",
          "supportedPlatforms": ["android", "windows"],
          "entryPoint": { "mainScript": "main.lua" },
          "actions": [ { "id": "say", "name": "问好", "description": "语音问好", "script": "say.lua" } ],
          "settings": [ { "id": "greeting", "name": "问候语", "type": "text", "defaultValue": "你好" } ],
          "homeEntries": [ { "id": "main", "name": "问候", "icon": "工具", "actionId": "say" } ],
          "permissions": { "accessTTS": true }
        }
        """;

    [Fact]
    public void ImportedPackageIsListedWithItsManifest()
    {
        // Six hex characters of a new Guid make the id unique within the run.
        var id = "test.lua." + Guid.NewGuid().ToString("N")[..6];
        var pkg = TestEnvironment.Package(TestEnvironment.NewDir("pkg"), "hello.lxp", LuaManifest(id),
            ("main.lua", "function sayHello() app.speak('hi') end"), ("say.lua", "sayHello()"));

        Assert.True(Pm.InstallPlugin(pkg));

        var p = Assert.Single(Pm.GetAllPlugins(), x => x.Id == id);
        Assert.Equal("lua", p.PluginType);
        Assert.Equal("Lua 脚本插件", p.TypeLabel);
        Assert.True(p.Enabled);
        Assert.True(p.IsOfficial);
        Assert.True(p.Permissions!.AccessTTS);
        var action = Assert.Single(p.Actions);
        Assert.Equal(("say", "问好", "say.lua"), (action.Id, action.Name, action.Script));
        var entry = Assert.Single(p.HomeEntries);
        Assert.Equal(("main", "say"), (entry.Id, entry.ActionId));
        // The default value from the manifest's settings can be read right after install.
        Assert.Equal("你好", SettingsHelper.GetPluginSetting(id, "greeting"));
        // Package files are copied into a folder named by the id under PluginRootDir.
        Assert.True(File.Exists(Path.Combine(Pm.PluginRootDir, id, "say.lua")));
    }

    [Fact]
    public async Task NativeActionOfAFolderPluginStartsItsExeWithPluginIdAndAction()
    {
        var id = "test.native." + Guid.NewGuid().ToString("N")[..6];
        var src = TestEnvironment.NewDir("native");
        File.WriteAllText(Path.Combine(src, "plugin.json"), $$"""
            {
              "id": "{{id}}", "name": "乐享影视", "type": "native",
              "homeEntries": [ { "id": "main", "name": "乐享影视", "actionId": "launch" } ],
              "actions": [ { "id": "settings", "name": "影视设置" }, { "id": "launch", "name": "打开乐享影视" } ]
            }
            """);
        var exe = Path.Combine(src, "app.exe");
        // The "exe" is a shell script that writes each argument on its own line to args.txt beside
        // it. Setting a Unix file mode is not supported on Windows, so this test needs a Unix-like
        // system.
        File.WriteAllText(exe, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // InstallPlugin also accepts a folder path instead of a package file.
        Assert.True(Pm.InstallPlugin(src));
        Assert.Equal("native", Pm.GetPluginById(id).PluginType);
        Pm.ExecutePluginAction(id, "launch");

        var args = Path.Combine(Pm.PluginRootDir, id, "args.txt");
        // Polls up to 5 s for args.txt, then waits another 100 ms so the script has finished
        // writing.
        for (int i = 0; i < 100 && !File.Exists(args); i++) await Task.Delay(50);
        await Task.Delay(100);
        Assert.Equal(new[] { "--plugin-id=" + id, "--action=launch" }, File.ReadAllLines(args));
    }

    [Fact]
    public void ManifestWithNullActionsLoadsWithAnEmptyActionList()
    {
        var id = "test.noactions." + Guid.NewGuid().ToString("N")[..6];
        Assert.True(Pm.InstallPlugin(TestEnvironment.Package(TestEnvironment.NewDir("pkg"), "p.zip",
            $$"""{ "id": "{{id}}", "name": "无动作", "type": "native", "actions": null }""")));

        // There is no action to find here; the test passes only if this call returns without
        // throwing.
        Pm.ExecutePluginAction(id, "launch");

        Assert.Empty(Pm.GetAllPlugins().Single(x => x.Id == id).Actions);
    }

    [Fact]
    public void EnableStateAndChangedSettingsAreKeptAcrossRescans()
    {
        var id = "test.enable." + Guid.NewGuid().ToString("N")[..6];
        Assert.True(Pm.InstallPlugin(TestEnvironment.Package(TestEnvironment.NewDir("pkg"), "p.zip", LuaManifest(id))));
        // The setting is changed before disabling to show that disabling keeps it.
        SettingsHelper.SetPluginSetting(id, "greeting", "早上好");

        Pm.SetPluginEnabled(id, false);

        var p = Assert.Single(Pm.GetAllPlugins(), x => x.Id == id);
        Assert.False(p.Enabled);
        // The enabled flag is stored as the plugin setting "_enabled" with the string value
        // "false".
        Assert.Equal("false", SettingsHelper.GetPluginSetting(id, "_enabled"));
        Assert.Equal("早上好", SettingsHelper.GetPluginSetting(id, "greeting"));
        Pm.SetPluginEnabled(id, true);
        Assert.True(Pm.GetAllPlugins().Single(x => x.Id == id).Enabled);
    }

    [Fact]
    public void UninstallRemovesThePluginAndItsFolder()
    {
        var id = "test.remove." + Guid.NewGuid().ToString("N")[..6];
        Assert.True(Pm.InstallPlugin(TestEnvironment.Package(TestEnvironment.NewDir("pkg"), "p.zip", LuaManifest(id))));

        Pm.UninstallPlugin(id);

        Assert.DoesNotContain(Pm.GetAllPlugins(), x => x.Id == id);
        Assert.False(Directory.Exists(Path.Combine(Pm.PluginRootDir, id)));
    }

    [Fact]
    public void ManifestWithoutNameIsRefused()
    {
        var pkg = TestEnvironment.Package(TestEnvironment.NewDir("pkg"), "bad.zip", """{ "id": "test.noname", "type": "lua" }""");

        Assert.False(Pm.InstallPlugin(pkg));
        Assert.False(Directory.Exists(Path.Combine(Pm.PluginRootDir, "test.noname")));
    }

    [Fact]
    public void IdThatClimbsOutOfThePluginFolderIsRefused()
    {
        var pkg = TestEnvironment.Package(TestEnvironment.NewDir("pkg"), "evil.zip", """{ "id": "../escaped", "name": "越界" }""");

        Assert.False(Pm.InstallPlugin(pkg));
        // Checks the folder one level above the plugin root, where the id would have led.
        Assert.False(Directory.Exists(Path.Combine(Pm.PluginRootDir, "..", "escaped")));
    }

    [Fact]
    public void VersionsAreComparedByNumber()
    {
        // Compared part by part as numbers: 10 > 9 even though "1.10" sorts below "1.9" as text, 5
        // < 10, and "1.0" equals "1.0.0".
        Assert.True(PluginManager.CompareVersions("1.10.0", "1.9.9") > 0);
        Assert.True(PluginManager.CompareVersions("0.0.5", "0.0.10") < 0);
        Assert.Equal(0, PluginManager.CompareVersions("1.0", "1.0.0"));
    }
}
