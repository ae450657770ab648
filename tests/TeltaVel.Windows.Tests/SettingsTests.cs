/*
 * Checks SettingsHelper's agreement flag and its general and transfer settings. Each value is read
 * back both through the getters and from the saved JSON file. Settings are shared by the whole
 * run, so the second test puts the device name and performance mode back when it ends.
 */
using System.Text.Json;
using TeltaVel.Windows.Helpers;
using Xunit;

namespace TeltaVel.Windows.Tests;

/// <summary>首次启动的协议同意与设置窗口的通用/文件互传项，保存在 %LOCALAPPDATA%\TeltaVel\retrobox_settings.json。</summary>
public class SettingsTests
{
    /// <summary>
    /// Reads the file under LocalApplicationData, which TestEnvironment.Init redirects. It
    /// deserializes into strings, so booleans must be saved as "true"/"false".
    /// </summary>
    private static Dictionary<string, string> SavedFile() =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltaVel", "retrobox_settings.json")))!;

    [Fact]
    public void AgreementIsAskedUntilAcceptedAndThenRemembered()
    {
        // Holds only while the run's fresh settings folder has no saved agreement.
        Assert.False(SettingsHelper.IsAgreementsAccepted());

        SettingsHelper.SetAgreementsAccepted(true);

        Assert.True(SettingsHelper.IsAgreementsAccepted());
        Assert.Equal("true", SavedFile()["agreements_accepted"]);
    }

    [Fact]
    public void GeneralAndTransferSettingsAreSavedToTheSettingsFile()
    {
        Assert.Equal(Environment.MachineName, SettingsHelper.GetDeviceName());
        Assert.True(SettingsHelper.IsSaveHistoryEnabled());
        Assert.EndsWith(Path.Combine("TeltaVel", "Transfer"), SettingsHelper.GetTransferPath());

        SettingsHelper.SetDeviceName("书房电脑");
        SettingsHelper.SetTransferPath("/tmp/接收");
        SettingsHelper.SetPerformanceMode(true);

        var saved = SavedFile();
        Assert.Equal(("书房电脑", "/tmp/接收", "true"), (saved["device_name"], saved["transfer_path"], saved["performance_mode"]));
        Assert.True(SettingsHelper.IsPerformanceMode());
        // 清空的设备名称框不改变名称
        SettingsHelper.SetDeviceName(" ");
        Assert.Equal("书房电脑", SettingsHelper.GetDeviceName());
        // Restores the values that later tests expect.
        SettingsHelper.SetDeviceName(Environment.MachineName);
        SettingsHelper.SetPerformanceMode(false);
    }
}
