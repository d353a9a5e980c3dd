/*
 * Result shapes of pipeline module analytics: per-pipeline counts of stages, deals and activities,
 * deal rows whose amount may be null, activity names, and name-count pairs.
 */
namespace obnora.DTO.Analytics.ModuleAnalytics.Pipeline;

public class PipelineOverviewDto
{
    public string? PipelineName { get; set; }
    public int Stages { get; set; }
    public int Deals { get; set; }
    public int Activities { get; set; }
}

public class PipelineDealDto
{
    public string? DealName { get; set; }
    public double? Amount { get; set; }
}

public class ActivityDto
{
    public string? ActivityName { get; set; }
}

public class PipelinesConnectedWithUsersTeamsDto
{
    public string? Name { get; set; }
    public int Count { get; set; }
}
