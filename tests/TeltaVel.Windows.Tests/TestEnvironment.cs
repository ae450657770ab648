/*
 * Redirects application data to a fresh temporary root before any test runs. It also provides
 * helpers that create uniquely named folders and that build zip plugin packages.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Xunit;

// 设置、插件目录和固定端口都是全局的，测试依次运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeltaVel.Windows.Tests;

internal static class TestEnvironment
{
    /// <summary>本次测试的临时根目录；与插件安装时的临时目录在同一文件系统上。</summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "teltavel-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>SettingsHelper 与 PluginManager 首次使用时确定目录，所以在任何测试之前指向新目录。</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath 只返回已存在的目录
        var data = Directory.CreateDirectory(Path.Combine(Root, "data")).FullName;
        // On Unix, .NET resolves LocalApplicationData from XDG_DATA_HOME, so settings and plugins
        // land under Root.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
    }

    /// <summary>
    /// An eight-hex-character Guid suffix keeps folders with the same name apart; the folder is
    /// created and its full path returned.
    /// </summary>
    public static string NewDir(string name) =>
        Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8])).FullName;

    /// <summary>按插件开发文档的结构打包：plugin.json 在根目录，另加若干文件。</summary>
    public static string Package(string dir, string fileName, string manifest, params (string Name, string Content)[] files)
    {
        var path = Path.Combine(dir, fileName);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // In Create mode a zip allows only one open entry at a time, so each writer is disposed
        // before the next entry is created.
        using (var w = new StreamWriter(zip.CreateEntry("plugin.json").Open()))
            w.Write(manifest);
        foreach (var (name, content) in files)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(content);
        }
        // The archive is disposed as the method returns, so the file is complete before a caller
        // opens it.
        return path;
    }
}
