/*
 * Two request shapes that each name a message by Id, both carrying the inherited account and
 * provider.
 */
using Microsoft.Build.Framework;

namespace obnora.DTO.Emails
{
    public class ForwardMessageDto : EmailAccessTokenDto
    {
        [Required]
        public string Id { get; set; } = string.Empty;
    }

    public class CreateForwardMessageDto : EmailAccessTokenDto
    {              
        [Required]
        public string Id { get; set; } = string.Empty;        
    }
}
