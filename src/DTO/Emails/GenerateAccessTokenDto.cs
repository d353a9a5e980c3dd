/*
 * Pairs a provider kind with an authorization code string; unlike most requests here, it carries
 * no account Id.
 */
using obnora.Utils.Enums;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Emails
{
    public class GenerateAccessTokenDto
    { 
        [Required]
        public EmailProviderType Provider { get; set; }

        [Required]
        public string AuthorizationCode { get; set; } = string.Empty;
    }
}
