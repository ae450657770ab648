/*
 * Tests the plugin market client against the API helper from ApiStandIn. Three packages are placed
 * in its PluginDir, each carrying plugin.json text built by Manifest.
 * PluginMarketService.FetchAsync is expected to list only the packages that name windows, and to
 * filter by category and by search text. The windows-only package is then downloaded with
 * DownloadAsync and installed through PluginManager.
 */
using TeltaVel.Windows.Services;
using Xunit;
using static TeltaVel.Windows.Tests.ApiStandIn;

namespace TeltaVel.Windows.Tests;

/// <summary>插件市场：浏览、分类、搜索、下载并安装，对 API 替身运行。</summary>
public class MarketTests
{
    /// <summary>
    /// With $$ in the raw string, single braces are literal JSON and {{...}} interpolates.
    /// platforms is inserted as raw JSON array text, so callers pass it with its brackets and
    /// quotes.
    /// </summary>
    private static string Manifest(string id, string name, string category, string platforms, string description) => $$"""
        { "id": "{{id}}", "name": "{{name}}", "version": "1.2.0", "author": "乐享盲人工作室", "category": "{{category}}",
          "type": "lua", "description": "{{description}}", "supportedPlatforms": {{platforms}},
          "actions": [ { "id": "read", "name": "朗读", "script": "read.lua" } ] }
        """;

    [Fact]
    public async Task MarketListsDesktopPackagesAndInstallsADownloadedOne()
    {
        // The API must be running before packages are written into its plugin folder.
        await EnsureStartedAsync();
        TestEnvironment.Package(PluginDir, "reader.zip", Manifest("test.market.reader", "朗读助手", "工具", """["windows"]""", "把剪贴板读出来"),
            ("read.lua", "app.speak('hi')"));
        TestEnvironment.Package(PluginDir, "music.lxp", Manifest("test.market.music", "乐享音乐", "影音", """["android", "windows"]""", "听歌"));
        // This package names only android, so the market is expected to leave it out of both the
        // list and Total.
        TestEnvironment.Package(PluginDir, "phone.zip", Manifest("test.market.phone", "手机助手", "手机", """["android"]""", "仅安卓"));
        // One 20-second token covers every call in the test.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        // Empty category and search text mean no filter.
        var all = await PluginMarketService.FetchAsync("", "", cts.Token);

        Assert.Equal(new[] { "乐享音乐", "朗读助手" }, all.Plugins.Select(p => p.Name));
        Assert.Equal(2, all.Total);
        Assert.Contains("工具", all.Categories);
        Assert.Contains("影音", all.Categories);
        var reader = all.Plugins.Single(p => p.Id == "test.market.reader");
        Assert.Equal(("1.2.0", "乐享盲人工作室", "工具", "lua", "windows"), (reader.Version, reader.Author, reader.Category, reader.Type, reader.Platform));
        // A package naming both android and windows is reported with platform "all"; a
        // windows-only one is reported as "windows".
        Assert.Equal("all", all.Plugins.Single(p => p.Id == "test.market.music").Platform);
        Assert.True(reader.FileSize > 0);

        Assert.Equal(new[] { "乐享音乐" }, (await PluginMarketService.FetchAsync("影音", "", cts.Token)).Plugins.Select(p => p.Name));
        // "剪贴板" occurs only in the reader's description, so the search is expected to match
        // description text.
        Assert.Equal(new[] { "朗读助手" }, (await PluginMarketService.FetchAsync("", "剪贴板", cts.Token)).Plugins.Select(p => p.Name));

        var percents = new List<int>();
        // The download keeps the package's file name, and the last progress value reported is 100.
        var path = await PluginMarketService.DownloadAsync(reader, TestEnvironment.NewDir("download"), percents.Add, cts.Token);
        Assert.Equal("reader.zip", Path.GetFileName(path));
        Assert.Equal(100, percents[^1]);
        Assert.True(PluginManager.Instance.InstallPlugin(path));
        Assert.Equal("朗读助手", PluginManager.Instance.GetPluginById("test.market.reader").Name);
    }
}
