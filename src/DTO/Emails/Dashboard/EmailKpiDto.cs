/*
 * The dates and the account id arrive as unparsed strings, beside an optional DashboardFilterBy
 * preset.
 */
using obnora.Utils.Enums.Dashboard;

namespace obnora.DTO.Emails.Dashboard
{
    // Filters of the dashboard's e-mail charts.
    public class EmailKpiDto
    {
        public string? EmailAccountKpiId { get; set; }
        public DashboardFilterBy? FilterBy { get; set; }
        public string? StartDate { get; set; }
        public string? EndDate { get; set; }
    }
}
