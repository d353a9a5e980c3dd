/*
 * Builds random codes of the requested length from digits and upper- and lower-case letters.
 */
using System.Security.Cryptography;

namespace obnora.Utils.Helper
{
    public static class OtpGenerator
    {
        public static string GenerateRandomCombination(int length)
        {
            const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

            char[] combination = new char[length];
            for (int i = 0; i < length; i++)
            {
                // Each character is drawn uniformly from the 62 by the cryptographic
                // RandomNumberGenerator, and a length of 0 gives an empty string.
                combination[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
            }

            return new string(combination);
        }


    }
}
