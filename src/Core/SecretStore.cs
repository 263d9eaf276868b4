/*
 * Encrypts strings with AES-GCM under a 32-byte key stored in a file in the launcher directory;
 * the key is created on first use and then cached in memory. Protect returns "enc1:" followed by
 * Base64 of the nonce, tag and ciphertext. Unprotect reverses this and passes strings without the
 * prefix through unchanged. It returns null when the text cannot be decoded or fails
 * authentication.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IxteBex.Core;

public static class SecretStore
{
    private const string Prefix = "enc1:";
    private const int NonceSize = 12, TagSize = 16, KeySize = 32;
    private static readonly object Lock = new();
    private static byte[]? _key;

    private static string KeyPath => Path.Combine(Constants.LauncherDir, "accounts.key");

    private static byte[] Key()
    {
        lock (Lock)
        {
            if (_key != null) return _key;
            Directory.CreateDirectory(Constants.LauncherDir);
            if (File.Exists(KeyPath))
            {
                var existing = File.ReadAllBytes(KeyPath);
                // A key file of any other length is ignored and overwritten with a new key, after
                // which values protected with the old key no longer decrypt.
                if (existing.Length == KeySize) return _key = existing;
            }
            _key = RandomNumberGenerator.GetBytes(KeySize);
            File.WriteAllBytes(KeyPath, _key);
            if (!OperatingSystem.IsWindows())
            {
                // On non-Windows systems the key file is limited to owner read and write, and a
                // failure to set that mode is ignored.
                try { File.SetUnixFileMode(KeyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
                catch { }
            }
            return _key;
        }
    }

    public static string Protect(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        var key = Key();
        // Each call draws a fresh random 12-byte nonce. For example, a 5-byte value gives a
        // 33-byte blob (12 + 16 + 5) before Base64.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plain = Encoding.UTF8.GetBytes(value);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using var agcm = new AesGcm(key, TagSize);
        agcm.Encrypt(nonce, plain, cipher, tag);
        var blob = new byte[NonceSize + TagSize + cipher.Length];
        Buffer.BlockCopy(nonce, 0, blob, 0, NonceSize);
        Buffer.BlockCopy(tag, 0, blob, NonceSize, TagSize);
        Buffer.BlockCopy(cipher, 0, blob, NonceSize + TagSize, cipher.Length);
        return Prefix + Convert.ToBase64String(blob);
    }

    public static string? Unprotect(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        if (!value.StartsWith(Prefix, StringComparison.Ordinal)) return value;
        try
        {
            var blob = Convert.FromBase64String(value[Prefix.Length..]);
            if (blob.Length < NonceSize + TagSize) return null;
            var nonce = blob.AsSpan(0, NonceSize);
            var tag = blob.AsSpan(NonceSize, TagSize);
            var cipher = blob.AsSpan(NonceSize + TagSize);
            var plain = new byte[cipher.Length];
            using var agcm = new AesGcm(Key(), TagSize);
            agcm.Decrypt(nonce, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return null; }
    }
}
