/*
 * Get and create request shapes with identical fields: each names one item by Id and carries the
 * inherited account and provider.
 */
using Microsoft.Build.Framework;

namespace obnora.DTO.Emails
{
    public class GetMultiValuePropertyDto : EmailAccessTokenDto
    {
        [Required]
        public string Id { get; set; } = string.Empty;
    }

    public class CreateMultiValuePropertyDto : EmailAccessTokenDto
    {
        [Required]
        public string Id { get; set; } = string.Empty;
    }
}
