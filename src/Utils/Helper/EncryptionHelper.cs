using System.Security.Cryptography;
using System.Text;

namespace obnora.Utils.Helper;

// Encrypts what the program must read back (mail account passwords, survey tokens): AES with the key from the
// setting "Encryption:Key"; the random IV goes in front of the cipher text, all in Base64.
public static class EncryptionHelper
{
    public static IConfiguration? Configuration { get; set; }

    private static Aes NewAes()
    {
        var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(Configuration?["Encryption:Key"] ?? throw new InvalidOperationException("Encryption:Key is not set.")));
        return aes;
    }

    public static string Encrypt(string plainText)
    {
        using var aes = NewAes();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
    }

    public static string Decrypt(string cipherText)
    {
        using var aes = NewAes();
        var bytes = Convert.FromBase64String(cipherText);
        return Encoding.UTF8.GetString(aes.DecryptCbc(bytes[16..], bytes[..16]));
    }
}
