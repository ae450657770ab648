using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using TeltaVel.Windows.Helpers;

namespace TeltaVel.Windows.Services;

/// <summary>市场 REST 客户端（/api 前缀）。</summary>
public static class PluginMarketService
{
    public static string ApiBase => SettingsHelper.GetApiBaseUrl();
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public class MarketPlugin
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string Author { get; set; } = "";
        public string Description { get; set; } = "";
        public string Category { get; set; } = "";
        public string Type { get; set; } = "";            // binary / script / android_app
        public string Platform { get; set; } = "";        // desktop / phone / tv / android / all ...
        public string ReleaseNotes { get; set; } = "";
        public string MinAppVersion { get; set; } = "";
        public long FileSize { get; set; }
        public string DownloadUrl { get; set; } = "";
        public string IconUrl { get; set; } = "";
        public int DownloadCount { get; set; }
        public bool Official { get; set; }
        public string UpdatedAt { get; set; } = "";
    }

    public class MarketResult
    {
        public List<MarketPlugin> Plugins { get; set; } = new();
        public List<string> Categories { get; set; } = new();
        public int Total { get; set; }
    }

    public static async Task<MarketResult> FetchAsync(string category, string query, CancellationToken ct)
    {
        var url = $"{ApiBase}/plugins?page=1&page_size=50&category={Uri.EscapeDataString(category ?? "")}"
                + $"&q={Uri.EscapeDataString(query ?? "")}";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        using var resp = await Http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var result = new MarketResult();

        // success=true 或 code=200 视为成功。
        var ok = root.TryGetProperty("success", out var sEl) && sEl.GetBoolean();
        if (!ok && root.TryGetProperty("code", out var cEl))
            ok = cEl.GetInt32() == 200;
        if (!ok)
            throw new InvalidOperationException(root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() ?? "市场加载失败" : "市场加载失败");

        if (root.TryGetProperty("plugins", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var el in arr.EnumerateArray()) result.Plugins.Add(ParsePlugin(el));

        if (root.TryGetProperty("categories", out var cats) && cats.ValueKind == JsonValueKind.Array)
            foreach (var x in cats.EnumerateArray())
            {
                var name = x.ValueKind == JsonValueKind.String ? x.GetString() : x.GetRawText();
                if (!string.IsNullOrWhiteSpace(name)) result.Categories.Add(name!);
            }

        if (root.TryGetProperty("total", out var t) && t.TryGetInt32(out var total)) result.Total = total;
        // Windows 市场不显示移动端/电视端插件。
        // 不信任服务端 total（未过滤前的总数），改用过滤后的真实列表条数。
        result.Plugins = result.Plugins.Where(p => IsDesktopVisible(p.Platform)).ToList();
        result.Total = result.Plugins.Count;

        return result;
    }

    // 空平台视为可见；拒绝 phone/tv/android/harmonyos，其余都显示。
    private static bool IsDesktopVisible(string platform)
    {
        if (string.IsNullOrWhiteSpace(platform)) return true;
        var p = platform.Trim().ToLowerInvariant();
        return p != "phone" && p != "tv" && p != "android" && p != "harmonyos";
    }

    private static MarketPlugin ParsePlugin(JsonElement el)
    {
        string? ReadString(string n) => el.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        long ReadLong(string n) => el.TryGetProperty(n, out var v) && v.TryGetInt64(out var x) ? x : 0;
        int ReadInt(string n) => el.TryGetProperty(n, out var v) && v.TryGetInt32(out var x) ? x : 0;
        // 只有 official === true 时才算官方。
        bool IsTrue(string n) => el.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;

        var m = new MarketPlugin();
        if (el.TryGetProperty("id", out var idEl)) m.Id = idEl.ValueKind == JsonValueKind.Number ? idEl.GetRawText() : (idEl.GetString() ?? "");
        m.Name = ReadString("name") ?? "";
        m.Version = ReadString("version") ?? "";
        m.Author = ReadString("author") ?? "";
        m.Description = ReadString("description") ?? "";
        m.Category = ReadString("category") ?? "";
        m.Type = ReadString("type") ?? "";
        m.Platform = ReadString("platform") ?? "";
        m.ReleaseNotes = ReadString("release_notes") ?? "";
        m.MinAppVersion = ReadString("min_app_version") ?? "";
        m.DownloadUrl = ReadString("download_url") ?? "";
        m.IconUrl = ReadString("icon_url") ?? "";
        m.UpdatedAt = ReadString("updated_at") ?? "";
        m.FileSize = ReadLong("file_size");
        m.DownloadCount = ReadInt("download_count");
        m.Official = IsTrue("official");
        return m;
    }

    /// <summary>下载插件包到指定目录，返回本地文件完整路径（失败抛异常）。</summary>
    public static async Task<string> DownloadAsync(MarketPlugin p, string destDir,
        Action<int>? onPercent, CancellationToken ct)
    {
        Directory.CreateDirectory(destDir);
        if (string.IsNullOrWhiteSpace(p.DownloadUrl)) throw new InvalidOperationException("该插件没有可下载的安装包");
        using var req = new HttpRequestMessage(HttpMethod.Get, p.DownloadUrl);
        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // 优先用 Content-Disposition 里的文件名（保留正确后缀.zip/.lxp），否则用 name_v版本.lxp
        string fileName = "";
        var cd = resp.Content.Headers.ContentDisposition;
        if (cd != null && !string.IsNullOrEmpty(cd.FileNameStar)) fileName = cd.FileNameStar.Trim('"');
        else if (cd != null && !string.IsNullOrEmpty(cd.FileName)) fileName = cd.FileName.Trim('"');
        if (string.IsNullOrWhiteSpace(fileName)) fileName = $"{p.Name}_v{p.Version}.lxp";
        foreach (char c in Path.GetInvalidFileNameChars()) fileName = fileName.Replace(c, '_');

        var outFile = Path.Combine(destDir, fileName);
        if (File.Exists(outFile))
        {
            var baseName = Path.Combine(destDir, Path.GetFileNameWithoutExtension(fileName));
            var ext = Path.GetExtension(fileName);
            int i = 1;
            while (File.Exists($"{baseName}_{i}{ext}")) i++;
            outFile = $"{baseName}_{i}{ext}";
        }

        var total = resp.Content.Headers.ContentLength ?? 0L;
        long read = 0;
        var buf = new byte[81920];
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        await using var fs = new FileStream(outFile, FileMode.Create, FileAccess.Write, FileShare.None);
        int n;
        while ((n = await stream.ReadAsync(buf.AsMemory(0, buf.Length), ct)) > 0)
        {
            await fs.WriteAsync(buf.AsMemory(0, n), ct);
            read += n;
            if (total > 0) onPercent?.Invoke((int)(read * 100 / total));
        }
        await fs.FlushAsync(ct);
        return outFile;
    }
}
