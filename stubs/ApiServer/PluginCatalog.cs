// 替身：乐享工具箱插件市场接口。目录是启动时指定的文件夹（--plugins）中的插件包
// （zip 或 lxp，根目录有 plugin.json，格式见程序的插件开发文档），字段取自各包的 plugin.json。
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using static ApiServer.Reply;

namespace ApiServer;

internal static class PluginCatalog
{
    public static void Map(RouteGroupBuilder api, string? dir)
    {
        // 每个插件包被下载的次数（按文件名）
        var downloads = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        api.MapGet("/plugins", (HttpRequest r, string? category, string? q) =>
        {
            var all = Scan(dir, ApiBase(r), downloads);
            var list = all
                .Where(p => string.IsNullOrEmpty(category) || p.category == category)
                .Where(p => string.IsNullOrEmpty(q)
                            || p.name.Contains(q, StringComparison.OrdinalIgnoreCase)
                            || p.description.Contains(q, StringComparison.OrdinalIgnoreCase))
                .ToList();
            var categories = all.Select(p => p.category).Where(c => c != "").Distinct().ToList();
            return Results.Json(new
            {
                code = 200, success = true, message = "成功", msg = "成功", data = (object?)null,
                plugins = list, categories, total = list.Count
            });
        });

        api.MapGet("/plugins/{file}/download", (string file) =>
        {
            var path = dir == null ? null : Path.Combine(dir, Path.GetFileName(file));
            if (path == null || !IsPackage(path) || !File.Exists(path)) return Results.NotFound();
            downloads.AddOrUpdate(Path.GetFileName(path), 1, (_, n) => n + 1);
            return Results.File(Path.GetFullPath(path), "application/octet-stream", Path.GetFileName(path));
        });
    }

    private static bool IsPackage(string path) =>
        path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".lxp", StringComparison.OrdinalIgnoreCase);

    private record Entry(string id, string name, string version, string author, string description, string category,
        string type, string platform, long file_size, string download_url, string updated_at, int download_count, string min_app_version);

    private static List<Entry> Scan(string? dir, string apiBase, ConcurrentDictionary<string, int> downloads)
    {
        var list = new List<Entry>();
        if (dir == null || !Directory.Exists(dir)) return list;
        foreach (var path in Directory.GetFiles(dir).Where(IsPackage).Order())
        {
            try
            {
                using var zip = ZipFile.OpenRead(path);
                var meta = zip.GetEntry("plugin.json");
                if (meta == null) continue;
                using var doc = JsonDocument.Parse(meta.Open());
                var m = doc.RootElement;
                string S(string n) => m.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
                var platforms = m.TryGetProperty("supportedPlatforms", out var pl) && pl.ValueKind == JsonValueKind.Array
                    ? pl.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : new List<string>();
                var file = new FileInfo(path);
                var minApp = m.TryGetProperty("compatibility", out var c) && c.ValueKind == JsonValueKind.Object
                             && c.TryGetProperty("appVersion", out var av) && av.ValueKind == JsonValueKind.Object
                             && av.TryGetProperty("minAppVersion", out var mv) && mv.ValueKind == JsonValueKind.String
                    ? mv.GetString()! : "";
                list.Add(new Entry(S("id"), S("name"), S("version"), S("author"), S("description"), S("category"), S("type"),
                    // 多个平台中有 windows 时为 all，否则取列出的第一个平台
                    platforms.Count > 1 && platforms.Contains("windows") ? "all" : platforms.FirstOrDefault() ?? "",
                    file.Length, $"{apiBase}/plugins/{Uri.EscapeDataString(file.Name)}/download", Time(file.LastWriteTime),
                    downloads.GetValueOrDefault(file.Name), minApp));
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException)
            {
                // 不是有效插件包，跳过
            }
        }
        return list;
    }
}
