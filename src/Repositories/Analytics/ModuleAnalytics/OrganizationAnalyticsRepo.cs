/*
 * Serves organization analytics for the signed-in user: deal counts per organization, a count of
 * organizations, and a list of recently touched organizations. Each public method turns the
 * request filter into a local-day window, where explicit start and end dates override a preset
 * FilterBy range. It then hands that window to a private worker and wraps the result in a
 * ResponseType. Each worker reads the user id and time zone from the token, resolves the parent
 * account and the "Module Based Analytics" visibility level, converts the window to UTC, and
 * narrows its query by that level. A record falls in the window if either its creation time or its
 * update time lies inside it.
 */
using obnora.Configurations;
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.DTO.Analytics.ModuleAnalytics.Organization;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Analytics.ModuleAnalytics;

/// <summary>
/// Read-only repository. Every query uses AsNoTracking, so the context does not track the entities
/// it reads.
/// </summary>
public class OrganizationAnalyticsRepo: IOrganizationAnalyticsRepo
{
    /// <summary>
    /// Source of Deals, Organizations and UserTeams. It is also passed to the parent-id and
    /// visibility helpers, which each worker creates fresh on every call.
    /// </summary>
    private readonly Configurations.DatabaseContext _dbContext;
    /// <summary>
    /// Supplies the caller's user id and time zone, which the workers read on every call.
    /// </summary>
    private readonly IJwtToken _jwtToken;
    /// <summary>
    /// Turns local day boundaries into UTC before they are compared with stored timestamps.
    /// </summary>
    private readonly ITimezoneHelper _timezoneHelper;
    /// <summary>
    /// Provides the preset range for a FilterBy value and the previous-period bounds for explicit
    /// dates.
    /// </summary>
    private readonly IAnalyticsSharedRepo _analyticsSharedRepo;

    public OrganizationAnalyticsRepo(Configurations.DatabaseContext _dbContext, IJwtToken  _jwtToken, ITimezoneHelper _timezoneHelper, IAnalyticsSharedRepo _analyticsSharedRepo)
    {
        this._dbContext = _dbContext;
        this._jwtToken = _jwtToken;
        this._timezoneHelper = _timezoneHelper;
        this._analyticsSharedRepo = _analyticsSharedRepo;
    }

    public async Task<ResponseType> GetOrganizationAnalysis(ModuleAnalyticsFilter dto)
    {
        try
        {
             string currency = _jwtToken.ExtractCurrency();
             // All four bounds start at DateTime.MinValue. If the request has neither FilterBy nor
             // both dates, they stay there, and the worker's window becomes the first day of the
             // DateTime range before time-zone conversion.
             DateTime timeFrame_startDate = DateTime.MinValue, timeFrame_endDate = DateTime.MinValue, previousTimeFrame_startDate = DateTime.MinValue, previousTimeFrame_endDate = DateTime.MinValue;
             if (dto.FilterBy != null)
             {
                 (timeFrame_startDate, timeFrame_endDate, previousTimeFrame_startDate, previousTimeFrame_endDate) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
             }
            
             // Explicit dates are checked after the preset, so they replace it. A request with
             // only one of the two dates falls back to the preset range or to MinValue.
             if(dto.StartDate != null && dto.EndDate != null)
             {
                 // Keeps only the calendar day of the start and drops its time. For example, 14:20
                 // on the 3rd becomes 00:00 on the 3rd.
                 timeFrame_startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month,  dto.StartDate.Value.Day);
                 // Moves the end to the last tick of its day, so the whole end day is included.
                 // For example, 09:00 on the 10th becomes 23:59:59.9999999 on the 10th.
                 timeFrame_endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                 (previousTimeFrame_startDate, previousTimeFrame_endDate) = _analyticsSharedRepo.GetPreviousPeriod(timeFrame_startDate, timeFrame_endDate);
             }
             
             // The worker returns the per-organization rows together with a parallel list of their
             // deal counts.
             var (organizationAnalysis, totalDeals) = await OrganizationAnalysis(timeFrame_startDate, timeFrame_endDate);
             
             return new ResponseType()
             {
                 StatusCode = 200, Message = "Data fetched successfully.",
                 Data = new { OrganizationAnalysis = organizationAnalysis, totalDeals }
             };
        }
        catch(Exception ex)
        {
            // Any failure, including database errors, becomes a 500 response. It carries the inner
            // exception's message if there is one, otherwise the outer message.
            return new ResponseType() { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
        }
    }
    
     /// <summary>
     /// Counts the parent account's deals per organization name within the window, limited to the
     /// deals the caller's visibility level allows.
     /// </summary>
     private async Task<(List<OrganizationAnalysisDto>, List<int>)> OrganizationAnalysis(DateTime startDate, DateTime endDate)
        {
            string userTimezone = _jwtToken.ExtractTimezone();
            Guid authUserId = _jwtToken.ExtractUserId();
            var extractParentId = new ExtractParentId(_dbContext);
            // The owner filter below matches this resolved parent id, not the caller's own id. The
            // equality check against authUserId later decides whether the caller is the owner.
            var parentId = await extractParentId.GetParentIdAsync(authUserId);
            var visibility = new GetVisibilityLevel(_dbContext);
            var visibilityLevel =
                await visibility.GetVisibilityAsync(authUserId, "Module Based Analytics");

             // Converts local midnight of the first day to UTC.
             startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
             // Moves the end to the last tick of its local day again, then converts it. An end
             // that is already at 23:59:59.9999999 keeps the same instant, so the preset path and
             // the explicit-date path agree.
             endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);
            
            var OrgAnalysis = new List<OrganizationAnalysisDto>();
            
            // Only deals tied to an organization count. Because the window also matches on update
            // time, a deal created long ago but edited inside the window is still counted.
            IQueryable<Deal> query = _dbContext.Deals.AsNoTracking()
                .Include(d => d.DealUsers)
                .Include(d => d.DealTeams)
                .Include(d => d.Organization).ThenInclude(d => d.OrganizationUsers)
                .Include(d => d.Organization).ThenInclude(d => d.OrganizationTeams)
                .Where(d => 
                    d.UserId == parentId &&
                    d.Organization != null &&
                    (
                        (d.CreatedAt >= startDate && d.CreatedAt <= endDate) ||
                        (d.UpdatedAt >= startDate && d.UpdatedAt <= endDate)
                    )
                );
            
            // The account owner and users with All visibility see every deal of the account. This
            // branch repeats the owner filter and narrows nothing further. A visibility level that
            // no branch handles also gets no extra filter.
            if(parentId == authUserId || visibilityLevel == RoleEnums.VisibilityLevel.All)
            {
                query = query.Where(d => d.UserId == parentId);   
            }
            else if (visibilityLevel == RoleEnums.VisibilityLevel.Team)
            {
                // The caller's team ids are loaded first so the list can be sent into the deal
                // query. If the caller has no teams, the list is empty and only direct user links
                // can match.
                var userTeamIds = await _dbContext.UserTeams
                    .Where(ut => ut.UserId == authUserId)
                    .Select(ut => ut.TeamId)
                    .ToListAsync();
                // Team level needs two links at once. The deal must belong to one of the caller's
                // teams or list the caller as a deal user. Its organization must likewise be tied
                // to one of those teams or to the caller.
                query = query.Where(d =>
                    (
                        d.DealTeams.Any(dt => userTeamIds.Contains(dt.TeamId))
                        ||
                        d.DealUsers.Any(du => du.UserId == authUserId)
                    )
                    &&
                    (
                        d.Organization.OrganizationTeams.Any(ot => userTeamIds.Contains(ot.TeamId))
                        ||
                        d.Organization.OrganizationUsers.Any(ou => ou.UserId == authUserId)
                    )
                );
            }
            else if(visibilityLevel == RoleEnums.VisibilityLevel.Self)
            {
                // Self level requires the caller to be a listed user on both the deal and its
                // organization.
                query = query.Where(d => d.DealUsers.Any(du => du.UserId == authUserId) && d.Organization.OrganizationUsers.Any(ou => ou.UserId == authUserId));
            }

            // Grouping is by organization name, not id. Two organizations with the same name are
            // merged into one row whose count covers the deals of both.
            var OrganizationQuery = await query
                .GroupBy(cd => cd.Organization.Name)
                .Select(g => new OrganizationAnalysisDto()
                {
                    Name = g.Key,
                    NoOfDeals = g.Count()
                })
                .ToListAsync();
            
            OrgAnalysis = OrganizationQuery;
            // Keeps the row order, so entry i is the deal count of row i. For example, rows A:3
            // and B:1 give [3, 1].
            var totalCount = OrgAnalysis.Select(r => r.NoOfDeals).ToList();
            
            return (OrgAnalysis, totalCount);

        }
     
     /// <summary>
     /// Applies the same date handling as the per-organization analysis, then returns the number of
     /// organizations visible to the caller within the window.
     /// </summary>
     public async Task<ResponseType> GetOrganizationsCount(ModuleAnalyticsFilter dto)
        {
            try
            {
                string currency = _jwtToken.ExtractCurrency();
                DateTime timeFrame_startDate = DateTime.MinValue, timeFrame_endDate = DateTime.MinValue, previousTimeFrame_startDate = DateTime.MinValue, previousTimeFrame_endDate = DateTime.MinValue;
                if (dto.FilterBy != null)
                {
                    (timeFrame_startDate, timeFrame_endDate, previousTimeFrame_startDate, previousTimeFrame_endDate) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                }
            
                if(dto.StartDate != null && dto.EndDate != null)
                {
                    timeFrame_startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month,  dto.StartDate.Value.Day);
                    timeFrame_endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                    (previousTimeFrame_startDate, previousTimeFrame_endDate) = _analyticsSharedRepo.GetPreviousPeriod(timeFrame_startDate, timeFrame_endDate);
                }
             
                var OrganizationCount = await OrganizationsCount(timeFrame_startDate, timeFrame_endDate);

                return new ResponseType()
                {
                    StatusCode = 200, Message = "Data fetched successfully.",
                    Data = OrganizationCount
                };
            }
            catch(Exception ex)
            {
                return new ResponseType() { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }
     
     /// <summary>
     /// Counts organizations created or updated in the window. The scope is chosen by the caller's
     /// visibility level.
     /// </summary>
     private async Task<int> OrganizationsCount(DateTime startDate, DateTime endDate)
        {
            string userTimezone = _jwtToken.ExtractTimezone();
            Guid authUserId = _jwtToken.ExtractUserId();
            var extractParentId = new ExtractParentId(_dbContext);
            var parentId = await extractParentId.GetParentIdAsync(authUserId);
            var visibility = new GetVisibilityLevel(_dbContext);
            var visibilityLevel =
                await visibility.GetVisibilityAsync(authUserId, "Module Based Analytics");

             startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
             endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);
            int organizationCount = 0;
            // Owner and All visibility count every organization that belongs to the parent
            // account.
            if(parentId == authUserId || visibilityLevel == RoleEnums.VisibilityLevel.All)
            {
                organizationCount = await _dbContext.Organizations.AsNoTracking()
                    .Where(o => 
                        o.UserId == parentId && 
                        (
                            (o.CreatedAt >= startDate && o.CreatedAt <= endDate) ||
                            (o.UpdatedAt >= startDate && o.UpdatedAt <= endDate)
                        )
                    )
                    .CountAsync();
            }
            
            else if (visibilityLevel == RoleEnums.VisibilityLevel.Team)
            {
                var userTeamIds = await _dbContext.UserTeams
                    .Where(ut => ut.UserId == authUserId)
                    .Select(ut => ut.TeamId)
                    .ToListAsync();

                // Team level counts organizations linked to any of the caller's teams or created
                // by the caller. This branch has no parent-account condition.
                organizationCount = await _dbContext.Organizations.AsNoTracking()
                    .Include(o => o.OrganizationTeams)
                    .Where(o => 
                                  (
                                  o.OrganizationTeams.Any(ot => userTeamIds.Contains(ot.TeamId))
                                  ||
                                  o.CreatedById == authUserId
                                  ) && 
                                  (
                                      (o.CreatedAt >= startDate && o.CreatedAt <= endDate) ||
                                      (o.UpdatedAt >= startDate && o.UpdatedAt <= endDate)
                                  )
                    )
                    .CountAsync();
            }
            
            else
            {
               // Every remaining level, Self included, counts organizations that list the caller
               // as a user or were created by the caller.
               organizationCount = await _dbContext.Organizations.AsNoTracking()
                   .Include(o => o.OrganizationUsers)
                   .Where(o =>
                                 (
                                     o.OrganizationUsers.Any(ot => ot.UserId == authUserId)
                                     ||
                                     o.CreatedById == authUserId
                                 ) && 
                                     (
                                         (o.CreatedAt >= startDate && o.CreatedAt <= endDate) ||
                                         (o.UpdatedAt >= startDate && o.UpdatedAt <= endDate)
                                     )
                   )
                   .CountAsync(); 
            }
            return organizationCount;
        }
     
     /// <summary>
     /// Returns the organizations in the window together with their creators' names, using the same
     /// date handling as the other entry points.
     /// </summary>
     public async Task<ResponseType> GetRecentCreatedOrganizations(ModuleAnalyticsFilter dto)
        {
            try
            {
                string currency = _jwtToken.ExtractCurrency();
                DateTime timeFrame_startDate = DateTime.MinValue, timeFrame_endDate = DateTime.MinValue, previousTimeFrame_startDate = DateTime.MinValue, previousTimeFrame_endDate = DateTime.MinValue;
                if (dto.FilterBy != null)
                {
                    (timeFrame_startDate, timeFrame_endDate, previousTimeFrame_startDate, previousTimeFrame_endDate) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                }
            
                if(dto.StartDate != null && dto.EndDate != null)
                {
                    timeFrame_startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month,  dto.StartDate.Value.Day);
                    timeFrame_endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
                    (previousTimeFrame_startDate, previousTimeFrame_endDate) = _analyticsSharedRepo.GetPreviousPeriod(timeFrame_startDate, timeFrame_endDate);
                }
             
                var organizations = await RecentOrganizations(timeFrame_startDate, timeFrame_endDate);

                return new ResponseType()
                {
                    StatusCode = 200, Message = "Data fetched successfully.",
                    Data = organizations
                };
            }
            catch(Exception ex)
            {
                return new ResponseType() { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

     /// <summary>
     /// Lists organization names and creator names within the window, scoped by visibility level
     /// like the count. No row limit is applied, so the whole window is returned.
     /// </summary>
     private async Task<List<RecentOrganizationDto>> RecentOrganizations(DateTime startDate, DateTime endDate)
     {
         string userTimezone = _jwtToken.ExtractTimezone();
         Guid authUserId = _jwtToken.ExtractUserId();
         var extractParentId = new ExtractParentId(_dbContext);
         var parentId = await extractParentId.GetParentIdAsync(authUserId);
         var visibility = new GetVisibilityLevel(_dbContext);
         var visibilityLevel =
             await visibility.GetVisibilityAsync(authUserId, "Module Based Analytics");

         startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
         endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

         var organizations = new List<RecentOrganizationDto>();

         // Owner and All visibility list every organization of the parent account in the window.
         if(parentId == authUserId || visibilityLevel == RoleEnums.VisibilityLevel.All)
         {
             // Sorting is on creation time, newest first. An old organization that entered the
             // window through a recent update is placed by its original creation time.
             organizations = await _dbContext.Organizations.AsNoTracking()
                 .Include(o => o.CreatedBy)
                 .Where(o => 
                     o.UserId == parentId && 
                     (
                         (o.CreatedAt >= startDate && o.CreatedAt <= endDate) ||
                         (o.UpdatedAt >= startDate && o.UpdatedAt <= endDate)
                     )                      
                 )
                 .OrderByDescending(o => o.CreatedAt)
                 .Select(o => new RecentOrganizationDto()
                 {
                     Name = o.Name,
                     CreatedBy = o.CreatedBy.Name
                 })
                 .ToListAsync();
         }

         else if (visibilityLevel == RoleEnums.VisibilityLevel.Team)
         {
             // Team ids are loaded first so they can be sent into the organization query. If the
             // caller has no teams, only organizations the caller created match.
             var userTeamIds = await _dbContext.UserTeams
                 .Where(ut => ut.UserId == authUserId)
                 .Select(ut => ut.TeamId)
                 .ToListAsync();

             organizations = await _dbContext.Organizations.AsNoTracking()
                 .Include(o => o.CreatedBy)
                 .Include(o => o.OrganizationTeams)
                 .Where(o => 
                     (
                         o.OrganizationTeams.Any(ot => userTeamIds.Contains(ot.TeamId))
                         ||
                         o.CreatedById == authUserId
                     ) &&
                         (
                             (o.CreatedAt >= startDate && o.CreatedAt <= endDate) ||
                             (o.UpdatedAt >= startDate && o.UpdatedAt <= endDate)
                         )  
                 )
                 .OrderByDescending(o => o.CreatedAt)
                 .Select(o => new RecentOrganizationDto()
                 {
                     Name = o.Name,
                     CreatedBy = o.CreatedBy.Name
                 })
                 .ToListAsync();
         }
         
         else
         {
             // Every remaining level, Self included, lists organizations that name the caller as a
             // user or were created by the caller. They are ordered and projected the same way as
             // in the other branches.
             organizations = await _dbContext.Organizations.AsNoTracking()
                 .Include(o => o.CreatedBy)
                 .Include(o => o.OrganizationUsers)
                 .Where(o => 
                      (
                             o.OrganizationUsers.Any(ot => ot.UserId == authUserId)
                             ||
                          o.CreatedById == authUserId
                      ) &&
                         (
                             (o.CreatedAt >= startDate && o.CreatedAt <= endDate) ||
                             (o.UpdatedAt >= startDate && o.UpdatedAt <= endDate)
                         )  
                 )
                 .OrderByDescending(o => o.CreatedAt)
                 .Select(o => new RecentOrganizationDto()
                 {
                     Name = o.Name,
                     CreatedBy = o.CreatedBy.Name
                 })
                 .ToListAsync(); 
         }

         return organizations;
     }
}
