/*
 * Names the folder to delete by Id, within the inherited account and provider.
 */
using Microsoft.Build.Framework;

namespace obnora.DTO.Emails
{
    public class DeleteMailFolderDto : EmailAccessTokenDto
    {
        [Required]
        public string FolderId { get; set; }
    }
}
