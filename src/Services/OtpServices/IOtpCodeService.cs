/*
 * Declares generating a user's OtpCode for a target and type with a lifetime, and checking a
 * submitted code against the same keys.
 */
using obnora.Models;
using obnora.Utils.Enums;
namespace obnora.Services.OtpServices
{
    public interface IOtpCodeService
    {
        Task<OtpCode> GenerateAsync(Guid userId, OtpTargetType target, OtpType type, TimeSpan expiresIn);

        Task<bool> VerifyAsync(Guid userId, OtpTargetType target, OtpType type, string code);
    }
}
