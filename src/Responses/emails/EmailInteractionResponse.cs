namespace obnora.Responses.emails;

// The counts that EmailAnalyticReportWorker gathers for one mailbox's interactions.
public class EmailInteractionResponse
{
    public string? SentEmailCount { get; set; }
    public string? ReceivedEmailCount { get; set; }
    public string? EmailResponseTime { get; set; }
}
