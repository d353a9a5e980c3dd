/*
 * Applies one Graph importance level to a list of messages named by Id.
 */
using Microsoft.Build.Framework;
using Microsoft.Graph.Models;

namespace obnora.DTO.Emails
{
    public class MarkAsImportantDto : EmailAccessTokenDto
    {
        [Required]
        public List<string> MessageIds { get; set; }

        [Required]
        public Importance Importance { get; set; }
    }
}
