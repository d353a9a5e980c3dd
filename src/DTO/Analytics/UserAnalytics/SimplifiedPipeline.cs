namespace obnora.DTO.Analytics.UserAnalytics;

// A pipeline with its boards and the count of the user's or team's deals in each (api/user-analytics/deals-by-stages).
public class SimplifiedPipeline
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public int Count { get; set; }
}

public class SimplifiedBoard
{
    public Guid Id { get; set; }
    public string? Stage { get; set; }
    public int Order { get; set; }
    public int Count { get; set; }
}

public class SimplifiedPipelineResponse
{
    public SimplifiedPipeline Pipeline { get; set; } = new();
    public List<SimplifiedBoard> Boards { get; set; } = new();
    public List<SimplifiedPipelineResponse> Children { get; set; } = new();
}
