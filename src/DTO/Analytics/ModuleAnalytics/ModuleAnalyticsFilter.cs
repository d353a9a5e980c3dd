using obnora.Utils.Enums.Analytics;

namespace obnora.DTO.Analytics.ModuleAnalytics;

// The body of the api/module-analytics routes: a preset range (FilterBy) or StartDate..EndDate, and the pipeline or status asked for.
public class ModuleAnalyticsFilter
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public AnalyticsFilterBy? FilterBy { get; set; }
    public string? pipelineValueId { get; set; }
    public string? pipelineOverviewId { get; set; }
    public string? pipelinesConnectedWith { get; set; }
    public string? statusId { get; set; }
}
