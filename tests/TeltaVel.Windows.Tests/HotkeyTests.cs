/*
 * Checks the hotkey settings against the HotkeyManager and HotkeyRecorder singletons and the
 * settings store. Those singletons keep their state from test to test, so each test that uses
 * bindings starts with RestoreDefaults, and several restore the defaults again at the end. Item
 * looks the entry up again through Hm.Items on every call, so assertions read back what was saved
 * instead of the object the test changed. The last test stores scoped bindings straight into
 * settings and checks how ScopedHotkeyService lists and removes them.
 */
using System.Text.Json;
using TeltaVel.Windows.Helpers;
using TeltaVel.Windows.Models;
using TeltaVel.Windows.Services;
using Xunit;

namespace TeltaVel.Windows.Tests;

/// <summary>快捷键设置：工具箱与插件的快捷键、改键与录制、冲突检查、恢复默认，以及外部软件的作用域快捷键。</summary>
public class HotkeyTests
{
    private static readonly HotkeyManager Hm = HotkeyManager.Instance;
    /// <summary>
    /// These are bit flags that are combined with |; for example, Ctrl | Alt is 3 and Alt | Shift
    /// is 5.
    /// </summary>
    private const int Alt = 1, Ctrl = 2, Shift = 4;

    private static HotkeyItem Item(string name) => Hm.Items.Single(i => i.Name == name);

    [Fact]
    public void ToolboxDefaultsComeFirstAndInstalledPluginActionsStartUnbound()
    {
        Hm.RestoreDefaults();
        // The random suffix gives every run a plugin id that no earlier run has installed.
        var id = "test.hotkey." + Guid.NewGuid().ToString("N")[..6];
        Assert.True(PluginManager.Instance.InstallPlugin(TestEnvironment.Package(TestEnvironment.NewDir("pkg"), "h.zip",
            $$"""{ "id": "{{id}}", "name": "热键插件", "type": "lua", "actions": [ { "id": "go", "name": "开始朗读", "script": "go.lua" } ] }""")));

        var items = Hm.Items;

        // The three built-in items come first, each bound to Ctrl+Alt with a letter, enabled,
        // global, and with no plugin id.
        Assert.Equal(new[] { "显示主界面", "插件市场", "设置" }, items.Take(3).Select(i => i.Name));
        Assert.Equal(new[] { "Ctrl+Alt+H", "Ctrl+Alt+P", "Ctrl+Alt+S" }, items.Take(3).Select(i => i.Display));
        Assert.All(items.Take(3), i => Assert.True(i.Enabled && i.PluginId == "" && i.Modifiers == (Ctrl | Alt)
                                                   && i.Level == HotkeyLevels.Alt && i.Scope == "全局"));
        var action = Assert.Single(items, i => i.PluginId == id);
        // A plugin action is listed unbound: shown as （无）, disabled, with zero modifiers and a
        // zero key.
        Assert.Equal(("开始朗读", "（无）", false, 0, 0), (action.Name, action.Display, action.Enabled, action.Modifiers, action.VirtualKey));
    }

    [Fact]
    public void SavedBindingHoldsWhenItemsAreReadAgainUntilDefaultsAreRestored()
    {
        Hm.RestoreDefaults();
        var item = Item("插件市场");
        item.Modifiers = Alt | Shift;
        item.VirtualKey = 0x4D;
        item.Display = "Alt+Shift+M";

        Hm.SaveItem(item);

        var again = Item("插件市场");
        // Saving a new binding also leaves the item enabled.
        Assert.Equal((Alt | Shift, 0x4D, "Alt+Shift+M", true), (again.Modifiers, again.VirtualKey, again.Display, again.Enabled));

        Hm.RestoreDefaults();
        Assert.Equal("Ctrl+Alt+P", Item("插件市场").Display);
    }

    [Fact]
    public void ConflictNamesTheEnabledHolderAndRefusesTheRecordingKey()
    {
        Hm.RestoreDefaults();
        var settings = Item("设置");

        // Ctrl+Alt with 0x48 is the default binding of 显示主界面, so the conflict text must name that
        // item.
        Assert.Contains("显示主界面", Hm.CheckConflict(settings, Ctrl | Alt, 0x48, "Ctrl+Alt+H"));
        Assert.Null(Hm.CheckConflict(settings, Ctrl | Alt, 0x4B, "Ctrl+Alt+K"));
        // Alt+Space is refused as well, since it is the key used to start recording scoped
        // hotkeys.
        Assert.NotNull(Hm.CheckConflict(settings, Alt, 0x20, "Alt+空格"));

        var main = Item("显示主界面");
        // A disabled holder no longer counts, so the same Ctrl+Alt+H binding becomes free.
        main.Enabled = false;
        Hm.SaveItem(main);
        Assert.Null(Hm.CheckConflict(settings, Ctrl | Alt, 0x48, "Ctrl+Alt+H"));
        Hm.RestoreDefaults();
    }

    [Fact]
    public void RecorderCommitSavesTheRecordedBindingAndCancelSavesNothing()
    {
        Hm.RestoreDefaults();
        var recorder = HotkeyRecorder.Instance;

        recorder.Enter(Item("设置"));
        recorder.Record(Ctrl | Shift, 0x53, "Ctrl+Shift+S");
        // Cancelling after recording must leave the saved binding unchanged.
        recorder.Cancel();
        Assert.Equal("Ctrl+Alt+S", Item("设置").Display);

        recorder.Enter(Item("设置"));
        Assert.True(recorder.Record(Ctrl | Shift, 0x53, "Ctrl+Shift+S"));
        recorder.Commit();

        var saved = Item("设置");
        Assert.Equal((Ctrl | Shift, 0x53, "Ctrl+Shift+S"), (saved.Modifiers, saved.VirtualKey, saved.Display));
        // Commit also returns the recorder to Idle.
        Assert.Equal(HotkeyRecorder.Mode.Idle, recorder.CurrentMode);
        Hm.RestoreDefaults();
    }

    [Fact]
    public void RetargetToTheSameItemKeepsTheRecordingAndToAnotherClearsIt()
    {
        Hm.RestoreDefaults();
        var recorder = HotkeyRecorder.Instance;

        // 设置窗口录制后刷新列表，重新选中同一项（Id 相同的新对象）
        recorder.Enter(Item("设置"));
        recorder.Record(Ctrl | Shift, 0x53, "Ctrl+Shift+S");
        // Retargeting to an equal item, even as a new object, keeps the pending recording, so
        // Commit saves it.
        recorder.Retarget(Item("设置"));
        recorder.Commit();
        Assert.Equal("Ctrl+Shift+S", Item("设置").Display);

        recorder.Enter(Item("插件市场"));
        recorder.Record(Ctrl | Shift, 0x4D, "Ctrl+Shift+M");
        // Retargeting to a different item drops the recording, so Commit changes neither item.
        recorder.Retarget(Item("显示主界面"));
        recorder.Commit();
        Assert.Equal(("Ctrl+Alt+P", "Ctrl+Alt+H"), (Item("插件市场").Display, Item("显示主界面").Display));
        Hm.RestoreDefaults();
    }

    [Fact]
    public void AnotherProgramsBindingIsListedAndRemovedWhenDisabled()
    {
        // ScopedHotkeyService 在 Alt+空格 录制并确认后保存的绑定
        SettingsHelper.SetSetting("scoped_hotkey_bindings", JsonSerializer.Serialize(new List<ScopedHotkeyService.Binding>
        {
            new() { AppKey = "notepad", AppTitle = "记事本", ElementName = "保存", Modifiers = Alt, VirtualKey = 0x53, Display = "Alt+S" },
            new() { AppKey = "notepad", AppTitle = "记事本", ElementName = "打开", Modifiers = Alt, VirtualKey = 0x4F, Display = "Alt+O" }
        }));

        var group = Assert.Single(ScopedHotkeyService.Instance.GetGroupsForSettings());
        Assert.Equal("记事本", group.Name);
        var save = group.Items.Single(i => i.Name == "保存");
        // A scoped item's id is built as scoped:AppKey:Display.
        Assert.Equal("scoped:notepad:Alt+S", save.Id);
        Assert.NotNull(Hm.CheckConflict(save, Ctrl, 0x53, "Ctrl+S"));

        // Disabling and saving a scoped item removes its binding from the settings list and from
        // the stored JSON, leaving only Alt+O.
        save.Enabled = false;
        Hm.SaveItem(save);

        Assert.Equal(new[] { "打开" }, ScopedHotkeyService.Instance.GetGroupsForSettings().Single().Items.Select(i => i.Name));
        var stored = JsonSerializer.Deserialize<List<ScopedHotkeyService.Binding>>(SettingsHelper.GetSetting("scoped_hotkey_bindings"))!;
        Assert.Equal(new[] { "Alt+O" }, stored.Select(b => b.Display));
    }
}
