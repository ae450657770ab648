using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TeltaVel.Windows.Helpers;
using TeltaVel.Windows.Models;

namespace TeltaVel.Windows.Services;

/// <summary>
/// 网络分享（云端外链）：发起分享并上传、按手机号/邮箱/授权码领取、直链验证、下载、分享历史。
/// 与 ApiClient 使用同一服务器（设置 api_base_url），但用自己的 HttpClient：上传下载耗时长，
/// 不设 10 秒超时，由调用方传入 CancellationToken。
/// 服务器回复 {code, message, data}；code 不是 200 或没有回复时抛出异常，异常信息即服务器的 message。
/// </summary>
public static class WebTransferService
{
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    /// <summary>直链：任意主机后接 SendResult.DirectUrl（/s/&lt;token&gt;）</summary>
    private static readonly Regex DirectLinkRe = new(@"^https?://[^/\s]+/s/", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TokenRe = new(@"/s/([A-Za-z0-9]+)/?$", RegexOptions.Compiled);

    // ---------------- 发送 ----------------

    /// <summary>
    /// 创建分享；服务器回复 queued 时暂不上传，否则逐个上传文件，边上传边回报 (已发送, 总字节)。
    /// </summary>
    public static async Task<SendResult> SendInitAsync(List<string> paths, int days,
        bool byPhone, string phone, bool byEmail, string email, bool byCode, bool byDirect,
        Action<long, long>? onProgress, CancellationToken ct)
    {
        var files = paths.Select(p => new { name = Path.GetFileName(p), size = new FileInfo(p).Length }).ToList();
        var result = await SendAsync<SendResult>(HttpMethod.Post, "/web/share", new
        {
            days,
            phone = byPhone ? phone : "",
            email = byEmail ? email : "",
            use_code = byCode,
            use_direct = byDirect,
            files
        }, ct);
        if (result.Status == "queued") return result;

        long total = files.Sum(f => f.size), sent = 0;
        for (int i = 0; i < paths.Count; i++)
        {
            await using var fs = File.OpenRead(paths[i]);
            var content = new ProgressContent(fs, n =>
            {
                sent += n;
                onProgress?.Invoke(sent, total);
            });
            await SendAsync<JsonElement>(HttpMethod.Put, $"/web/share/{result.ShareId}/files/{i}", content, ct);
        }
        return result;
    }

    // ---------------- 接收 ----------------

    /// <summary>按手机号、邮箱或 6 位授权码领取文件。</summary>
    public static Task<ClaimResult> ClaimAsync(string query, CancellationToken ct)
        => SendAsync<ClaimResult>(HttpMethod.Post, "/web/claim", new { query }, ct);

    public static bool IsDirectLink(string text) => DirectLinkRe.IsMatch(text ?? "");

    /// <summary>取出直链中的分享 token；没有则返回空字符串。</summary>
    public static string ExtractToken(string text)
    {
        var m = TokenRe.Match((text ?? "").Trim());
        return m.Success ? m.Groups[1].Value : "";
    }

    public static Task<DirectProbe> ProbeDirectAsync(string token, CancellationToken ct)
        => SendAsync<DirectProbe>(HttpMethod.Get, "/web/direct/" + Uri.EscapeDataString(token), null, ct);

    /// <summary>直链验证：所需项目中任填一项正确即可；无需验证的分享传空值。</summary>
    public static Task<ClaimResult> VerifyDirectAsync(string token, string phone, string email, string code, CancellationToken ct)
        => SendAsync<ClaimResult>(HttpMethod.Post, "/web/direct/" + Uri.EscapeDataString(token) + "/verify",
            new { phone, email, code }, ct);

    /// <summary>
    /// 下载到 saveDir，不覆盖已有文件（同名另存为 name_1.ext）；回报 (已下载, 总字节, 每秒字节)。返回保存路径。
    /// </summary>
    public static async Task<string> DownloadAsync(string url, string saveDir, string name,
        Action<long, long, long>? onProgress, CancellationToken ct)
    {
        Directory.CreateDirectory(saveDir);
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"下载失败（HTTP {(int)resp.StatusCode}）");

        var total = resp.Content.Headers.ContentLength ?? 0;
        var path = FileTransferService.GetUniqueFilePath(saveDir, Path.GetFileName(name));
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using var fs = File.Create(path);
        var buf = new byte[81920];
        long done = 0;
        var sw = Stopwatch.StartNew();
        int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
            await fs.WriteAsync(buf.AsMemory(0, n), ct);
            done += n;
            onProgress?.Invoke(done, total, (long)(done / Math.Max(sw.Elapsed.TotalSeconds, 0.001)));
        }
        return path;
    }

    /// <summary>速度文字（页面在后面加 "/s"），单位同 LocalTransferHistory.FormatSize。</summary>
    public static string FormatSpeed(long bytesPerSecond) => LocalTransferHistory.FormatSize(bytesPerSecond);

    // ---------------- 历史 ----------------

    public static Task<List<ShareSummary>> GetHistoryAsync(CancellationToken ct)
        => SendAsync<List<ShareSummary>>(HttpMethod.Get, "/web/shares", null, ct);

    public static Task<ShareDetail> GetDetailAsync(int id, CancellationToken ct)
        => SendAsync<ShareDetail>(HttpMethod.Get, $"/web/shares/{id}", null, ct);

    public static Task CancelAsync(int id, CancellationToken ct)
        => SendAsync<JsonElement>(HttpMethod.Post, $"/web/shares/{id}/cancel", null, ct);

    public static Task DeleteAsync(int id, CancellationToken ct)
        => SendAsync<JsonElement>(HttpMethod.Delete, $"/web/shares/{id}", null, ct);

    // ---------------- 请求 ----------------

    /// <summary>发送请求并取出 data；body 为 HttpContent 时原样发送，否则按 JSON 发送。</summary>
    private static async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, SettingsHelper.GetApiBaseUrl() + path);
        var token = SettingsHelper.GetUserToken();
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = body as HttpContent
                      ?? (body == null ? null : new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json"));

        string text;
        HttpStatusCode status;
        try
        {
            using var resp = await Http.SendAsync(req, ct);
            status = resp.StatusCode;
            text = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException("无法连接服务器，请检查网络", ex);
        }

        JsonElement root;
        try { root = JsonDocument.Parse(text).RootElement; }
        catch (JsonException) { throw new InvalidOperationException($"服务器返回异常（HTTP {(int)status}）"); }

        var code = root.TryGetProperty("code", out var c) && c.TryGetInt32(out var ci) ? ci : -1;
        if (code != 200)
            throw new InvalidOperationException(root.TryGetProperty("message", out var m) ? m.GetString() ?? "请求失败" : "请求失败");
        return root.TryGetProperty("data", out var data) ? data.Deserialize<T>(JsonOptions)! : default!;
    }

    /// <summary>上传内容：边写边回报本次写出的字节数。</summary>
    private sealed class ProgressContent : HttpContent
    {
        private readonly Stream _source;
        private readonly Action<int> _onChunk;

        public ProgressContent(Stream source, Action<int> onChunk)
        {
            _source = source;
            _onChunk = onChunk;
            Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            => SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            var buf = new byte[81920];
            int n;
            while ((n = await _source.ReadAsync(buf, ct)) > 0)
            {
                await stream.WriteAsync(buf.AsMemory(0, n), ct);
                _onChunk(n);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _source.Length;
            return true;
        }
    }
}
