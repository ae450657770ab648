// 替身：乐享工具箱服务器的网络分享接口（程序的 WebTransferService 调用的全部路径）。
// 上传的文件保存在临时目录；分享在有效天数后过期，取消和删除会结束分享并删除文件。
// 本替身没有存储空间上限，所以从不回复 queued（排队）。
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using static ApiServer.Reply;

namespace ApiServer;

public sealed class Share
{
    public int Id { get; init; }
    public int OwnerId { get; init; }
    public string Code { get; init; } = "";
    public string Token { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    public bool UseDirect { get; init; }
    public int Days { get; init; }
    public DateTime Created { get; init; } = DateTime.Now;
    public DateTime Expire => Created.AddDays(Days);
    /// <summary>uploading / active / cancelled；过期由 Expire 判断</summary>
    public string Stored { get; set; } = "uploading";
    public List<ShareFile> Files { get; init; } = new();
    public bool Deleted { get; set; }

    public string Status => Stored is "uploading" or "active" && Expire < DateTime.Now ? "expired" : Stored;
}

public sealed class ShareFile
{
    public string Name { get; init; } = "";
    public long Size { get; set; }
    public string? Path { get; set; }
}

internal static class WebShareApi
{
    private static readonly int[] AllowedDays = { 1, 3, 7, 14, 30 };

    public static void Map(RouteGroupBuilder api, ApiState s)
    {
        var shares = new List<Share>();
        // 领取凭证 → 可下载的分享
        var tickets = new Dictionary<string, HashSet<int>>();
        var root = Path.Combine(Path.GetTempPath(), "teltavel-api-stand-in", Guid.NewGuid().ToString("N"));

        api.MapPost("/web/share", (HttpContext c, JsonElement b) =>
        {
            var a = s.UserOf(c);
            if (a == null) return Expired();
            int days = b.TryGetProperty("days", out var d) && d.TryGetInt32(out var n) ? n : 0;
            if (!AllowedDays.Contains(days)) return Fail(400, "有效期只能是 1、3、7、14 或 30 天");
            if (days >= 7 && !a.IsMember) return Fail(403, "7/14/30 天有效期需要会员");
            bool useCode = Bool(b, "use_code"), useDirect = Bool(b, "use_direct");
            string phone = Str(b, "phone"), email = Str(b, "email");
            if (phone == "" && email == "" && !useCode && !useDirect) return Fail(400, "请至少选择一种接收方式");
            var files = b.TryGetProperty("files", out var f) && f.ValueKind == JsonValueKind.Array
                ? f.EnumerateArray().Select(x => new ShareFile { Name = Path.GetFileName(Str(x, "name")) }).ToList()
                : new List<ShareFile>();
            if (files.Count == 0 || files.Any(x => x.Name == "")) return Fail(400, "请选择要分享的文件");

            Share share;
            lock (s.Gate)
            {
                share = new Share
                {
                    Id = shares.Count + 1, OwnerId = a.Id, Phone = phone, Email = email, Days = days, UseDirect = useDirect,
                    Code = useCode ? NewCode(shares) : "",
                    Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
                    Files = files
                };
                shares.Add(share);
            }
            return Ok(new
            {
                share_id = share.Id, use_direct = share.UseDirect, code = share.Code, direct_url = DirectUrl(share),
                status = share.Status, queued_pos = 0, expire_at = Time(share.Expire), duration_days = share.Days,
                files = share.Files.Select(x => new { name = x.Name, size = x.Size, url = "" })
            });
        });

        api.MapPut("/web/share/{id:int}/files/{index:int}", async (HttpContext c, int id, int index) =>
        {
            var share = Owned(s, c, shares, id);
            if (share == null) return s.UserOf(c) == null ? Expired() : Fail(404, "分享不存在");
            if (share.Status != "uploading" || index < 0 || index >= share.Files.Count) return Fail(400, "不能上传到该分享");
            var dir = Path.Combine(root, id.ToString());
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, index.ToString());
            await using (var fs = File.Create(path))
                await c.Request.Body.CopyToAsync(fs, c.RequestAborted);
            lock (s.Gate)
            {
                share.Files[index].Path = path;
                share.Files[index].Size = new FileInfo(path).Length;
                if (share.Files.All(x => x.Path != null)) share.Stored = "active";
            }
            return Ok();
        });

        api.MapPost("/web/claim", (HttpRequest r, JsonElement b) =>
        {
            var q = Str(b, "query");
            Func<Share, bool> match;
            if (Regex.IsMatch(q, @"^\d{6}$")) match = x => x.Code == q;
            else if (q.Contains('@')) match = x => x.Email.Equals(q, StringComparison.OrdinalIgnoreCase);
            else if (Regex.IsMatch(q, @"^1\d{10}$")) match = x => x.Phone == q;
            else return Fail(400, "请输入正确的手机号、邮箱或授权码");
            List<Share> found;
            lock (s.Gate) found = shares.Where(x => !x.Deleted && x.Status == "active" && match(x)).ToList();
            return found.Count == 0 ? Fail(404, "没有找到可领取的分享") : Claim(r, s, tickets, found);
        });

        api.MapGet("/web/direct/{token}", (string token) =>
        {
            var share = Direct(s, shares, token);
            if (share == null) return Ok(new { state = "missing", need_phone = false, need_email = false, need_code = false, need_count = 0 });
            bool p = share.Phone != "", e = share.Email != "", k = share.Code != "";
            return Ok(new
            {
                state = share.Status == "uploading" ? "queued" : share.Status,
                need_phone = p, need_email = e, need_code = k, need_count = (p ? 1 : 0) + (e ? 1 : 0) + (k ? 1 : 0)
            });
        });

        api.MapPost("/web/direct/{token}/verify", (HttpRequest r, string token, JsonElement b) =>
        {
            var share = Direct(s, shares, token);
            if (share == null || share.Status != "active") return Fail(404, "分享不存在或已失效");
            bool none = share.Phone == "" && share.Email == "" && share.Code == "";
            bool ok = none
                      || share.Phone != "" && Str(b, "phone") == share.Phone
                      || share.Email != "" && Str(b, "email").Equals(share.Email, StringComparison.OrdinalIgnoreCase)
                      || share.Code != "" && Str(b, "code") == share.Code;
            return ok ? Claim(r, s, tickets, new List<Share> { share }) : Fail(403, "验证信息不正确");
        });

        api.MapGet("/web/files/{ticket}/{id:int}/{index:int}", (string ticket, int id, int index) =>
        {
            Share? share;
            lock (s.Gate)
                share = tickets.TryGetValue(ticket, out var ids) && ids.Contains(id)
                    ? shares.FirstOrDefault(x => x.Id == id && !x.Deleted) : null;
            if (share == null || share.Status != "active" || index < 0 || index >= share.Files.Count) return Results.NotFound();
            return Results.File(share.Files[index].Path!, "application/octet-stream", share.Files[index].Name);
        });

        api.MapGet("/web/shares", (HttpContext c) =>
        {
            var a = s.UserOf(c);
            if (a == null) return Expired();
            lock (s.Gate)
                return Ok(shares.Where(x => x.OwnerId == a.Id && !x.Deleted).OrderByDescending(x => x.Id)
                    .Select(x => Summary(x, false)).ToList());
        });

        api.MapGet("/web/shares/{id:int}", (HttpContext c, int id) =>
        {
            var share = Owned(s, c, shares, id);
            if (share == null) return s.UserOf(c) == null ? Expired() : Fail(404, "分享不存在");
            lock (s.Gate) return Ok(Summary(share, true));
        });

        api.MapPost("/web/shares/{id:int}/cancel", (HttpContext c, int id) =>
        {
            var share = Owned(s, c, shares, id);
            if (share == null) return s.UserOf(c) == null ? Expired() : Fail(404, "分享不存在");
            if (share.Status is not ("active" or "uploading")) return Fail(400, "只有进行中的分享可以取消");
            lock (s.Gate) share.Stored = "cancelled";
            RemoveFiles(root, share);
            return Ok();
        });

        api.MapDelete("/web/shares/{id:int}", (HttpContext c, int id) =>
        {
            var share = Owned(s, c, shares, id);
            if (share == null) return s.UserOf(c) == null ? Expired() : Fail(404, "分享不存在");
            lock (s.Gate) share.Deleted = true;
            RemoveFiles(root, share);
            return Ok();
        });
    }

    private static bool Bool(JsonElement b, string name) =>
        b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static string NewCode(List<Share> shares)
    {
        string code;
        do code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        while (shares.Any(x => x.Code == code));
        return code;
    }

    private static string DirectUrl(Share x) => x.UseDirect ? "/s/" + x.Token : "";

    private static Share? Owned(ApiState s, HttpContext c, List<Share> shares, int id)
    {
        var a = s.UserOf(c);
        lock (s.Gate) return a == null ? null : shares.FirstOrDefault(x => x.Id == id && x.OwnerId == a.Id && !x.Deleted);
    }

    private static Share? Direct(ApiState s, List<Share> shares, string token)
    {
        lock (s.Gate) return shares.FirstOrDefault(x => x.UseDirect && x.Token == token && !x.Deleted);
    }

    /// <summary>发一张领取凭证，回复这些分享的文件及各自的下载地址。</summary>
    private static IResult Claim(HttpRequest r, ApiState s, Dictionary<string, HashSet<int>> tickets, List<Share> found)
    {
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        lock (s.Gate) tickets[ticket] = found.Select(x => x.Id).ToHashSet();
        var files = found.SelectMany(x => x.Files.Select((f, i) => new
        {
            name = f.Name, size = f.Size, url = $"{ApiBase(r)}/web/files/{ticket}/{x.Id}/{i}"
        })).ToList();
        return Ok(new { ticket, share_token = found.Count == 1 ? found[0].Token : "", title = "", files });
    }

    private static object Summary(Share x, bool detail) => new
    {
        id = x.Id, code = x.Code, direct_url = DirectUrl(x), status = x.Status, queued_pos = 0,
        created_at = Time(x.Created), expire_at = Time(x.Expire), duration_days = x.Days,
        remain_ms = (long)Math.Max(0, (x.Expire - DateTime.Now).TotalMilliseconds),
        allow_phone = x.Phone != "", allow_email = x.Email != "", allow_code = x.Code != "", use_direct = x.UseDirect,
        file_count = x.Files.Count, total_bytes = x.Files.Sum(f => f.Size),
        files = x.Files.Select(f => new { name = f.Name, size = f.Size, url = "" }),
        receive_phone = detail ? x.Phone : "", receive_email = detail ? x.Email : ""
    };

    private static void RemoveFiles(string root, Share x)
    {
        try { Directory.Delete(Path.Combine(root, x.Id.ToString()), true); }
        catch (DirectoryNotFoundException) { }
    }
}
