/*
 * Declares async operations that send a one-time code, verify it, and mark MFA as verified, each
 * returning a ResponseType.
 */
using obnora.DTO.Otp;
using obnora.Utils.ResponseTypes;

namespace obnora.Services.OtpServices;

public interface IOtpManagerService
{
    Task<ResponseType> SendOtpAsync(SendOtpRequest request);
    Task<ResponseType> VerifyOtpAsync(VerifyOtpRequest request);
    Task<ResponseType> MarkMfaVerifiedAsync();
}
