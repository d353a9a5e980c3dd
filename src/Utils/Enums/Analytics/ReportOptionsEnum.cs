/*
 * Selects which analytics report to build; members keep default values 0 to 3.
 */
namespace obnora.Utils.Enums.Analytics;

public enum ReportOptionsEnum
{
    PiplineStats,
    TicketsByUser,
    OpenTicketsByPriority,
    AverageHandlingTime
}
