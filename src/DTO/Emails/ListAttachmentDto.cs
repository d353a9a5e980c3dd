/*
 * Names one message by Id, alongside the inherited account and provider.
 */
using Microsoft.Build.Framework;

namespace obnora.DTO.Emails
{
    public class ListAttachmentDto : EmailAccessTokenDto
    {
        [Required]
        public string Id { get; set; } = string.Empty;
    }
}
