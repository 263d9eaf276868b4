/*
 * Sends login, registration and password-change requests as JSON POSTs to /api/auth/<action> under
 * the launcher site address, and turns the reply into an AuthSession or an AuthApiException.
 * Settings are loaded fresh on each request. Any 2xx status counts as success, and the body is
 * then read with case-insensitive property names.
 */
using System.Text.Json;

namespace IxteBex.Core;

/// <summary>Вход, регистрация и смена пароля через API сайта лаунчера (<see cref="LauncherSettings.LinksBaseUrl"/>).</summary>
public static class AuthService
{
    public static Task<AuthSession> LoginAsync(string nick, string password, CancellationToken ct = default) =>
        PostAsync("login", new { username = nick, password }, ct);

    public static Task<AuthSession> RegisterAsync(string nick, string password, CancellationToken ct = default) =>
        PostAsync("register", new { username = nick, password }, ct);

    public static Task<AuthSession> ChangePasswordAsync(string nick, string current, string newPassword, CancellationToken ct = default) =>
        PostAsync("password", new { username = nick, current_password = current, new_password = newPassword }, ct);

    private static async Task<AuthSession> PostAsync(string action, object body, CancellationToken ct)
    {
        // A trailing slash is trimmed, so "<base>/" and "<base>" both yield
        // "<base>/api/auth/login".
        var baseUrl = SettingsService.Load().LinksBaseUrl.Trim().TrimEnd('/');
        // An empty or whitespace-only address fails before any network call, with status 0 meaning
        // no server was reached.
        if (baseUrl.Length == 0) throw new AuthApiException(0, "Не задан адрес сайта лаунчера.");
        var (status, text) = await Http.PostJsonResultAsync($"{baseUrl}/api/auth/{action}", JsonSerializer.Serialize(body), ct);
        // A 2xx body that deserializes to null, such as the literal null, is reported as an empty
        // reply with the real status.
        if (status is >= 200 and < 300)
            return JsonSerializer.Deserialize<AuthSession>(text, Json.CaseInsensitive)
                   ?? throw new AuthApiException(status, "Пустой ответ сервера авторизации.");

        // For a non-2xx reply the message defaults to the status. A JSON body with string
        // "message" and "code" fields overrides it, and a body that is not JSON keeps the default.
        string message = $"Сервер авторизации ответил {status}";
        string? code = null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) message = m.GetString()!;
            if (doc.RootElement.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String) code = c.GetString();
        }
        catch (JsonException) { }
        throw new AuthApiException(status, message, code);
    }
}
