/*
 * Serves the signed-in user's own profile operations. CurrentUser finds that user by the id in the
 * JWT, and Run wraps most public operations so any exception becomes a 500 ResponseType. Changing
 * e-mail takes four calls in order: PrfVerifyPasswordAsync, PrfVerifyOtpCodeAsync, PrfEmailAsync,
 * then PrfVerifyNewOtpCodeAsync; the third proceeds only if a recently used TwoFactorAuth code
 * exists. SendCode mails codes from IOtpCodeService through an HTML template, and VerifyMfaCode
 * also accepts an authenticator TOTP. Activation, profile edits and e-mail changes write audit
 * entries, while MFA and timeout changes save without one.
 */
using obnora.Configurations;
using obnora.Configurations.PasswordConfigurations;
using obnora.DTO;
using obnora.DTO.Auth;
using obnora.DTO.Mfa;
using obnora.Repositories.GlobalModulesRepo;
using obnora.Services.OtpServices;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.Mails;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;
using OtpNet;
using OtpType = obnora.Utils.Enums.OtpType;

namespace obnora.Repositories
{
    // The signed-in user's own profile: details, e-mail change (password, OTP to the old address, OTP to the
    // new one), MFA (e-mail OTP or authenticator TOTP) and the MFA / logout session timeouts.
    public class ProfileRepo : IProfileRepo
    {
        private readonly DatabaseContext _context;
        private readonly IJwtToken _jwt;
        private readonly IOtpCodeService _otpCodeService;
        private readonly IMailSender _mail;
        private readonly IAuditLogRepo _auditLogRepo;

        public ProfileRepo(DatabaseContext context, IJwtToken jwt, IOtpCodeService otpCodeService, IMailSender mail, IAuditLogRepo auditLogRepo)
        {
            _context = context;
            _jwt = jwt;
            _otpCodeService = otpCodeService;
            _mail = mail;
            _auditLogRepo = auditLogRepo;
        }

        /// <summary>
        /// Every response in this class is built here, so status, message and optional data are
        /// always set together.
        /// </summary>
        private static ResponseType Result(int statusCode, string message, object? data = null) =>
            new ResponseType { StatusCode = statusCode, Message = message, Data = data };

        private static ResponseType NoSession() =>
            Result(StatusCodes.Status401Unauthorized, "There is no active user session found. Please log in to continue.");

        /// <summary>
        /// Looks the user up by the token's user id on each call. An id with no matching row yields
        /// null, which callers turn into NoSession's 401.
        /// </summary>
        private async Task<Models.User?> CurrentUser() =>
            await _context.Users.FirstOrDefaultAsync(u => u.Id == _jwt.ExtractUserId());

        /// <summary>
        /// Exceptions from the work, including failed saves or mail errors that throw, come back as
        /// status 500 with the inner exception's message when present. Nothing is rethrown.
        /// </summary>
        private async Task<ResponseType> Run(Func<Task<ResponseType>> work)
        {
            try
            {
                return await work();
            }
            catch (Exception ex)
            {
                return Result(StatusCodes.Status500InternalServerError, ex.InnerException?.Message ?? ex.Message);
            }
        }

        /// <summary>
        /// Generates a code for the user that lives for OtpManagerService.Lifetime. It fills the
        /// new-otp.html template's name, code and minutes placeholders and mails the result to the
        /// given address, which may differ from the stored e-mail. It returns the mail sender's
        /// success flag; a missing template file throws and ends in Run's 500.
        /// </summary>
        private async Task<bool> SendCode(Models.User user, string email, OtpType type)
        {
            var otp = await _otpCodeService.GenerateAsync(user.Id, OtpTargetType.Email, type, OtpManagerService.Lifetime);
            var templatePath = Path.Combine(GlobalConstants.TemplatesBaseDirectory, "EmailTemplates", "OTP", "new-otp.html");
            var html = (await File.ReadAllTextAsync(templatePath))
                .Replace("{{name}}", user.Name)
                .Replace("{{otpCode}}", otp.Code)
                .Replace("{{minutes}}", OtpManagerService.Lifetime.TotalMinutes.ToString());
            return await _mail.SendEmail(email, "Your verification code for CRM", html);
        }

        // An MFA code is the e-mail OTP sent for MFA, or the authenticator's current TOTP when one is set.
        private async Task<bool> VerifyMfaCode(Models.User user, string code)
        {
            // The TOTP path applies only when two-factor is enabled and an authenticator key is
            // stored, decoded from Base32. OtpNet's RfcSpecifiedNetworkDelay window also accepts
            // the codes of the time steps just before and after the current one. If this check
            // fails, the e-mailed MFAOTP code is tried.
            if (user.IsTwoFactorEnabled && !string.IsNullOrEmpty(user.AuthenticatorKey) &&
                new Totp(Base32Encoding.ToBytes(user.AuthenticatorKey)).VerifyTotp(code, out _, VerificationWindow.RfcSpecifiedNetworkDelay))
                return true;
            return await _otpCodeService.VerifyAsync(user.Id, OtpTargetType.Email, OtpType.MFAOTP, code);
        }

        /// <summary>
        /// Moves a user to Active from any status other than Active and InActive. Those two both
        /// give 409, with different messages.
        /// </summary>
        public Task<ResponseType> ActivateAccount() => Run(async () =>
        {
            var user = await CurrentUser();
            if (user == null) return NoSession();
            if (user.Status == UserStatus.Active) return Result(StatusCodes.Status409Conflict, "Your account is already active, Please login.");
            if (user.Status == UserStatus.InActive) return Result(StatusCodes.Status409Conflict, "Your account is " + user.Status + ". Please contact admin.");

            user.Status = UserStatus.Active;
            user.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
            await _auditLogRepo.CreateAuditLog(user.Id, "Update", "Profile", $"{user.Name} activated the account", null, "User", user.Id);
            return Result(StatusCodes.Status200OK, "Account activated successfully.");
        });

        public Task<ResponseType> GetProfile() => Run(async () =>
        {
            var userId = _jwt.ExtractUserId();
            // Setting and Role are loaded here because the response includes them. Enum fields are
            // returned as their names, and Role is null when the user has none.
            var user = await _context.Users.Include(u => u.Setting).Include(u => u.Role).FirstOrDefaultAsync(u => u.Id == userId);
            if (user == null) return NoSession();

            return Result(StatusCodes.Status200OK, "Profile fetched successfully.", new
            {
                user.Id,
                user.Name,
                user.Email,
                user.Phone,
                user.CountryCode,
                user.Designation,
                Status = user.Status.ToString(),
                Role = user.Role?.Name,
                user.IsEmailEnable,
                user.IsPhoneEnable,
                user.Is2FaEnabled,
                user.IsAdmin2FaConfigured,
                user.IsTwoFactorEnabled,
                MfaTimeoutType = user.MfaTimeoutType.ToString(),
                user.MfaTimeoutHour,
                user.MfaTimeoutMinutes,
                LogoutTimeoutType = user.LogoutTimeoutType.ToString(),
                user.LogoutTimeoutHour,
                user.LogoutTimeoutMinute,
                user.LastMfaVerifiedAt,
                user.Setting
            });
        });

        /// <summary>
        /// Overwrites name, phone, country code and designation straight from the DTO, even when a
        /// value is null or empty. E-mail is not changed here.
        /// </summary>
        public Task<ResponseType> UpdateProfile(UpdateProfileDto updateProfileDto) => Run(async () =>
        {
            var user = await CurrentUser();
            if (user == null) return NoSession();

            user.Name = updateProfileDto.Name;
            user.Phone = updateProfileDto.Phone;
            user.CountryCode = updateProfileDto.CountryCode;
            user.Designation = updateProfileDto.Designation;
            user.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
            await _auditLogRepo.CreateAuditLog(user.Id, "Update", "Profile", $"{user.Name} updated the profile", null, "User", user.Id);
            return Result(StatusCodes.Status200OK, "Profile updated successfully.");
        });

        /// <summary>
        /// First e-mail change step. A user with no stored password always fails with 409. On
        /// success, a TwoFactorAuth code goes to the current address, and a send failure gives 503.
        /// </summary>
        public Task<ResponseType> PrfVerifyPasswordAsync(ProfileEmailPasswordUpdateDto dto) => Run(async () =>
        {
            var user = await CurrentUser();
            if (user == null) return NoSession();
            if (user.Password == null || !PasswordHasher.VerifyPassword(dto.Password, user.Password))
                return Result(StatusCodes.Status409Conflict, "Provided password is incorrect.");

            if (!await SendCode(user, user.Email, OtpType.TwoFactorAuth))
                return Result(StatusCodes.Status503ServiceUnavailable, "OTP send failed! Something went wrong.");
            return Result(StatusCodes.Status200OK, "Password verified. An OTP has been sent to your current email.");
        });

        /// <summary>
        /// Second step. It checks the TwoFactorAuth code sent to the current e-mail and changes no
        /// user data itself.
        /// </summary>
        public Task<ResponseType> PrfVerifyOtpCodeAsync(ProfileEmailOtpUpdateDto dto) => Run(async () =>
        {
            var user = await CurrentUser();
            if (user == null) return NoSession();
            if (!await _otpCodeService.VerifyAsync(user.Id, OtpTargetType.Email, OtpType.TwoFactorAuth, dto.Otp))
                return Result(StatusCodes.Status400BadRequest, "The OTP is invalid or has expired.");
            return Result(StatusCodes.Status200OK, "OTP verified. You can now add your new email.");
        });

        public Task<ResponseType> PrfEmailAsync(ProfileEmailUpdateDto dto) => Run(async () =>
        {
            var user = await CurrentUser();
            if (user == null) return NoSession();
            // Third-step gate: a TwoFactorAuth code that is marked used and was updated within one
            // OTP lifetime counts as proof of the first two steps. If it was verified longer ago
            // than that, the user must start again.
            if (!await _context.OtpCodes.AnyAsync(o => o.UserId == user.Id && o.Type == OtpType.TwoFactorAuth && o.IsUsed && o.UpdatedAt >= DateTime.UtcNow - OtpManagerService.Lifetime))
                return Result(StatusCodes.Status403Forbidden, "Please verify your password and the OTP sent to your current email first.");
            // The address must not belong to any user, the caller included. Entering the current
            // e-mail again therefore gives 409.
            if (await _context.Users.AnyAsync(u => u.Email == dto.Email))
                return Result(StatusCodes.Status409Conflict, "This email is already in use.");

            // The EmailVerification code is sent to the new address, not the stored one.
            if (!await SendCode(user, dto.Email, OtpType.EmailVerification))
                return Result(StatusCodes.Status503ServiceUnavailable, "OTP send failed! Something went wrong.");
            return Result(StatusCodes.Status200OK, "An OTP has been sent to your new email.");
        });

        public Task<ResponseType> PrfVerifyNewOtpCodeAsync(ProfileUpdateDto dto) => Run(async () =>
        {
            var user = await CurrentUser();
            if (user == null) return NoSession();
            // Uniqueness is checked again because another account may have taken the address
            // between the third and fourth calls.
            if (await _context.Users.AnyAsync(u => u.Email == dto.Email))
                return Result(StatusCodes.Status409Conflict, "This email is already in use.");
            if (!await _otpCodeService.VerifyAsync(user.Id, OtpTargetType.Email, OtpType.EmailVerification, dto.Otp))
                return Result(StatusCodes.Status400BadRequest, "The OTP is invalid or has expired.");

            // The old address is kept only for the audit message.
            var oldEmail = user.Email;
            user.Email = dto.Email;
            user.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
            await _auditLogRepo.CreateAuditLog(user.Id, "Update", "Profile", $"Email changed from {oldEmail} to {dto.Email}", null, "User", user.Id);
            return Result(StatusCodes.Status200OK, "Email updated successfully.");
        });

        // The account owner enforces MFA for every user of the account.
        public Task<ResponseType> ToggleEnforcedMfa(ToggleMfaRequest request) => Run(async () =>
        {
            var user = await CurrentUser();
            if (user == null) return NoSession();
            // The owner is a user whose ParentId is null or equal to their own id; any other user
            // gets 403.
            if (user.ParentId != null && user.ParentId != user.Id)
                return Result(StatusCodes.Status403Forbidden, "Only the account owner can enforce MFA.");

            // Only the caller's own flag is stored here; no other user's record is written by this
            // method.
            user.IsAdmin2FaConfigured = request.IsMfa;
            await _context.SaveChangesAsync();
            return Result(StatusCodes.Status200OK, request.IsMfa ? "MFA is now enforced." : "MFA is no longer enforced.");
        });

        public Task<ResponseType> EnableMfa(EnableDisableMfaRequest request) => Run(async () =>
        {
            var user = await CurrentUser();
            if (user == null) return NoSession();
            // Enabling accepts only the e-mailed MFAOTP code, not an authenticator TOTP. It also
            // counts as a fresh MFA check by stamping LastMfaVerifiedAt.
            if (!await _otpCodeService.VerifyAsync(user.Id, OtpTargetType.Email, OtpType.MFAOTP, request.Code))
                return Result(StatusCodes.Status400BadRequest, "The OTP is invalid or has expired.");

            user.Is2FaEnabled = true;
            user.LastMfaVerifiedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
            return Result(StatusCodes.Status200OK, "MFA enabled successfully.");
        });

        public Task<ResponseType> DisableMfa(EnableDisableMfaRequest request) => Run(async () =>
        {
            var user = await CurrentUser();
            if (user == null) return NoSession();
            // Disabling accepts either an authenticator TOTP or the e-mailed MFAOTP code, through
            // VerifyMfaCode.
            if (!await VerifyMfaCode(user, request.Code))
                return Result(StatusCodes.Status400BadRequest, "The MFA code is invalid or has expired.");

            user.Is2FaEnabled = false;
            await _context.SaveChangesAsync();
            return Result(StatusCodes.Status200OK, "MFA disabled successfully.");
        });

        public Task<ResponseType> Update2FaEnabledAsync(Update2FaEnabledRequest request) => Run(async () =>
        {
            var user = await CurrentUser();
            if (user == null) return NoSession();

            // Unlike EnableMfa and DisableMfa, this sets Is2FaEnabled straight from the request,
            // with no code check.
            user.Is2FaEnabled = request.Is2FaEnabled;
            await _context.SaveChangesAsync();
            return Result(StatusCodes.Status200OK, request.Is2FaEnabled ? "Two factor authentication enabled." : "Two factor authentication disabled.");
        });

        // Timeout is in minutes; a user id other than the caller's must be a user of the caller's account.
        public Task<ResponseType> ConfigureMfaSessionAsync(ConfigureMfaSessionRequest request) => Run(async () =>
        {
            var current = await CurrentUser();
            if (current == null) return NoSession();
            var user = current;
            // A userId that is empty, cannot be parsed, or equals the caller's id configures the
            // caller. Any other id must belong to a user whose ParentId is the caller, otherwise
            // the result is 404.
            if (Guid.TryParse(request.userId, out var targetId) && targetId != current.Id)
            {
                user = await _context.Users.FirstOrDefaultAsync(u => u.Id == targetId && u.ParentId == current.Id);
                if (user == null) return Result(StatusCodes.Status404NotFound, "User not found!");
            }
            // Enum.IsDefined rejects raw numbers outside TimeoutTypeEnum before the cast.
            if (!Enum.IsDefined(typeof(TimeoutTypeEnum), request.TimeoutType))
                return Result(StatusCodes.Status400BadRequest, "Invalid timeout type.");

            user.MfaTimeoutType = (TimeoutTypeEnum)request.TimeoutType;
            // The minute count is split and stored as strings: a Timeout of 135 gives hour "2" and
            // minutes "15". A null Timeout clears both fields.
            user.MfaTimeoutHour = request.Timeout.HasValue ? (request.Timeout.Value / 60).ToString() : null;
            user.MfaTimeoutMinutes = request.Timeout.HasValue ? (request.Timeout.Value % 60).ToString() : null;
            await _context.SaveChangesAsync();
            return Result(StatusCodes.Status200OK, "MFA session configured successfully.");
        });

        public Task<ResponseType> ConfigureLogoutSessionAsync(ConfigureLogoutSessionRequest request) => Run(async () =>
        {
            var user = await CurrentUser();
            if (user == null) return NoSession();
            // Unlike the MFA session setting, this one always applies to the caller only.
            if (!Enum.IsDefined(typeof(LogoutTimeoutTypeEnum), request.TimeoutType))
                return Result(StatusCodes.Status400BadRequest, "Invalid timeout type.");

            user.LogoutTimeoutType = (LogoutTimeoutTypeEnum)request.TimeoutType;
            // Uses the same split as the MFA timeout: 90 minutes stores hour "1" and minute "30".
            user.LogoutTimeoutHour = request.Timeout.HasValue ? (request.Timeout.Value / 60).ToString() : null;
            user.LogoutTimeoutMinute = request.Timeout.HasValue ? (request.Timeout.Value % 60).ToString() : null;
            await _context.SaveChangesAsync();
            return Result(StatusCodes.Status200OK, "Logout session configured successfully.");
        });

        /// <summary>
        /// Looks the user up by the id passed in, not the token's. An unknown id returns
        /// NoSession's 401, and on success the new LastMfaVerifiedAt is returned.
        /// </summary>
        public Task<ResponseType> VerifyMfaCompleteAsync(Guid userId) => Run(async () =>
        {
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId);
            if (user == null) return NoSession();

            user.LastMfaVerifiedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
            return Result(StatusCodes.Status200OK, "MFA verification completed.", new { user.LastMfaVerifiedAt });
        });
    }
}
