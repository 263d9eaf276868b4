/*
 * Keeps user-defined groups, the group each key belongs to, per-key display names and per-group
 * key orderings in groups.json under the launcher directory. Load reads the file once into a
 * static cache that every other member works on. Each mutator edits that cache and then calls
 * Save, which rewrites the whole file. The two virtual ids are never stored as groups, yet they
 * are accepted as assignment targets and as parents. Nesting stays at two levels: only virtual or
 * top-level groups may take children, and Migrate flattens deeper chains after loading.
 */
using System.Text.Json;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;

namespace IxteBex.Core;

public static class GroupsService {
    public const string ServerDefaultId = "__server";
    public const string LocalDefaultId = "__local";

    static GroupsConfig? _cache;
    static bool _unread; // groups.json есть, но не прочитался — Save его не перезаписывает
    static string PathFile => Path.Combine(Constants.LauncherDir, "groups.json");

    /// <summary>
    /// Builds keys such as "local:abc" from kind "local" and id "abc"; GetGroupId relies on that
    /// prefix to pick the fallback group.
    /// </summary>
    public static string MakeKey(string kind, string id) => kind + ":" + id;

    public static GroupsConfig Load() {
        if (_cache is not null) return _cache;
        try {
            // A file holding JSON null gives a fresh config. Any read or parse error gives an
            // empty one too, which Save then does not write over the file.
            _unread = false;
            _cache = File.Exists(PathFile)
                ? JsonSerializer.Deserialize<GroupsConfig>(File.ReadAllText(PathFile), Json.Indented) ?? new GroupsConfig()
                : new GroupsConfig();
        } catch (Exception ex) {
            LogService.Log($"[Groups] Не удалось прочитать {PathFile}: {ex.Message}");
            _cache = new GroupsConfig();
            _unread = true;
        }
        // Fills in dictionaries that the file lacks or holds as null, so later lookups need no
        // null checks.
        _cache.Assignments ??= new Dictionary<string, string>();
        _cache.DisplayNames ??= new Dictionary<string, string>();
        _cache.Orders ??= new Dictionary<string, List<string>>();

        Migrate(_cache);
        return _cache;
    }

    static void Migrate(GroupsConfig cfg) {
        // Drops entries marked Builtin or reusing a virtual id, since those groups are supplied by
        // the code itself.
        cfg.Groups.RemoveAll(i => i.Builtin || i.Id == ServerDefaultId || i.Id == LocalDefaultId);
        var topIds = cfg.Groups.Where(g => g.ParentId is null).Select(g => g.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var g in cfg.Groups.Where(g => g.ParentId is not null).ToList()) {
            if (IsVirtual(g.ParentId) || topIds.Contains(g.ParentId!)) continue;
            var parent = cfg.Groups.FirstOrDefault(x => x.Id == g.ParentId);
            // Lifts a group one level to its grandparent. For A → B → C with A top-level, C's
            // parent B is not top-level, so C gets B.ParentId, which is A. If the parent no longer
            // exists, the result is null and the group becomes top-level.
            g.ParentId = parent?.ParentId;
        }
    }

    public static bool IsVirtual(string? id) => id == ServerDefaultId || id == LocalDefaultId;
    public static string VirtualName(string id) => id == ServerDefaultId ? "Серверные" : "Личные";

    public static bool CanHaveSubgroups(string? groupId) =>
        IsVirtual(groupId)
        || (Get(groupId!) is GroupDefinition g && g.ParentId is null);

    public static void Save() {
        if (_cache is null || _unread) return;
        try {
            Directory.CreateDirectory(Constants.LauncherDir);
            File.WriteAllText(PathFile, JsonSerializer.Serialize(_cache, Json.Indented));
        } catch (Exception ex) {
            LogService.Log($"[Groups] Не удалось сохранить: {ex.Message}");
        }
    }


    public static IReadOnlyList<GroupDefinition> All =>
        Load().Groups.OrderBy(g => g.Order).ThenBy(g => g.Name).ToList();

    public static GroupDefinition? Get(string id) =>
        Load().Groups.FirstOrDefault(g => g.Id == id);

    public static string GetGroupName(string id) {
        if (IsVirtual(id)) return VirtualName(id);
        return Get(id)?.Name ?? id;
    }

    public static string GetGroupId(string key) {
        var cfg = Load();
        if (cfg.Assignments.TryGetValue(key, out var gid) && (IsVirtual(gid) || cfg.Groups.Any(g => g.Id == gid))) return gid;
        // A missing assignment, or one pointing at a deleted group, falls back to the default for
        // the key's kind as built by MakeKey. Virtual groups are never stored, so they stand as
        // assigned.
        return key.StartsWith("local:", StringComparison.Ordinal) ? LocalDefaultId : ServerDefaultId;
    }

    public static void ClearAssignment(string key) {
        var cfg = Load();
        if (cfg.Assignments.Remove(key)) Save();
    }

    public static void Assign(string key, string groupId) {
        var cfg = Load();
        // A target that is neither virtual nor an existing group is ignored, and nothing is saved.
        if (!IsVirtual(groupId) && !cfg.Groups.Any(g => g.Id == groupId)) return;
        cfg.Assignments[key] = groupId;
        Save();
    }

    public static GroupDefinition? Create(string name, string? parentId = null) {
        var cfg = Load();
        if (parentId is not null && !CanHaveSubgroups(parentId)) return null;
        var id = "g-" + Guid.NewGuid().ToString("N")[..10];
        // An empty list starts at 2; otherwise the new Order is one past the highest, so orders 2
        // and 5 give 6, placing the new group last in All.
        var order = cfg.Groups.Count == 0 ? 2 : cfg.Groups.Max(g => g.Order) + 1;
        var def = new GroupDefinition { Id = id, Name = name.Trim(), Order = order, Builtin = false, ParentId = parentId };
        cfg.Groups.Add(def);
        Save();
        return def;
    }

    public static void Rename(string id, string newName) {
        if (string.IsNullOrWhiteSpace(newName) || IsVirtual(id)) return;
        var g = Load().Groups.FirstOrDefault(x => x.Id == id);
        if (g is null) return;
        g.Name = newName.Trim();
        Save();
    }

    public static void Delete(string id) {
        if (IsVirtual(id)) return;
        var cfg = Load();
        var g = cfg.Groups.FirstOrDefault(x => x.Id == id);
        if (g is null) return;
        // Children move up to the deleted group's parent, so deleting top-level A with child B
        // makes B top-level.
        foreach (var child in cfg.Groups.Where(x => x.ParentId == id)) child.ParentId = g.ParentId;
        cfg.Groups.Remove(g);
        // The matching keys are collected first because the dictionary changes inside the loop;
        // once removed, GetGroupId sends them back to their default virtual group.
        foreach (var key in cfg.Assignments.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList())
            cfg.Assignments.Remove(key);
        cfg.Orders.Remove(id);
        Save();
    }

    public static string? GetDisplayName(string key) {
        var cfg = Load();
        return cfg.DisplayNames.TryGetValue(key, out var n) && !string.IsNullOrWhiteSpace(n) ? n : null;
    }

    public static void SetDisplayName(string key, string? name) {
        var cfg = Load();
        if (string.IsNullOrWhiteSpace(name)) cfg.DisplayNames.Remove(key);
        else cfg.DisplayNames[key] = name.Trim();
        Save();
    }

    public static IReadOnlyList<string> GetOrder(string groupId) {
        var cfg = Load();
        return cfg.Orders.TryGetValue(groupId, out var list) && list is not null ? list : Array.Empty<string>();
    }

    public static void SetOrder(string groupId, IEnumerable<string> keys) {
        var cfg = Load();
        // Duplicates are dropped and the first occurrence is kept, so ["a", "b", "a"] is stored as
        // ["a", "b"].
        cfg.Orders[groupId] = keys.Distinct(StringComparer.Ordinal).ToList();
        Save();
    }

    public static IEnumerable<GroupDefinition> ChildrenOf(string parentId) =>
        All.Where(g => string.Equals(g.ParentId, parentId, StringComparison.Ordinal));
}
