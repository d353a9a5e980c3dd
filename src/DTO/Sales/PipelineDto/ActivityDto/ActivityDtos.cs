/*
 * Request bodies to create and update activities and to attach notes, checklist tasks and files to
 * them. Read models cover one activity, a list row, open/closed/overdue counts and the closed
 * list. ActivitiesStatusDto, in the second namespace, is a fuller view with related record,
 * assignees and status. Request ids are strings (dealId, ActivityId, userIds) while read models
 * use Guid, so request ids need parsing before use.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Sales.PipelineDto.ActivityDto
{
    public class CreateActivityDto
    {
        [Required]
        public string name { get; set; } = string.Empty;
        /// <summary>
        /// Not nullable and not [Required], so an omitted date arrives as DateTime.MinValue.
        /// </summary>
        public DateTime date { get; set; }
        public string? dealId { get; set; }
        public string? description { get; set; }
        /// <summary>
        /// The due time is text kept apart from date; its format is not fixed here.
        /// </summary>
        public string? dueTime { get; set; }
        /// <summary>
        /// Null and an empty list are both possible and are distinct values for a reader to handle.
        /// </summary>
        public List<string>? userIds { get; set; }
    }

    public class ActivityUpdateDto
    {
        [Required]
        public string name { get; set; } = string.Empty;
        public DateTime date { get; set; }
        public string? DealId { get; set; }
        public string? description { get; set; }
        public string? dueTime { get; set; }
        public List<string>? userIds { get; set; }
    }

    public class AddActivityNoteDto
    {
        [Required]
        public string ActivityId { get; set; } = string.Empty;
        /// <summary>
        /// Not [Required], so an empty note passes validation.
        /// </summary>
        public string Note { get; set; } = string.Empty;
    }

    public class UpdateActivityNoteDto
    {
        public string Note { get; set; } = string.Empty;
    }

    public class CreateActivityTaskDto
    {
        [Required]
        public string ActivityId { get; set; } = string.Empty;
        [Required]
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to false, so a new task is unchecked unless the request says otherwise.
        /// </summary>
        public bool IsChecked { get; set; }
    }

    public class AddActivityAttachmentDto
    {
        [Required]
        public string ActivityId { get; set; } = string.Empty;
        public string? Description { get; set; }
        [Required]
        public IFormFile File { get; set; } = null!;
    }

    public class GetActivityDto
    {
        public Guid Id { get; set; }
        public Guid DealId { get; set; }
        public string? UserName { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// Declared as object, so the shape written out is whatever value the filler stores.
        /// </summary>
        public object? AssignedTo { get; set; }
        public object? ActivityStatus { get; set; }
        public DateTime Date { get; set; }
        public string? DueTime { get; set; }
        public string? Description { get; set; }
    }

    public class ActivityListItemDto
    {
        public Guid ActivityId { get; set; }
        public string? ActivityName { get; set; }
        public string? DueDate { get; set; }
        public string? DueTime { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// Reuses StatusDto, so a row carries the status id, name, color and type.
        /// </summary>
        public StatusDto? Status { get; set; }
    }

    public class ActivityStatisticsDto
    {
        /// <summary>
        /// Each count has its own setter; nothing ties OpenCount plus ClosedCount to TotalCount or
        /// to OpenActivities.Count.
        /// </summary>
        public int OverdueCount { get; set; }
        public int NotOverdueCount { get; set; }
        public int TotalCount { get; set; }
        public int OpenCount { get; set; }
        public int ClosedCount { get; set; }
        public List<ActivityListItemDto> OpenActivities { get; set; } = new();
    }

    public class ClosedActivitiesResponseDto
    {
        public int ClosedCount { get; set; }
        /// <summary>
        /// Nullable, unlike OpenActivities, which starts as an empty list.
        /// </summary>
        public List<ActivityListItemDto>? ClosedActivities { get; set; }
    }
}

namespace obnora.DTO
{
    public class ActivitiesStatusDto
    {
        public Guid Id { get; set; }
        public string? UserName { get; set; }
        public string? Name { get; set; }
        public string? DueTime { get; set; }
        public string? Description { get; set; }
        public RelatedToDto? RelatedTo { get; set; }
        /// <summary>
        /// ClosingDate, CreatedAt and UpdatedAt are text, so they are formatted before being set.
        /// </summary>
        public string? ClosingDate { get; set; }
        public string? ActivityDescription { get; set; }
        public string? CreatedAt { get; set; }
        public string? UpdatedAt { get; set; }
        public List<ActivityUserTeamDto>? AssignedTo { get; set; }
        public StatusDto? Status { get; set; }
        public string? CreatedBy { get; set; }
    }
}
