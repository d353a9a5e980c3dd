/*
 * Builds six deal breakdowns for a date window: counts and revenue per stage, per team and per
 * user. Each method starts from one table (deals, deal-team links or deal-user links) and keeps
 * non-deleted rows whose deal CreatedAt falls inside the inclusive range. Only when parentId has a
 * value does it narrow those rows by the caller's deal visibility level, using the shared helpers
 * on this partial class. The filtered rows are loaded into memory, grouped by display name, turned
 * into DTOs and sorted descending. Count breakdowns add a percentage against a second SQL count of
 * the same query, and revenue breakdowns format summed amounts with the user's currency.
 */
using obnora.DTO.Analytics;
using obnora.DTO.Analytics.Module.Deal;
using obnora.Models;
using Microsoft.EntityFrameworkCore;
using VisibilityLevel = obnora.Utils.Enums.RoleEnums.VisibilityLevel;

namespace obnora.Repositories.Analytics.ModuleAnalytics
{
    /// <summary>
    /// ✅ Comprehensive repository for Deals Analytics operations
    /// </summary>
    public partial class DealAnalyticsRepo : IDealAnalyticsRepo
    {
        // ============================================
        // DEAL COUNT BY STAGE
        // ============================================

        public async Task<List<DealByStageDto>> GetDealsByStageAsync(Guid? parentId, DateTime startDate, DateTime endDate)
        {
            // The query starts from the Deals table, so each deal is counted once. Stage is
            // included because grouping later reads Stage.Name in memory, and both date bounds are
            // inclusive.
            var query = _dbContext.Deals
                .AsNoTracking()
                .Include(d => d.Stage)
                .Where(IsNotDeletedExpression<Deal>())
                .Where(d => d.CreatedAt >= startDate && d.CreatedAt <= endDate);

            // ✅ Apply hierarchical visibility
            if (parentId.HasValue)
            {
                // The visibility branch runs only when parentId has a value, and that value itself
                // is never read. A null parentId leaves every non-deleted deal in the range
                // visible.
                var authUserId = await GetAuthenticatedUserIdAsync();
                var visibilityLevel = await GetDealVisibilityLevelAsync();

                // A visibility level not matched by any case leaves the query unchanged.
                switch (visibilityLevel)
                {
                    case VisibilityLevel.Self:
                        // Self keeps deals that list the authenticated user among their DealUsers.
                        query = query.Where(d => d.DealUsers.Any(du => du.UserId == authUserId));
                        break;

                    case VisibilityLevel.Team:
                        // Team keeps a deal if any of its team links points to one of the user's
                        // teams, or if the user is directly on the deal. Personally assigned deals
                        // outside those teams therefore still appear.
                        var userTeamIds = await GetUserTeamIdsAsync(authUserId);
                        query = query.Where(d =>
                            d.DealTeams.Any(dt => userTeamIds.Contains(dt.TeamId)) ||
                            d.DealUsers.Any(du => du.UserId == authUserId));
                        break;

                    case VisibilityLevel.All:
                        // All widens the scope to the whole company: the company id is resolved
                        // first, then its user ids, and a deal qualifies when any of its users is
                        // in that list.
                        var userCompanyId = await GetUserCompanyIdAsync();
                        var companyUserIds = await GetCompanyUserIdsAsync(userCompanyId);
                        query = query.Where(d => d.DealUsers.Any(du => companyUserIds.Contains(du.UserId)));
                        break;
                }
            }

            // ✅ Fetch data
            var deals = await query.ToListAsync();

            // ✅ Get total (SQL-level aggregation)
            int totalDeals = await query.CountAsync();

            // ✅ Calculate counts and percentages
            var dealsByStages = deals
                .GroupBy(d => d.Stage.Name)
                .Select(g => new DealByStageDto
                {
                    Name = g.Key,
                    DealsCount = g.Count(),
                    Percentage = totalDeals > 0
                        ? Math.Round((double)g.Count() / totalDeals * 100, 2)
                        : 0
                })
                .OrderByDescending(x => x.DealsCount)
                .ToList();

            // Rows are grouped by stage name, so stages sharing a name merge into one row. Each
            // percentage is the group's count over the SQL total, rounded to two places; for
            // example, 3 of 8 deals gives 37.5. A zero total yields 0 instead of dividing.
            return dealsByStages;
        }
        // ============================================
        // DEAL COUNT BY TEAM
        // ============================================

        public async Task<List<DealsByTeamDto>> GetDealsByTeamAsync(Guid? parentId, DateTime startDate, DateTime endDate)
        {
            // The query starts from deal-team links, so a deal linked to two teams is counted
            // under each. The total used for percentages is therefore the number of links, not of
            // distinct deals. A row is dropped if either its deal or its team is soft-deleted.
            var query = _dbContext.DealTeams
                .AsNoTracking()
                .Include(dt => dt.Team)
                .Include(dt => dt.Deal)
                .ThenInclude(d => d.DealUsers)
                .ThenInclude(du => du.User)
                .Where(dt => 
                    !dt.Deal.IsDeleted &&
                    !dt.Team.IsDeleted &&
                    dt.Deal.CreatedAt >= startDate &&
                    dt.Deal.CreatedAt <= endDate);

            // ✅ Apply hierarchical visibility
            if (parentId.HasValue)
            {
                var authUserId = await GetAuthenticatedUserIdAsync();
                var visibilityLevel = await GetDealVisibilityLevelAsync();

                switch (visibilityLevel)
                {
                    case VisibilityLevel.Self:
                        query = query.Where(dt => 
                            dt.Deal.DealUsers.Any(du => du.UserId == authUserId));
                        break;

                    case VisibilityLevel.Team:
                        var userTeamIds = await GetUserTeamIdsAsync(authUserId);
                        // This tests the link's own TeamId, not the deal's full set of teams. A
                        // visible deal contributes only its rows for the user's teams, unless the
                        // user is on the deal, in which case all its team rows stay.
                        query = query.Where(dt => 
                            userTeamIds.Contains(dt.TeamId) ||
                            dt.Deal.DealUsers.Any(du => du.UserId == authUserId));
                        break;

                    case VisibilityLevel.All:
                        var userCompanyId = await GetUserCompanyIdAsync();
                        var companyUserIds = await GetCompanyUserIdsAsync(userCompanyId);
                        // All mode keeps a link when any user on its deal belongs to the caller's
                        // company.
                        query = query.Where(dt => 
                            dt.Deal.DealUsers.Any(du => companyUserIds.Contains(du.UserId)));
                        break;
                }
            }

            // ✅ Fetch data (no extra filtering in memory)
            var dealTeams = await query.ToListAsync();

            // ✅ Get total count (SQL-level)
            int totalDealTeams = await query.CountAsync();

            // ✅ Group and calculate percentages
            var dealsByTeam = dealTeams
                .GroupBy(dt => dt.Team.Name)
                .Select(g => new DealsByTeamDto
                {
                    Name = g.Key,
                    DealsCount = g.Count(),
                    Percentage = totalDealTeams > 0
                        ? Math.Round((double)g.Count() / totalDealTeams * 100, 2)
                        : 0
                })
                .OrderByDescending(x => x.DealsCount)
                .ToList();

            // Team names are the grouping key, so two teams with the same name merge. Each
            // percentage is a team's link count over the total links (2 of 5 gives 40), and it is
            // 0 when nothing matched.
            return dealsByTeam;
        }

        // ============================================
        // DEAL COUNT BY USER
        // ============================================

        public async Task<List<DealsByUserDto>> GetDealsByUserAsync(Guid? parentId, DateTime startDate, DateTime endDate)
        {
            // Rows are deal-user assignments, so a deal shared by three users counts once for each
            // of them. Both the deal and the user must be non-deleted.
            var query = _dbContext.DealUsers
                .AsNoTracking()
                .Include(du => du.User)
                .Include(du => du.Deal)
                .Where(du => 
                    !du.Deal.IsDeleted &&
                    !du.User.IsDeleted &&
                    du.Deal.CreatedAt >= startDate &&
                    du.Deal.CreatedAt <= endDate);

            // ✅ Apply hierarchical visibility
            if (parentId.HasValue)
            {
                var authUserId = await GetAuthenticatedUserIdAsync();
                var visibilityLevel = await GetDealVisibilityLevelAsync();

                switch (visibilityLevel)
                {
                    case VisibilityLevel.Self:
                        // Self keeps only the caller's own assignment rows, so the result has at
                        // most one group.
                        query = query.Where(du => du.UserId == authUserId);
                        break;

                    case VisibilityLevel.Team:
                        var userTeamIds = await GetUserTeamIdsAsync(authUserId);
                        // Team keeps the caller's rows plus rows of any user with a non-deleted
                        // membership in one of the caller's teams. This is checked by a correlated
                        // UserTeams subquery, not through the deal's team links.
                        query = query.Where(du =>
                            du.UserId == authUserId ||
                            _dbContext.UserTeams.Any(ut =>
                                ut.UserId == du.UserId &&
                                userTeamIds.Contains(ut.TeamId) &&
                                !ut.IsDeleted));
                        break;

                    case VisibilityLevel.All:
                        var userCompanyId = await GetUserCompanyIdAsync();
                        var companyUserIds = await GetCompanyUserIdsAsync(userCompanyId);
                        // All keeps assignment rows whose user is in the caller's company user
                        // list.
                        query = query.Where(du => companyUserIds.Contains(du.UserId));
                        break;
                }
            }

            // ✅ Fetch data
            var dealUsers = await query.ToListAsync();

            // ✅ Get total count (SQL-level)
            int totalDealUsers = await query.CountAsync();

            // ✅ Group and calculate percentages
            var dealsByUser = dealUsers
                .GroupBy(du => du.User.Name)
                .Select(g => new DealsByUserDto
                {
                    Name = g.Key,
                    DealsCount = g.Count(),
                    Percentage = totalDealUsers > 0
                        ? Math.Round((double)g.Count() / totalDealUsers * 100, 2)
                        : 0
                })
                .OrderByDescending(x => x.DealsCount)
                .ToList();

            // Grouping uses User.Name, so distinct users with the same name are reported as one
            // row. Percentages are taken over the total number of assignment rows.
            return dealsByUser;
        }

        // ============================================
        // DEALS REVENUE BY STAGE
        // ============================================

        public async Task<List<DealByStageDto>> GetDealsRevenueByStageAsync(Guid? parentId, DateTime startDate, DateTime endDate)
        {
            // Applies the same deal-level filters as the stage count, with the soft-delete check
            // written inline.
            var query = _dbContext.Deals
                .AsNoTracking()
                .Include(d => d.Stage)
                .Where(d => 
                    !d.IsDeleted &&
                    d.CreatedAt >= startDate &&
                    d.CreatedAt <= endDate);

            // ✅ Apply hierarchical visibility
            if (parentId.HasValue)
            {
                var authUserId = await GetAuthenticatedUserIdAsync();
                var visibilityLevel = await GetDealVisibilityLevelAsync();

                switch (visibilityLevel)
                {
                    case VisibilityLevel.Self:
                        query = query.Where(d => d.DealUsers.Any(du => du.UserId == authUserId));
                        break;

                    case VisibilityLevel.Team:
                        var userTeamIds = await GetUserTeamIdsAsync(authUserId);
                        query = query.Where(d =>
                            d.DealTeams.Any(dt => userTeamIds.Contains(dt.TeamId)) ||
                            d.DealUsers.Any(du => du.UserId == authUserId));
                        break;

                    case VisibilityLevel.All:
                        var userCompanyId = await GetUserCompanyIdAsync();
                        var companyUserIds = await GetCompanyUserIdsAsync(userCompanyId);
                        query = query.Where(d => d.DealUsers.Any(du => companyUserIds.Contains(du.UserId)));
                        break;
                }
            }

            // ✅ Fetch and group
            var dealsRevenueByStages = await query
                .ToListAsync();

            // Each stage's revenue sums Amount, counting null as 0. The result is formatted to two
            // decimals after the first element of GetUserCurrency() and a space; for example,
            // amounts 1200.5 and null give that element followed by "1200.50". Sorting parses the
            // text after the first space back to decimal, so rows are ordered by amount, not
            // alphabetically.
            var revenueByStage = dealsRevenueByStages
                .GroupBy(d => d.Stage.Name)
                .Select(g => new DealByStageDto
                {
                    Name = g.Key,
                    Revenue = $"{GetUserCurrency()[0]} {g.Sum(d => d.Amount ?? 0):F2}"
                })
                .OrderByDescending(x => decimal.Parse(x.Revenue!.Split(' ')[1]))
                .ToList();

            // Only Name and Revenue are set on these DTOs; count and percentage are not filled
            // here.
            return revenueByStage;
        }
        // ============================================
        // DEALS REVENUE BY TEAM
        // ============================================

        public async Task<List<DealsRevenueTeamDto>> GetDealsRevenueByTeamAsync(Guid? parentId, DateTime startDate, DateTime endDate)
        {
            var query = _dbContext.DealTeams
                .AsNoTracking()
                .Include(dt => dt.Team)
                .Include(dt => dt.Deal)
                .ThenInclude(d => d.DealUsers)
                .ThenInclude(du => du.User)
                .Where(dt => 
                    !dt.Deal.IsDeleted &&
                    !dt.Team.IsDeleted &&
                    dt.Deal.CreatedAt >= startDate &&
                    dt.Deal.CreatedAt <= endDate);

            // ✅ Apply hierarchical visibility
            if (parentId.HasValue)
            {
                var authUserId = await GetAuthenticatedUserIdAsync();
                var visibilityLevel = await GetDealVisibilityLevelAsync();

                switch (visibilityLevel)
                {
                    case VisibilityLevel.Self:
                        query = query.Where(dt => 
                            dt.Deal.DealUsers.Any(du => du.UserId == authUserId));
                        break;

                    case VisibilityLevel.Team:
                        var userTeamIds = await GetUserTeamIdsAsync(authUserId);
                        query = query.Where(dt => 
                            userTeamIds.Contains(dt.TeamId) ||
                            dt.Deal.DealUsers.Any(du => du.UserId == authUserId));
                        break;

                    case VisibilityLevel.All:
                        var userCompanyId = await GetUserCompanyIdAsync();
                        var companyUserIds = await GetCompanyUserIdsAsync(userCompanyId);
                        query = query.Where(dt => 
                            dt.Deal.DealUsers.Any(du => companyUserIds.Contains(du.UserId)));
                        break;
                }
            }

            // ✅ Fetch and group
            var dealsRevenueByTeams = await query.ToListAsync();

            // Each team group gets its link count, and the list is ordered by that count, not by
            // revenue.
            var revenueByTeam = dealsRevenueByTeams
                .GroupBy(dt => dt.Team.Name)
                .Select(g =>
                {
                    var team = new DealsRevenueTeamDto
                    {
                        Name = g.Key,
                        DealsCount = g.Count()
                    };

                    if (team.DealsCount > 0)
                    {
                        // Revenue re-scans the whole loaded list for rows with this team name,
                        // which selects the same rows as the group because the group key is that
                        // name. A linked deal's full Amount counts toward every team it is linked
                        // to, so team totals can add up to more than the overall deal value.
                        team.Revenue = $"{GetUserCurrency()[0]} {dealsRevenueByTeams
                            .Where(d => d.Team.Name == g.Key)
                            .Sum(d => d.Deal.Amount ?? 0):F2}";
                    }

                    return team;
                })
                .OrderByDescending(x => x.DealsCount)
                .ToList();

            return revenueByTeam;
        }


        // ============================================
        // DEALS REVENUE BY USER
        // ============================================

        public async Task<List<DealsRevenueUserDto>> GetDealsRevenueByUserAsync(Guid? parentId, DateTime startDate, DateTime endDate)
        {
            // Uses the same assignment-level source and filters as the user count, so a shared
            // deal contributes its full amount to each assigned user.
            var query = _dbContext.DealUsers
                .AsNoTracking()
                .Include(du => du.User)
                .Include(du => du.Deal)
                .Where(du => 
                    !du.Deal.IsDeleted &&
                    !du.User.IsDeleted &&
                    du.Deal.CreatedAt >= startDate &&
                    du.Deal.CreatedAt <= endDate);

            // ✅ Apply hierarchical visibility
            if (parentId.HasValue)
            {
                var authUserId = await GetAuthenticatedUserIdAsync();
                var visibilityLevel = await GetDealVisibilityLevelAsync();

                switch (visibilityLevel)
                {
                    case VisibilityLevel.Self:
                        query = query.Where(du => du.UserId == authUserId);
                        break;

                    case VisibilityLevel.Team:
                        var userTeamIds = await GetUserTeamIdsAsync(authUserId);
                        // Team scope matches the user count: the caller's rows plus rows for
                        // members of the caller's teams whose memberships are not deleted.
                        query = query.Where(du =>
                            du.UserId == authUserId ||
                            _dbContext.UserTeams.Any(ut =>
                                ut.UserId == du.UserId &&
                                userTeamIds.Contains(ut.TeamId) &&
                                !ut.IsDeleted));
                        break;

                    case VisibilityLevel.All:
                        var userCompanyId = await GetUserCompanyIdAsync();
                        var companyUserIds = await GetCompanyUserIdsAsync(userCompanyId);
                        query = query.Where(du => companyUserIds.Contains(du.UserId));
                        break;
                }
            }

            // ✅ Fetch and group
            var dealsRevenueByUsers = await query.ToListAsync();

            // Groups by user name and orders by how many assignment rows each name has.
            var revenueByUser = dealsRevenueByUsers
                .GroupBy(du => du.User.Name)
                .Select(g =>
                {
                    var user = new DealsRevenueUserDto
                    {
                        Name = g.Key,
                        DealsCount = g.Count()
                    };

                    if (user.DealsCount > 0)
                    {
                        // Revenue sums Amount, counting null as 0, over all loaded rows with this
                        // user name. It is formatted with the first currency element and two
                        // decimals.
                        user.Revenue = $"{GetUserCurrency()[0]} {dealsRevenueByUsers
                            .Where(du => du.User.Name == g.Key)
                            .Sum(du => du.Deal.Amount ?? 0):F2}";
                    }

                    return user;
                })
                .OrderByDescending(x => x.DealsCount)
                .ToList();

            return revenueByUser;
        }
    }
}
