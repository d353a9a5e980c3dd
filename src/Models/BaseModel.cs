/*
 * Gives most models a Guid key plus UTC creation and update times. All three are assigned when the
 * object is constructed.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace obnora.Models
{
    public class BaseModel
    {
        [Key]
        public Guid Id { get; set; } = Guid.NewGuid();
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// These properties are not stored in the database, and nothing in the models fills these
        /// formatted strings.
        /// </summary>
        [NotMapped]
        public string? FormattedCreatedAt { get; set; }
        [NotMapped]
        public string? FormattedUpdatedAt { get; set; }
    }
}
