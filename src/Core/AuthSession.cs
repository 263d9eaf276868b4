using System;

namespace IxteBex.Core;

/// <summary>Ответ веб-API с HTTP-статусом и кодом ошибки (NO_PREMIUM и т.д.).</summary>
public sealed class AuthApiException(int status, string message, string? code = null) : Exception(message)
{
    public int Status { get; } = status;
    /// <summary>
    /// Null when no code was passed.
    /// </summary>
    public string? Code { get; } = code;
}

/// <summary>Сессия входа: аккаунт сайта + игровой аккаунт + сессия Yggdrasil.</summary>
public sealed class AuthSession
{
    /// <summary>Игровой ник аккаунт-модели.</summary>
    public string Username { get; set; } = "";

    /// <summary>UUID игрового профиля.</summary>
    public string Uuid { get; set; } = "";

    /// <summary>
    /// Empty until set; IsValid checks only Expires, never these tokens. Expires must parse and be
    /// more than 5 minutes ahead, otherwise the session is invalid.
    /// </summary>
    public string AccessToken { get; set; } = "";
    public string ClientToken { get; set; } = "";

    /// <summary>ISO-дата истечения сессии; по ней решаем, нужен ли перевход.</summary>
    public string Expires { get; set; } = "";

    /// <summary>Сессия заведомо валидна: истекает не раньше чем через 5 минут.</summary>
    public bool IsValid
        => DateTimeOffset.TryParse(Expires, out var exp)
           && exp > DateTimeOffset.UtcNow.AddMinutes(5);
}
