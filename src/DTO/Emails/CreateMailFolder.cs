/*
 * Describes a folder to create: its name, an optional parent Id and a hidden flag.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Emails
{
    public class CreateMailFolderDto : EmailAccessTokenDto
    {
        [Required]
        public string FolderName { get; set; }
        public string? ParentId { get; set; }

        /// <summary>
        /// Starts as false, so it is null only when explicitly set to null.
        /// </summary>
        public bool? IsHidden { get; set; } = false;
    }
}
