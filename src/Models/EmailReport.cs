/*
 * One account's row of a requested e-mail report. Every count and the average response time are
 * stored as text, so they must be parsed before any arithmetic.
 */
namespace obnora.Models;

public class EmailReport : BaseModel
{
    public Guid RequestedReportId { get; set; }
    public string? AccountEmail { get; set; }
    public string? TotalEmailCount { get; set; }
    public string? RepliedCount { get; set; }
    public string? NotRepliedCount { get; set; }
    public string? ReadCount { get; set; }
    public string? UnreadCount { get; set; }
    public string? ClosedCount { get; set; }
    public string? OpenedCount { get; set; }
    public string? RespondedCount { get; set; }
    public string? NotRespondedCount { get; set; }
    public string? AvgResponseTime { get; set; }
}
