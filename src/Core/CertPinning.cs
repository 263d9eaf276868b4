using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace IxteBex.Core;

/// <summary>Проверка сертификата сервера для <see cref="Http.Client"/>.</summary>
public static class CertPinning
{
    /// <summary>Принимается только сертификат, которому доверяет система.</summary>
    public static bool Validate(HttpRequestMessage request, X509Certificate2? cert, X509Chain? chain, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None) return true;
        LogService.Warn($"[Http] Сертификат {request.RequestUri?.Host} отклонён: {errors}");
        return false;
    }
}
