/*
 * Caches profile icons downloaded from URLs in the launcher's icons folder. Each file is named
 * from a hash of its URL, so a given URL always maps to the same path. GetCached reports a file
 * only if it exists and is non-empty. EnsureAsync returns that cached file or downloads it. If the
 * download fails, EnsureAsync logs the error, deletes any partial file and returns null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxteBex.Core;

public static class ProfileIconService
{
    private static string IconsDir => Path.Combine(Constants.LauncherDir, "icons");

    public static string? GetCached(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        string path = CachePathFor(url);
        try { return File.Exists(path) && new FileInfo(path).Length > 0 ? path : null; }
        catch { return null; }
    }

    public static async Task<string?> EnsureAsync(string profileKey, string? url, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;

        string path = CachePathFor(url);
        string? cached = GetCached(url);
        if (cached != null) return cached;

        try
        {
            Directory.CreateDirectory(IconsDir);
            await Downloader.DownloadAsync(url, path, null, ct);
            return path;
        }
        catch (Exception e)
        {
            LogService.Log($"[Icon] {profileKey}: не удалось скачать иконку: {e.Message}");
            try { if (File.Exists(path)) File.Delete(path); } catch { }
            return null;
        }
    }

    private static string CachePathFor(string url)
    {
        string ext = GuessExtension(url);
        byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(url));
        // Uses the first 16 hex digits (64 bits) of the SHA-1 of the UTF-8 URL, with the guessed
        // extension appended after them.
        string name = Convert.ToHexString(hash).ToLowerInvariant()[..16];
        return Path.Combine(IconsDir, name + ext);
    }

    private static string GuessExtension(string url)
    {
        string lower = url.ToLowerInvariant();
        // Query and fragment are cut off first, so "a/B.JPG?x=1" gives ".jpg". Any ending not
        // listed falls back to ".png".
        int cut = lower.IndexOfAny(['?', '#']);
        if (cut >= 0) lower = lower[..cut];
        if (lower.EndsWith(".jpg") || lower.EndsWith(".jpeg")) return ".jpg";
        if (lower.EndsWith(".webp")) return ".webp";
        if (lower.EndsWith(".gif")) return ".gif";
        if (lower.EndsWith(".bmp")) return ".bmp";
        return ".png";
    }
}
