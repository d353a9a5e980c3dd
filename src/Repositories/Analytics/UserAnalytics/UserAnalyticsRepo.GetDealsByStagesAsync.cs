/*
 * Builds per-stage deal counts for one pipeline. It reads the caller's timezone and user from the
 * JWT and resolves the parent account. It then works out a UTC date window from either a preset
 * filter or explicit start and end dates. It loads the pipeline with its boards, deals and team
 * links, and counts the deals on each board that are linked to the requested team and created
 * inside the window. Stages are sorted by count, highest first, and returned as two parallel
 * lists.
 */
using obnora.DTO.Analytics.Module.Deal;
using obnora.DTO.Analytics.UserAnalytics;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.ResponseTypes;
using obnora.Utils.Helper;
using Microsoft.AspNetCore.DataProtection.KeyManagement.Internal;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Microsoft.EntityFrameworkCore.Migrations;

namespace obnora.Repositories.Analytics.UserAnalytics
{
    public partial class UserAnalyticsRepo : IUserAnalyticsRepo
    {
        #region GET DEALS BY STAGES
        public async Task<ResponseType> GetDealsByStagesAsync(UserAnalyticsFilter dto)
        {
            try
            {
                var timezone = _jwtToken.ExtractTimezone();
                var userId = _jwtToken.ExtractUserId();
                var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(userId);
                // If neither FilterBy nor both explicit dates are given, both bounds stay at
                // MinValue, so only deals created at exactly that instant would count.
                DateTime startDate = DateTime.MinValue, endDate = DateTime.MinValue;

                if (dto.FilterBy != null)
                {
                    (startDate, endDate, _, _) = _sharedRepo.GetFilteredDates(dto.FilterBy);
                    startDate = _timezoneHelper.ConvertToUtc(startDate, timezone);
                    endDate = _timezoneHelper.ConvertToUtc(endDate, timezone);
                }

                // This runs after the preset block, so explicit dates overwrite a preset window
                // when both are supplied.
                if (dto.StartDate != null && dto.EndDate != null)
                {
                    // Keeps only the calendar day, so the window starts at local midnight before
                    // conversion to UTC.
                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
                    // Moves to the last tick of the end day, for example 00:00 becomes
                    // 23:59:59.9999999 of the same day, so the whole end day is included.
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                    startDate = _timezoneHelper.ConvertToUtc(startDate, timezone);
                    endDate = _timezoneHelper.ConvertToUtc(endDate, timezone);
                }

                #region Without visibility check - only TeamId
                // Only the team path is served. Without a team id the request gets a 400.
                if (!string.IsNullOrEmpty(dto.userTeamId))
                {
                    // The pipeline must belong to the parent account. A pipeline id or team id
                    // that is not a valid Guid makes Guid.Parse throw, which the catch below turns
                    // into a 500.
                    var data = await _dbContext.Pipelines
                     .Where(p => p.Id == Guid.Parse(dto.dealsByStagePipelineId) && p.UserId == parentId)
                         .AsNoTracking()
                         .Include(p => p.Boards)
                             .ThenInclude(b => b.Deals)
                                 .ThenInclude(b => b.DealUsers)
                         .Include(p => p.Boards)
                             .ThenInclude(b => b.Deals)
                                 .ThenInclude(b => b.DealTeams)
                         .FirstOrDefaultAsync();

                    if (data == null)
                    {
                        return new ResponseType()
                        {
                            StatusCode = 404,
                            Message = "No data found"
                        };
                    }

                    var boards = data.Boards.ToList();
                    List<DealStagesDto> filteredData = new();

                    foreach (var board in boards)
                    {
                        // Counting runs in memory on the loaded deals, with both date bounds
                        // inclusive.
                        int count = board.Deals.Where(d => d.DealTeams.Any(du => du.TeamId == Guid.Parse(dto.userTeamId)) && d.CreatedAt >= startDate && d.CreatedAt <= endDate).Count();
                        // Boards with no matching deals still appear, with a count of 0.
                        DealStagesDto dealStages = new()
                        {
                            StageName = board.Name,
                            DealsCount = count > 0 ? count : 0
                        };
                        filteredData.Add(dealStages);
                    }

                    // OrderByDescending is stable, so boards with equal counts keep their loaded
                    // order.
                    var filteredData2 = filteredData.OrderByDescending((x) => x.DealsCount).ToList();
                    // Index i in stages always pairs with index i in deals, because both come from
                    // the same sorted list.
                    var stages = filteredData2.Select(x => x.StageName).ToList();
                    var deals = filteredData2.Select(x => x.DealsCount).ToList();

                    return new ResponseType()
                    {
                        StatusCode = 200,
                        Message = "Deals by stages fetched successfully",
                        Data = new
                        {
                            stages,
                            deals
                        }
                    };

                }
                else
                {
                    return new ResponseType()
                    {
                        StatusCode = 400,
                        Message = "Either user or team must be selected."
                    };
                }
                
                #endregion              
            }
            catch (Exception ex)
            {
                // Uses the inner exception's message when there is one, otherwise the outer
                // exception's message.
                return new ResponseType()
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }
        #endregion
    }
}
