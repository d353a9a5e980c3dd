/*
 * Identifies a mailbox to disconnect by provider kind and address; it does not inherit the
 * account-and-provider base.
 */
using obnora.Utils.Enums;
using Microsoft.Build.Framework;

namespace obnora.DTO.Emails
{
    public class DisconnectEmailDto
    {
        [Required]
        public EmailProviderType Provider { get; set; }

        [Required]
        public string EmailAddress { get; set; } = string.Empty;
    }
}
