using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PrinoNex.Models;

namespace PrinoNex.Services;

/// <summary>
/// Encrypts the secrets kept in settings files (tokens, passwords) with AES-GCM under a random key
/// stored for this user beside the companies, so the files never hold them in plain text.
/// </summary>
public static class SecretProtector
{
    private static string KeyPath => Path.Combine(CompanyManager.RootFolder, "secret.key");

    public static string Protect(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return string.Empty;
        }

        byte[] plain = Encoding.UTF8.GetBytes(plainText);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[16];
        using var aes = new AesGcm(GetKey(), 16);
        aes.Encrypt(nonce, plain, cipher, tag);
        return Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    /// <summary>An empty or unreadable value (another user's key, a damaged file) gives an empty string.</summary>
    public static string Unprotect(string protectedText)
    {
        if (string.IsNullOrEmpty(protectedText))
        {
            return string.Empty;
        }

        try
        {
            byte[] data = Convert.FromBase64String(protectedText);
            if (data.Length < 28)
            {
                return string.Empty;
            }

            byte[] plain = new byte[data.Length - 28];
            using var aes = new AesGcm(GetKey(), 16);
            aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return string.Empty;
        }
    }

    private static byte[] GetKey()
    {
        if (File.Exists(KeyPath))
        {
            return File.ReadAllBytes(KeyPath);
        }

        Directory.CreateDirectory(CompanyManager.RootFolder);
        byte[] key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(KeyPath, key);
        return key;
    }
}
