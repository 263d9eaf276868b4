using System.Text.Json;

namespace IxteBex.Core;

/// <summary>links.json с сайта лаунчера: адрес профилей, версия и адреса обновления.</summary>
public static class LinksService
{
    /// <summary>Последние загруженные ссылки; пустые до загрузки и после ошибки.</summary>
    public static LinksConfig Current { get; set; } = new();

    public static async Task<LinksConfig> LoadAsync(LauncherSettings settings, CancellationToken ct = default)
    {
        try
        {
            var baseUrl = settings.LinksBaseUrl.Trim().TrimEnd('/');
            if (baseUrl.Length == 0) throw new Exception("не задан адрес сайта лаунчера");
            Current = JsonSerializer.Deserialize<LinksConfig>(await Http.GetStringAsync(baseUrl + "/links.json", ct), Json.CaseInsensitive)
                      ?? new LinksConfig();
        }
        catch (Exception e)
        {
            LogService.Warn("[Links] Не удалось загрузить links.json: " + e.Message);
            Current = new LinksConfig();
        }
        return Current;
    }
}
