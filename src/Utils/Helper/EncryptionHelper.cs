/*
 * Each call draws a fresh random IV, so the same text encrypts differently every time; the IV is
 * stored ahead of the ciphertext so that Decrypt can find it.
 */
using System.Security.Cryptography;
using System.Text;

namespace obnora.Utils.Helper;

// Encrypts short texts (mail passwords, survey links' tokens) with AES; the key comes from the setting Encryption:Key.
public static class EncryptionHelper
{
    public static string Key { get; set; } = "obnora-encryption-key";

    private static Aes Create()
    {
        var aes = Aes.Create();
        // The key text is hashed with SHA-256, so a key of any length gives 32 bytes (AES-256);
        // texts encrypted before Key changes cannot be read back afterwards.
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Key));
        return aes;
    }

    public static string Encrypt(string plainText)
    {
        using var aes = Create();
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        // Output is Base64 of 16 IV bytes followed by the CBC ciphertext.
        return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
    }

    public static string Decrypt(string cipherText)
    {
        using var aes = Create();
        var bytes = Convert.FromBase64String(cipherText);
        // The first 16 bytes are read as the IV; input not made by Encrypt fails here.
        return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
    }
}
