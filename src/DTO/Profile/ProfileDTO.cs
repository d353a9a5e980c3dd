/*
 * Request bodies for profile changes: a new email, a password, an OTP, and an OTP paired with an
 * email. Each property carries [Required] from DataAnnotations, checked when model validation
 * runs.
 */
using System.ComponentModel.DataAnnotations; // was Microsoft.Build.Framework, whose assembly does not load at run time

namespace obnora.DTO
{
    public class ProfileEmailUpdateDto
    {
        [Required]
        public string Email { get; set; }
    }

    public class ProfileEmailPasswordUpdateDto
    {
        [Required]
        public string Password { get; set; }
    }

    public class ProfileEmailOtpUpdateDto
    {
        [Required]
        public string Otp { get; set; }
    }
    public class ProfileUpdateDto
    {
        [Required]
        public string Otp { get; set; }
        [Required]
        public string Email { get; set; }
    }
}
