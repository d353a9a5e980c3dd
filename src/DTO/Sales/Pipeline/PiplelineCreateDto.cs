/*
 * Request models for creating and editing a pipeline with its indexed boards and its team and user
 * access, plus pinning. The create form takes BoradList entries, while the update form takes
 * UpdateBoradList, which adds an Id. Both hold team and user ids as plain Guid lists, not as the
 * TeamList wrappers.
 */
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.Filters;
using obnora.Utils.Enums;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Schema;

namespace obnora.DTO.Sales.PipelineDto
{
    public class BoradList
    {
        [Required]
        public int index { get; set; }

        [Required]
        public string Name { get; set; }

        [Required]
        public string Color { get; set; }

        /// <summary>
        /// Kept as a string, and it is "0" when the client sends none.
        /// </summary>
        public string ExpectedTime { get; set; } = "0";

        [Required]
        public BoardType BoardType { get; set; } = BoardType.OtherType;
    }

    public class UpdateBoradList : BoradList // a board of UpdatePipelineDto: Id empty for a new board
    {
        public Guid Id { get; set; }
    }

    public class TeamList
    {
        /// <summary>
        /// TeamExists is set only here; UpdateTeamList below carries just [Required].
        /// </summary>
        [Required]
        [TeamExists]
        public Guid TeamId { get; set; }

    }

    public class UpdateTeamList
    {
        [Required]
        public Guid TeamId { get; set; }

    }

    public class PipelineCreateDto
    {
        /// <summary>
        /// DisplayName supplies the field name that framework validation messages show.
        /// </summary>
        [DisplayName("parent pipeline")]
        public Guid? ParentPipelineId { get; set; }
        [Required]
        [DisplayName("name")]
        public string? Name { get; set; }
        public List<BoradList>? Boards { get; set; }
        public List<Guid>? TeamIds { get; set; }
        public List<Guid>? UserIds { get; set; }
    }

    public class UpdatePipelineDto
    {
        [Required]
        public Guid PipelineId { get; set; }
        [Required]
        public string? Name { get; set; }
        public List<UpdateBoradList>? Boards { get; set; }
        public List<Guid>? TeamIds { get; set; }
        public List<Guid>? UserIds { get; set; }
    }
    public class pinDto
    {
        [Required(ErrorMessage = "This  field is required.")]
        public Guid PipelineId { get; set; }
        /// <summary>
        /// Defaults to false when omitted.
        /// </summary>
        public bool IsPin { get; set; } = false;
    }
}
