/*
 * Builds per-pipeline statistics of deals that moved between boards, for a given user or team
 * within a date window. The caller's id and time zone come from the JWT, and the date window is
 * built and converted to UTC like the other analytics queries. The database query loads candidate
 * pipelines together with their boards, deals, deal links and source boards. In memory, each
 * pipeline's deals are filtered again and grouped by source and destination board name. The
 * response carries three lists that are aligned by index: the movement details, the pipeline names
 * and the total moves per pipeline.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using obnora.DTO.Analytics;
using obnora.DTO.Analytics.UserAnalytics;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.Analytics.UserAnalytics
{
    public partial class UserAnalyticsRepo : IUserAnalyticsRepo
    {
        public async Task<ResponseType> GetMovedDealsAsync(UserAnalyticsFilter dto)
        {
            try
            {
                var timezone = _jwtToken.ExtractTimezone();
                var dateFormat = _jwtToken.ExtractDateFormat();
                Guid userId = _jwtToken.ExtractUserId();
                var extractParentId = new ExtractParentId(_context);
                // A pipeline qualifies if it is owned by this parent id or has no ParentId at all.
                Guid parentId = await extractParentId.GetParentIdAsync(userId);

                DateTime startDate = DateTime.MinValue, endDate = DateTime.MinValue;

                // A preset period becomes full local days, with the end pushed to the last tick of
                // its final day, then both bounds are converted to UTC.
                if (dto.FilterBy != null)
                {
                    (startDate, endDate, DateTime dc, DateTime df) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy);
                    startDate = _timezoneHelper.ConvertToUtc(startDate.Date, timezone);
                    endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), timezone);
                }

                // An explicit range is applied after the preset and so replaces it. .Date drops
                // any time of day, and the end day is made inclusive up to its last tick.
                if (dto.StartDate != null && dto.EndDate != null)
                {
                    DateTime time = DateTime.Now;
                    startDate = dto.StartDate.Value.Date;
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                    startDate = _timezoneHelper.ConvertToUtc(startDate, timezone);
                    endDate = _timezoneHelper.ConvertToUtc(endDate, timezone);
                }

                // A user or team id is required; without one, the method falls through to the 400
                // response at the bottom.
                if (!string.IsNullOrEmpty(dto.userTeamId))
                {
                    // AsSplitQuery loads each included collection in a separate SQL query rather
                    // than one large join across all of them. A pipeline passes if it is owned as
                    // above, was itself created or updated in the window, has some deal in the
                    // window, is linked to the id as a user or a team, and has some deal with a
                    // MovedFrom board. The in-window test and the moved test are applied to deals
                    // separately here.
                    var pipelines = await _context.Pipelines
                        .AsNoTracking()
                        .Include(p => p.PipelineUsers)
                        .Include(p => p.PipelineTeams)
                        .Include(p => p.Boards)
                        .ThenInclude(b => b.Deals)
                        .ThenInclude(b => b.DealUsers)
                        .Include(p => p.Boards)
                        .ThenInclude(b => b.Deals)
                        .ThenInclude(b => b.DealTeams)
                           .Include(p => p.Boards)
                        .ThenInclude(b => b.Deals)
                        .ThenInclude(d => d.MovedFrom)
                        .AsSplitQuery()
                        .Where(p =>
                                (p.UserId == parentId || p.ParentId == null) &&
                                (
                                    (p.CreatedAt >= startDate && p.CreatedAt <= endDate) ||
                                    (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)
                                )
                                &&
                                (
                                    p.Boards.Any(b => b.Deals.Any(d =>
                                    (d.CreatedAt >= startDate && d.CreatedAt <= endDate) ||
                                        (d.UpdatedAt >= startDate && d.UpdatedAt <= endDate)
                                    ))
                                ) &&
                                (
                                    p.PipelineUsers.Any(pu => pu.UserId == Guid.Parse(dto.userTeamId)) ||
                                    p.PipelineTeams.Any(pt => pt.TeamId == Guid.Parse(dto.userTeamId))
                                )
                        )
                        .Where(p => p.Boards.Any(b => b.Deals.Any(d => d.MovedFrom != null)))
                        .ToListAsync();

                    // No qualifying pipeline gives 404 before any in-memory work.
                    if (pipelines.Count <= 0)
                    {
                        return new ResponseType
                        {
                            StatusCode = 404,
                            Message = "No pipelines found!"
                        };
                    }

                    // These three lists grow together, so index i in each refers to the same
                    // pipeline.
                    var dealsMovedData = new List<object>();
                    var pipelineNames = new List<string>();
                    var pipelineDealsMovedCounts = new List<int>();

                    foreach (var pipeline in pipelines)
                    {
                        // The Includes load every deal of each board, so this step keeps only
                        // deals that both moved and were created or updated in the window, ordered
                        // by their board's Index.
                        var allDealsInPipeline = pipeline.Boards.Select(b => b.Deals).ToList();
                        var allDeals = allDealsInPipeline.SelectMany(d => d).Where(d => d.MovedFrom != null &&
                            ((d.CreatedAt >= startDate && d.CreatedAt <= endDate) ||
                             (d.UpdatedAt >= startDate && d.UpdatedAt <= endDate))).OrderBy(d => d.Board.Index).ToList();
                        // A pipeline can pass the database filter yet have no deal that is both
                        // moved and in the window. Such a pipeline is skipped in all three lists,
                        // and if every pipeline is skipped the method still returns 200 with empty
                        // lists.
                        if (allDeals.Count > 0)
                        {

                            pipelineNames.Add(pipeline.Name);
                            // Deals are counted per pair of from-board name and to-board name.
                            // Example: three deals from Lead to Won and one from Lead to Lost give
                            // two entries, with counts 3 and 1.
                            var dealsMoved = allDeals.GroupBy(d => new { FromBoard = d.MovedFrom.Name, ToBoard = d.Board.Name })
                                                     .Select(g => new
                                                     {
                                                         g.Key.FromBoard,
                                                         g.Key.ToBoard,
                                                         Count = g.Count()
                                                     })
                                                     .ToList();


                            // TotalDealsMoved is the sum of the group counts; for the example
                            // above it is 4.
                            var pipelineDealsMovedData = new
                            {
                                TotalDealsMoved = dealsMoved.Sum(g => g.Count),
                                DealsMoved = dealsMoved
                            };

                            dealsMovedData.Add(pipelineDealsMovedData);
                            pipelineDealsMovedCounts.Add(pipelineDealsMovedData.TotalDealsMoved);
                        }
                    }

                    // DealsMovedData, PipelinesList and TotalDealsMovedList are returned side by
                    // side, aligned by index.
                    return new ResponseType
                    {
                        StatusCode = 200,
                        Message = "Moved deals fetched successfully.",
                        Data = new
                        {
                            DealsMovedData = dealsMovedData,
                            PipelinesList = pipelineNames,
                            TotalDealsMovedList = pipelineDealsMovedCounts
                        }
                    };
                }

                // Reached only when userTeamId is empty.
                return new ResponseType
                {
                    StatusCode = 400,
                    Message = "Either user or team must be selected."
                };
            }
            catch (Exception ex)
            {
                // The inner exception message is used when present, otherwise the top-level
                // message.
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }
    }
}
