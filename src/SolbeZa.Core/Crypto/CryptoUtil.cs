using System;
using System.Security.Cryptography;
using System.Text;

namespace SolbeZa.Core.Crypto;

/// <summary>
/// AES-GCM cryptographic utilities.
/// Wire format: [12-byte nonce] [ciphertext] [16-byte auth tag]
/// </summary>
public static class CryptoUtil
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>Generate a random 32-byte (AES-256) symmetric key as Base64.</summary>
    public static string GenerateSymmetricKey()
    {
        var keyBytes = new byte[32];
        RandomNumberGenerator.Fill(keyBytes);
        return Convert.ToBase64String(keyBytes);
    }

    /// <summary>
    /// Encrypt plaintext and return a Base64 string (nonce + ciphertext + tag).
    /// </summary>
    public static string? EncryptMessage(string plaintext, byte[] keyBytes)
    {
        try
        {
            var plainBytes = Encoding.UTF8.GetBytes(plaintext);
            var nonce = new byte[NonceSize];
            // A fresh random nonce for every message, since reusing one under the same key breaks
            // GCM.
            RandomNumberGenerator.Fill(nonce);

            var ciphertext = new byte[plainBytes.Length];
            var tag = new byte[TagSize];

            // The key must be 16, 24 or 32 bytes; any other size throws and yields null.
            using var aesGcm = new AesGcm(keyBytes, TagSize);
            aesGcm.Encrypt(nonce, plainBytes, ciphertext, tag);

            // Concatenate: nonce + ciphertext + tag
            var combined = new byte[NonceSize + ciphertext.Length + TagSize];
            Buffer.BlockCopy(nonce,      0, combined, 0,                     NonceSize);
            Buffer.BlockCopy(ciphertext, 0, combined, NonceSize,             ciphertext.Length);
            Buffer.BlockCopy(tag,        0, combined, NonceSize + ciphertext.Length, TagSize);

            return Convert.ToBase64String(combined);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Decrypt a Base64 string (nonce + ciphertext + tag) and return the plaintext.
    /// </summary>
    public static string? DecryptMessage(string base64, byte[] keyBytes)
    {
        try
        {
            var combined = DecodeBase64Flexible(base64);
            // Anything shorter cannot hold both nonce and tag; exactly 28 bytes is valid and
            // decrypts to an empty string.
            if (combined == null || combined.Length < NonceSize + TagSize)
                return null;

            var nonce      = new byte[NonceSize];
            // For example, 40 decoded bytes split into 12 nonce, 12 ciphertext and 16 tag bytes.
            var ciphertext = new byte[combined.Length - NonceSize - TagSize];
            var tag        = new byte[TagSize];

            Buffer.BlockCopy(combined, 0,                                 nonce,      0, NonceSize);
            Buffer.BlockCopy(combined, NonceSize,                         ciphertext, 0, ciphertext.Length);
            Buffer.BlockCopy(combined, NonceSize + ciphertext.Length,     tag,        0, TagSize);

            var plainBytes = new byte[ciphertext.Length];
            using var aesGcm = new AesGcm(keyBytes, TagSize);
            // Throws if the tag does not verify (wrong key or altered bytes); the catch turns that
            // into null.
            aesGcm.Decrypt(nonce, ciphertext, tag, plainBytes);

            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Decode Base64 with fallback for URL-safe Base64 whose padding was stripped.
    /// </summary>
    public static byte[]? DecodeBase64Flexible(string value)
    {
        try { return Convert.FromBase64String(value); } catch { }

        // Repair: replace URL-safe chars and add back stripped padding
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four, e.g. length 22 gets (4 - 2) % 4 = 2 '=' and
        // length 24 gets none; a length with remainder 1 gets three and still fails, giving null.
        var padding = (4 - normalized.Length % 4) % 4;
        normalized += new string('=', padding);

        try { return Convert.FromBase64String(normalized); } catch { }

        return null;
    }

    /// <summary>Convert a Base64-encoded key string to bytes.</summary>
    public static byte[]? KeyFromBase64(string base64Key) =>
        DecodeBase64Flexible(base64Key);
}
