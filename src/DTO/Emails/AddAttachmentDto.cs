/*
 * Request for adding files to a message: the inherited account and provider, the target Id, and a
 * list of files, each sent as Base64 text with a file name.
 */
using Microsoft.Build.Framework;

namespace obnora.DTO.Emails
{
    public class AddAttachmentDto : EmailAccessTokenDto
    {
        [Required]
        public string Id { get; set; } = string.Empty;

        [Required]
        public List<AttachmentFileDto> Attachments { get; set; } = [];
    }

    public class AttachmentFileDto
    {
        [Required]
        public string Base64Content { get; set; } = string.Empty;

        [Required]
        public string FileName { get; set; } = string.Empty;
    }
}
