/*
 * Builds the pipeline-with-deal-count analytics for the signed-in user. GetPipelinesWithDealsCount
 * turns the filter into a date range and calls PipelineWithDealCounts. It returns the result, or
 * the error message, as a ResponseType. PipelineWithDealCounts reads the user id and timezone from
 * the token and resolves the parent id and visibility level. It then converts the range to UTC and
 * loads top-level pipelines through GetPipelineDeals. Finally it narrows them by visibility before
 * handing them to ProcessDealPipelineData.
 */
using System.Linq.Expressions;
using obnora.Configurations;
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.DTO.Analytics.ModuleAnalytics.Pipeline;
using obnora.Models;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Enums.RoleEnums;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Analytics.ModuleAnalytics
{
    public partial class PipelineAnalyticsRepo : IPipelineAnalyticsRepo
    {
        private readonly DatabaseContext _dbContext;
        private readonly IJwtToken _jwtToken;
        private readonly ITimezoneHelper _timezoneHelper;
        private readonly IAnalyticsSharedRepo _analyticsSharedRepo;
        // The pieces of this class name the same services under other names.
        private DatabaseContext _context => _dbContext;

        public PipelineAnalyticsRepo(
            DatabaseContext _dbContext,
            IJwtToken _jwtToken,
            ITimezoneHelper _timezoneHelper,
            IAnalyticsSharedRepo _analyticsSharedRepo
        )
        {
            this._dbContext = _dbContext;
            this._jwtToken = _jwtToken;
            this._timezoneHelper = _timezoneHelper;
            this._analyticsSharedRepo = _analyticsSharedRepo;
        }

        public async Task<ResponseType> GetPipelinesWithDealsCount(ModuleAnalyticsFilter dto)
        {
            try
            {
                // When the filter has neither a preset nor both explicit dates, both bounds stay
                // at DateTime.MinValue and are passed on unchanged.
                DateTime startDate = DateTime.MinValue;
                DateTime endDate = DateTime.MinValue;

                // Apply filter by date
                if (dto.FilterBy.HasValue)
                {
                    // Explicit start and end dates, checked next, take precedence over this preset
                    // range when both are supplied.
                    var filteredDates = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                    startDate = filteredDates.Item1;
                    endDate = filteredDates.Item2;
                }

                // Apply filter by start and end date
                if (dto.StartDate.HasValue && dto.EndDate.HasValue)
                {

                    // Set start time as the start date at midnight
                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);

                    // Set end time as the end date at 23:59:59.99 to ensure the whole day is included
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                }

                // These bounds are still in the user's local time; PipelineWithDealCounts converts
                // them to UTC.
                List<PipelineWithDealCountDto> pipelineDealCounts = await PipelineWithDealCounts(startDate, endDate);
                return new ResponseType { StatusCode = 200, Message = "Data fetched successfully.", Data = pipelineDealCounts };
            }
            catch (Exception ex)
            {
                // Prefers the inner exception's message, which is often the more specific one for
                // database errors.
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        private async Task<List<PipelineWithDealCountDto>> PipelineWithDealCounts(DateTime startDate, DateTime endDate)
        {
            // Get information for authentication
            string userTimezone = _jwtToken.ExtractTimezone();
            Guid authUserId = _jwtToken.ExtractUserId();

            // Extract parent ID
            ExtractParentId extractParentId = new(_dbContext);
            // The parent id scopes the query: GetPipelineDeals keeps only pipelines whose UserId
            // equals it.
            Guid parentId = await extractParentId.GetParentIdAsync(authUserId);

            // Get the privilege for Module Based Report.
            VisibilityLevel visibility = await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "Module Based Analytics");

            // Update the time range as per the user timezone
            startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
            // Taking .Date first means an end already set to the day's last tick lands back on
            // that same day's last tick. The timezone shift therefore cannot push the range into
            // the next day before conversion.
            endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

            // Fetch pipelines with deals
            IQueryable<Pipeline> query = GetPipelineDeals(parentId);

            // Everything is materialized here, so the visibility filtering below runs in memory
            // over the included navigation collections.
            List<Pipeline> pipelines = await query.ToListAsync();

            // Remains null unless the visibility is Team.
            List<Guid>? userTeamIds = null;

            switch (visibility)
            {
                case VisibilityLevel.All:
                    // All keeps every pipeline and falls through to the final call with no team or
                    // user restriction.
                    pipelines = [.. pipelines];
                    break;

                case VisibilityLevel.Team:
                    // Get team IDs for the logged in user.
                    List<Guid> userTeams = await _dbContext.UserTeams
                        .Where(ut => ut.UserId == authUserId)
                        .Select(ut => ut.TeamId)
                        .ToListAsync();

                    userTeamIds = userTeams;

                    // Keeps a pipeline if it, or any of its children, is assigned to one of the
                    // user's teams or directly to the user.
                    pipelines = [.. pipelines
                        .Where(p =>
                            p.PipelineTeams.Any(pt => userTeamIds.Contains(pt.TeamId)) ||
                            p.PipelineUsers.Any(pu => pu.UserId == authUserId) ||
                            p.Children.Any(child =>
                                child.PipelineTeams.Any(pt => userTeamIds.Contains(pt.TeamId)) || child.PipelineUsers.Any(pu => pu.UserId == authUserId)
                            )
                        )];

                    return ProcessDealPipelineData(pipelines, startDate, endDate, userTeamIds, authUserId);

                case VisibilityLevel.Self:
                    // Self ignores teams and keeps only pipelines where the user is directly
                    // assigned on the pipeline or a child.
                    pipelines = [.. pipelines
                        .Where(p =>
                            p.PipelineUsers.Any(pu => pu.UserId == authUserId) ||
                            p.Children.Any(child => child.PipelineUsers.Any(pu => pu.UserId == authUserId))
                        )];


                    return ProcessDealPipelineData(pipelines, startDate, endDate, null, authUserId);
            }

            // Reached for All and for any visibility value the switch does not handle; both ids
            // are null.
            return ProcessDealPipelineData(pipelines, startDate, endDate, null, null);
        }

        private IQueryable<Pipeline> GetPipelineDeals(Guid parentId)
        {
            // Loads only top-level pipelines with one level of children, each with boards, deals,
            // deal users and deal teams. AsSplitQuery issues separate SQL queries per include
            // chain instead of one large join. AsNoTracking suits this read-only use.
            return _dbContext.Pipelines
                .AsNoTracking()
                .Include(pt => pt.PipelineTeams)
                .Include(pu => pu.PipelineUsers)
                .Include(b => b.Boards).ThenInclude(d => d.Deals).ThenInclude(d => d.DealUsers)
                .Include(b => b.Boards).ThenInclude(d => d.Deals).ThenInclude(d => d.DealTeams)
                .Include(pt => pt.Children).ThenInclude(pt => pt.Boards).ThenInclude(pt => pt.Deals).ThenInclude(pt => pt.DealUsers)
                .Include(p => p.Children).ThenInclude(c => c.Boards).ThenInclude(b => b.Deals).ThenInclude(d => d.DealTeams)
                .Include(p => p.Children).ThenInclude(p => p.PipelineTeams)
                .Include(p => p.Children).ThenInclude(p => p.PipelineUsers)
                .AsSplitQuery()
                .Where(p => p.ParentId == null && p.UserId == parentId);
        }
    }
}
