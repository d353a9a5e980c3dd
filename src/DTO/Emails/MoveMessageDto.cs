/*
 * Names messages to move into one destination folder, plus the account and provider.
 */
using Microsoft.Build.Framework;

namespace obnora.DTO.Emails
{
    public class MoveMessageDto : EmailAccessTokenDto
    {
        [Required]
        public List<string> MessageIds { get; set; }

        [Required]
        public string DestinationFolderId { get; set; } = string.Empty;
    }
}
