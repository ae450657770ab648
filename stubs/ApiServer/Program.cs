// 替身（stand-in）：乐享工具箱服务器 /api 的本机实现，只含程序实际调用的接口，数据全在内存中。
// 正式服务器不在本机；程序的设置 api_base_url 指向这里（见 README）。
using System.Text.Json;

namespace ApiServer;

public static class ApiHost
{
    public static void Main(string[] args) => Create(args, new ApiState()).Run();

    /// <summary>
    /// 启动参数：--urls http://127.0.0.1:5080；--plugins 插件包目录；--sponsors 赞助名单 JSON 文件；
    /// --release_version、--release_notes、--release_file 为可供检查更新的新版本。
    /// </summary>
    public static WebApplication Create(string[] args, ApiState state)
    {
        var builder = WebApplication.CreateBuilder(args);
        // 网络分享上传大文件，不限制请求体大小
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        var api = app.MapGroup("/api");
        AccountApi.Map(api, state);
        CommunityApi.Map(api, state, app.Configuration);
        PluginCatalog.Map(api, app.Configuration["plugins"]);
        WebShareApi.Map(api, state);
        return app;
    }
}

/// <summary>程序读取的回复格式 {code, message, data}；错误文字同时放在 msg（反馈、漂流瓶窗口读 msg）。</summary>
internal static class Reply
{
    public static IResult Ok(object? data = null) => Results.Json(new { code = 200, message = "成功", msg = "成功", data });

    public static IResult Fail(int code, string message) =>
        Results.Json(new { code, message, msg = message, data = (object?)null });

    public static IResult Expired() => Fail(401, "登录已过期，请重新登录");

    /// <summary>请求 JSON 中的字符串字段（去掉首尾空白），没有则为空字符串。</summary>
    public static string Str(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()!.Trim() : "";

    /// <summary>本服务的 /api 地址，用于回复中的下载链接。</summary>
    public static string ApiBase(HttpRequest r) => $"{r.Scheme}://{r.Host}/api";

    public static string Time(DateTime t) => t.ToString("yyyy-MM-dd HH:mm");
}
