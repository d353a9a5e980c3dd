/*
 * Identifies a mailbox by provider and address and supplies an access token string; it does not
 * inherit the account base.
 */
using obnora.Utils.Enums;
using Microsoft.Build.Framework;

namespace obnora.DTO.Emails
{
    public class ReconnectEmailDto
    {
        [Required]
        public EmailProviderType Provider { get; set; }

        [Required]
        public string EmailAddress { get; set; } = string.Empty;

        [Required]
        public string AccessToken { get; set; } = string.Empty;
    }
}
