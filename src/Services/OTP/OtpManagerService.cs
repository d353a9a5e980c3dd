/*
 * Delivers and checks one-time codes for the user named in the JWT. SendOtpAsync loads the user
 * and, for SMS, checks that a phone is stored. It then asks IOtpCodeService for a code valid for
 * Lifetime and delivers it by the e-mail template or by SMS. VerifyOtpAsync asks IOtpCodeService
 * to check the code and, for the MFA and two-factor types, goes on into MarkMfaVerifiedAsync,
 * which stamps the user's LastMfaVerifiedAt. Every method reports through ResponseType and turns
 * exceptions into 500.
 */
using obnora.Configurations;
using obnora.DTO.Otp;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.Mails;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;
using Twilio.Types;

namespace obnora.Services.OtpServices;

// Sends the signed-in user a one-time code by e-mail or SMS (OtpCodeService keeps it, 5 minutes) and checks it.
public class OtpManagerService : IOtpManagerService
{
    /// <summary>
    /// One value serves as both the code's validity and the {{minutes}} text, so the e-mail states
    /// the real lifetime: TotalMinutes of 5 prints "5".
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    private readonly DatabaseContext _context;
    private readonly IJwtToken _jwt;
    private readonly IOtpCodeService _otpCodeService;
    private readonly IMailSender _mail;

    public OtpManagerService(DatabaseContext context, IJwtToken jwt, IOtpCodeService otpCodeService, IMailSender mail)
    {
        _context = context;
        _jwt = jwt;
        _otpCodeService = otpCodeService;
        _mail = mail;
    }

    public async Task<ResponseType> SendOtpAsync(SendOtpRequest request)
    {
        var response = new ResponseType();
        try
        {
            var userId = _jwt.ExtractUserId();
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId);
            // A token whose user row no longer exists is treated as having no session, which gives
            // 401.
            if (user == null)
            {
                response.StatusCode = StatusCodes.Status401Unauthorized;
                response.Message = "There is no active user session found. Please log in to continue.";
                return response;
            }
            // Only SMS needs a stored phone, and e-mail mode goes on without checking the address.
            if (request.Mode == OtpTargetType.PhoneNumber && string.IsNullOrEmpty(user.Phone))
            {
                response.StatusCode = StatusCodes.Status400BadRequest;
                response.Message = "No phone number is set on your account.";
                return response;
            }

            // The code is generated before delivery and is tied to user, mode and type, and
            // VerifyAsync must later be given the same three.
            var otp = await _otpCodeService.GenerateAsync(user.Id, request.Mode, request.Type, Lifetime);

            if (request.Mode == OtpTargetType.Email)
            {
                var templatePath = Path.Combine(GlobalConstants.TemplatesBaseDirectory, "EmailTemplates", "OTP", "new-otp.html");
                // The HTML template is read from disk on each call, and its three placeholders are
                // filled by plain text replacement.
                var html = (await File.ReadAllTextAsync(templatePath))
                    .Replace("{{name}}", user.Name)
                    .Replace("{{otpCode}}", otp.Code)
                    .Replace("{{minutes}}", Lifetime.TotalMinutes.ToString());
                // SendEmail reports failure by returning false, which becomes 503.
                if (!await _mail.SendEmail(user.Email, "Your verification code for CRM", html))
                {
                    response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                    response.Message = "OTP send failed! Something went wrong.";
                    return response;
                }
            }
            else
            {
                // Every mode other than Email takes this branch. The destination is the country
                // code, or empty when it is null, followed by the stored phone.
                obnora.Repositories.MessageResource.Create(body: "Your verification code for CRM: " + otp.Code,
                    from: new PhoneNumber("+15555550100"), to: new PhoneNumber((user.CountryCode ?? "") + user.Phone));
            }

            response.StatusCode = StatusCodes.Status200OK;
            // The Mode enum's name appears in the message.
            response.Message = $"OTP sent successfully to your {request.Mode}.";
            return response;
        }
        catch (Exception ex)
        {
            response.StatusCode = StatusCodes.Status500InternalServerError;
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }

    public async Task<ResponseType> VerifyOtpAsync(VerifyOtpRequest request)
    {
        var response = new ResponseType();
        try
        {
            var userId = _jwt.ExtractUserId();
            // False covers wrong and expired codes alike, and both get the same message.
            if (!await _otpCodeService.VerifyAsync(userId, request.Mode, request.Type, request.Code))
            {
                response.StatusCode = StatusCodes.Status400BadRequest;
                response.Message = "The OTP is invalid or has expired.";
                return response;
            }

            // For these types the answer is whatever MarkMfaVerifiedAsync returns, which is 401 if
            // the user row is gone.
            if (request.Type == OtpType.MFAOTP || request.Type == OtpType.TwoFactorAuth)
                return await MarkMfaVerifiedAsync();

            response.StatusCode = StatusCodes.Status202Accepted;
            response.Message = "OTP verified successfully.";
            return response;
        }
        catch (Exception ex)
        {
            response.StatusCode = StatusCodes.Status500InternalServerError;
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }

    /// <summary>
    /// Public and performs no code check itself, so it can also be called directly.
    /// </summary>
    public async Task<ResponseType> MarkMfaVerifiedAsync()
    {
        var response = new ResponseType();
        try
        {
            var userId = _jwt.ExtractUserId();
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId);
            if (user == null)
            {
                response.StatusCode = StatusCodes.Status401Unauthorized;
                response.Message = "There is no active user session found. Please log in to continue.";
                return response;
            }

            // UTC time of the latest successful MFA step.
            user.LastMfaVerifiedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();

            response.StatusCode = StatusCodes.Status202Accepted;
            response.Message = "OTP verified successfully.";
            return response;
        }
        catch (Exception ex)
        {
            response.StatusCode = StatusCodes.Status500InternalServerError;
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }
}
