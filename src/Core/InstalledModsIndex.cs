/*
 * Keeps a per-directory index of installed mod files in a JSON file stored inside that directory,
 * keyed by file name without regard to case. RefreshAsync brings the index in line with the files
 * on disk and rehashes only files whose size or write time changed. EnrichFromModrinthAsync then
 * fills project, version, title and icon data for entries not yet looked up. RefreshAsync,
 * RemoveAsync and RecordAsync each load the file, edit the map and save it again. Read, write,
 * hash and lookup errors are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace IxteBex.Core;

public class InstalledModInfo {
    [JsonPropertyName("filename")] public string Filename { get; set; } = "";
    [JsonPropertyName("sha512")] public string Sha512 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("modified_ticks")] public long ModifiedTicks { get; set; }
    [JsonPropertyName("project_id")] public string? ProjectId { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("slug")] public string? Slug { get; set; }
    [JsonPropertyName("icon_url")] public string? IconUrl { get; set; }
    [JsonPropertyName("version_number")] public string? VersionNumber { get; set; }
    /// <summary>
    /// Set once the entry has been checked against Modrinth, and cleared whenever the file's hash
    /// changes.
    /// </summary>
    [JsonPropertyName("lookup_done")] public bool LookupDone { get; set; }
}

public static class InstalledModsIndex {
    const string CacheName = ".ixtebex_mods_index.json";

    static string CachePath(string dir) => Path.Combine(dir, CacheName);

    public static async Task<Dictionary<string, InstalledModInfo>> LoadAsync(
        string dir, CancellationToken ct = default)
    {
        var map = new Dictionary<string, InstalledModInfo>(StringComparer.OrdinalIgnoreCase);
        try {
            var p = CachePath(dir);
            if (!File.Exists(p)) return map;
            var json = await File.ReadAllTextAsync(p, ct);
            var list = JsonSerializer.Deserialize<List<InstalledModInfo>>(json, Json.CaseInsensitive)
                       ?? new List<InstalledModInfo>();
            // A name listed twice keeps the later record. A read or parse error leaves the map
            // empty, since it is filled only after parsing succeeds.
            foreach (var item in list) map[item.Filename] = item;
        } catch (Exception ex) {
            LogService.Log("[ModsIndex] чтение: " + ex.Message);
        }
        return map;
    }

    public static async Task SaveAsync(string dir, IEnumerable<InstalledModInfo> items,
        CancellationToken ct = default)
    {
        try {
            Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(items.OrderBy(x => x.Filename, StringComparer.OrdinalIgnoreCase),
                new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(CachePath(dir), json, ct);
        } catch (Exception ex) {
            LogService.Log("[ModsIndex] сохранение: " + ex.Message);
        }
    }

    public static async Task RemoveAsync(string dir, IEnumerable<string> filenames,
        CancellationToken ct = default)
    {
        var map = await LoadAsync(dir, ct);
        bool changed = false;
        foreach (var f in filenames)
            if (!string.IsNullOrEmpty(f) && map.Remove(f)) changed = true;
        if (changed) await SaveAsync(dir, map.Values, ct);
    }

    public static async Task<Dictionary<string, InstalledModInfo>> RefreshAsync(
        string dir, string[] patterns, CancellationToken ct = default)
    {
        var map = await LoadAsync(dir, ct);
        bool changed = false;
        // The index file lives inside dir, so when dir is missing the map loaded above is already
        // empty.
        if (!Directory.Exists(dir)) return map;

        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<FileInfo>();
        var di = new DirectoryInfo(dir);
        foreach (var patt in patterns) {
            try {
                // A pattern that fails to enumerate is skipped. A file matching two patterns lands
                // in files twice, but on its second pass the entry just updated matches and is
                // skipped.
                foreach (var f in di.EnumerateFiles(patt)) { files.Add(f); existing.Add(f.Name); }
            } catch { }
        }

        // Entries whose file no longer matches any pattern are dropped.
        var stale = map.Keys.Where(k => !existing.Contains(k)).ToList();
        foreach (var k in stale) { map.Remove(k); changed = true; }

        foreach (var fi in files) {
            // A file counts as unchanged only when its size, its UTC write time and a stored hash
            // all match; anything else, including a new file, is rehashed.
            if (map.TryGetValue(fi.Name, out var cached)
                && cached.Size == fi.Length
                && cached.ModifiedTicks == fi.LastWriteTimeUtc.Ticks
                && !string.IsNullOrEmpty(cached.Sha512))
                continue;
            try {
                var hash = await HashUtil.ComputeAsync(fi.FullName, "sha512", ct);
                if (cached is null) {
                    cached = new InstalledModInfo { Filename = fi.Name };
                    map[fi.Name] = cached;
                }
                cached.Sha512 = hash;
                cached.Size = fi.Length;
                cached.ModifiedTicks = fi.LastWriteTimeUtc.Ticks;
                // A new hash invalidates the earlier lookup, so enrichment queries it again;
                // title, slug and icon stay until then.
                cached.LookupDone = false;
                changed = true;
            } catch (Exception ex) {
                // On failure, a known entry keeps its old values and a new file gets no entry.
                LogService.Log($"[ModsIndex] хеш {fi.Name}: {ex.Message}");
            }
        }

        if (changed) await SaveAsync(dir, map.Values, ct);
        return map;
    }

    public static async Task EnrichFromModrinthAsync(string dir,
        Dictionary<string, InstalledModInfo> map,
        CancellationToken ct = default)
    {
        // Pre-run: clear lookups that ended without a project id.
        foreach (var v in map.Values)
            if (v.LookupDone && string.IsNullOrEmpty(v.ProjectId)) v.LookupDone = false;

        var need = map.Values.Where(v => !v.LookupDone && !string.IsNullOrEmpty(v.Sha512)).ToList();
        if (need.Count == 0) {
            LogService.Log("[ModsIndex] Enrich: нечего обогащать");
            return;
        }
        LogService.Log($"[ModsIndex] Enrich: {need.Count} записей, всего {map.Count}");

        // Files with identical contents share one hash, so that hash is sent only once.
        var hashes = need.Select(v => v.Sha512).Distinct().ToList();
        Dictionary<string, ModrinthVersion> byHash;
        try {
            byHash = await ModrinthService.GetVersionsByHashesAsync(hashes, ct);
            LogService.Log($"[ModsIndex] Modrinth вернул {byHash.Count} версий из {hashes.Count} хешей");
        } catch (Exception ex) {
            LogService.Log("[ModsIndex] Modrinth version_files ошибка: " + ex.Message);
            // Nothing is saved on this failure, so the same entries are tried again on the next
            // call.
            return;
        }

        // Modrinth doesn't know any of these files (e.g. mods dir holds
        // jars from Hangar/CurseForge). Still mark them LookupDone and persist it.
        if (byHash.Count == 0) {
            LogService.Log("[ModsIndex] Modrinth не знает ни одного из этих хешей");
            // The pre-run step clears these flags again whenever no project id is set, so such
            // files are queried on each call.
            foreach (var v in need) v.LookupDone = true;
            await SaveAsync(dir, map.Values, ct);
            return;
        }

        var projectIds = byHash.Values
            .Select(v => v.ProjectId)
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        Dictionary<string, ModrinthProject> projects;
        try {
            projects = await ModrinthService.GetProjectsAsync(projectIds, ct);
            LogService.Log($"[ModsIndex] Modrinth проектов: {projects.Count} из {projectIds.Count}");
        } catch (Exception ex) {
            LogService.Log("[ModsIndex] Modrinth projects ошибка: " + ex.Message);
            // A failed project lookup still lets the version data be stored, only without title,
            // slug and icon.
            projects = new Dictionary<string, ModrinthProject>();
        }

        foreach (var v in need) {
            if (string.IsNullOrEmpty(v.Sha512)) continue;
            if (!byHash.TryGetValue(v.Sha512, out var version)) {
                // A hash that Modrinth did not return is marked done with no project id.
                v.LookupDone = true;
                continue;
            }
            v.ProjectId = version.ProjectId;
            v.VersionNumber = version.VersionNumber;
            v.LookupDone = true;
            // Project data is applied only when the project came back; otherwise the earlier
            // title, slug and icon stay.
            if (projects.TryGetValue(version.ProjectId, out var project)) {
                v.Title = project.Title;
                v.Slug = project.Slug;
                v.IconUrl = project.IconUrl;
            }
        }

        await SaveAsync(dir, map.Values, ct);
    }

    public static async Task RecordAsync(string dir, string filename, long size, long mtime,
        string sha512, ModrinthVersion version, ModrinthProject? project,
        CancellationToken ct = default)
    {
        // Takes the hash and metadata from the caller instead of hashing the file, and marks the
        // entry done so enrichment leaves it alone while it has a project id.
        var map = await LoadAsync(dir, ct);
        if (!map.TryGetValue(filename, out var info)) {
            info = new InstalledModInfo { Filename = filename };
            map[filename] = info;
        }
        info.Sha512 = sha512;
        info.Size = size;
        info.ModifiedTicks = mtime;
        info.ProjectId = version.ProjectId;
        info.VersionNumber = version.VersionNumber;
        info.LookupDone = true;
        // With no project, any earlier title, slug and icon are kept.
        if (project is not null) {
            info.Title = project.Title;
            info.Slug = project.Slug;
            info.IconUrl = project.IconUrl;
        }
        await SaveAsync(dir, map.Values, ct);
    }
}
