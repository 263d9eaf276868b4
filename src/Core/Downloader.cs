using System.Net.Http;

namespace IxteBex.Core;

/// <summary>Прогресс текущего скачивания по подписи (окно установки показывает его строкой).</summary>
public static class DownloadProgress
{
    public static event Action<string, long, long>? Changed;

    public static void Report(string label, long done, long total) => Changed?.Invoke(label, done, total);
}

/// <summary>Скачивание файлов через общий <see cref="Http.Client"/>.</summary>
public static class Downloader
{
    /// <summary>
    /// Скачивает во временный файл рядом и переносит поверх цели, так что оборванная загрузка не
    /// оставляет битый файл. Прогресс — в колбэк и, с подписью, в <see cref="DownloadProgress"/>.
    /// </summary>
    public static async Task DownloadAsync(string url, string path, Action<long, long>? onProgress = null,
        CancellationToken ct = default, string? label = null)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = path + ".part";
        try
        {
            using var resp = await Http.Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            long total = resp.Content.Headers.ContentLength ?? -1;
            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            await using (var dst = File.Create(tmp))
            {
                var buf = new byte[81920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;
                    onProgress?.Invoke(done, total);
                    if (label != null) DownloadProgress.Report(label, done, total);
                }
            }
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }
}
