using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxteBex.Core;

/// <summary>
/// Клиент Modrinth API v2: поиск проектов, версии, проверка обновлений по хешам,
/// скачивание файлов и кэш иконок.
/// Поиск идет через один /search с facets по project_type.
/// </summary>
public static class ModrinthService
{
    private const string BaseUrl = "https://api.modrinth.com/v2";
    private static string IconCacheDir => Path.Combine(Constants.LauncherDir, "cache", "modrinth-icons");

    /// <summary>
    /// Поиск проектов через /search с project_type-фильтром.
    /// gameVersions/loaders/categories — естественные "И между группами, ИЛИ внутри группы"
    /// по спецификации facets Modrinth API.
    /// </summary>
    public static async Task<ModrinthSearchResponse> SearchAsync(
        string query, string projectType,
        IEnumerable<string>? gameVersions = null, IEnumerable<string>? loaders = null,
        IEnumerable<string>? categories = null, string? clientSide = null, string? serverSide = null,
        int limit = 20, int offset = 0, CancellationToken ct = default)
    {
        // Facets are an array of groups: groups are ANDed and values inside a group are ORed. The
        // project type always forms the first group. For example, versions ["1.20.1","1.20.4"] and
        // loader "fabric" give
        // [["project_type:mod"],["versions:1.20.1","versions:1.20.4"],["categories:fabric"]].
        var groups = new List<List<string>> { new() { $"project_type:{projectType}" } };
        // Blank entries are dropped, so a list of only blanks adds no group instead of an empty
        // one.
        var gv = (gameVersions ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (gv.Count > 0) groups.Add(gv.Select(v => $"versions:{v}").ToList());
        var ld = (loaders ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        // Loaders are sent as "categories:" values but in their own group. A project must
        // therefore match one loader AND one of the chosen categories.
        if (ld.Count > 0) groups.Add(ld.Select(l => $"categories:{l}").ToList());
        var cat = (categories ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (cat.Count > 0) groups.Add(cat.Select(c => $"categories:{c}").ToList());
        if (!string.IsNullOrWhiteSpace(clientSide)) groups.Add(new List<string> { $"client_side:{clientSide}" });
        if (!string.IsNullOrWhiteSpace(serverSide)) groups.Add(new List<string> { $"server_side:{serverSide}" });

        // The facets JSON is escaped once more below, because it travels as a single query
        // parameter.
        string facets = JsonSerializer.Serialize(groups);
        string url = $"{BaseUrl}/search?query={Uri.EscapeDataString(query)}" +
                     $"&facets={Uri.EscapeDataString(facets)}&limit={limit}&offset={offset}";
        return JsonSerializer.Deserialize<ModrinthSearchResponse>(await Http.GetStringAsync(url, ct), Json.CaseInsensitive) ?? new();
    }

    /// <summary>Версии проекта с фильтрами по версии игры и загрузчику.</summary>
    public static async Task<List<ModrinthVersion>> GetProjectVersionsAsync(
        string projectId, string? gameVersion = null, string? loader = null, CancellationToken ct = default)
    {
        string url = $"{BaseUrl}/project/{projectId}/version";
        var q = new List<string>();
        // The value is wrapped as a percent-encoded JSON array ["..."], since this endpoint takes
        // arrays, not plain strings.
        if (!string.IsNullOrEmpty(gameVersion)) q.Add("game_versions=%5B%22" + Uri.EscapeDataString(gameVersion) + "%22%5D");
        if (!string.IsNullOrEmpty(loader)) q.Add("loaders=%5B%22" + Uri.EscapeDataString(loader) + "%22%5D");
        if (q.Count > 0) url += "?" + string.Join("&", q);
        return JsonSerializer.Deserialize<List<ModrinthVersion>>(await Http.GetStringAsync(url, ct), Json.CaseInsensitive) ?? new();
    }

    /// <summary>Версия по ID; при любой ошибке возвращает null.</summary>
    public static async Task<ModrinthVersion?> GetVersionAsync(string versionId, CancellationToken ct = default)
    {
        try
        {
            // Any failure, including cancellation or a missing version, ends in null rather than
            // an exception.
            return JsonSerializer.Deserialize<ModrinthVersion>(await Http.GetStringAsync($"{BaseUrl}/version/{versionId}", ct), Json.CaseInsensitive);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Версии по хешам файлов одним batch-запросом.</summary>
    public static async Task<Dictionary<string, ModrinthVersion>> GetVersionsByHashesAsync(
        IReadOnlyList<string> hashes, CancellationToken ct = default)
    {
        // Duplicates are collapsed and the distinct hashes are sent in batches of 100. An empty
        // list returns without a request.
        var uniqueHashes = hashes.Distinct().ToList();
        if (uniqueHashes.Count == 0) return new Dictionary<string, ModrinthVersion>();

        // Lookups by hash ignore case. The JSON lookup below uses the hashes exactly as they were
        // sent.
        var result = new Dictionary<string, ModrinthVersion>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < uniqueHashes.Count; i += 100)
        {
            var batch = uniqueHashes.Skip(i).Take(100).ToList();
            var reqObj = new { hashes = batch, algorithm = "sha512" };
            string body = JsonSerializer.Serialize(reqObj);
            string resp = await Http.PostJsonAsync($"{BaseUrl}/version_files", body, ct);

            using var doc = JsonDocument.Parse(resp);
            foreach (string hash in batch)
            {
                if (doc.RootElement.TryGetProperty(hash, out var vEl))
                {
                    var ver = JsonSerializer.Deserialize<ModrinthVersion>(vEl.GetRawText(), Json.CaseInsensitive);
                    if (ver != null) result[hash] = ver;
                }
            }
        }
        return result;
    }

    /// <summary>Проекты по списку id (projects?ids=[...]). Возвращает id→проект.</summary>
    public static async Task<Dictionary<string, ModrinthProject>> GetProjectsAsync(
        IReadOnlyList<string> ids, CancellationToken ct = default)
    {
        var result = new Dictionary<string, ModrinthProject>(StringComparer.OrdinalIgnoreCase);
        if (ids.Count == 0) return result;
        // Ids go in batches of 50. A failed batch is only logged, so the result can be partial and
        // callers must handle missing ids.
        for (int i = 0; i < ids.Count; i += 50)
        {
            string idsJson = JsonSerializer.Serialize(ids.Skip(i).Take(50).ToList());
            string url = $"{BaseUrl}/projects?ids={Uri.EscapeDataString(idsJson)}";
            try
            {
                string resp = await Http.GetStringAsync(url, ct);
                var list = JsonSerializer.Deserialize<List<ModrinthProject>>(resp, Json.CaseInsensitive) ?? new();
                foreach (var p in list) result[p.Id] = p;
            }
            catch (Exception e) { LogService.Log($"[Modrinth] projects batch: {e.Message}"); }
        }
        return result;
    }

    /// <summary>
    /// Есть ли обновление для установленных файлов: для каждого sha512 берем самую свежую версию
    /// того же проекта (version_files/update, с фильтрами по версии игры и загрузчику),
    /// сверяем первый из файлов этой версии с текущим именем на диске.
    /// </summary>
    public static async Task<Dictionary<string, ModrinthVersion?>> CheckUpdatesAsync(
        Dictionary<string, string> fileHashes, string? gameVersion = null, string? loader = null, CancellationToken ct = default)
    {
        // Only files whose name differs from the newest version's file get an entry. Unknown
        // hashes and up-to-date files are absent.
        var result = new Dictionary<string, ModrinthVersion?>();
        var hashes = fileHashes.Values.Distinct().ToList();
        if (hashes.Count == 0) return result;
        // The hashes go in batches of 100, like GetVersionsByHashesAsync.
        var versionsByHash = new Dictionary<string, ModrinthVersion>();
        for (int i = 0; i < hashes.Count; i += 100)
        {
            var req = new Dictionary<string, object> { ["hashes"] = hashes.Skip(i).Take(100).ToList(), ["algorithm"] = "sha512" };
            if (!string.IsNullOrEmpty(gameVersion)) req["game_versions"] = new[] { gameVersion };
            if (!string.IsNullOrEmpty(loader)) req["loaders"] = new[] { loader };
            string resp = await Http.PostJsonAsync($"{BaseUrl}/version_files/update", JsonSerializer.Serialize(req), ct);
            foreach (var (hash, ver) in JsonSerializer.Deserialize<Dictionary<string, ModrinthVersion>>(resp, Json.CaseInsensitive) ?? new())
                versionsByHash[hash] = ver;
        }
        foreach (var (fileName, hash) in fileHashes)
        {
            if (!versionsByHash.TryGetValue(hash, out var ver)) continue;
            // The file flagged as primary is preferred. A version with no files yields null and is
            // skipped.
            var primary = ver.Files.FirstOrDefault(f => f.Primary) ?? ver.Files.FirstOrDefault();
            // Другое имя файла = самая свежая подходящая версия проекта не та, что на диске.
            if (primary != null && !string.Equals(primary.Filename, fileName, StringComparison.OrdinalIgnoreCase))
                result[fileName] = ver;
        }
        return result;
    }

    /// <summary>
    /// Скачивает файл версии с проверкой SHA-512 из манифеста Modrinth. Если хеша в ответе нет,
    /// проверку пропускаем молча, но если есть и не сошелся, удаляем файл и бросаем исключение,
    /// чтобы вызывающая сторона поняла, что файл битый.
    /// </summary>
    public static async Task DownloadFileAsync(
        ModrinthFile file, string destPath, Action<long, long>? onProgress = null, CancellationToken ct = default)
    {
        await Downloader.DownloadAsync(file.Url, destPath, onProgress, ct);
        // A missing or empty sha512 skips the check, so the download is accepted unverified.
        if (file.Hashes.TryGetValue("sha512", out var expected) && !string.IsNullOrEmpty(expected))
        {
            string actual = await HashUtil.ComputeAsync(destPath, "sha512", ct);
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(destPath);
                throw new Exception($"Хеш не совпал после скачивания: {file.Filename}");
            }
        }
    }

    /// <summary>
    /// Возвращает путь к закэшированной иконке, если файл уже есть на диске, иначе null.
    /// Имя файла — SHA1 от URL + расширение из него.
    /// </summary>
    public static string? GetCachedIcon(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        string path = IconPathFor(url);
        // A zero-length file counts as not cached, so an interrupted write gets fetched again. I/O
        // errors also read as a miss.
        try { return File.Exists(path) && new FileInfo(path).Length > 0 ? path : null; }
        catch { return null; }
    }

    /// <summary>
    /// Скачивает иконку в кэш, если её там еще нет, и возвращает путь; при ошибке — null.
    /// </summary>
    public static async Task<string?> EnsureIconCachedAsync(string? url, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        string? cached = GetCachedIcon(url);
        if (cached != null) return cached;
        try
        {
            Directory.CreateDirectory(IconCacheDir);
            byte[] bytes = await Http.GetBytesAsync(url, ct);
            string path = IconPathFor(url);
            await File.WriteAllBytesAsync(path, bytes, ct);
            return path;
        }
        catch (Exception e)
        {
            LogService.Log($"[Modrinth] иконка {url}: {e.Message}");
            return null;
        }
    }

    private static string IconPathFor(string url)
    {
        string ext = GuessExt(url);
        byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(url));
        // The same URL always maps to the same name: the first 16 hex characters, which is 64
        // bits, of its SHA-1.
        string name = Convert.ToHexString(hash).ToLowerInvariant()[..16];
        return Path.Combine(IconCacheDir, name + ext);
    }

    private static string GuessExt(string url)
    {
        string u = url.ToLowerInvariant();
        // The query and fragment are cut before the extension check, so "a.WEBP?x=1" gives
        // ".webp". Anything unrecognised falls back to ".png".
        int q = u.IndexOfAny(new[] { '?', '#' });
        if (q >= 0) u = u[..q];
        if (u.EndsWith(".jpg") || u.EndsWith(".jpeg")) return ".jpg";
        if (u.EndsWith(".webp")) return ".webp";
        if (u.EndsWith(".gif")) return ".gif";
        return ".png";
    }
}
