/*
 * Lists a token id with the UTC time it was added and its user. The class does not extend
 * BaseModel and stores UserId as a string.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.Models
{
    public class BlacklistedToken
    {
        [Key]
        public Guid Id { get; set; } = Guid.NewGuid();

        [Required]
        public string TokenId { get; set; } = string.Empty;

        public DateTime BlacklistDate { get; set; } = DateTime.UtcNow;

        [Required]
        public string UserId { get; set; } = string.Empty;
    }
}
