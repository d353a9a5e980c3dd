/*
 * Paging, filtering, sorting and search options for listing a folder's messages, added to the
 * inherited account and provider.
 */
using obnora.Utils.Enums.Emails;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Emails
{
    public class ListMessageDto : EmailAccessTokenDto
    {
        [Required]
        public string FolderId { get; set; } = string.Empty;

        /// <summary>
        /// Top starts at 10 and Skip at 0 when a request leaves them out.
        /// </summary>
        public int Top { get; set; } = 10;

        public int Skip { get; set; }

        /// <summary>
        /// The filter defaults to Unread, while SortBy takes the enum's zero value when omitted.
        /// </summary>
        public EmailFilterByEnum FilterOn { get; set; } = EmailFilterByEnum.Unread;
        
        public EmailSortByEnum SortBy { get; set; }
        
        [Required]
        public bool IsCustom { get; set; }

        public string[] Messages { get; set; } = [];

        public string UserEmail { get; set; } = string.Empty;

        public string SearchQuery { get; set; } = string.Empty;
    }
}
