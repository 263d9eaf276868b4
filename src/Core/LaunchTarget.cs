namespace IxteBex.Core;

/// <summary>
/// Цель запуска - что именно запускаем: mc-version, корень игры,
/// NeoForge/Fabric-профиль, сервер для подключения и параметры JVM.
/// </summary>
public sealed class LaunchTarget
{
    /// <summary>Идентификатор (например, serverKey для серверных профилей или имя локального инстанса).</summary>
    public string Id { get; init; } = "";
    /// <summary>Как профиль должен отображаться / логироваться.</summary>
    public string DisplayName { get; init; } = "";
    public string McVersion { get; init; } = "";
    /// <summary>Корневая директория игры для этого таргета (InstanceManager.GetDir или LocalInstance.Dir).</summary>
    public string InstDir { get; init; } = "";

    /// <summary>Полный путь к json загрузчика (или null для ванильной версии).</summary>
    public string LoaderJsonPath { get; init; }
    /// <summary>Корень, по которому ищутся пути в libraries для loader-json. Null для ванили.</summary>
    public string LoaderLibsRoot { get; init; }

    /// <summary>IP/хост сервера для подключения. Null если подключаться не нужно.</summary>
    public string ServerAddress { get; init; }

    /// <summary>Нужны ли JVM-флаги --add-opens для NeoForge. У обычной ванили не нужны.</summary>
    public bool AddNeoForgeOpens { get; init; }

    /// <summary>Нужна ли авторизация (выставляется для серверных профилей).</summary>
    public bool RequiresAuth { get; init; }

    /// <summary>Начальный размер кучи JVM. Null - по умолчанию.</summary>
    public string Xms { get; init; }
    /// <summary>Максимальный размер кучи JVM. Null - по умолчанию.</summary>
    public string Xmx { get; init; }
    /// <summary>Дополнительные аргументы JVM. Null - глобальные, пустая строка - нет.</summary>
    public string ExtraJvmArgs { get; init; }
}

/// <summary>Конструкторы LaunchTarget из уже существующих сущностей.</summary>
public static class LaunchTargetFactory
{
    /// <summary>
    /// Снимок запуска для серверного профиля: NeoForge-профиль, инстанс-папка,
    /// адрес сервера для автоподключения, JVM-флаги для NeoForge.
    /// </summary>
    public static LaunchTarget FromServerProfile(string key, LauncherSettings settings, string overrideServer = null)
    {
        // Фактическая mc-версия и признак загрузчика - через Profiles.Resolve.
        var (_, mc, usesLoader) = Profiles.Resolve(key);

        // NeoForge может быть, а может и не быть - fallback на ванилу, если profile.json не найдётся.
        string loaderJson = usesLoader ? NeoForgeService.FindProfileJson(mc) : null;
        // NeoForge is used only when the profile wants a loader and its profile json was found.
        // Otherwise the launch goes vanilla, with no loader json and no add-opens flags.
        bool usesNeoForge = usesLoader && loaderJson != null;
        if (usesLoader && loaderJson == null)
            LogService.Log($"[IxteBex] NeoForge для MC {mc} не найден - запуск ванильной версии");
        string instDir = NeoForgeService.InstallDir(mc);
        // The libraries root comes from the NeoForge install folder for this mc version, not from
        // InstDir. It is null only when that folder is missing.
        string libsRoot = Directory.Exists(instDir) ? Path.Combine(instDir, "libraries") : null;
        string serverAddress = Profiles.ServerAddress(key);
        // A non-blank override wins and is trimmed. Otherwise the profile address is used only
        // when AutoJoinServer is on, and null means no auto-join.
        string autoJoin = !string.IsNullOrWhiteSpace(overrideServer)
            ? overrideServer.Trim()
            : (settings.AutoJoinServer ? serverAddress : null);

        // Настроить параметры JVM можно и для лаунчера серверов
        var (ov, xms, xmx, extra) = ProfileSettingsService.Resolve(ProfileSettingsService.ServerKey(key), settings);

        // InstDir is the per-key instance folder, separate from the NeoForge install folder. JVM
        // sizes apply only when the override flag is set, and blank values become null so defaults
        // are used.
        return new LaunchTarget
        {
            Id = key,
            DisplayName = key,
            McVersion = mc,
            InstDir = InstanceManager.GetDir(key),
            LoaderJsonPath = usesNeoForge ? loaderJson : null,
            LoaderLibsRoot = libsRoot,
            ServerAddress = autoJoin,
            AddNeoForgeOpens = usesNeoForge,  // fallback на ванилу - JVM-флаги не нужны
            RequiresAuth = true,
            Xms = ov ? NullIfEmpty(xms) : null,
            Xmx = ov ? NullIfEmpty(xmx) : null,
            ExtraJvmArgs = ov ? (extra ?? "").Trim() : null
        };
    }

    /// <summary>Снимок запуска для локального инстанса лаунчера. Без сервера, со своим корнем.</summary>
    public static LaunchTarget FromLocalInstance(LocalInstance inst, LauncherSettings settings = null)
    {
        // With no settings passed in, they are read from disk on every call.
        var s = settings ?? SettingsService.Load();
        string loaderJson = null;
        string libsRoot = null;
        bool addOpens = false;
        // Only these two exact lowercase names get a loader json. Any other value, null included,
        // launches vanilla.
        if (inst.Loader is "neoforge" or "fabric")
        {
            loaderJson = LocalInstanceService.FindVersionJson(inst);
            string libsPath = Path.Combine(LocalInstance.Dir(inst.Id), "libraries");
            if (Directory.Exists(libsPath)) libsRoot = libsPath;
            // Fabric gets no add-opens flags.
            addOpens = inst.Loader == "neoforge";
        }
        var (ov, xms, xmx, extra) = ProfileSettingsService.Resolve(ProfileSettingsService.LocalKey(inst.Id), s, inst);
        // There is no server to join, and RequiresAuth keeps its default false.
        return new LaunchTarget
        {
            Id = inst.Id,
            DisplayName = inst.DisplayName,
            McVersion = inst.Mc,
            InstDir = LocalInstance.Dir(inst.Id),
            LoaderJsonPath = loaderJson,
            LoaderLibsRoot = libsRoot,
            ServerAddress = null,
            AddNeoForgeOpens = addOpens,
            Xms = ov ? NullIfEmpty(xms) : null,
            Xmx = ov ? NullIfEmpty(xmx) : null,
            ExtraJvmArgs = ov ? (extra ?? "").Trim() : null
        };
    }

    /// <summary>
    /// Whitespace-only becomes null and anything else is trimmed: " 2G " gives "2G".
    /// </summary>
    private static string NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
