/*
 * Names a folder by Id, alongside the inherited account and provider.
 */
using Microsoft.Build.Framework;

namespace obnora.DTO.Emails
{
    public class GetMessageDeltaDto : EmailAccessTokenDto
    {
        [Required]
        public string FolderId { get; set; } = string.Empty;
    }
}
