using System.ComponentModel.DataAnnotations;

namespace obnora.DTO
{
    // An invited user accepts the invitation with the token from the invite mail and chooses a password.
    public class VerifyUserDto
    {
        [Required]
        public string Token { get; set; } = string.Empty;
        [Required]
        public string Password { get; set; } = string.Empty;
    }
}
