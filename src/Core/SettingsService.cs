/*
 * Reads and writes launcher settings as JSON in the launcher folder. Neither method lets a file or
 * JSON error escape: both log a warning, and Load then falls back to defaults.
 */
using System.Text.Json;

namespace IxteBex.Core;

/// <summary>settings.json в папке лаунчера.</summary>
public static class SettingsService
{
    private static string FilePath => Path.Combine(Constants.LauncherDir, "settings.json");

    /// <summary>Настройки с диска; нет файла или он битый — значения по умолчанию.</summary>
    public static LauncherSettings Load()
    {
        try
        {
            // A file holding JSON null also yields defaults.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(FilePath), Json.CaseInsensitive) ?? new LauncherSettings();
        }
        catch (Exception e)
        {
            LogService.Warn("[Settings] Не удалось прочитать " + FilePath + ": " + e.Message);
        }
        return new LauncherSettings();
    }

    public static void Save(LauncherSettings settings)
    {
        try
        {
            // The launcher folder is created first, so the first save on a fresh machine does not
            // fail.
            Directory.CreateDirectory(Constants.LauncherDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Json.Indented));
        }
        catch (Exception e)
        {
            LogService.Warn("[Settings] Не удалось сохранить " + FilePath + ": " + e.Message);
        }
    }

    /// <summary>Рекомендуемый Xmx по памяти машины: четверть ОЗУ, от 2 до 8 ГБ.</summary>
    public static string RecommendedXmx()
    {
        // Example: 16 GB gives 4, so "4G". 6 GB gives 1.5, cut to 1 and clamped up to "2G". 64 GB
        // gives 16, clamped down to "8G".
        double totalGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024.0 / 1024.0 / 1024.0;
        return $"{Math.Clamp((int)(totalGb / 4), 2, 8)}G";
    }
}
