/*
 * Hashes a file by streaming it through SHA-512, SHA-1 or SHA-256, chosen by exact lower-case
 * name; any other name throws ArgumentException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace IxteBex.Core;

public static class HashUtil {
    public static async Task<string> ComputeAsync(string path, string algo, CancellationToken ct = default) {
        await using var fs = File.OpenRead(path);
        using HashAlgorithm h = algo switch {
            "sha512" => SHA512.Create(),
            "sha1"   => SHA1.Create(),
            "sha256" => SHA256.Create(),
            _        => throw new ArgumentException($"Неизвестный алгоритм: {algo}")
        };
        var bytes = await h.ComputeHashAsync(fs, ct);
        // Lower-case hex with two characters per byte, so a 64-byte SHA-512 digest yields 128
        // characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
