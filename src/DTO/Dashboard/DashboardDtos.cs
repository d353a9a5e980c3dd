/*
 * Request filters and chart answers for the dashboard. Several requests pair an optional
 * DashboardFilterBy preset with an optional StartDate..EndDate range, and some also add a list of
 * pipeline ids. The answers are flat shapes: category and count arrays, ticket counts per state,
 * per-stage and per-pipeline statistics, and revenue per date.
 */
using obnora.Utils.Enums.Dashboard;

namespace obnora.DTO.Dashboard
{
    // Requests and answers of api/dashboard, with the members that DashboardRepo reads and writes.
    public class DashboardFilteringDto
    {
        public DashboardFilterBy? FilterBy { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public List<string>? PipelineIds { get; set; }
        public string? PipelineId { get; set; }
        public string? BoardId { get; set; }
        public string? RevenueUserTeamId { get; set; }
        public string? DealsUserTeamId { get; set; }
    }

    public class DashboardKPIDetailDto
    {
        public DashboardKPI KPI { get; set; }
        /// <summary>
        /// In the KPI detail request the period preset is FilterByDuration, because FilterBy here
        /// holds a DashboardKPIDetailFilterBy instead.
        /// </summary>
        public DashboardFilterBy? FilterByDuration { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public List<string>? PipelineIds { get; set; }
        public DashboardKPIDetailFilterBy? FilterBy { get; set; }
        public string? SearchTerm { get; set; }
    }

    public class DashboardResolutionTimeRequest
    {
        public string TeamId { get; set; } = string.Empty;
        public DashboardFilterBy? FilterBy { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }

    /// <summary>
    /// Adds an optional UserId to the team id, preset and range fields it inherits from the team
    /// request.
    /// </summary>
    public class UserDashboardResolutionTimeRequest : DashboardResolutionTimeRequest
    {
        public Guid? UserId { get; set; }
    }

    public class PipelineChildrenDto
    {
        public string UserTeamId { get; set; } = string.Empty;
    }

    public class OpenTicketByPriorityDto
    {
        public string? UserId { get; set; }
        public List<string>? PipelineIds { get; set; }
        public DashboardFilterBy? FilterBy { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }

    public class TicketMetric
    {
        public string Name { get; set; } = string.Empty;
        public int Count { get; set; }
    }

    public class OpenTicketsByPriorityResponse
    {
        /// <summary>
        /// Both arrays default to empty, so an answer with no data still serializes as two empty
        /// arrays rather than null.
        /// </summary>
        public string[] Categories { get; set; } = [];
        public int[] Counts { get; set; } = [];
    }

    public class TeamAverageResolutionResponse
    {
        public string? AverageResponseTime { get; set; }
        public string? AverageResolutionTime { get; set; }
    }

    public class UserRevenueResponse
    {
        /// <summary>
        /// Xaxis and Data are nullable lists. TotalAmount is a string, so any formatting of the
        /// total is done before it is set.
        /// </summary>
        public List<string>? Xaxis { get; set; }
        public List<double>? Data { get; set; }
        public string? TotalAmount { get; set; }
        public double ProgressPercentage { get; set; }
    }

    public class DealsByUserResponseDto
    {
        public Guid UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public int Open { get; set; }
        public int Closed { get; set; }
        public int InProgress { get; set; }
        public int OnHold { get; set; }
        public int Escalated { get; set; }
        /// <summary>
        /// TotalTickets is its own field and is not computed here from the five state counts.
        /// </summary>
        public int TotalTickets { get; set; }
    }

    public class DashboardTeamUserResponse
    {
        public Guid UserId { get; set; }
        public string? Name { get; set; }
        public string? Email { get; set; }
        public string? Designation { get; set; }
    }

    /// <summary>
    /// Has no members, so it serializes as an empty object.
    /// </summary>
    public class PipelineStatsResponse { }

    public class SingleStageStatsDto
    {
        public string StageName { get; set; } = string.Empty;
        public int DealsCount { get; set; }
        /// <summary>
        /// The dates are strings, formatted before they are set, and UpdatedDate may be null. Deals
        /// defaults to an empty list.
        /// </summary>
        public string CreatedDate { get; set; } = string.Empty;
        public string? UpdatedDate { get; set; }
        public List<DealStatsDto> Deals { get; set; } = [];
    }

    public class DealStatsDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
    }

    public class PipelineStatsDto
    {
        /// <summary>
        /// TotalStages is set separately from Stages; nothing on this type keeps it equal to
        /// Stages.Count.
        /// </summary>
        public int TotalStages { get; set; }
        public string CreatedDate { get; set; } = string.Empty;
        public string? UpdatedDate { get; set; }
        public List<StageStatsDto> Stages { get; set; } = [];
    }

    public class StageStatsDto
    {
        public string? StageName { get; set; }
        public int DealsCount { get; set; }
        /// <summary>
        /// Unlike the string dates of the enclosing stats, CreatedAt here is a DateTime and is left
        /// to the serializer to format.
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }

    public class RevenueResponseDto
    {
        /// <summary>
        /// One point of the revenue series: Date is a preformatted label and TotalAmount is the
        /// amount for that label.
        /// </summary>
        public string Date { get; set; } = string.Empty;
        public double TotalAmount { get; set; }
    }
}
