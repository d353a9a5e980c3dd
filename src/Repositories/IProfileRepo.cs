/*
 * Contract for profile and account security: activating the account, reading and updating the
 * profile, the Prf methods that change email through password and one-time code checks, and
 * turning MFA on, off or enforced along with session settings. All 14 methods return a
 * ResponseType, and only VerifyMfaCompleteAsync takes a user id.
 */
using obnora.DTO;
using obnora.DTO.Auth;
using obnora.DTO.Mfa;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories
{
    public interface IProfileRepo
    {
        Task<ResponseType> ActivateAccount();
        Task<ResponseType> GetProfile();
        Task<ResponseType> UpdateProfile(UpdateProfileDto updateProfileDto);
        Task<ResponseType> PrfVerifyPasswordAsync(ProfileEmailPasswordUpdateDto dto);
        Task<ResponseType> PrfVerifyOtpCodeAsync(ProfileEmailOtpUpdateDto dto);
        Task<ResponseType> PrfEmailAsync(ProfileEmailUpdateDto dto);
        Task<ResponseType> PrfVerifyNewOtpCodeAsync(ProfileUpdateDto dto);
        Task<ResponseType> ToggleEnforcedMfa(ToggleMfaRequest request);
        Task<ResponseType> EnableMfa(EnableDisableMfaRequest request);
        Task<ResponseType> DisableMfa(EnableDisableMfaRequest request);
        Task<ResponseType> Update2FaEnabledAsync(Update2FaEnabledRequest request);
        Task<ResponseType> ConfigureMfaSessionAsync(ConfigureMfaSessionRequest request);
        Task<ResponseType> ConfigureLogoutSessionAsync(ConfigureLogoutSessionRequest request);
        Task<ResponseType> VerifyMfaCompleteAsync(Guid userId);
    }
}
