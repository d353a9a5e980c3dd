using obnora.Utils.Enums.Analytics;

namespace obnora.DTO.Analytics.UserAnalytics;

// The body of every api/user-analytics route: a preset range (FilterBy) or StartDate..EndDate, and the user or team.
public class UserAnalyticsFilter
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public AnalyticsFilterBy? FilterBy { get; set; }
    public string? userTeamId { get; set; }
    public string? userId { get; set; }
    public string? dealsByStagePipelineId { get; set; }
    public string? dealsClosedPipelineId { get; set; }
}
