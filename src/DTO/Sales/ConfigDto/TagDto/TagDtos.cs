/*
 * A tag name for creating a tag, and an id plus name for renaming one.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Sales.ConfigDto.TagDto
{
    public class TagDto
    {
        /// <summary>
        /// Empty text fails [Required], despite the empty default.
        /// </summary>
        [Required]
        public string Name { get; set; } = string.Empty;
    }

    public class UpdateTagDto
    {
        public Guid Id { get; set; }
        [Required]
        public string Name { get; set; } = string.Empty;
    }
}
