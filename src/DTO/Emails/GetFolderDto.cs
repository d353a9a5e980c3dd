/*
 * Identifies one folder by Id, within the inherited account and provider.
 */
using Microsoft.Build.Framework;

namespace obnora.DTO.Emails
{
    public class GetFolderDto : EmailAccessTokenDto
    {
        [Required]
        public string Id { get; set; } = string.Empty;
    }
}
