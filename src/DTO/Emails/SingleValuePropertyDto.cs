/*
 * Get and create requests shaped alike, each naming a single item by Id on top of the inherited
 * account and provider.
 */
using Microsoft.Build.Framework;

namespace obnora.DTO.Emails
{
    public class GetSingleValuePropertyDto : EmailAccessTokenDto
    {
        [Required]
        public string Id { get; set; } = string.Empty;
    }

    public class CreateSingleValuePropertyDto : EmailAccessTokenDto
    {
        [Required]
        public string Id { get; set; } = string.Empty;
    }
}
