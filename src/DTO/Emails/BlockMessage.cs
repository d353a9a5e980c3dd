/*
 * Names the messages to block by their Ids, alongside the inherited account and provider.
 */
using Microsoft.Build.Framework;

namespace obnora.DTO.Emails
{
    public class BlockMessageDto : EmailAccessTokenDto
    {
        [Required]
        public List<string> Ids { get; set; }
    }
}
