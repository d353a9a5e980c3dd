/*
 * Declares sending and verifying one-time passcodes, with each typed response wrapped in
 * ApiResult.
 */
using obnora.DTO;
using obnora.Utils.Wrappers;

namespace obnora.Services
{
    public interface IOTPService
    {
        Task<ApiResult<SendOTPResponse>> SendOTP(SendOTPRequest request);

        Task<ApiResult<VerifyOTPResponse>> VerifyOTP(VerifyOTPRequest request);
    }
}
