/*
 * Email report KPIs to filter by, with All as the zero default.
 */
namespace obnora.Utils.Enums.Emails;

public enum EmailReportKpiFilterEnum
{
    All,
    TotalEmails,
    Replied,
    NotReplied,
    Read,
    Unread,
    ClosedEmails,
    NotResponded,
    AverageResponseTime
}
