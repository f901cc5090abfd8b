using System.Security.Cryptography;
using System.Text;

namespace qualetro.utils;

/// <summary>
/// Reversible encryption of stored passwords, 2FA secrets and codes. It is deterministic (fixed key
/// and IV), because stored passwords are compared as "#" + Encrypt(password). "" stays "".
/// </summary>
public static class Security
{
    private static readonly byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes("qualetro.utils.Security"));
    private static readonly byte[] iv = MD5.HashData(key);

    public static string Encrypt(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        using var aes = Aes.Create();
        aes.Key = key;
        return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv));
    }

    public static string Decrypt(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        using var aes = Aes.Create();
        aes.Key = key;
        return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(text), iv));
    }

    /// <summary>
    /// One-way hash (SHA-256, hex) for passwords stored as "HASH_" + hash.
    /// </summary>
    public static string HashPassword(string password)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
    }
}
