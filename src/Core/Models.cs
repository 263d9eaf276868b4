/*
 * Data classes read and written with System.Text.Json. They cover the user's group layout, a local
 * instance's settings and install state, mod manifest entries, and the shapes of Modrinth API v2
 * responses. Classes that mirror external JSON use JsonPropertyName to match its snake_case field
 * names, and the rest rely on their property names. Strings default to empty and lists to empty
 * collections, so fields absent from the JSON do not come out as null.
 */
using System.Text.Json.Serialization;

namespace IxteBex.Core;

/// <summary>Группы пользователя, привязки профилей к группам, свои имена и порядок внутри групп.</summary>
public class GroupsConfig
{
    /// <summary>
    /// Groups can nest through ParentId. The collections start empty, so a section absent from the
    /// file deserializes as empty.
    /// </summary>
    public List<GroupDefinition> Groups { get; set; } = new();
    public Dictionary<string, string> Assignments { get; set; } = new();
    public Dictionary<string, string> DisplayNames { get; set; } = new();
    /// <summary>
    /// Orders holds, per key, a list of ids giving the order inside a group.
    /// </summary>
    public Dictionary<string, List<string>> Orders { get; set; } = new();
}

public class GroupDefinition
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Order { get; set; }
    public bool Builtin { get; set; }
    /// <summary>Родительская группа; null — верхний уровень.</summary>
    public string? ParentId { get; set; }
}

/// <summary>Собственная сборка пользователя — своя папка, версия игры и загрузчик.</summary>
public class LocalInstance
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Mc is the game version string; InstanceManager fills it with the profile's version when
    /// installing NeoForge.
    /// </summary>
    public string Mc { get; set; } = "";
    /// <summary>"vanilla", "fabric" или "neoforge".</summary>
    public string Loader { get; set; } = "vanilla";
    /// <summary>
    /// Nullable with an empty default: an absent field reads as "", while an explicit JSON null
    /// reads as null. The same holds for ExtraJvmArgs.
    /// </summary>
    public string? LoaderVersion { get; set; } = "";
    public string Xms { get; set; } = "";
    public string Xmx { get; set; } = "";
    public string? ExtraJvmArgs { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    /// <summary>"not_installed", "installing" или "installed".</summary>
    public string InstallState { get; set; } = "not_installed";

    /// <summary>
    /// Derived from InstallState and excluded from JSON, so it is neither written nor read.
    /// </summary>
    [JsonIgnore] public bool IsInstalling => InstallState == "installing";

    /// <summary>Папка сборки в папке лаунчера.</summary>
    public static string Dir(string id) => Path.Combine(Constants.LauncherDir, "local", id);
}

/// <summary>Запись манифеста модов: файл, его SHA-512 и откуда его взять.</summary>
public class RemoteMod
{
    /// <summary>
    /// Must be a bare file name, because InstanceManager rejects any name with a directory part.
    /// </summary>
    [JsonPropertyName("filename")] public string Filename { get; set; } = "";
    [JsonPropertyName("sha512")] public string? Sha512 { get; set; }
    /// <summary>
    /// The JSON "url" field maps here. It is tried as a direct download before any Modrinth version
    /// lookup.
    /// </summary>
    [JsonPropertyName("url")] public string? ModrinthUrl { get; set; }
    [JsonPropertyName("source")] public string? Source { get; set; }
    /// <summary>
    /// Used only when Source is "modrinth" and no url is given.
    /// </summary>
    [JsonPropertyName("version_id")] public string? ModrinthVersionId { get; set; }
}

public class OptionalGroup { }

public class OptionalMod { }

// ---------- Modrinth API v2 ----------

public class ModrinthSearchResponse
{
    [JsonPropertyName("hits")] public List<ModrinthHit> Hits { get; set; } = new();
    [JsonPropertyName("total_hits")] public int TotalHits { get; set; }
}

public class ModrinthHit
{
    [JsonPropertyName("project_id")] public string ProjectId { get; set; } = "";
    [JsonPropertyName("slug")] public string Slug { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    [JsonPropertyName("author")] public string Author { get; set; } = "";
    [JsonPropertyName("downloads")] public long Downloads { get; set; }
    [JsonPropertyName("icon_url")] public string? IconUrl { get; set; }
    [JsonPropertyName("categories")] public List<string> Categories { get; set; } = new();
}

public class ModrinthVersion
{
    [JsonPropertyName("project_id")] public string ProjectId { get; set; } = "";
    [JsonPropertyName("version_number")] public string VersionNumber { get; set; } = "";
    [JsonPropertyName("date_published")] public DateTime DatePublished { get; set; }
    [JsonPropertyName("files")] public List<ModrinthFile> Files { get; set; } = new();
}

public class ModrinthFile
{
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("filename")] public string Filename { get; set; } = "";
    /// <summary>
    /// SyncModsAsync downloads the Primary file, falling back to the first file in the list.
    /// </summary>
    [JsonPropertyName("primary")] public bool Primary { get; set; }
    /// <summary>
    /// Maps an algorithm name to its hex digest.
    /// </summary>
    [JsonPropertyName("hashes")] public Dictionary<string, string> Hashes { get; set; } = new();
}

public class ModrinthProject
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("slug")] public string Slug { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("icon_url")] public string? IconUrl { get; set; }
}
