/*
 * Holds server profiles, fetched as one JSON object keyed by profile key. LoadAsync swaps in a
 * whole new dictionary, and the lookups read whatever was loaded last; the set is empty before the
 * first load.
 */
using System.Text.Json;

namespace IxteBex.Core;

/// <summary>Серверные профили из документа по адресу <see cref="LinksConfig.ProfilesUrl"/>.</summary>
public static class Profiles
{
    private static Dictionary<string, GameProfile> _all = new();

    public static IReadOnlyDictionary<string, GameProfile> All => _all;

    /// <summary>Загружает профили; без адреса профилей список пуст. Сетевые ошибки — исключение.</summary>
    public static async Task LoadAsync(CancellationToken ct = default)
    {
        var url = LinksService.Current.ProfilesUrl;
        // The field is assigned only after the download and parse succeed, so a thrown error keeps
        // the previous profiles; a JSON null becomes an empty set.
        _all = string.IsNullOrWhiteSpace(url)
            ? new Dictionary<string, GameProfile>()
            : JsonSerializer.Deserialize<Dictionary<string, GameProfile>>(await Http.GetStringAsync(url, ct), Json.CaseInsensitive)
              ?? new Dictionary<string, GameProfile>();
    }

    public static GameProfile? Get(string key) => _all.TryGetValue(key, out var p) ? p : null;

    /// <summary>Профиль, его версия игры и нужен ли загрузчик (NeoForge).</summary>
    public static (GameProfile Profile, string Mc, bool UsesLoader) Resolve(string key)
    {
        // Throws when the key is unknown or the profile's game version is blank, so callers never
        // get a profile without a version.
        var p = Get(key) ?? throw new Exception($"Профиль «{key}» не найден");
        if (string.IsNullOrWhiteSpace(p.Mc)) throw new Exception($"У профиля «{key}» не указана версия Minecraft");
        return (p, p.Mc, p.NeoForge);
    }

    /// <summary>
    /// Missing or blank addresses give null; any other address is trimmed.
    /// </summary>
    public static string? ServerAddress(string key) =>
        Get(key)?.ServerAddress is { } a && !string.IsNullOrWhiteSpace(a) ? a.Trim() : null;

    /// <summary>
    /// Falls back to the key itself when the profile is unknown or its name is blank.
    /// </summary>
    public static string DisplayName(string key) =>
        Get(key)?.DisplayName is { } n && !string.IsNullOrWhiteSpace(n) ? n : key;
}
