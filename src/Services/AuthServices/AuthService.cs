using obnora.Configurations.PasswordConfigurations;
using obnora.DTO.Auth;
using obnora.Repositories;
using obnora.Utils.Helper;
using obnora.Utils.Mails;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;

namespace obnora.Services.AuthServices
{
    // Sign-up: the account is stored (pending) by AuthRepo.RegisterUser, then a verification link is mailed;
    // its token is what PUT api/account/verify-email takes to make the account active.
    public class AuthService : IAuthService
    {
        private readonly IAuthRepo _repo;
        private readonly IJwtToken _jwt;
        private readonly IMailSender _mail;
        private readonly IConfiguration _configuration;

        public AuthService(IAuthRepo repo, IJwtToken jwt, IMailSender mail, IConfiguration configuration)
        {
            _repo = repo;
            _jwt = jwt;
            _mail = mail;
            _configuration = configuration;
        }

        /// <summary>
        /// Returns 409 if the email is already registered. Otherwise it stores the user, then mails
        /// a verification link.
        /// </summary>
        public async Task<ResponseType> Register(RegisterDto dto)
        {
            var response = new ResponseType();
            try
            {
                if (_repo.IsUserExist(dto.Email))
                {
                    response.StatusCode = StatusCodes.Status409Conflict;
                    response.Message = "An account with this email already exists.";
                    return response;
                }

                // dto.Password is overwritten with the hash, so the repository only ever receives
                // the hashed value.
                dto.Password = PasswordHasher.HashPassword(dto.Password);
                response = await _repo.RegisterUser(dto);
                if (response.StatusCode != StatusCodes.Status200OK)
                    return response;

                // Reloaded by email to get the stored user that the token is built from.
                var user = await _repo.GetUserByEmail(dto.Email);
                var token = _jwt.GenerateAddUserToken(user);

                var templatePath = Path.Combine(GlobalConstants.TemplatesBaseDirectory, "EmailTemplates", "Verify Email", "new-verify-email.html");
                // The template's {{name}} and {{URL}} placeholders are filled in. The link is
                // Frontend:URL + "/verify-account?token=" + token.
                var html = (await File.ReadAllTextAsync(templatePath))
                    .Replace("{{name}}", user.Name)
                    .Replace("{{URL}}", $"{_configuration["Frontend:URL"]}/verify-account?token={token}");

                // When mailing fails the account already exists, yet 500 is returned. Calling
                // Register again then gets 409.
                if (!await _mail.SendEmail(user.Email, "Verify your email for CRM", html))
                {
                    response.StatusCode = StatusCodes.Status500InternalServerError;
                    response.Message = "Your account was created, but the verification email could not be sent.";
                    return response;
                }

                response.Message = "User registered successfully! Please check your email to verify your account.";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = StatusCodes.Status500InternalServerError;
                // EF Core wraps database errors in DbUpdateException, so the inner message is
                // preferred when present.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
    }
}
