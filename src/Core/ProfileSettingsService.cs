/*
 * Keeps per-profile JVM memory and argument overrides in one JSON file in the launcher directory,
 * keyed by strings built with ServerKey or LocalKey. Get, Set and Remove each read the whole file
 * again under a single lock. Set and Remove then write it back through a temporary file that is
 * moved over the original. Resolve merges a profile's entry with the global launcher settings, or
 * with a legacy instance's values when the key has no entry. Describe turns that result into a
 * one-line summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxteBex.Core;

public sealed class ProfileJvmSettings
{
    [JsonPropertyName("use_custom")] public bool UseCustom { get; set; }
    [JsonPropertyName("xms")] public string Xms { get; set; } = "";
    [JsonPropertyName("xmx")] public string Xmx { get; set; } = "";
    [JsonPropertyName("extra_jvm_args")] public string ExtraJvmArgs { get; set; } = "";
}

public static class ProfileSettingsService
{
    private static readonly object _lock = new();

    private sealed class Store
    {
        [JsonPropertyName("profiles")]
        public Dictionary<string, ProfileJvmSettings> Profiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Файл есть, но не прочитался: такое хранилище не пишется поверх него.</summary>
        [JsonIgnore] public bool Unread { get; init; }
    }

    private static string FilePath => Path.Combine(Constants.LauncherDir, "profile-settings.json");

    public static string ServerKey(string profile) => "server:" + profile;
    public static string LocalKey(string id) => "local:" + id;

    private static Store Load()
    {
        try
        {
            // A missing file, or any read or parse failure, yields an empty store. After a failure
            // it is marked Unread, and Save leaves the file alone.
            if (!File.Exists(FilePath)) return new Store();
            var s = JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath), Json.CaseInsensitive);
            if (s == null) return new Store();
            // A file containing "profiles": null deserializes to a null map, so it is replaced
            // here and callers can index it.
            s.Profiles ??= new Dictionary<string, ProfileJvmSettings>(StringComparer.OrdinalIgnoreCase);
            return s;
        }
        catch (Exception e)
        {
            LogService.Log("[ProfileSettings] Не удалось прочитать " + FilePath + ": " + e.Message);
            return new Store { Unread = true };
        }
    }

    private static void Save(Store store)
    {
        if (store.Unread) return;
        try
        {
            Directory.CreateDirectory(Constants.LauncherDir);
            string json = JsonSerializer.Serialize(store, Json.Indented);
            // Writing to a .tmp file and then moving it over the target means a failed write
            // leaves the previous settings file in place.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception e) { LogService.Log("[ProfileSettings] Не удалось сохранить " + FilePath + ": " + e.Message); }
    }

    public static ProfileJvmSettings? Get(string key)
    {
        lock (_lock)
            return Load().Profiles.TryGetValue(key, out var s) ? s : null;
    }

    public static void Set(string key, ProfileJvmSettings settings)
    {
        lock (_lock)
        {
            // Set replaces the whole entry for the key; its fields are not merged with an existing
            // entry.
            var store = Load();
            store.Profiles[key] = settings;
            Save(store);
        }
    }

    public static void Remove(string key)
    {
        lock (_lock)
        {
            var store = Load();
            // The file is saved only when the key was present, so removing an absent key does not
            // touch the file.
            if (store.Profiles.Remove(key)) Save(store);
        }
    }

    public static (bool Custom, string Xms, string Xmx, string ExtraJvmArgs) Resolve(
        string key, LauncherSettings global, LocalInstance? legacy = null)
    {
        var s = Get(key);
        if (s != null)
        {
            // An entry with UseCustom off falls back entirely to the global values, and it still
            // takes precedence over any legacy values.
            if (!s.UseCustom) return (false, global.Xms, global.Xmx, global.ExtraJvmArgs);
            // A blank Xms or Xmx falls back to the global value, but blank extra arguments become
            // empty rather than the global ones. For example, Xms "" with Xmx "4G" gives (true,
            // global.Xms, "4G", "").
            return (true,
                string.IsNullOrWhiteSpace(s.Xms) ? global.Xms : s.Xms,
                string.IsNullOrWhiteSpace(s.Xmx) ? global.Xmx : s.Xmx,
                string.IsNullOrWhiteSpace(s.ExtraJvmArgs) ? "" : s.ExtraJvmArgs);
        }
        // Legacy instance values count as custom only when no stored entry exists for the key.
        if (legacy != null)
            return (true,
                string.IsNullOrWhiteSpace(legacy.Xms) ? global.Xms : legacy.Xms,
                string.IsNullOrWhiteSpace(legacy.Xmx) ? global.Xmx : legacy.Xmx,
                legacy.ExtraJvmArgs ?? "");
        return (false, global.Xms, global.Xmx, global.ExtraJvmArgs);
    }

    public static string Describe(string key, LauncherSettings global, LocalInstance? legacy = null)
    {
        var (custom, xms, xmx, extra) = Resolve(key, global, legacy);
        if (!custom) return $"Память: глобальная ({global.Xms} / {global.Xmx})";
        string s = $"Память: {xms} / {xmx} (своя)";
        if (!string.IsNullOrWhiteSpace(extra)) s += " · свои JVM-аргументы";
        return s;
    }
}
