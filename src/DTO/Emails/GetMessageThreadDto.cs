/*
 * Names a message by Id together with its conversation Id, plus the inherited account and
 * provider.
 */
using Microsoft.Build.Framework;

namespace obnora.DTO.Emails
{
    public class GetMessageThreadDto : EmailAccessTokenDto
    {
        [Required]
        public string Id { get; set; } = string.Empty;

        [Required]
        public string ConversationId { get; set; } = string.Empty;
    }
}
