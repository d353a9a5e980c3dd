using System.Security.Cryptography;
using System.Text;

namespace obnora.Utils.Helper
{
    // Encrypts the values of encrypted custom fields and mail account passwords: AES with a key made from the
    // setting Encryption:Key; the random IV stands before the cipher text, all in base64.
    public static class EncryptionHelper
    {
        public static IConfiguration? Configuration { get; set; }

        private static byte[] Key => SHA256.HashData(Encoding.UTF8.GetBytes(Configuration?["Encryption:Key"] ?? "obnora"));

        public static string Encrypt(string plainText)
        {
            using var aes = Aes.Create();
            aes.Key = Key;
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        public static string Decrypt(string cipherText)
        {
            var data = Convert.FromBase64String(cipherText);
            using var aes = Aes.Create();
            aes.Key = Key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(data[16..], data[..16]));
        }
    }
}
