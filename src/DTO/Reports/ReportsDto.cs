/*
 * Describes one report export: the requesting user, the output format, the chosen reports, and
 * optional pipeline, team, preset filter and date limits.
 */
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Enums.Dashboard;

namespace obnora.DTO.Reports
{
    // What POST api/dashboard/export-reports-data asks the background export for.
    public class ReportsDto
    {
        public Guid UserId { get; set; }
        public ExportOptionsEnum ExportOptions { get; set; }
        public List<ReportOptionsEnum>? ReportOptions { get; set; }
        /// <summary>
        /// PipelineIds and TeamId are strings, not Guids, so they must be parsed before they can be
        /// compared with keys.
        /// </summary>
        public List<string>? PipelineIds { get; set; }
        public string? TeamId { get; set; }
        public DashboardFilterBy? FilterBy { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
