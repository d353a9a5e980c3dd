/*
 * A paired get and create request with the same fields: one item Id plus the inherited account and
 * provider.
 */
using Microsoft.Build.Framework;

namespace obnora.DTO.Emails
{
    public class GetOpenExtensionDto : EmailAccessTokenDto
    {
        [Required]
        public string Id { get; set; } = string.Empty;
    }

    public class CreateOpenExtensionDto : EmailAccessTokenDto
    {
        [Required]
        public string Id { get; set; } = string.Empty;
    }
}
