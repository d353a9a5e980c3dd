/*
 * Declares the pipeline, deal-count, first-response and resolution-time queries of the dashboard
 * repository, which DashboardRepo implements. Results come back as plain tuples, lists, single KPI
 * items or nullable values rather than ResponseType wrappers. Date limits are passed either as
 * explicit start and end dates or as a RangeType.
 */
using obnora.DTO;
using obnora.DTO.Dashboard;
using obnora.Models;
using obnora.Utils;
using static obnora.Utils.Enums.RoleEnums;

namespace obnora.Repositories.Dashboard
{
    public interface IDashboardRepo
    {
        /// <summary>
        /// Returns a tree of root pipelines with children and boards for a team or, when teamId is
        /// empty, a user; the long counts flat pipeline rows.
        /// </summary>
        Task<(List<PipelineBoardByUserOrTeamDto>? pipelines, long totalRows)> GetPipelinesByUserOrTeamIdAsync(string? teamId, string userId);
        /// <summary>
        /// Returns owned root pipelines as dynamic id-and-name objects, plus every owned pipeline
        /// with its user and team links.
        /// </summary>
        Task<(List<dynamic>? pipelinesMain, List<Pipeline>? pipelines)> GetPipelinesByUserIdAsync(Guid userId);
        /// <summary>
        /// Despite the tuple names, the implementation puts the not-breached counts first and the
        /// breached counts second; both are null when no deal is visible.
        /// </summary>
        Task<(List<DashboardKPIDetailDto>? frtResponseTime, List<DashboardKPIDetailDto>? frtResponseBreached)> GetFrtBreachedAsync(
            Guid authUserId, VisibilityLevel visibilityLevel,
            List<Guid>? userTeamIds, string userTimezone,
            RangeType rangeType);
        /// <summary>
        /// Counts breached first responses in the current and previous windows, dated by
        /// FirstResponseAt; null when no deal is visible.
        /// </summary>
        Task<DashboardKPIDetailDto?> GetFrtResponseTimeBreached(
            Guid authUserId, VisibilityLevel visibilityLevel,
            List<Guid>? userTeamIds, string userTimezone, RangeType rangeType);
        /// <summary>
        /// Returns one untracked page of breached deals, newest first, with their total; null when
        /// none exist.
        /// </summary>
        Task<(List<Deal>, int)?> GetFrtResponseTimeBreachedData(
            Guid authUserId, VisibilityLevel visibilityLevel,
            List<Guid>? userTeamIds, RangeType rangeType, PaginationFilter paginationFilter);
        /// <summary>
        /// Has the same counts as GetFrtResponseTimeBreached, dated by PassedFirstResponseAt.
        /// </summary>
        Task<DashboardKPIDetailDto?> GetFrtResponseBreached(
            Guid authUserId, VisibilityLevel visibilityLevel,
            List<Guid>? userTeamIds, string userTimezone, RangeType rangeType); 
        /// <summary>
        /// Returns a page like GetFrtResponseTimeBreachedData, but read through a tracked query.
        /// </summary>
        Task<(List<Deal>, int)?> GetFrtResponseBreachedData(
            Guid authUserId, VisibilityLevel visibilityLevel,
            List<Guid>? userTeamIds, RangeType rangeType, PaginationFilter paginationFilter);
        /// <summary>
        /// Returns paged deal counts per creation date for chosen boards of one pipeline, with the
        /// number of dates.
        /// </summary>
        Task<(List<DealsWithPipelinesDto> deals, int totalRows)> GetNumberOfDealsByPipelineAsync(
            string timezone, string pipelineId, List<string> boardIds, DateTime startDate, DateTime endDate,
            Guid authUserId, VisibilityLevel visibility, List<Guid>? userTeamIds);
        /// <summary>
        /// Returns the same counts shaped as Label and Value chart points.
        /// </summary>
        Task<(List<DashboardKpiResponseDto> deals, int totalRows)> GetNumberOfDealsByPipelineCharAsync(
            string timezone, string pipelineId, List<string> boardIds, DateTime startDate, DateTime endDate,
            Guid authUserId, VisibilityLevel visibility, List<Guid>? userTeamIds);
        /// <summary>
        /// Returns root pipelines carrying either visible children or boards, each board with its
        /// count of matching deals.
        /// </summary>
        Task<List<DashboardKpiByPipelineOrBoardResponseDto>> GetNumberOfDealsByPipelineOrBoardAsync(
            string timezone, DateTime startDate, DateTime endDate,
            Guid authUserId, VisibilityLevel visibility, List<Guid>? userTeamIds);
        Task<List<DashboardKPIDetailDto>> GetNumberOfFailedDealsPipelineBoardTimeAsync(
            Guid authUserId, VisibilityLevel visibility,
            List<Guid>? userTeamIds, string userTimezone, RangeType rangeType);
        Task<List<DashboardKPIDetailDto>> GetNumberOfPassedDealsPipelineBoardTimeAsync(
            Guid authUserId, VisibilityLevel visibility, List<Guid>? userTeamIds,
            string userTimezone, RangeType rangeType);
        Task<List<DashboardKPIDetailDto>> GetNumberOfProposedDealsPipelineBoardTimeAsync(
            Guid authUserId, VisibilityLevel visibility,
            List<Guid>? userTeamIds, string userTimezone, RangeType rangeType);
        Task<List<DashboardKPIDetailDto>> GetNumberOfOpenDealsPipelineBoardTimeAsync(
                Guid authUserId, VisibilityLevel visibility,
                List<Guid>? userTeamIds, string userTimezone, RangeType rangeType
            );
        /// <summary>
        /// Returns dynamic rows with a total; the board, pipeline, deal and date filters are
        /// nullable.
        /// </summary>
        Task<(List<dynamic>? report, int totalRows)> GetDealListAsync(
            Guid authUserId, VisibilityLevel visibility, List<Guid>? userTeamIds, string sortKey, string sortDir,
            string userTimezone, Guid? boardId, Guid? pipelineId, Guid? dealId, DateTime? startDate, DateTime? endDate);
        Task<List<UserDashboardResolutionTimeResponse>> GetUserDashboardResolutionTime(
            UserDashboardResolutionTimeRequest dto, Guid authUserId, string timezone);
        Task<(List<Pipeline> pipelines, List<Models.Team>? teams, List<User>? users)> GetRandomPipeline();
    }
}
