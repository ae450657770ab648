// 替身：乐享工具箱服务器的意见反馈、漂流瓶、赞助榜与检查更新接口。
// 赞助榜来自启动时指定的 JSON 文件（--sponsors），新版本来自启动参数（--release_version 等）。
using System.Text.Json;
using static ApiServer.Reply;

namespace ApiServer;

public sealed record Sponsor(string Phone, string Nickname, string Channel, double Amount);

internal static class CommunityApi
{
    public static void Map(RouteGroupBuilder api, ApiState s, IConfiguration config)
    {
        api.MapPost("/feedback/send", (HttpContext c, JsonElement b) =>
            Send(s, c, s.Feedbacks, Str(b, "content"), 30));
        api.MapGet("/feedbacks", (HttpContext c) =>
            s.UserOf(c) is { } a ? Ok(List(s, s.Feedbacks, a)) : Expired());

        api.MapPost("/bottle/send", (HttpContext c, JsonElement b) =>
            Send(s, c, s.Bottles, Str(b, "content"), int.MaxValue));
        api.MapGet("/bottles", (HttpContext c) =>
            s.UserOf(c) is { } a ? Ok(new { bottles = List(s, s.Bottles, a) }) : Expired());

        var sponsors = LoadSponsors(config["sponsors"]);
        api.MapGet("/sponsors/top", () => Ok(sponsors));

        string latest = config["release_version"] ?? "", notes = config["release_notes"] ?? "",
            file = config["release_file"] ?? "";
        api.MapGet("/app/check", (HttpRequest r, string? version) =>
        {
            bool has = VersionNewer(latest, version ?? "");
            return Ok(new
            {
                has_update = has,
                latest_version = has ? latest : version,
                changelog = has ? notes : "",
                downloadUrl = has && File.Exists(file) ? ApiBase(r) + "/app/download" : ""
            });
        });
        api.MapGet("/app/download", () => File.Exists(file)
            ? Results.File(Path.GetFullPath(file), "application/octet-stream", Path.GetFileName(file))
            : Results.NotFound());
    }

    private static IResult Send(ApiState s, HttpContext c, List<Post> list, string content, int maxLength)
    {
        var a = s.UserOf(c);
        if (a == null) return Expired();
        if (content == "") return Fail(400, "请输入内容");
        if (content.Length > maxLength) return Fail(400, $"最多{maxLength}个字");
        lock (s.Gate) list.Add(new Post { Id = list.Count + 1, AccountId = a.Id, Phone = a.Display, Content = content });
        return Ok();
    }

    /// <summary>该用户发过的内容，新的在前。</summary>
    private static object List(ApiState s, List<Post> list, Account a)
    {
        lock (s.Gate)
            return list.Where(p => p.AccountId == a.Id).OrderByDescending(p => p.Id)
                .Select(p => new { id = p.Id, phone = p.Phone, content = p.Content, status = p.Status, created_at = Time(p.CreatedAt) })
                .ToList();
    }

    /// <summary>赞助名单，金额高的在前；没有指定文件时为空。</summary>
    private static List<Sponsor> LoadSponsors(string? path)
    {
        if (string.IsNullOrEmpty(path)) return new List<Sponsor>();
        var list = JsonSerializer.Deserialize<List<Sponsor>>(File.ReadAllText(path), JsonSerializerOptions.Web) ?? new();
        return list.OrderByDescending(x => x.Amount).ToList();
    }

    /// <summary>按数字逐段比较版本号，如 0.0.10 比 0.0.9 新。</summary>
    public static bool VersionNewer(string latest, string current)
    {
        var a = latest.Split('.', '-');
        var b = current.Split('.', '-');
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length && int.TryParse(a[i], out var p) ? p : 0;
            int y = i < b.Length && int.TryParse(b[i], out var q) ? q : 0;
            if (x != y) return x > y;
        }
        return false;
    }
}
