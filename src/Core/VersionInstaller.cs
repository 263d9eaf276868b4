/*
 * Installs a game version into the shared versions, libraries and assets folders, using the public
 * version manifest. InstallAsync downloads the version json and builds a list of the client jar,
 * the libraries and natives allowed on this OS, and the asset index. It fetches that list through
 * FetchAsync with sha1 checks, then reads the index and fetches each asset object. RulesAllow and
 * NativesClassifier decide what applies to this OS, and MavenPath turns library coordinates into a
 * relative path.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxteBex.Core;

/// <summary>Установка версии игры из манифеста Mojang: json версии, клиент, библиотеки, ресурсы.</summary>
public static class VersionInstaller
{
    private const string ManifestUrl = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";

    public static async Task<VersionManifest> GetManifestAsync(CancellationToken ct = default) =>
        JsonSerializer.Deserialize<VersionManifest>(await Http.GetStringAsync(ManifestUrl, ct), Json.CaseInsensitive) ?? new VersionManifest();

    /// <summary>
    /// Ставит версию <paramref name="mc"/> в общие папки. Уже скачанный файл с верным sha1
    /// пропускается, если не <paramref name="force"/>.
    /// </summary>
    public static async Task InstallAsync(string mc, Action<int, int, string>? onProgress, Action<string>? logger,
        bool force, CancellationToken ct = default)
    {
        var versionDir = Path.Combine(Constants.VersionsDir, mc);
        var jsonPath = Path.Combine(versionDir, mc + ".json");

        // An id that is not in the manifest throws before any folder is created.
        var info = (await GetManifestAsync(ct)).Versions.FirstOrDefault(v => v.Id == mc)
                   ?? throw new Exception($"Версия Minecraft {mc} не найдена в манифесте");
        onProgress?.Invoke(0, 1, $"Minecraft {mc}: описание версии…");
        Directory.CreateDirectory(versionDir);
        // The version json is fetched on every call and not through FetchAsync, so neither the
        // skip logic nor the sha1 check applies to it.
        await Downloader.DownloadAsync(info.Url, jsonPath, null, ct);
        var json = JsonNode.Parse(await File.ReadAllTextAsync(jsonPath, ct))!;

        // Что скачать: клиент, библиотеки (по правилам ОС), индекс ресурсов.
        var files = new List<(string Url, string Path, string? Sha1)>();
        if (json["downloads"]?["client"] is { } client)
            files.Add(((string)client["url"]!, Path.Combine(versionDir, mc + ".jar"), (string?)client["sha1"]));
        foreach (var lib in json["libraries"]?.AsArray() ?? new JsonArray())
        {
            // Null entries and libraries whose rules reject this OS are skipped entirely, both
            // their artifact and their natives.
            if (lib == null || !RulesAllow(lib["rules"] as JsonArray)) continue;
            // An artifact with a missing or empty url is not added.
            if (lib["downloads"]?["artifact"] is { } art && !string.IsNullOrEmpty((string?)art["url"]))
                files.Add(((string)art["url"]!, Path.Combine(Constants.LibrariesDir, (string)art["path"]!), (string?)art["sha1"]));
            if (NativesClassifier(lib) is { } cls && lib["downloads"]?["classifiers"]?[cls] is { } nat)
                files.Add(((string)nat["url"]!, Path.Combine(Constants.LibrariesDir, (string)nat["path"]!), (string?)nat["sha1"]));
        }
        var assetIndex = json["assetIndex"];
        if (assetIndex != null)
            files.Add(((string)assetIndex["url"]!, Path.Combine(Constants.AssetsDir, "indexes", (string)assetIndex["id"]! + ".json"), (string?)assetIndex["sha1"]));

        int i = 0;
        foreach (var (url, path, sha1) in files)
        {
            // i++ passes the number of files finished before this one; the final 1/1 call below
            // marks completion.
            onProgress?.Invoke(i++, files.Count, $"Minecraft {mc}: {Path.GetFileName(path)}");
            await FetchAsync(url, path, sha1, force, logger, ct);
        }

        if (assetIndex != null)
        {
            var index = JsonNode.Parse(await File.ReadAllTextAsync(files[^1].Path, ct));
            // Hashes are de-duplicated, so objects with the same content are fetched once. A
            // missing "objects" entry gives an empty list.
            var objects = index?["objects"]?.AsObject().Select(kv => (string)kv.Value!["hash"]!).Distinct().ToList() ?? new();
            i = 0;
            foreach (var hash in objects)
            {
                // i++ runs before the message is formatted, so the first object reports 0 done but
                // its text says "1/N".
                onProgress?.Invoke(i++, objects.Count, $"Minecraft {mc}: ресурсы {i}/{objects.Count}");
                // Objects are stored by hash, with the first two characters as a subfolder:
                // "ab12…" goes to objects/ab/ab12…. The hash also serves as the expected sha1.
                var sub = hash[..2] + "/" + hash;
                await FetchAsync("https://resources.download.minecraft.net/" + sub,
                    Path.Combine(Constants.AssetsDir, "objects", hash[..2], hash), hash, force, logger, ct);
            }
        }
        onProgress?.Invoke(1, 1, $"Minecraft {mc} установлен");
        // The logged count covers the version files only, not the asset objects.
        logger?.Invoke($"[Install] Minecraft {mc}: {files.Count} файлов проверено");
    }

    private static async Task FetchAsync(string url, string path, string? sha1, bool force, Action<string>? logger, CancellationToken ct)
    {
        // Without force, an existing file is kept if its sha1 matches, or if no sha1 is known at
        // all.
        if (!force && File.Exists(path) && (string.IsNullOrEmpty(sha1) || await HashUtil.ComputeAsync(path, "sha1", ct) == sha1)) return;
        logger?.Invoke("[Install] " + url);
        await Downloader.DownloadAsync(url, path, null, ct, Path.GetFileName(path));
        // A download whose hash does not match is removed, and the whole install stops with an
        // exception.
        if (!string.IsNullOrEmpty(sha1) && await HashUtil.ComputeAsync(path, "sha1", ct) != sha1)
        {
            File.Delete(path);
            throw new Exception($"Хеш не совпал: {Path.GetFileName(path)}");
        }
    }

    /// <summary>Имя ОС в правилах version json.</summary>
    public static string OsName => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";

    /// <summary>
    /// Правила version json: без правил — разрешено; иначе побеждает последнее подходящее правило.
    /// Правило с «features» подходит, только если все его признаки есть в <paramref name="features"/>.
    /// </summary>
    public static bool RulesAllow(JsonArray? rules, ICollection<string>? features = null)
    {
        // Example: rules [allow] then [disallow, os osx] give true on Windows and Linux and false
        // on macOS, because the later matching rule overrides the earlier one.
        if (rules == null || rules.Count == 0) return true;
        bool allow = false;
        foreach (var rule in rules)
        {
            if (rule == null) continue;
            // When an OS name or arch is given, it must match. Every architecture other than
            // 32-bit x86 is compared as "x64".
            if (rule["os"] is { } os)
            {
                if (os["name"] is { } name && (string?)name != OsName) continue;
                if (os["arch"] is { } arch && (string?)arch != (RuntimeInformation.OSArchitecture == Architecture.X86 ? "x86" : "x64")) continue;
            }
            // Each listed feature's flag must equal whether that feature is in features. With
            // features null, every feature counts as absent, so a rule that requires a feature to
            // be true is skipped.
            if (rule["features"] is JsonObject fs
                && fs.Any(f => (f.Value?.GetValue<bool>() ?? false) != (features?.Contains(f.Key) ?? false))) continue;
            // A matching rule with any action other than "allow" sets the result to false.
            allow = (string?)rule["action"] == "allow";
        }
        return allow;
    }

    /// <summary>Классификатор нативных библиотек этой ОС («natives-linux»), или null.</summary>
    public static string? NativesClassifier(JsonNode lib) =>
        ((string?)lib["natives"]?[OsName])?.Replace("${arch}", Environment.Is64BitOperatingSystem ? "64" : "32");

    /// <summary>Путь в maven по координатам «group:artifact:version[:classifier]».</summary>
    public static string MavenPath(string name)
    {
        // Example: "org.lwjgl:lwjgl:3.3.1:natives-linux" gives
        // "org/lwjgl/lwjgl/3.3.1/lwjgl-3.3.1-natives-linux.jar". Fewer than three parts throws
        // IndexOutOfRangeException.
        var p = name.Split(':');
        var file = $"{p[1]}-{p[2]}" + (p.Length > 3 ? "-" + p[3] : "") + ".jar";
        // Backslashes that Path.Combine produces on Windows become slashes, so the result is the
        // same on every OS.
        return Path.Combine(p[0].Replace('.', '/'), p[1], p[2], file).Replace('\\', '/');
    }
}
