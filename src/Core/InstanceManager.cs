namespace IxteBex.Core;

/// <summary>Папки серверных профилей.</summary>
public static class InstanceManager
{
    /// <summary>Своя игровая папка профиля в папке лаунчера.</summary>
    public static string GetDir(string key) => Path.Combine(Constants.LauncherDir, "instances", key);
}
