/*
 * Issues six-digit one-time codes tied to a user, a target and a type, and checks a code once.
 * GenerateAsync saves a new row whose expiry is the current UTC time plus the given span.
 * VerifyAsync looks for the newest unused row that matches user, target, type and code, and
 * rejects it if none is found or it has expired. Otherwise it marks the row used and saves.
 */
using System.Security.Cryptography;
using obnora.Configurations;
using obnora.Models;
using obnora.Utils.Enums;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;

namespace obnora.Services.OtpServices   
{
    public class OtpCodeService : IOtpCodeService
    {
        private readonly DatabaseContext _context;

        public OtpCodeService(DatabaseContext context)
        {
            _context = context;
        }

        public async Task<OtpCode> GenerateAsync(Guid userId, OtpTargetType target, OtpType type, TimeSpan expiresIn)
        {
            // The lower bound of 100000 keeps the number at six digits with no leading zero, and
            // RandomNumberGenerator draws it from a cryptographic source.
            var code = RandomNumberGenerator.GetInt32(100000, 999999).ToString();

            var otp = new OtpCode
            {
                Id = Guid.NewGuid(),
                Code = code,
                Target = target,
                Type = type,
                ExpiresAt = DateTime.UtcNow.Add(expiresIn),
                UserId = userId,
                CreatedAt = DateTime.UtcNow

            };

            _context.OtpCodes.Add(otp);
            await _context.SaveChangesAsync();
            return otp;
        }

        public async Task<bool> VerifyAsync(Guid userId, OtpTargetType target, OtpType type, string code)
        {



            // When several unused rows share the same code, the newest by CreatedAt is the one
            // checked. The IsUsed filter stops a code that has already been verified from matching
            // again.
            var otp = await _context.OtpCodes
                .Where(o => o.Target == target && o.Type == type && o.Code == code && !o.IsUsed && o.UserId == userId)
                .OrderByDescending(o => o.CreatedAt)
                .FirstOrDefaultAsync();

            // An expired match returns false without being marked used.
            if (otp == null || otp.IsExpired()) return false;


            // Mark OTP as used
            otp.MarkAsUsed();
            otp.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();

            return true;

        }
    }

}
