/*
 * Requests to add or update an e-mail signature. Adding also names the e-mail by EmailId, while
 * updating changes only the name and the signature text; both of those must be non-blank.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.EmailSignature
{
    public class AddEmailSignatureDto
    {
        [Required]
        public Guid EmailId { get; set; }
        [Required]
        public string Name { get; set; } = string.Empty;
        [Required]
        public string Signature { get; set; } = string.Empty;
    }

    public class UpdateEmailSignatureDto
    {
        [Required]
        public string Name { get; set; } = string.Empty;
        [Required]
        public string Signature { get; set; } = string.Empty;
    }
}
