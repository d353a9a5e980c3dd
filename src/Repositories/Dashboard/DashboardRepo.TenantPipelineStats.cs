/*
 * Builds dashboard statistics for one pipeline: per creation day, how many deals each stage board
 * holds, plus a per-day deal breakdown for a single board. Both public methods read the caller's
 * user id, timezone and date format from the injected tenant details, fetch a parent id and a
 * Dashboard visibility level, then load boards with their deals and each deal's team and user
 * links in one query. Deals are narrowed in memory unless the user id equals the parent id or
 * visibility is All. Dates leave as strings formatted with the tenant's date format.
 */
using obnora.Data;
using obnora.DTO.Dashboard;
using obnora.DTO.Pipeline;
using obnora.DTO.Team;
using obnora.GoogleAuth;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using static obnora.Utils.Enums.ActivityEnums;
using static obnora.Utils.Enums.RoleEnums;

namespace obnora.Repositories.Dashboard
{
    /// <summary>
    /// The primary constructor parameters are the shared state every method reads: the database
    /// context, the per-request tenant details and the time-zone formatter.
    /// </summary>
    public class DashboardRepo(PriberaDbContext db, GetTenantDetails getTenantDetails , FormatInterceptor formateInterceptor) : IDashboardRepo
    {
        /// <summary>
        /// Reads the database name from the tenant details, asks whether that database is active,
        /// and lets Helper turn the flag into a response.
        /// </summary>
        private async Task<ResponseType> CheckTenantAccess(PriberaDbContext db, GetTenantDetails getTenantDetails)
        {
            string dbName = getTenantDetails.ExtractDatabaseName();
            bool isActive = await getTenantDetails.IsDatabaseActive(dbName);

            return Helper.CheckTenantDatabaseAccess(isActive);
        }

        #region GetAllPipelineStats
        public async Task<List<PipelineStatsDto>> GetAllPipelineStatsAsync(string pipelineId, DateTime startDate, DateTime endDate)
        {
            string timeZone = getTenantDetails.ExtractTimezone();
            string dateFormat = getTenantDetails.ExtractDateFormat();
            string timeFormat = getTenantDetails.ExtractTimeFormat();

            Guid authUserId = getTenantDetails.ExtractUserId();

            // Prepare adminId
            var parentIdResponse = await getTenantDetails.GetParentIdAsync(authUserId);
            Guid adminId = parentIdResponse;

            // prepare visibility type            
            Helper.GetVisibilityLevel helper = new(db);
            // Visibility is looked up for the Dashboard data type and decides, with adminId, which
            // deals are counted.
            var visibilityLevel = await helper.GetVisibilityAsync(authUserId, DataVisibilityEnum.DataType.Dashboard.ToString());

            // prepare filter
            var pipeline = await db.Pipelines
                .Include(p => p.Boards)
                    .ThenInclude(b => b.Deals)
                        .ThenInclude(b => b.DealTeams)
                .Include(p => p.Boards)
                    .ThenInclude(b => b.Deals)
                        .ThenInclude(b => b.DealUsers)
                .Where(p => p.Id == Guid.Parse(pipelineId))
                .FirstOrDefaultAsync();

            // Stays empty when no pipeline has the given id; a pipelineId that is not a valid Guid
            // makes Guid.Parse throw before this point.
            List<PipelineStatsDto> output = [];

            if (pipeline != null)
            {

                List<Board> boards = pipeline.Boards.ToList();

                
                // Boards are compared by the calendar day of CreatedAt against the raw arguments,
                // so a startDate carrying a time of day drops boards created earlier on that same
                // day; each remaining day becomes at most one PipelineStatsDto.
                var groupedBoards = boards
                    .Where(b => b.CreatedAt.Date >= startDate && b.CreatedAt.Date <= endDate)
                    .GroupBy(b => b.CreatedAt.Date).ToList();

                foreach (var group in groupedBoards)
                {
                    var stages = new List<StageStatsDto>();

                    
                    foreach (var board in group)
                    {
                        
                        // Deals are copied into a local list so the permission filter can replace
                        // it for this board without changing board.Deals.
                        List<Deal> deals = board.Deals.ToList();

                        // Prepare permissions
                        if (!(authUserId == adminId || visibilityLevel == VisibilityLevel.All))
                        {
                            if (visibilityLevel == VisibilityLevel.Team)
                            {
                                // The team lookup runs once for every board in every day group,
                                // though its result depends only on authUserId.
                                var userTeamIds = await db.UserTeams
                                    .Where(ut => ut.UserId == authUserId)
                                    .Select(ut => ut.TeamId)
                                    .ToListAsync();

                                // A deal is kept when any of its teams is one of the user's teams;
                                // deals with no team links are dropped.
                                deals = deals
                                    .Where(d => d.DealTeams.Any(dt => userTeamIds.Contains(dt.TeamId)))
                                    .ToList();

                            }
                            else
                            {
                                // Any level other than All or Team keeps only deals the user is
                                // directly linked to.
                                deals = deals
                                    .Where(d => d.DealUsers.Any(du => du.UserId == authUserId))
                                    .ToList();
                            }
                        }

                        // Deals are filtered by their own CreatedAt day, independent of the
                        // board's day; a board with five visible deals, two created in range,
                        // reports 2, and a board with none in range is left out.
                        var dealsInThisStage = deals.Count(d => d.CreatedAt.Date >= startDate && d.CreatedAt.Date <= endDate);

                        if (dealsInThisStage > 0)
                        {
                            stages.Add(new StageStatsDto
                            {
                                StageName = board.Name,
                                DealsCount = dealsInThisStage,
                                CreatedAt = formateInterceptor.ConvertToLocalTime(board.CreatedAt, timeZone).ToString(dateFormat),
                                UpdatedAt = formateInterceptor.ConvertToLocalTime(board.UpdatedAt, timeZone).ToString(dateFormat)
                            });
                        }                        
                    }

                    // A day whose boards all counted zero adds no entry, so output can be empty
                    // even when boards exist.
                    if (stages.Any())
                    {
                        output.Add(new PipelineStatsDto
                        {
                            TotalStages = stages.Count,
                            CreatedDate = formateInterceptor.ConvertToLocalTime(group.First().CreatedAt, timeZone).ToString(dateFormat),
                            UpdatedDate = formateInterceptor.ConvertToLocalTime(group.First().UpdatedAt, timeZone).ToString(dateFormat),
                            Stages = stages.OrderByDescending(s => s.CreatedAt).ToList()
                        });
                    }   
                }
            }

            return output;
        }
        #endregion GetAllPipelineStats

        #region GetAllStageStats
        /// <summary>
        /// Lists, for one board that must belong to the given pipeline, one entry per day on which
        /// visible deals were created within the range.
        /// </summary>
        public async Task<List<SingleStageStatsDto>> GetAllStageStatsAsync(string boardId, string pipelineId, DateTime startDate, DateTime endDate)
        {
            string timeZone = getTenantDetails.ExtractTimezone();
            string dateFormat = getTenantDetails.ExtractDateFormat();
            string timeFormat = getTenantDetails.ExtractTimeFormat();

            Guid authUserId = getTenantDetails.ExtractUserId();

            // Prepare adminId
            var parentIdResponse = await getTenantDetails.GetParentIdAsync(authUserId);
            Guid adminId = parentIdResponse;

            // prepare visibility type            
            Helper.GetVisibilityLevel helper = new(db);
            var visibilityLevel = await helper.GetVisibilityAsync(authUserId, DataVisibilityEnum.DataType.Dashboard.ToString());

            // prepare filter
            var board = await db.Boards
                .Where(p => p.Id == Guid.Parse(boardId) && p.PipelineId == Guid.Parse(pipelineId))
                .Include(p => p.Deals)
                    .ThenInclude(b => b.DealTeams)
                .Include(p => p.Deals)
                    .ThenInclude(b => b.DealUsers)
                    .FirstOrDefaultAsync();

            // Stays empty when the board id does not exist or belongs to another pipeline; either
            // id failing Guid.Parse throws instead.
            List<SingleStageStatsDto> output = [];

            if (board != null)
            {
                
                List<Deal> deals = board.Deals.ToList();

                // Prepare permissions
                if (!(authUserId == adminId || visibilityLevel == VisibilityLevel.All))
                {
                    if(visibilityLevel == VisibilityLevel.Team)
                    {
                        var userTeamIds = await db.UserTeams
                            .Where(ut => ut.UserId == authUserId)
                            .Select(ut => ut.TeamId)
                            .ToListAsync();

                        deals = deals
                            .Where(d => d.DealTeams.Any(dt => userTeamIds.Contains(dt.TeamId)))
                            .ToList();

                    }
                    else
                    {
                        deals = deals
                            .Where(d => d.DealUsers.Any(du => du.UserId == authUserId))
                            .ToList();
                    }
                }

                // Deals are grouped by creation day; the group key is formatted directly with no
                // time-zone conversion, unlike UpdatedAt below.
                var dealsInThisDate = deals
                        .Where(d => d.CreatedAt.Date >= startDate && d.CreatedAt.Date <= endDate)
                        .GroupBy(d => d.CreatedAt.Date)
                        .Select(g => new SingleStageStatsDto
                        {
                            DealsCount = g.Count(),
                            CreatedAt = g.Key.ToString(dateFormat),
                            Deals = g.ToList(),
                        })
                        .ToList();

                foreach (var group in dealsInThisDate)
                {                    

                    // Each day group is copied into a new DTO adding the board name and the
                    // board's UpdatedAt, converted through getTenantDetails rather than the
                    // formatter.
                    output.Add(new SingleStageStatsDto
                    {
                        StageName = board.Name,
                        CreatedAt = group.CreatedAt,
                        DealsCount = group.DealsCount,
                        UpdatedAt = getTenantDetails.ConvertToLocalTime(board.UpdatedAt, timeZone).ToString(dateFormat),
                        Deals = group.Deals
                    });
                    
                }
            }

            return output;
        }
        #endregion GetAllStageStats

    }
}
