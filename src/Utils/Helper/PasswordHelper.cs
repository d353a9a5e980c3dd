/*
 * Generates a digits-only random string, six long by default, with each digit drawn by the
 * cryptographic RandomNumberGenerator.
 */
using System.Security.Cryptography;

namespace obnora.Utils.Helper
{
    public class PasswordHelper
    {
        public static string GenerateRandomPassword(int length = 6)
        {
            const string chars = "0123456789";
            return new string(Enumerable.Repeat(chars, length)
                .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
        }
    }
}
