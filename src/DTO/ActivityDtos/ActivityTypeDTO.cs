
/*
 * Plain data shapes for activities: id-and-name pairs for a user or team and for an activity type,
 * a deal reference tied to its pipeline, and a task item with a checked flag.
 */
namespace obnora.DTO
{
    public class ActivityUserTeamDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
    public class ActivityTypeDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
    public class RelatedToDto
    {
        public Guid PipelineId { get; set; }
        public Guid DealId { get; set; }
        public string? DealName { get; set; }
        /// <summary>
        /// ClosingDate, Amount and Stage are text, so any formatting is done by the code that fills
        /// them.
        /// </summary>
        public String? ClosingDate { get; set; }
        public String? Amount { get; set; }
        public String? Stage { get; set; }
    }
    public class TaskDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsChecked { get; set; }
    }
}
