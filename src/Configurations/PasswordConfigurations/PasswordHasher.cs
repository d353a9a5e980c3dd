/*
 * Wraps BCrypt: HashPassword returns a salted hash, and VerifyPassword checks a plain password
 * against a stored hash with enhanced entropy turned off.
 */
using BCrypt.Net;

namespace obnora.Configurations.PasswordConfigurations
{
    public class PasswordHasher
    {
        public static string HashPassword(string password)
        {
            string hashedPassword = BCrypt.Net.BCrypt.HashPassword(password);
            return hashedPassword;
        }

        public static bool VerifyPassword(string password, string hashedPassword)
        {
            return BCrypt.Net.BCrypt.Verify(password, hashedPassword, enhancedEntropy: false, BCrypt.Net.HashType.SHA384);
        }
    }
}
