using System.Text.Json;
using ApiServer;
using TeltaVel.Windows.Helpers;
using Xunit;

namespace TeltaVel.Windows.Tests;

/// <summary>在进程内启动 stubs/ApiServer（127.0.0.1，空闲端口），并把设置 api_base_url 指向它。</summary>
internal static class ApiStandIn
{
    /// <summary>
    /// The same object is handed to the server, so tests can read verification codes and set
    /// membership directly.
    /// </summary>
    public static readonly ApiState State = new();
    /// <summary>
    /// The server rescans this folder on every /plugins request, so packages written here show up
    /// without a restart.
    /// </summary>
    public static readonly string PluginDir = TestEnvironment.NewDir("market");
    public static readonly byte[] Installer = { 0x4D, 0x5A, 1, 2, 3 };
    /// <summary>
    /// The first caller runs StartAsync and every later caller awaits the same task, so parallel
    /// tests start the server only once.
    /// </summary>
    private static readonly Lazy<Task> Started = new(StartAsync);
    private static int _phones;

    public static Task EnsureStartedAsync() => Started.Value;

    private static async Task StartAsync()
    {
        var dir = TestEnvironment.NewDir("release");
        var sponsors = Path.Combine(dir, "sponsors.json");
        File.WriteAllText(sponsors, """
            [ { "phone": "13800000001", "nickname": "小明", "channel": "微信", "amount": 20 },
              { "phone": "13800000002", "nickname": "", "channel": "", "amount": 100.5 } ]
            """);
        var installer = Path.Combine(dir, "setup.exe");
        File.WriteAllBytes(installer, Installer);

        var app = ApiHost.Create(new[]
        {
            "--urls", "http://127.0.0.1:0", "--plugins", PluginDir, "--sponsors", sponsors,
            "--release_version", "0.0.10", "--release_notes", "修复若干问题", "--release_file", installer
        }, State);
        await app.StartAsync();
        SettingsHelper.SetSetting("api_base_url", app.Urls.First() + "/api");
    }

    /// <summary>像注册窗口那样：发验证码、注册，令牌存入设置（即已登录）。返回手机号。</summary>
    public static async Task<string> SignUpAsync()
    {
        await EnsureStartedAsync();
        // This gives an 11-digit number, such as 13900000001 on the first call; Interlocked keeps
        // the numbers unique when tests run in parallel.
        var phone = "139" + Interlocked.Increment(ref _phones).ToString("D8");
        await ApiClient.PostAsync("/send-code", JsonSerializer.Serialize(new { phone }));
        var code = State.LatestCode(phone)!;
        var reply = await ApiClient.PostAsync("/register", JsonSerializer.Serialize(new { phone, password = "secret1", code }));
        SettingsHelper.SetUserToken(Data(reply).GetProperty("token").GetString()!);
        SettingsHelper.SetUserPhone(phone);
        return phone;
    }

    /// <summary>回复 {code, message, data}：code 为 200 时取出 data，否则失败。</summary>
    public static JsonElement Data(string? reply)
    {
        Assert.NotNull(reply);
        var root = JsonDocument.Parse(reply).RootElement;
        // The full reply is passed as the assertion message, so a failure shows the server's error
        // text.
        Assert.True(root.GetProperty("code").GetInt32() == 200, reply);
        return root.GetProperty("data");
    }

    /// <summary>
    /// Returns the code without requiring 200, for tests that expect a refusal.
    /// </summary>
    public static int Code(string? reply) => JsonDocument.Parse(reply!).RootElement.GetProperty("code").GetInt32();
}
