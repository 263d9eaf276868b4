/*
 * Holds one HttpClient shared by the whole process, configured once in the static constructor,
 * with thin GET and JSON POST helpers built on it. The GET helpers and PostJsonAsync throw on a
 * non-success status. PostJsonResultAsync instead hands the status back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace IxteBex.Core;

public static class Http {
    public static HttpClient Client { get; }

    static Http() {
        Client = new HttpClient(new HttpClientHandler {
            AllowAutoRedirect = true,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            ServerCertificateCustomValidationCallback = CertPinning.Validate
        });
        // Because the client is shared, this one timeout applies to every request.
        Client.Timeout = TimeSpan.FromSeconds(120);
        Client.DefaultRequestHeaders.UserAgent.ParseAdd("IxteBex/1.0 (github.com/zalnora/White)");
    }

    public static async Task<byte[]> GetBytesAsync(string url, CancellationToken ct = default) {
        using var resp = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        // Throws HttpRequestException for a non-2xx status before any body is read.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    public static async Task<string> GetStringAsync(string url, CancellationToken ct = default) {
        var bytes = await GetBytesAsync(url, ct);
        // Decodes as UTF-8, whatever charset the response declares.
        return Encoding.UTF8.GetString(bytes);
    }

    public static async Task<(int Status, string Body)> PostJsonResultAsync(string url, string jsonBody, CancellationToken ct = default) {
        using var req = new HttpRequestMessage(HttpMethod.Post, url) {
            Content = new StringContent(jsonBody, Encoding.UTF8, "application/json"),
        };
        using var resp = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // The body is read for any status, so error payloads reach the caller instead of raising
        // an exception.
        var body = await resp.Content.ReadAsStringAsync(ct);
        return ((int)resp.StatusCode, body);
    }

    public static async Task<string> PostJsonAsync(string url,
                                                   string jsonBody,
                                                   CancellationToken ct = default,
                                                   Dictionary<string, string>? headers = null) {
        using var req = new HttpRequestMessage(HttpMethod.Post, url) {
            Content = new StringContent(jsonBody, Encoding.UTF8, "application/json"),
        };
        if (headers is not null)
            foreach (var (k, v) in headers) req.Headers.TryAddWithoutValidation(k, v);
        using var resp = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync(ct);
    }
}
