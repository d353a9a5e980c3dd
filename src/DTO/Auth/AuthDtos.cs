/*
 * Request bodies for sign-up, login, password reset and profile update. Model validation rejects a
 * body whose [Required] strings are null, empty or whitespace only. The string.Empty defaults only
 * keep the properties non-null when a field is absent, so an absent field still fails validation.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Auth
{
    // Sign-up form (multipart, as it carries the organization logo); fields as AuthRepo.RegisterUser reads them.
    public class RegisterDto
    {
        /// <summary>
        /// EmailAddress checks only the format of the value; Required is what rejects a missing or
        /// blank one.
        /// </summary>
        [Required, EmailAddress]
        public string Email { get; set; } = string.Empty;
        [Required]
        public string Password { get; set; } = string.Empty;
        [Required]
        public string FullName { get; set; } = string.Empty;
        public string? PhoneNumber { get; set; }
        public string? CountryCode { get; set; }
        public string? Designation { get; set; }
        [Required]
        public string OrganizationName { get; set; } = string.Empty;
        public string? OrganizationPhoneNumber { get; set; }
        public string? OrganizationAddress { get; set; }
        public string? OrganizationCity { get; set; }
        public string? OrganizationState { get; set; }
        public string? OrganizationCountry { get; set; }
        public string? OrganizationZipCode { get; set; }
        public string? Website { get; set; }
        public string? Industry { get; set; }
        public string? NumberOfEmployees { get; set; }
        public string? ExpectedUsers { get; set; }
        public IFormFile? Logo { get; set; }
    }

    public class LoginDto
    {
        [Required]
        public string Email { get; set; } = string.Empty;
        [Required]
        public string Password { get; set; } = string.Empty;
        /// <summary>
        /// OtpCode may be absent, and nothing on this type makes it required.
        /// </summary>
        public string? OtpCode { get; set; }
    }

    public class ForgotPasswordDto
    {
        [Required]
        public string Email { get; set; } = string.Empty;
    }

    public class ResetPasswordDto
    {
        [Required]
        public string Email { get; set; } = string.Empty;
        [Required]
        public string OTP { get; set; } = string.Empty;
        [Required]
        public string Password { get; set; } = string.Empty;
        /// <summary>
        /// ConfirmPassword only has to be present and non-blank; no attribute here compares it with
        /// Password.
        /// </summary>
        [Required]
        public string ConfirmPassword { get; set; } = string.Empty;
    }

    /// <summary>
    /// Only Name is required; phone, country code and designation may be left null.
    /// </summary>
    public class UpdateProfileDto
    {
        [Required]
        public string Name { get; set; } = string.Empty;
        public string? Phone { get; set; }
        public string? CountryCode { get; set; }
        public string? Designation { get; set; }
    }
}
