/*
 * Produces per-deal KPI records for dashboard charts about open, proposed, passed and failed
 * deals, plus a helper that loads all pipelines, teams and users. Each KPI method loads the
 * non-deleted deals the caller reaches through its user link or its teams, together with board and
 * pipeline. It asks TimeRange.GetTimeRange for the current and previous period starts and emits
 * one DashboardKPIDetailDto per deal. The counters on each record are 0 or 1, so a total is the
 * sum over the records. Direction is left empty, and CreatedAt is the creation time converted to
 * the user's timezone and formatted as a string.
 */
using obnora.DTO.Dashboard;
using obnora.DTO.Organization.ServiceLevelAgreement;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using Microsoft.EntityFrameworkCore;
using static obnora.Utils.Enums.RoleEnums;
using System.Linq;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo
    {
        /// <summary>
        /// Loads every pipeline, team and user without filtering, in three separate queries.
        /// </summary>
        public async Task<(List<Pipeline> pipelines, List<Models.Team>? teams, List<User>? users)> GetRandomPipeline()
        {
            var piplenes = await appDbContext.Pipelines.ToListAsync();
            var teams = await appDbContext.Teams.ToListAsync();
            var users = await appDbContext.Users.ToListAsync();

            return (piplenes, teams, users);
        }
        /// <summary>
        /// Only CurrentValue is ever set. It becomes 1 when the pipeline has rotting enabled and
        /// the deal was created on or before the current period start. The deal's age in days must
        /// also reach the threshold that GetEstimatedRotScore returns for the pipeline's countdown
        /// value and type.
        /// </summary>
        public async Task<List<DashboardKPIDetailDto>> GetNumberOfOpenDealsPipelineBoardTimeAsync(
                Guid authUserId, VisibilityLevel visibility,
                List<Guid>? userTeamIds, string userTimezone, RangeType rangeType
            )
        {
            var deals = await appDbContext.Deals
                .Include(d => d.Board)
                    .ThenInclude(b => b.Pipeline)
                .Where(d => d.DealUsers.Any(dt => dt.UserId == authUserId)
                    || d.DealTeams.Any(du => userTeamIds!.Contains(du.TeamId)))
                .Where(d => d.Deleted == false)
                .ToListAsync();

            // Only the current period start is used here, so PreviousValue stays 0.
            var (currentStartDate, _, _, _) =
                TimeRange.GetTimeRange(DateTime.Now, rangeType);

            List<DashboardKPIDetailDto> dashboardKPIDetailDtos = [];

            foreach (var deal in deals)
            {
                var dto = new DashboardKPIDetailDto
                {
                    CreatedAt = utilityService.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(),
                    PipelineId = deal.Board.Pipeline.Id,
                    PipelineName = deal.Board.Pipeline.Name ?? "Unknown",
                    CurrentValue = 0,
                    PreviousValue = 0,
                    Direction = "",
                };

                // Example: if the countdown settings give 7 days and the deal was created 10 days
                // ago, before the period start, then 10 >= 7 and the deal counts. A pipeline
                // without a rotting setting never counts.
                if (
                    (deal.Board.Pipeline.RottingSetting != null
                        && deal.Board.Pipeline.RottingSetting.Condition == true)
                        &&
                    currentStartDate >= deal.CreatedAt
                        &&
                    DateTime.Now.Subtract(deal.CreatedAt).TotalDays >= GetEstimatedRotScore(deal.Board.Pipeline.RottingSetting.CountdownValue, deal.Board.Pipeline.RottingSetting.CountdownType)!.TotalDays)
                {
                    dto.CurrentValue++;
                }

                dashboardKPIDetailDtos.Add(dto);
            }

            return dashboardKPIDetailDtos;
        }

        /// <summary>
        /// Counts deals on a board named exactly "Proposal To Execute", compared case-sensitively,
        /// that were created on or before a period start and updated on or after it.
        /// </summary>
        public async Task<List<DashboardKPIDetailDto>> GetNumberOfProposedDealsPipelineBoardTimeAsync(
            Guid authUserId, VisibilityLevel visibility,
            List<Guid>? userTeamIds, string userTimezone, RangeType rangeType
        )
        {
            var deals = await appDbContext.Deals
                .Include(d => d.Board)
                    .ThenInclude(b => b.Pipeline)
                .Where(d => d.DealUsers.Any(dt => dt.UserId == authUserId) || d.DealTeams.Any(du => userTeamIds!.Contains(du.TeamId)))
                .Where(d => d.Deleted == false)
                .ToListAsync();

            var (currentStartDate, currentEndDate, previousStartDate, previousEndDate)
                = TimeRange.GetTimeRange(DateTime.Now, rangeType);

            List<DashboardKPIDetailDto> dashboardKPIDetailDtos = [];

            foreach (var deal in deals)
            {
                var dto = new DashboardKPIDetailDto
                {
                    CreatedAt = utilityService.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(),
                    PipelineId = deal.Board.Pipeline.Id,
                    PipelineName = deal.Board.Pipeline.Name ?? "Unknown",
                    CurrentValue = 0,
                    PreviousValue = 0,
                    Direction = "",
                };

                // Example: with the current period starting on the 1st, a deal created the month
                // before and last updated on the 5th sets CurrentValue to 1. The same test against
                // the previous period start sets PreviousValue.
                if (currentStartDate >= deal.CreatedAt && deal.UpdatedAt >= currentStartDate &&
                    deal.Board.Name == "Proposal To Execute")
                    dto.CurrentValue++;

                if (previousStartDate >= deal.CreatedAt && deal.UpdatedAt >= previousStartDate &&
                    deal.Board.Name == "Proposal To Execute")
                    dto.PreviousValue++;

                dashboardKPIDetailDtos.Add(dto);
            }

            return dashboardKPIDetailDtos;
        }

        /// <summary>
        /// A null userTeamIds returns an empty list before any query runs. A deal counts as passed
        /// when its status matches a pipeline closure type name, ignoring case, and its most recent
        /// SLA record followed the resolution time.
        /// </summary>
        public async Task<List<DashboardKPIDetailDto>> GetNumberOfPassedDealsPipelineBoardTimeAsync(
            Guid authUserId, VisibilityLevel visibility, List<Guid>? userTeamIds,
            string userTimezone, RangeType rangeType
            )
        {
            if (userTeamIds == null)
                return [];

            var deals = await appDbContext.Deals
                .Include(d => d.Board)
                    .ThenInclude(b => b.Pipeline)
                .Where(d => d.DealUsers.Any(du => du.UserId == authUserId) || d.DealTeams.Any(du => userTeamIds!.Contains(du.TeamId)))
                .Where(d => d.Deleted == false)
                .ToListAsync();


            var (currentStartDate, currentEndDate, previousStartDate, previousEndDate)
                = TimeRange.GetTimeRange(DateTime.Now, rangeType);

            List<DashboardKPIDetailDto> dashboardKPIDetailDtos = [];

            foreach (var deal in deals)
            {
                var pipelineClosureTypes = deal.Board.Pipeline.ClosureTypes;

                // One query per deal fetches its newest SLA record by CreatedAt. A deal with no
                // SLA record counts in neither period.
                var sla = await appDbContext.DealSla
                    .Where(s => s.DealId == deal.Id)
                    .OrderByDescending(d => d.CreatedAt)
                    .FirstOrDefaultAsync();

                var dto = new DashboardKPIDetailDto
                {
                    CreatedAt = utilityService.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(),
                    PipelineId = deal.Board.Pipeline.Id,
                    PipelineName = deal.Board.Pipeline.Name ?? "Unknown",
                    CurrentValue = 0,
                    PreviousValue = 0,
                    Direction = "",
                };

                // A null status is compared as the empty string. Example: status "Won" matches a
                // closure type named "won", while an empty or null closure list never matches.
                if (currentStartDate >= deal.CreatedAt
                    && sla != null && sla.IsResolutionTimeFollowed == true
                    && pipelineClosureTypes != null && pipelineClosureTypes.Count != 0
                        && pipelineClosureTypes
                        .Select(ct => ct.Name.ToLowerInvariant())
                        .Contains((deal.Status ?? "").ToLowerInvariant()))
                    dto.CurrentValue++;

                if (previousStartDate >= deal.CreatedAt
                    && sla != null && sla.IsResolutionTimeFollowed == true
                    && pipelineClosureTypes != null && pipelineClosureTypes.Count != 0
                        && pipelineClosureTypes
                        .Select(ct => ct.Name.ToLowerInvariant())
                        .Contains((deal.Status ?? "").ToLowerInvariant()))
                    dto.PreviousValue++;

                dashboardKPIDetailDtos.Add(dto);
            }

            return dashboardKPIDetailDtos;
        }

        /// <summary>
        /// Mirrors the passed count but requires the SLA flag to be false, so a deal falls into at
        /// most one of the passed and failed counts for a period.
        /// </summary>
        public async Task<List<DashboardKPIDetailDto>> GetNumberOfFailedDealsPipelineBoardTimeAsync(
            Guid authUserId, VisibilityLevel visibility,
            List<Guid>? userTeamIds, string userTimezone, RangeType rangeType)
        {
            if (userTeamIds == null)
                return [];

            var deals = await appDbContext.Deals
                .Include(d => d.Board)
                    .ThenInclude(b => b.Pipeline)
                .Where(d => d.DealUsers.Any(du => du.UserId == authUserId) || d.DealTeams.Any(du => userTeamIds!.Contains(du.TeamId)))
                .Where(d => d.Deleted == false)
                .ToListAsync();

            var (currentStartDate, currentEndDate, previousStartDate, previousEndDate)
                = TimeRange.GetTimeRange(DateTime.Now, rangeType);

            List<DashboardKPIDetailDto> dashboardKPIDetailDtos = [];

            foreach (var deal in deals)
            {
                var pipelineClosureTypes = deal.Board.Pipeline.ClosureTypes;

                // Only the newest SLA record decides, so an earlier missed SLA does not count once
                // a newer record is present.
                var sla = await appDbContext.DealSla
                    .Where(s => s.DealId == deal.Id)
                    .OrderByDescending(d => d.CreatedAt)
                    .FirstOrDefaultAsync();

                var dto = new DashboardKPIDetailDto
                {
                    CreatedAt = utilityService.ConvertToLocalTime(deal.CreatedAt, userTimezone).ToString(),
                    PipelineId = deal.Board.Pipeline.Id,
                    PipelineName = deal.Board.Pipeline.Name ?? "Unknown",
                    CurrentValue = 0,
                    PreviousValue = 0,
                    Direction = "",
                };

                if (currentStartDate >= deal.CreatedAt
                    && sla != null && sla.IsResolutionTimeFollowed == false
                    && pipelineClosureTypes != null && pipelineClosureTypes.Count != 0
                        && pipelineClosureTypes
                        .Select(ct => ct.Name.ToLowerInvariant())
                        .Contains((deal.Status ?? "").ToLowerInvariant()))
                    dto.CurrentValue++;

                // The previous period uses the same test against its own start, and both checks
                // can pass for the same deal.
                if (previousStartDate >= deal.CreatedAt
                    && sla != null && sla.IsResolutionTimeFollowed == false
                    && pipelineClosureTypes != null && pipelineClosureTypes.Count != 0
                        && pipelineClosureTypes
                        .Select(ct => ct.Name.ToLowerInvariant())
                        .Contains((deal.Status ?? "").ToLowerInvariant()))
                    dto.PreviousValue++;

                // A record is added for every loaded deal, even when both counters are 0.
                dashboardKPIDetailDtos.Add(dto);
            }

            return dashboardKPIDetailDtos;
        }
    }
}
