/*
 * Handles account authentication and onboarding against the EF Core DatabaseContext: local and
 * Google registration, password login with an optional emailed one-time code as a second factor,
 * forgot and reset password, phone and email code verification, account activation and the
 * signed-in user's profile. Email flows read an HTML template from
 * GlobalConstants.TemplatesBaseDirectory, replace placeholders and send it through IMailSender,
 * while phone codes go out as SMS through Twilio. One-time codes live on the User row (Otp for
 * password reset, EmailOtp and PhoneOTP with their send times for two-factor checks), so a sending
 * method must run before its matching verify method. Methods that act on the caller take its id
 * from the JWT through IJwtToken.ExtractUserId. Most public methods catch exceptions and report
 * them as a ResponseType status code and message instead of throwing.
 */
using System.Dynamic;
using obnora.Configurations;
using obnora.Configurations.PasswordConfigurations;
using obnora.DTO.Auth;
using obnora.Models;
using obnora.Repositories.GlobalModulesRepo;
using obnora.Services.Global;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.Mails;
using obnora.Utils.ResponseTypes;
using Google.Apis.Auth;
using Google.Apis.Storage.v1;
using Microsoft.EntityFrameworkCore;
using MimeKit;
using Twilio;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;
using UTILS = obnora.Utils.TokenClaims;

namespace obnora.Repositories
{
    public class AuthRepo : IAuthRepo
    {
        private readonly DatabaseContext _context;
        private readonly ILogger<AuthRepo> _logger;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Serves two roles here: GenerateToken issues the login token, and ExtractUserId reads the
        /// caller's id for Me, the OTP verify methods, PhoneVerification and VerifyAccount.
        /// </summary>
        private readonly UTILS.IJwtToken _jwt;
        /// <summary>
        /// SendEmail reports success as a bool; ForgotPassword and SendTwoFactorOtpLink treat false
        /// as a failed send, while ResetPassword ignores the result.
        /// </summary>
        private readonly IMailSender _mail;
        private readonly IAuditLogRepo _auditLogRepo;
        /// <summary>
        /// Used only by RegisterUser to upload an organization logo.
        /// </summary>
        private readonly IGoogleCloudStorageService _cloudStorageService;

        public AuthRepo(DatabaseContext context, ILogger<AuthRepo> logger, UTILS.IJwtToken jwt, IMailSender mail, IConfiguration configuration, IAuditLogRepo auditLogRepo, IGoogleCloudStorageService cloudStorageService)
        {
            _context = context;
            _logger = logger;
            _jwt = jwt;
            _mail = mail;
            _configuration = configuration;
            _auditLogRepo = auditLogRepo;
            _cloudStorageService = cloudStorageService;
        }

        /// <summary>
        /// Stores a fresh six-character reset code on the user and emails a link that carries the
        /// email and that code; ResetPassword later accepts the password change only when the same
        /// code comes back.
        /// </summary>
        public async Task<ResponseType> ForgotPassword(ForgotPasswordDto forgotPasswordDto)
        {
            // The Otp write is saved inside this transaction so that a failed email send can undo
            // it; otherwise the user would hold a code that was never delivered.
            var transaction = await _context.Database.BeginTransactionAsync();
            var response = new ResponseType();

            try
            {
                // verify if user is register or not
                var existingUser = await _context.Users.FirstOrDefaultAsync(user => user.Email == forgotPasswordDto.Email);
                if (existingUser == null)
                {
                    await transaction.RollbackAsync();
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Message = "Account not found with the provided email.";
                    return response;
                }

                // generate a random combination
                string randomCombination = OtpGenerator.GenerateRandomCombination(6);

                // add randomcombination to the otp field
                existingUser.Otp = randomCombination;

                // save changes to db
                _context.Users.Update(existingUser);
                // SaveChangesAsync runs inside the open transaction, so the new Otp is not
                // committed until CommitAsync below.
                await _context.SaveChangesAsync();

                // create body of email
                var FRONT_URL = _configuration["Frontend:URL"];

                // The template is read from disk on every call; a missing file throws and is
                // handled by the catch, which rolls back the Otp change.
                var templatePath = Path.Combine(GlobalConstants.TemplatesBaseDirectory, "EmailTemplates", "Update Password", "new-update-password.html");

                var bodyBuilder = new MimeKit.BodyBuilder();

                using (StreamReader SourceReader = System.IO.File.OpenText(templatePath))
                {
                    bodyBuilder.HtmlBody = SourceReader.ReadToEnd();
                }

                bodyBuilder.HtmlBody = bodyBuilder.HtmlBody.Replace("{{name}}", existingUser.Name);
                
                
                var URL = $"{FRONT_URL}/auth/setnewpassword?email={forgotPasswordDto.Email}&otp={randomCombination}";
                    

                bodyBuilder.HtmlBody = bodyBuilder.HtmlBody.Replace("{{URL}}", URL);
                
                var result = await _mail.SendEmail(forgotPasswordDto.Email, "Forgot Password For CRM", bodyBuilder.HtmlBody);
                // Rolling back here discards the Otp saved above, leaving any earlier code on the
                // user unchanged.
                if (!result)
                {
                    await transaction.RollbackAsync();
                    response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                    response.Message = "Reset link sends failed! something went wrong.";
                    return response;
                }

                await transaction.CommitAsync();

                response.StatusCode = 200;
                response.Message = "Reset link sent successfully on your email.";
                return response;
            }
            catch (Exception ex)
            {
                // Any failure, including template reading or mail errors, rolls back the Otp
                // change and returns 500 with the innermost available message.
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Returns null both when no user has the email and when the query throws, so callers
        /// cannot tell the two cases apart.
        /// </summary>
        public async Task<User?> GetUserByEmail(string email)
        {
            try
            {
                var user = await _context.Users.Where(user => user != null && user.Email == email).FirstOrDefaultAsync();
                return user;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Synchronous existence check by exact email match; RegisterWithGoogle uses it to choose
        /// between logging in and creating a user.
        /// </summary>
        public bool IsUserExist(string email)
        {
            return _context.Users.Any(u => u.Email == email);
        }

        /// <summary>
        /// Login runs as two requests when email two-factor is on: a call without OtpCode sends a
        /// code and returns early, and a second call with OtpCode checks it and issues the JWT.
        /// Users without email two-factor get the token on the first call.
        /// </summary>
        public async Task<ResponseType> Login(LoginDto dto)
        {
            var response = new ResponseType();

            try
            {
                var existingUser = await _context.Users.Where(x => x.Email == dto.Email).FirstOrDefaultAsync();
                if (existingUser == null)
                {
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Message = "Invalid email or password.";
                    return response;
                }

                // The password check runs only when a stored password exists; a user whose
                // Password is null skips this step.
                if (existingUser.Password != null && !PasswordHasher.VerifyPassword(dto.Password, existingUser.Password))
                {
                    response.StatusCode = StatusCodes.Status409Conflict;
                    response.Message = "Provided password is incorrect.";
                    return response;
                }
                // Status is checked after the password, so a wrong password is reported before the
                // account state; Invited and Pending users must verify their email through
                // VerifyAccount first.
                if (existingUser.Status == UserStatus.InActive)
                {
                    response.StatusCode = StatusCodes.Status409Conflict;
                    response.Message = "Your account is " + existingUser.Status + ". Please contact admin.";
                    return response;
                }
                else if (existingUser.Status == UserStatus.Invited || existingUser.Status == UserStatus.Pending)
                {
                    response.StatusCode = StatusCodes.Status409Conflict;
                    response.Message = "Please verify your email and try again.";
                    return response;
                }

                // When a code is supplied it must equal EmailOtp, which SendTwoFactorOtpLink
                // stored along with its send time.
                if (dto.OtpCode != null)
                {
                    if (existingUser.EmailOtp.Equals(dto.OtpCode))
                    {
                        // The stored send time is converted through its string form and compared
                        // against local DateTime.Now, matching SendTwoFactorOtpLink, which stores
                        // DateTime.Now rather than UTC.
                        DateTime istOtpTime = DateTime.Parse(existingUser.EmailOTPTime.ToString());
                        TimeSpan fiveMinutes = TimeSpan.FromMinutes(5);
                        DateTime newTime = istOtpTime.Add(fiveMinutes);
                        DateTime nowDate = DateTime.Now;
                        // The code is valid for five minutes inclusive: sent at 10:00:00, it
                        // passes at 10:05:00 and fails at 10:05:01.
                        if (newTime >= nowDate)
                        {
                            existingUser.LastAccessAt = DateTime.UtcNow;
                            await _context.SaveChangesAsync();
                        }
                        else
                        {
                            response.StatusCode = StatusCodes.Status409Conflict;
                            response.Message = $"Specific Time limit has been expired.";
                            return response;
                        }
                    }
                    else
                    {
                        response.StatusCode = StatusCodes.Status409Conflict;
                        response.Message = $"OTP not Matched.";
                        return response;
                    }
                }
                
                // First step of two-factor login: the code is emailed and the reply keeps the
                // status code from the send, with isTwoFactorAuth set so the client can ask for
                // the code; no token is issued on this path.
                if (existingUser.IsEmailEnable && dto.OtpCode == null)
                {
                    response = await EnableTwoFactorEmailAuthentication(existingUser.Email);
                    response.Data = new { isTwoFactorAuth =  existingUser.IsEmailEnable };
                    return response;
                }

                var setting = new UserSetting();
                // Child users inherit their parent's settings row, while top-level users read
                // their own; the result is attached to the user before GenerateToken, presumably
                // for inclusion in the token.
                if (existingUser.ParentId is null)
                {
                    existingUser.Setting = await _context.UserSettings.Where(x => x.UserId == existingUser.Id).FirstOrDefaultAsync();
                }
                else
                {
                    existingUser.Setting = await _context.UserSettings.Where(x => x.UserId == existingUser.ParentId).FirstOrDefaultAsync();
                }

                // LastAccessAt is stamped in UTC before the token is built, so the saved user
                // reflects this login.
                existingUser.LastAccessAt = DateTime.UtcNow;

                await _context.SaveChangesAsync();
                string token = _jwt.GenerateToken(existingUser);

                // The audit entry is written only after a successful login; failed attempts return
                // earlier and leave no audit record.
                await _auditLogRepo.CreateAuditLog(existingUser.Id, "Login", "Auth", $"{existingUser.Name} logged in successfully");

                response.StatusCode = StatusCodes.Status200OK;
                response.Message = "Login success.";
                response.Data = new { token = token };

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
        /// Builds the profile for the caller named in the JWT: the user's fields, role permissions
        /// with module names, and the two-factor and logout timeout settings, with a child user
        /// taking those settings from the parent account.
        /// </summary>
        public async Task<ResponseType> Me()
        {
            var response = new ResponseType();

            try
            {
                var userId = _jwt.ExtractUserId();

                // Role, its Permissions and each permission's AppModule are eager-loaded because
                // the permission projection below reads AppModule.Name.
                var user = await _context.Users.Include(x => x.Role).ThenInclude(x => x.Permissions).ThenInclude(x => x.AppModule).Where(x => x.Id == userId).FirstOrDefaultAsync();
                if (user == null)
                {
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Message = "User not found!";
                    return response;
                }

                // parentId points to the account whose settings apply: the user itself when it has
                // no parent, otherwise the parent.
                Guid? parentId = user.ParentId is null ? user.Id : user.ParentId;

                // A user is treated as a parent when it has no ParentId or when ParentId points
                // back to itself.
                bool isParent = user.ParentId is null || user.ParentId == user.Id;

                User? parent = null;

                // For a parent user this loads the same row again, so parent then holds the user's
                // own settings.
                if (parentId.HasValue)
                {
                    var result = await _context.Users.Where(q => q.Id == parentId.Value).FirstOrDefaultAsync();
                    parent = result;
                }

                bool twoFaExpired = false;

                // Under the Fix timeout type, two-factor expires 24 hours after the user's last
                // verification, or counts as expired if the user was never verified; this applies
                // to parents and to users with Is2FaEnabled.
                if ((user.Is2FaEnabled || isParent) && parent != null && parent.MfaTimeoutType == TimeoutTypeEnum.Fix)
                {
                    if (user.LastMfaVerifiedAt != null)
                    {
                        // Last verified at 09:00 UTC yesterday and now 08:59 UTC gives 23.98
                        // hours, not expired; at 09:00 it reaches 24 and is expired.
                        twoFaExpired = (DateTime.UtcNow - user.LastMfaVerifiedAt.Value).TotalHours >= 24;
                    }
                    else
                    {
                        twoFaExpired = true;
                    }
                }
                else if ((user.Is2FaEnabled || isParent) && parent != null && parent.MfaTimeoutType == TimeoutTypeEnum.Custom)
                {
                    // Under the Custom timeout type the server always reports the two-factor state
                    // as expired; no elapsed time is computed here.
                    twoFaExpired = true;
                }

                // Timeout types are sent as lowercase enum names, and hours and minutes are passed
                // on as stored strings without parsing.
                string otpTimeoutType = user.MfaTimeoutType.ToString().ToLower();
                string? timeoutHours = user.MfaTimeoutHour;
                string? timeoutMinutes = user.MfaTimeoutMinutes;

                string loutTimeoutType = user.LogoutTimeoutType.ToString().ToLower();
                string? loutTimeoutHours = user.LogoutTimeoutHour;
                string? loutTimeoutMinutes = user.LogoutTimeoutMinute;

                bool isAdmin = user.IsAdmin2FaConfigured;

                // Child users have their admin two-factor flag and both timeout settings replaced
                // by the parent's values, so every user under one parent shares that parent's
                // policy.
                if (!isParent && parent != null)
                {
                    isAdmin = parent.IsAdmin2FaConfigured;
                    otpTimeoutType = parent.MfaTimeoutType.ToString().ToLower();
                    timeoutHours = parent.MfaTimeoutHour;
                    timeoutMinutes = parent.MfaTimeoutMinutes;

                    loutTimeoutHours = parent.LogoutTimeoutHour;
                    loutTimeoutMinutes = parent.LogoutTimeoutMinute;
                    loutTimeoutType = parent.LogoutTimeoutType.ToString().ToLower();
                }

                // Permission is null when the user has no role; otherwise each entry carries the
                // module name and the five CRUD and clone flags.
                var userData = new
                {
                    Id = user.Id,
                    Email = user.Email,
                    Name = user.Name,
                    Status = user.Status.ToString(),
                    IsEmailEnable = user.IsEmailEnable,
                    IsFirstLogin = user.IsFirstLogin,
                    IsParentUser = isParent,
                    IsAdmin2FaConfigured = isAdmin,
                    Is2FaEnabled = user.Is2FaEnabled,
                    OtpTimeoutType = otpTimeoutType,
                    OtpTimeoutHours = timeoutHours,
                    OtpTimeoutMinutes = timeoutMinutes,
                    OtpTimeoutExpired = twoFaExpired,
                    LoutTimeoutType = loutTimeoutType,
                    LoutTimeoutHours = loutTimeoutHours,
                    LoutTimeoutMinutes = loutTimeoutMinutes,
                    Permission = user.Role is not null ? user.Role.Permissions.Select(p => new
                    {
                        RoleId = p.RoleId,
                        Id = p.Id,
                        AppModuleName = p.AppModule!.Name,
                        IsView = p.IsView,
                        IsCreate = p.IsCreate,
                        IsUpdate = p.IsUpdate,
                        IsDelete = p.IsDelete,
                        IsCloned = p.IsCloned
                    }).ToList()
                    : null
                };

                response.StatusCode = StatusCodes.Status200OK;
                response.Message = "User fetched successfully.";
                response.Data = userData;

                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = StatusCodes.Status500InternalServerError;
                // Unlike most methods in this class, only the outer exception message is returned
                // here, not the inner one.
                response.Message = ex.Message ?? "";
                return response;
            }
        }

        /// <summary>
        /// Clears the first-login flag after the user has completed whatever first-login step the
        /// caller tracks, and stamps UpdatedAt in UTC.
        /// </summary>
        public async Task<ResponseType> UpdateNewUser(Guid userId)
        {
            try
            {
                var existingUser = await _context.Users.Where(x => x.Id == userId).FirstOrDefaultAsync();
                if (existingUser == null)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Message = "User not found!"
                    };
                }

                existingUser.IsFirstLogin = false;
                existingUser.UpdatedAt = DateTime.UtcNow;

                _context.Users.Update(existingUser);
                await _context.SaveChangesAsync();

                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Message = "New user updated successfully!"
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Message = ex.Message ?? ""
                };
            }
        }

        /// <summary>
        /// Fixes the subject and the two-factor template and delegates sending to
        /// SendTwoFactorOtpLink; Login calls this for users with email two-factor on.
        /// </summary>
        public async Task<ResponseType> EnableTwoFactorEmailAuthentication(string Email)
        {
            string subject = "Two-Factor Authentication Email For CRM";

            string templatePath = Path.Combine(GlobalConstants.TemplatesBaseDirectory, "EmailTemplates", "OTP", "new-2FA-Otp.html");

            var response = await SendTwoFactorOtpLink(Email, subject, templatePath);
            
            return response;
        }

        /// <summary>
        /// Emails a six-character code to the user, then stores it with the local send time for
        /// Login and VerifyEmailOtp to check within five minutes.
        /// </summary>
        private async Task<ResponseType> SendTwoFactorOtpLink(string Email, string subject, string templatePath)
        {
            var response = new ResponseType();

            try
            {
                var user = await _context.Users.Where(user => user.Email == Email).FirstOrDefaultAsync();
                if (user == null)
                {
                    response.StatusCode = StatusCodes.Status409Conflict;
                    response.Message = $"Failed! User is not registered. Please register first";
                    return response;
                }

                // Each call issues a new code, and once it is saved it replaces any earlier
                // EmailOtp.
                string OtpCode = PasswordHelper.GenerateRandomPassword(6);

                var bodyBuilder = new MimeKit.BodyBuilder();

                using (StreamReader SourceReader = System.IO.File.OpenText(templatePath))
                {
                    bodyBuilder.HtmlBody = SourceReader.ReadToEnd();
                }
                
                // The name and code placeholders use double braces in the template.
                bodyBuilder.HtmlBody = bodyBuilder.HtmlBody.Replace("{{otpCode}}", OtpCode.ToString());

                bodyBuilder.HtmlBody = bodyBuilder.HtmlBody.Replace("{{name}}", user.Name);

                var FRONT_URL = _configuration["Frontend:URL"];

                var URL = $"{FRONT_URL}/verify-account?token={OtpCode}";
                // The link placeholder is matched with single braces, unlike the double-brace name
                // and code tokens above.
                bodyBuilder.HtmlBody = bodyBuilder.HtmlBody.Replace("{URL}", URL);

                var result = await _mail.SendEmail(Email, subject, bodyBuilder.HtmlBody);

                // The code and its time are saved only after the email has gone out, so a failed
                // send leaves the previous code and time unchanged.
                if (result)
                {
                    try
                    {
                        user.EmailOtp = OtpCode;
                        // Local time is stored on purpose to match the DateTime.Now comparisons in
                        // Login and VerifyEmailOtp.
                        user.EmailOTPTime = DateTime.Now;

                        await _context.SaveChangesAsync();
                    }
                    catch (Exception ex)
                    {
                        response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                        response.Message = ex.InnerException?.Message ?? ex.Message;
                        return response;
                    }
                }
                else
                {
                    response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                    response.Message = "Otp sends failed! something went wrong.";
                    return response;
                }

                response.StatusCode = StatusCodes.Status200OK;
                response.Message = $"{subject} OTP sent successfully! Please check your email";

            }
            catch (Exception)
            {
                // Covers failures such as a missing template file or a mail exception; all of them
                // return the same generic message.
                response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                response.Message = "Otp sends failed! something went wrong.";
            }
            return response;
        }
        /// <summary>
        /// Texts a six-character code to the user matched by phone number and stores it with the
        /// local send time for VerifyPhoneOtp to check within five minutes.
        /// </summary>
        public async Task<ResponseType> PhoneVerification(string phone)
        {
            var response = new ResponseType();

            try
            {
                Guid userId = _jwt.ExtractUserId();

                // The user is found by exact phone match; the id extracted from the token above is
                // not used in this lookup.
                var user = await _context.Users.Where(u => u.Phone == phone).FirstOrDefaultAsync();

                if (user == null)
                {
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Message = "User Phone not found.";
                    return response;
                }

                string OtpCode = PasswordHelper.GenerateRandomPassword(6);

                // Twilio Configuration 

                TwilioClient.Init("YOUR_TWILIO_ACCOUNT_SID", "YOUR_TWILIO_AUTH_TOKEN");
                // The code is sent in plain text in the SMS body.
                string messageBody = "Your Phone Verification OTP for CRM: " + OtpCode;
                PhoneNumber from = new PhoneNumber("+15555550100");

                // MessageResource.Create sends the SMS synchronously; if Twilio throws, the code
                // is never stored and the catch returns 503.
                MessageResource message = MessageResource.Create(
                        body: messageBody,
                        from: from,
                        to: new PhoneNumber(user.Phone)
                        );

                // The code is saved only after the SMS call returns, and a later call replaces it.
                user.PhoneOTP = OtpCode;
                user.PhoneOTPTime = DateTime.Now;

                await _context.SaveChangesAsync();
                response.StatusCode = StatusCodes.Status200OK;
                response.Message = "OTP sent successfully! Please check your phone for the OTP.";
            }
            catch (Exception ex)
            {
                response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                response.Message = "OTP send failed! Something went wrong.";
                // The exception text goes only to the console; the caller gets a generic message.
                Console.WriteLine(ex.Message);
            }
            return response;
        }

        /// <summary>
        /// Checks the emailed code for the caller in the JWT and, within five minutes of sending,
        /// sets email two-factor on or off according to IsEnable.
        /// </summary>
        public async Task<ResponseType> VerifyEmailOtp(string Emailotp, bool IsEnable)
        {
            var response = new ResponseType();

            try
            {
                Guid userId = _jwt.ExtractUserId();

                // FindAsync looks up the caller by primary key and may return a tracked entity
                // without querying the database.
                var user = await _context.Users.FindAsync(userId);

                if (user is null)
                {
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Message = "User not found.";
                    return response;
                }

                // The code must exactly match what SendTwoFactorOtpLink stored; a mismatch returns
                // 409 before the time is looked at.
                if (user.EmailOtp.Equals(Emailotp))
                {
                    DateTime istOtpTime = DateTime.Parse(user.EmailOTPTime.ToString());
                    TimeSpan fiveMinutes = TimeSpan.FromMinutes(5);
                    DateTime newTime = istOtpTime.Add(fiveMinutes);
                    DateTime nowDate = DateTime.Now;
                    // The same inclusive five-minute window as Login, measured in local time from
                    // EmailOTPTime.
                    if (newTime >= nowDate)
                    {
                        user.IsEmailEnable = IsEnable;
                        _context.Users.Update(user);
                        // Saved synchronously, unlike the async saves elsewhere; the stored code
                        // is not cleared after a successful check.
                        _context.SaveChanges();
                    }
                    else
                    {
                        response.StatusCode = StatusCodes.Status409Conflict;
                        response.Message = $"Specific Time limit has been expired.";
                        return response;
                    }
                }
                else
                {
                    response.StatusCode = StatusCodes.Status409Conflict;
                    response.Message = $"OTP not Matched.";
                    return response;
                }

                response.StatusCode = StatusCodes.Status200OK;
                response.Message = IsEnable ? "Two factor authentication for email has been enabled" : "Two factor authentication for email has been disabled.";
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
        /// Checks the texted code for the caller in the JWT and marks the phone as enabled when it
        /// matches within five minutes of PhoneVerification sending it.
        /// </summary>
        public async Task<ResponseType> VerifyPhoneOtp(string phoneotp)
        {
            var response = new ResponseType();

            try
            {
                Guid userId = _jwt.ExtractUserId();

                var user = await _context.Users.FindAsync(userId);

                if (user is null)
                {
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Message = "User not found.";
                    return response;
                }

                if (user.PhoneOTP.Equals(phoneotp))
                {
                    // Uses the same string round trip and inclusive five-minute local-time window
                    // as the email check.
                    DateTime istOtpTime = DateTime.Parse(user.PhoneOTPTime.ToString());
                    TimeSpan fiveMinutes = TimeSpan.FromMinutes(5);
                    DateTime newTime = istOtpTime.Add(fiveMinutes);
                    DateTime nowDate = DateTime.Now;
                    if (newTime >= nowDate)
                    {
                        user.IsPhoneEnable = true;
                        _context.Users.Update(user);
                        _context.SaveChanges();
                    }
                    else
                    {
                        // An expired code returns 500 here, while the email check returns 409 for
                        // the same case.
                        response.StatusCode = StatusCodes.Status500InternalServerError;
                        response.Message = $"Specific Time limite has been expired.";
                        return response;
                    }
                }
                else
                {
                    // A wrong code returns 404 here, while the email check returns 409.
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Message = $"OTP not Matched.";
                    return response;
                }

                response.StatusCode = StatusCodes.Status200OK;
                response.Message = "Enable Phone successfully";
            }
            catch (Exception)
            {
                response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                response.Message = $"Otp varification  failed! somenthing went wrong.";

            }
            return response;
        }

        /// <summary>
        /// Creates a Pending user and its dependent rows in a fixed order: the user, default
        /// settings, ticket notification, user organization, organization, an optional logo, four
        /// default display-field lists and an audit entry. The account stays Pending until
        /// VerifyAccount activates it.
        /// </summary>
        public async Task<ResponseType> RegisterUser(RegisterDto dto)
        {
            var response = new ResponseType();

            try
            {
                // The password is stored as dto.Password at this point; only ResetPassword hashes
                // with PasswordHasher in this class.
                var newUser = new User
                {
                    Email = dto.Email,
                    Password = dto.Password,
                    Name = dto.FullName,
                    Status = UserStatus.Pending,
                    Phone = dto.PhoneNumber,
                    CountryCode = dto.CountryCode,
                    Designation = dto.Designation,
                    IsFirstLogin = true
                };
                // A five-character code, shorter than the six-character codes the other flows use.
                string OtpCode = OtpGenerator.GenerateRandomCombination(5);
                newUser.Otp = OtpCode;

                _context.Users.Add(newUser);
                // Saving the user first lets EF populate newUser.Id, which every later row uses as
                // its UserId.
                await _context.SaveChangesAsync();

                // Each SaveChangesAsync stands on its own unless the caller opened a transaction
                // through BeginTransaction, so a failure partway through keeps the rows already
                // saved.
                var setting = new UserSetting
                {
                    UserId = newUser.Id,
                    DateFormat = "dd MMMM, yyyy",
                    Currency = "USD",
                    TimeFormat = "HH:mm:ss",
                    TimeZone = "America/Detroit"
                };

                _context.UserSettings.Add(setting);
                await _context.SaveChangesAsync();

                // A notification row holding only the user id; its other fields take their
                // defaults.
                var ticketNotification = new TicketNotification
                {
                    UserId = newUser.Id,
                };

                _context.TicketNotifications.Add(ticketNotification);
                await _context.SaveChangesAsync();

                // The organization details are written twice, here as the user's own
                // UserOrganization and below as an Organization that also gets the email, website,
                // industry and size fields.
                var userOrg = new UserOrganization
                {
                    UserId = newUser.Id,
                    CreatedById = newUser.Id,
                    Name = dto.OrganizationName,
                    PhoneNumber = dto.OrganizationPhoneNumber,
                    Country = dto.OrganizationCountry,
                    State = dto.OrganizationState,
                    City = dto.OrganizationCity,
                    ZipCode = dto.OrganizationZipCode,
                    Address = dto.OrganizationAddress,
                    IsOrganization = true
                };

                _context.UserOrganizations.Add(userOrg);
                await _context.SaveChangesAsync();

                var organization = new Organization
                {
                    UserId = newUser.Id,
                    CreatedById = newUser.Id,
                    Name = dto.OrganizationName,
                    Email = dto.Email,
                    PhoneNumber = dto.OrganizationPhoneNumber,
                    Address = dto.OrganizationAddress,
                    Website = dto.Website,
                    Industry = dto.Industry,
                    NumberOfEmployees = dto.NumberOfEmployees,
                    ExpectedUsers = dto.ExpectedUsers,
                    City = dto.OrganizationCity,
                    State = dto.OrganizationState,
                    Country = dto.OrganizationCountry,
                    ZipCode = dto.OrganizationZipCode,
                    CreatedAt = DateTime.UtcNow,
                };

                _context.Organizations.Add(organization);
                await _context.SaveChangesAsync();

                if(dto.Logo != null)
                {
                	// A file named logo.png uploaded when DateTime.Now.Ticks is 638000000000000000
                	// gives /organizationLogo/638000000000000000logo.png; the tick prefix keeps
                	// repeated uploads with the same name apart.
                	string logoPath = "/organizationLogo/" + DateTime.Now.Ticks.ToString() + dto.Logo.FileName;
                	
                	dynamic image = await _cloudStorageService.UploadAsync(dto.Logo!, logoPath);
                
                	// The upload result is dynamic, so StatusCode is resolved at runtime; any
                	// status other than 200 leaves Logo unset, and registration still succeeds.
                	if(image.StatusCode == 200)
                	{
                	organization.Logo = logoPath;
                	_context.Organizations.Update(organization);
                	await _context.SaveChangesAsync();
                	}
                }

                _logger.LogInformation("User registered successfully");

                // The four lists are created one after another, and each helper saves its own
                // batch.
                await CreateContactDisplayFields(newUser.Id);
                _logger.LogInformation($"CreateContactDiplayFields generated successfully");

                await CreateOrganizationDisplayFields(newUser.Id);
                _logger.LogInformation($"CreateOrganizationDisplayFields generated successfully");

                await CreateProductDisplayFields(newUser.Id);
                _logger.LogInformation($"CreateProductDisplayFields generated successfully");

                await CreateDealDisplayFields(newUser.Id);
                _logger.LogInformation($"CreateDealDisplayFields generated successfully");

                // Written last, so an earlier exception leaves no audit entry for the
                // registration.
                await _auditLogRepo.CreateAuditLog(newUser.Id, "Create", "Auth", $"New user registered: {dto.Email}", null,  "User", newUser.Id);

                response.StatusCode = StatusCodes.Status200OK;
                response.Message = "User registered successfully!";

                return response;

            }
            catch (Exception ex)
            {
                // Any failure returns 500 with the inner message when there is one; rows saved
                // before the failure stay in place.
                _logger.LogError("Exception in RegisterUser()" + ex.Message);
                response.StatusCode = StatusCodes.Status500InternalServerError;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Adds five product columns in list order with Index values 1 to 5 (Product ID is 1,
        /// Status is 5) and saves them in one call.
        /// </summary>
        private async Task CreateProductDisplayFields(Guid userId)
        {
            var moduleNames = new List<string>() { "Product ID", "Product name", "Created By", "Created At", "Status" };
            int index = 0;
            foreach (var name in moduleNames)
            {
                var field = new ProductDisplayField
                {
                    UserId = userId,
                    Name = name,
                    Index = ++index
                };
                _context.ProductDisplayFields.Add(field);
            }
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Adds eleven ticket columns: the five in moduleImportantNames take Index 1 to 5 and are
        /// marked displayed and not custom; the other six continue at 6 to 11 and keep the entity's
        /// defaults for those two flags.
        /// </summary>
        private async Task CreateDealDisplayFields(Guid userId)
        {
            var moduleNames = new List<string>() { "Tags", "Ticket Description", "Teams", "Representatives", "Users", "Last Activity Time" };
            var moduleImportantNames = new List<string>() { "Ticket Name", "Organization", "Contacts", "Closing Date", "Priority" };
            int index = 0;
            // The pre-increment makes the first index 1, not 0.
            foreach (var name in moduleImportantNames)
            {
                var field = new DealDisplayField
                {
                    UserId = userId,
                    Name = name,
                    Index = ++index,
                    IsDisplayed = true,
                    IsCustomField = false
                };
                _context.DealDisplayFields.Add(field);
            }
            // index is not reset between the loops, so Tags gets 6 and Last Activity Time gets 11.
            foreach (var name in moduleNames)
            {
                var field = new DealDisplayField
                {
                    UserId = userId,
                    Name = name,
                    Index = ++index
                };
                _context.DealDisplayFields.Add(field);
            }
            await _context.SaveChangesAsync();
        }
        /// <summary>
        /// Adds six contact columns in list order with Index values 1 to 6 and saves them in one
        /// call.
        /// </summary>
        private async Task CreateContactDisplayFields(Guid userId)
        {
            var moduleNames = new List<string>() { "Name", "Email", "Phone No", "Organization", "Open Activities", "Status" };
            int index = 0;
            foreach (var name in moduleNames)
            {
                var field = new ContactDisplayField
                {
                    UserId = userId,
                    Name = name,
                    Index = ++index
                };
                _context.ContactDisplayFields.Add(field);
            }
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Adds eight organization columns in list order with Index values 1 to 8 and saves them in
        /// one call.
        /// </summary>
        private async Task CreateOrganizationDisplayFields(Guid userId)
        {
            var moduleNames = new List<string>() { "Name", "Email", "Phone Number", "Website", "Description", "Address", "Created At", "Created By" };
            int index = 0;
            foreach (var name in moduleNames)
            {
                var field = new OrganizationDisplayField
                {
                    UserId = userId,
                    Name = name,
                    Index = ++index
                };
                _context.OrganizationDisplayFields.Add(field);
            }
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Completes the forgot-password flow: checks the code stored by ForgotPassword, requires
        /// matching passwords and an active account, saves the hashed password, clears the code and
        /// sends a confirmation email.
        /// </summary>
        public async Task<ResponseType> ResetPassword(ResetPasswordDto dto)
        {
            var response = new ResponseType();

            try
            {
                // verify if user is register or not
                var existingUser = await _context.Users.Where(x => x.Email == dto.Email).FirstOrDefaultAsync();
                if (existingUser == null)
                {
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Message = "Account not found with the provided email.";
                    return response;
                }

                // verify with otp
                if (string.IsNullOrEmpty(existingUser.Otp) || dto.OTP != existingUser.Otp)
                {
                    // Reached when the user has no stored code or the supplied one differs; an
                    // empty stored code can never match, even if an empty OTP is sent.
                    response.StatusCode = StatusCodes.Status409Conflict;
                    response.Message = "The provided OTP is invalid! Please try with a valid OTP.";
                    return response;
                }

                // verify if password & confirmpassword matched or not
                if (dto.Password != dto.ConfirmPassword)
                {
                    response.StatusCode = StatusCodes.Status409Conflict;
                    response.Message = "Password and confirm password didn't matched.";
                    return response;
                }

                // The status checks come after the code check, so a Pending user holding the
                // registration code is still refused here.
                if (existingUser.Status == UserStatus.InActive)
                {
                    response.StatusCode = StatusCodes.Status409Conflict;
                    response.Message = "Your account is not active, please contact admin for activatation of your account.";
                    return response;
                }
                else if (existingUser.Status == UserStatus.Invited || existingUser.Status == UserStatus.Pending)
                {
                    response.StatusCode = StatusCodes.Status409Conflict;
                    response.Message = "Please verify your email and try again.";
                    return response;
                }

                // update password
                existingUser.Password = PasswordHasher.HashPassword(dto.Password);
                // Clearing Otp makes the reset link single-use: a second attempt with the same
                // code fails the check above.
                existingUser.Otp = null;

                // save changes to db
                _context.Users.Update(existingUser);
                // The new password is committed before the email is built, so a later mail or
                // template failure does not undo it; such a failure still returns 500.
                await _context.SaveChangesAsync();

                // create body of email
                var FRONT_URL = _configuration["Frontend:URL"];

                var templatePath = Path.Combine(GlobalConstants.TemplatesBaseDirectory, "EmailTemplates", "Reset Password", "new-reset-password.html");

                var bodyBuilder = new MimeKit.BodyBuilder();

                using (StreamReader SourceReader = System.IO.File.OpenText(templatePath))
                {
                    bodyBuilder.HtmlBody = SourceReader.ReadToEnd();
                }

                bodyBuilder.HtmlBody = bodyBuilder.HtmlBody.Replace("{{name}}", existingUser.Name);

                // The confirmation link is just the frontend base URL, or an empty string when
                // Frontend:URL is not configured.
                var URL = FRONT_URL ?? "";
                bodyBuilder.HtmlBody = bodyBuilder.HtmlBody.Replace("{{URL}}", URL);

                var result = await _mail.SendEmail(existingUser.Email, "Reset Password For CRM", bodyBuilder.HtmlBody);

                // Reports success whatever SendEmail returns, because the password has already
                // been saved.
                response.StatusCode = StatusCodes.Status200OK;
                response.Message = "Password updated successfully! Your email has been verified. Please login to continue.";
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
        /// Signs a user in from a Google ID token, creating an Active account on the first visit;
        /// the reply is an ExpandoObject with StatusCode, Message and, on success, Data holding the
        /// token.
        /// </summary>
        public async Task<ExpandoObject> RegisterWithGoogle(string idToken)
        {
            dynamic response = new ExpandoObject();

            try
            {
                var settings = new GoogleJsonWebSignature.ValidationSettings();
                // ValidateAsync checks the token's signature and expiry and throws on an invalid
                // token, which the catch turns into a 500.
                var payload = await GoogleJsonWebSignature.ValidateAsync(idToken, settings);

                if (payload != null)
                {
                    // The email in the verified Google payload decides whether this is a login or
                    // a new registration.
                    bool isUserExist = IsUserExist(payload.Email);

                    if (isUserExist)
                    {
                        var existingUser = await _context.Users.Where(x => x.Email == payload.Email).FirstOrDefaultAsync();

                        // The ! is backed by IsUserExist just above; Inactive, Invited and Pending
                        // accounts are refused as in Login.
                        if (existingUser!.Status == UserStatus.InActive)
                        {
                            response.StatusCode = StatusCodes.Status409Conflict;
                            response.Message = "Your account is " + existingUser.Status + ". Please contact admin.";
                            return response;
                        }
                        else if (existingUser.Status == UserStatus.Invited || existingUser.Status == UserStatus.Pending)
                        {
                            response.StatusCode = StatusCodes.Status409Conflict;
                            response.Message = "Please verify your email and try again.";
                            return response;
                        }

                        // Generate login token
                        var token = _jwt.GenerateToken(existingUser);

                        response.StatusCode = StatusCodes.Status200OK;
                        response.Message = "Login success.";
                        response.Data = new { token = token };
                    }
                    else
                    {
                        // Unlike RegisterUser, this path adds only the User row: no settings,
                        // organization, display fields or audit entry are created.
                        var newUser = new User
                        {
                            Email = payload.Email,
                            Name = payload.Name,
                            Status = UserStatus.Active
                        };

                        // A random six-character password fills the field; the account is still
                        // reached through Google, because this value is never sent to the user.
                        var password = PasswordHelper.GenerateRandomPassword(6);

                        newUser.Password = password;
                        newUser.Otp = null;
                        
                        _context.Users.Add(newUser);
                        await _context.SaveChangesAsync();

                        // The user is read back by email after the save before a token is issued
                        // for it.
                        var existingUser = await _context.Users.Where(x => x.Email == payload.Email).FirstOrDefaultAsync();

                        // Generate login token
                        var token = _jwt.GenerateToken(existingUser);

                        response.StatusCode = StatusCodes.Status200OK;
                        response.Message = "Login successfull";
                        response.Data = new { token = token };
                    }
                }
                else
                {
                    // Reached only when validation returns no payload instead of throwing.
                    response.StatusCode = StatusCodes.Status401Unauthorized;
                    response.Message = "Invalid token";
                }
                return response;
            }
            catch (Exception ex)
            {
                _logger.LogError("Exception in RegisterUser()" + ex.Message);
                response.StatusCode = StatusCodes.Status500InternalServerError;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Activates the account named in the JWT; unlike most methods here it has no try/catch, so
        /// lookup or save exceptions propagate to the caller.
        /// </summary>
        public async Task<ResponseType> VerifyAccount()
        {
            Guid userId = _jwt.ExtractUserId();

            var existingUser = await _context.Users.FindAsync(userId);
            if (existingUser == null)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status404NotFound,
                    Message = "Account not found."
                };
            }
            else if (existingUser.Status == UserStatus.Active)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status409Conflict,
                    Message = "Your account is already verified, Please login."
                };
            }
            else if (existingUser.Status == UserStatus.InActive)
            {
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status409Conflict,
                    Message = "Your account is " + existingUser.Status + ". Please contact admin."
                };
            }

            // Any status other than Active and Inactive, such as Pending or Invited, is switched
            // to Active.
            existingUser.Status = UserStatus.Active;
            _context.Users.Update(existingUser);
            await _context.SaveChangesAsync();

            return new ResponseType
            {
                StatusCode = StatusCodes.Status200OK,
                Message = "Account verified successfully."
            };
        }

        /// <summary>
        /// Opens a transaction on the shared context without returning it, so later
        /// SaveChangesAsync calls in this scope, including those in RegisterUser, join it until
        /// commit or rollback.
        /// </summary>
        public async Task BeginTransaction()
        {
            await _context.Database.BeginTransactionAsync();
        }

        /// <summary>
        /// Must follow BeginTransaction: with no transaction open, CurrentTransaction is null and
        /// this call throws.
        /// </summary>
        public async Task CommitTransaction()
        {
            await _context.Database.CurrentTransaction.CommitAsync();
        }
        /// <summary>
        /// Must follow BeginTransaction like CommitTransaction; rolling back discards every save
        /// made on the context since it began.
        /// </summary>
        public async Task RollbackTransaction()
        {
            await _context.Database.CurrentTransaction.RollbackAsync();
        }
    }
}
