/*
 * Base for the mailbox requests, naming the linked account and its provider kind.
 */
using obnora.Utils.Enums;
using Microsoft.Build.Framework;

namespace obnora.DTO.Emails
{
    public class EmailAccessTokenDto
    {
        [Required]
        public Guid AccountId { get; set; }

        [Required]
        public EmailProviderType Provider { get; set; }
    }
}
