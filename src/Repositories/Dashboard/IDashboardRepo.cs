/*
 * Declares the dashboard repository operations that return ResponseType results. They cover
 * dashboard data and KPI details, team and user response and resolution times, pipelines, stages,
 * revenue, email charts and analytics export.
 */
using obnora.DTO;
using obnora.DTO.Emails.Dashboard;
using obnora.DTO.Dashboard;
using obnora.DTO.Pagination;
using obnora.DTO.Reports;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.Dashboard
{
    public interface IDashboardRepo
    {
        /// <summary>
        /// userId defaults to Guid.Empty and the export flag to false, so callers may omit both;
        /// the same pair recurs on the time, revenue and priority methods below.
        /// </summary>
        Task<ResponseType> GetDashboardData(DashboardFilteringDto dto, Guid userId = default, bool isExportingReportsData = false);
        Task<ResponseType> GetKPIDetails(PaginationFilter paginationFilter, DashboardKPIDetailDto dto);
        Task<ResponseType> GetTeamAverageResponseAndResolutionTimeAsync(DashboardResolutionTimeRequest dto, Guid userId = default, bool isExportingReportData = false);
        Task<ResponseType> GetTeamUsersAsync(string teamId);
        Task<ResponseType> GetUserAverageResponseAndResolutionTimeAsync(UserDashboardResolutionTimeRequest dto, Guid userId = default, bool isExportingReportData = false);
        Task<ResponseType> GetPipelinesAndChildPipelines(string userTeamId);
        Task<ResponseType> GetStagesByPipeline(string pipelineId);
        Task<ResponseType> GetPipelineStats(DashboardFilteringDto dto);
        Task<ResponseType> GetUsersRevenue(DashboardFilteringDto dto, Guid userId = default, bool isExportingReportData = false);

        #region Not Posted API

        Task<ResponseType> GetUsersDeals(DashboardFilteringDto dto);
        #endregion

        //Emails charts
        Task<ResponseType> GetEmailKpisAsync(EmailKpiDto emailKpiDto);
        /// <summary>
        /// Takes the same optional user id and export flag as the dashboard data methods above.
        /// </summary>
        Task<ResponseType> OpenTicketByPriorityAsync(OpenTicketByPriorityDto dto, Guid userId = default, bool isExportingReportData = false);
        Task<ResponseType> GetEmailClosedKpisAsync(EmailKpiDto emailKpiDto);
        Task<ResponseType> GetEmailAnalysisKpisAsync(EmailKpiDto emailKpiDto);
        Task<ResponseType> GetEmailDDLAsync();
        Task<ResponseType> GetUsers();
        Task<ResponseType> GetTeams();
        Task<ResponseType> GetEmailNotResponedSetting();

        #region Pipeline and deals HomeAnalytics

        Task<ResponseType> GetPipelineAndDeals(DashboardFilteringDto dto, string? search, int? sort);
        Task<ResponseType> ExportAnalyticsAndReportsData(ReportsDto dto);

        #endregion
    }
}
