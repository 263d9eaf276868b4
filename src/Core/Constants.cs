namespace IxteBex.Core;

/// <summary>Папки лаунчера: всё лежит в папке данных приложения пользователя.</summary>
public static class Constants
{
    public static readonly string LauncherDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "IxteBex");

    /// <summary>Общие версии игры: versions/&lt;mc&gt;/&lt;mc&gt;.json и .jar.</summary>
    public static string VersionsDir => Path.Combine(LauncherDir, "versions");
    /// <summary>Общие библиотеки (пути как в maven).</summary>
    public static string LibrariesDir => Path.Combine(LauncherDir, "libraries");
    /// <summary>Общие ресурсы: indexes/ и objects/.</summary>
    public static string AssetsDir => Path.Combine(LauncherDir, "assets");
    public static string LogDir => Path.Combine(LauncherDir, "logs");
    public static string LogFile => Path.Combine(LogDir, "launcher.log");
}
