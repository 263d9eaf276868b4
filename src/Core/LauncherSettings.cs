using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxteBex.Core;

/// <summary>Пользовательские настройки.</summary>
public class LauncherSettings
{
    /// <summary>
    /// Every property has a default, so keys missing from a saved file keep these values.
    /// </summary>
    public string Username { get; set; } = "Player";
    /// <summary>
    /// Пароль онлайн-аккаунта, сохраняется в настройках.
    /// </summary>
    public string Password { get; set; } = "";
    public string Xms { get; set; } = "512M";
    public string Xmx { get; set; } = "2G";
    public string ExtraJvmArgs { get; set; } = "";
    public bool AutoJoinServer { get; set; } = true;
    /// <summary>
    /// Базовый адрес профилей и ссылок.
    /// </summary>
    public string LinksBaseUrl { get; set; } = "";
    /// <summary>Тема интерфейса (<c>null</c> — по умолчанию).</summary>
    public string? Theme { get; set; } = null;
    /// <summary>Разрешить добавлять собственные сборки (отдельные папки). По умолчанию выключено.</summary>
    public bool AllowCustomInstances { get; set; } = false;
}

/// <summary>Ссылки лаунчера.</summary>
public class LinksConfig
{
    /// <summary>
    /// All link fields are nullable, and a missing key leaves null.
    /// </summary>
    [JsonPropertyName("profiles_url")] public string? ProfilesUrl { get; set; }
    [JsonPropertyName("launcher_version")] public string? LauncherVersion { get; set; }
    [JsonPropertyName("launcher_download_url")] public string? LauncherDownloadUrl { get; set; }
    /// <summary>Базовый URL самообновления.</summary>
    [JsonPropertyName("launcher_update_base")] public string? LauncherUpdateBase { get; set; }
}

/// <summary>Ссылки на манифесты модпака.</summary>
public class ModpackProfile
{
    [JsonPropertyName("manifest_url")] public string? ManifestUrl { get; set; }
    [JsonPropertyName("optional_manifest_url")] public string? OptionalManifestUrl { get; set; }
    /// <summary>Доп. пакеты именованных компонентов: <c>{"&lt;имя&gt;": "&lt;manifest_url&gt;"}</c>.</summary>
    [JsonPropertyName("components")] public Dictionary<string, string> Components { get; set; } = new();
}

/// <summary>
/// Профиль игры с сервера: что ставить — служебный пакет + доп. пакеты + загрузчик модов.
/// (Не путать с собственными сборками — <see cref="LocalInstance"/>.)
/// </summary>
public class GameProfile
{
    /// <summary>
    /// A missing "mc" key keeps "", while an explicit JSON null sets null.
    /// </summary>
    [JsonPropertyName("mc")] public string? Mc { get; set; } = "";
    /// <summary>
    /// Missing flags read as false.
    /// </summary>
    [JsonPropertyName("neoforge")] public bool NeoForge { get; set; } = false;
    [JsonPropertyName("neoforge_optional")] public bool NeoForgeOptional { get; set; } = false;
    [JsonPropertyName("optional_mods")] public bool OptionalMods { get; set; } = false;

    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("icon_url")] public string? IconUrl { get; set; }
    [JsonPropertyName("server_address")] public string? ServerAddress { get; set; }

    [JsonPropertyName("modpack")] public ModpackProfile? Modpack { get; set; }
}

/// <summary>
/// Запись в списке профилей UI. Отображается <c>Display</c>.
/// </summary>
public sealed class ProfileEntry
{
    /// <summary>Ключ профиля — <see cref="ProfileSettingsService"/>.</summary>
    public string Key { get; }
    public string Display { get; }
    /// <summary>
    /// Key and Display are fixed at construction.
    /// </summary>
    public ProfileEntry(string key, string display) { Key = key; Display = display; }
    /// <summary>
    /// Controls that render items through ToString show Display.
    /// </summary>
    public override string ToString() => Display;
}

/// <summary>Публичный манифест версий Mojang.</summary>
public class VersionManifest
{
    /// <summary>
    /// The list starts empty, so a missing "versions" key yields an empty list rather than null.
    /// </summary>
    [JsonPropertyName("versions")] public List<VersionInfo> Versions { get; set; } = new();
}

public class VersionInfo
{
    /// <summary>
    /// Missing string keys keep "", and Time and ReleaseTime stay null.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("time")] public string? Time { get; set; }
    [JsonPropertyName("releaseTime")] public string? ReleaseTime { get; set; }
}

/// <summary>Манифест модов пакета.</summary>
public class RemoteManifest
{
    /// <summary>
    /// A missing "mods" key yields an empty list.
    /// </summary>
    [JsonPropertyName("mods")] public List<RemoteMod> Mods { get; set; } = new();
}

/// <summary>Манифест опциональной пачки — группы выбора и моды.</summary>
public class OptionalManifest
{
    /// <summary>Группы выбора по имени.</summary>
    [JsonPropertyName("groups")] public Dictionary<string, OptionalGroup> Groups { get; set; } = new();
    [JsonPropertyName("mods")] public List<OptionalMod> Mods { get; set; } = new();
}
