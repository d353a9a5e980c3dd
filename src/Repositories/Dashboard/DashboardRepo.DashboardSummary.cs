/*
 * Builds the dashboard data for the current user from Entity Framework queries, with one raw SQL
 * query. ListDashboardSummary fills a keyed dictionary with organization details, deal and task
 * counts, up to ten child pipelines, a bookmarked pipeline id and the active plan name.
 * GetListDealsWithPipeline loads top-level pipelines with their boards and deals into memory, then
 * totals the deals the user is linked to directly or through a team. GetListChildPipelineByDealsId
 * lists the deals under the children of one pipeline, with dates formatted by SQL.
 * GetProposedRevenueData splits valued, non-lost deals by status. Each method uses
 * DecryptedUserId, user, context and the helpers of the partial class, and wraps its result in a
 * ResponseType.
 */
using obnora.DTO.Dashboard;
using obnora.Exceptions;
using obnora.Models;
using obnora.Models.Setting;
using obnora.Shared.Services.MenuAccess;
using obnora.Utils.Constants;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo : IDashboardRepo
    {
        public async Task<ResponseType> ListDashboardSummary()
        {
            // Every key is created up front with a null value, so the response body always carries
            // the same six keys even when a section finds nothing.
            Dictionary<string, object> responseDataList = new()
            {
                { "organizeInfo", null! },
                { "deals", null! },
                { "tasks", null! },
                { "pipelines", null! },
                { "favouritePipelineId", null! },
                { "chargesStatus", null! },
            };

            //Get organize Info
            var organization = context.Organizations.FirstOrDefault();
            // The organization defaults are kept as fallbacks for any user setting that is
            // missing.
            var organizationCurrency = organization?.DefaultCurrency;
            var organizationTimezone = organization?.DefaultTimeZone;
            var organizationDateFormat = organization?.DefaultDateFormat;
            var organizationTimeFormat = organization?.DefaultTimeFormat;

            OrganizationInfoDto organizationInfo = new()
            {
                OraganizeId = organization!.Id,
                OrganizationName = organization.Name,
                Address = organization.Addresss,
            };

            // The dictionary slot is overwritten in place, which keeps the key order set at
            // creation.
            responseDataList["organizeInfo"] = organizationInfo;

            //Get user timezone and dateformat and TimeFormat
            var userId = DecryptedUserId;
            var userSettings = context.UserSettings.Where(us => us.UserId == userId).FirstOrDefault();

            // Each value falls back on its own: a user with a Timezone but no Currency gets their
            // own timezone and the organization's currency.
            var userCurrency = userSettings?.Currency ?? organizationCurrency;
            var userTimezone = userSettings?.Timezone ?? organizationTimezone;
            var userDateFormat = userSettings?.DateFormat ?? organizationDateFormat;
            var userTimeFormat = userSettings?.TimeFormat ?? organizationTimeFormat;

            //Get Deals Count
            var dealsCountQuery = context.Deals
                .AsNoTracking()
                .Where(d => d.DealUsers.Any(du => du.UserId == userId) || d.DealTeams.Any(dt => dt.TeamId == user.TeamId))
                .Select(d => new
                {
                    d.IsLost,
                    d.IsWon,
                    d.Status,
                    d.IsConverted,
                    d.ActualValue
                });

            // Each CountAsync sends a separate query over the same filtered projection, and the
            // buckets are independent. Leads require IsConverted to be exactly false. Progress
            // deals accept null or false, so a progress lead is counted in both. The amount sums
            // deals whose IsConverted is not false, nulls included. For example, values 100
            // (true), 50 (null) and 30 (false) give "$150".
            var dealCounts = new DealsHomeOutputDto
            {
                NoOfLostDeals = await dealsCountQuery.CountAsync(d => d.IsLost ?? false),
                NoOfWonDeals = await dealsCountQuery.CountAsync(d => d.IsWon ?? false),
                NoOfProgressDeals = await dealsCountQuery.CountAsync(d => d.Status == DealStatus.Progress.ToString() && (d.IsConverted == null ||d.IsConverted == false)),
                NoOfLeads = await dealsCountQuery.CountAsync(d => d.IsConverted == false),
                DealsAmount = "$" + await dealsCountQuery.Where(d => d.IsConverted != false).SumAsync(d => d.ActualValue)
            };

            responseDataList["deals"] = dealCounts;

            //Get Tasks Count
            var tasksCountQuery = context.Tasks
                .AsNoTracking()
                .Where(t => t.CreatedBy == user.Id || t.CompletedBy == user.Id)
                .Select(t => new
                {
                    t.CompletedBy,
                    t.StartTime
                });

            // Completed counts tasks the user completed. Remaining counts tasks the user created
            // that someone else or nobody completed and that start at or after the current time,
            // converted to UTC with the resolved timezone.
            var taskCounts = new TasksHomeOutputDto
            {
                NoOfCompletedTasks = await tasksCountQuery.CountAsync(t => t.CompletedBy == user.Id),
                NoOfRemainingTasks = await tasksCountQuery.CountAsync(t => t.CompletedBy != user.Id && t.StartTime >= ConvertToUTCTime(DateTime.Now, userTimezone!))
            };

            responseDataList["tasks"] = taskCounts;

            //Get Pipelines
            var pipelines = await context.Pipelines
                .AsNoTracking()
                .Where(p =>
                    p.OrganizationId == organization!.Id &&
                    (p.PipelineUsers.Any(pu => pu.UserId == user.Id) ||
                     p.PipelineTeams.Any(pt => pt.TeamId == user.TeamId)) &&
                    p.ParentId != null)
                .Select(p => new AllPipelineOutputDto
                {
                    PipelineId = p.Id,
                    PipelineName = p.Name!,
                    ParentPipelineId = p.ParentId!.Value
                })
                .Take(10)
                .ToListAsync();

            responseDataList["pipelines"] = pipelines;

            // Favourite Pipeline
            var favouritePipeline = await context.Bookmarks
                .Where(b => b.UserId == user.Id && b.IsActive && b.PipelineId != null)
                .Select(b => new { b.PipelineId })
                .FirstOrDefaultAsync();

            // The first active bookmark that points at a pipeline gives the id; with no bookmark
            // the value stays null.
            responseDataList["favouritePipelineId"] = favouritePipeline?.PipelineId;

            // Only a subscription whose Status is exactly "Active" for this organization is read,
            // and SubPlan is included for its name.
            var userPlan = await context.UserSubPlans.AsNoTracking()
                .Include(x => x.SubPlan)
                .Where(x => x.OrganizationId == organization.Id && x.Status == "Active")
                .FirstOrDefaultAsync();

            // The days-left suffix is added only when the plan name is "Free Trial Plan" and the
            // status compares equal to "active". Otherwise the plain plan name is used, or null
            // when no plan was found.
            var userPlanText = userPlan?.SubPlan?.PlanName == "Free Trial Plan" && userPlan.Status == "active" ? userPlan?.SubPlan?.PlanName + " (Days left: " + DaysLeft(userPlan.NextChargesOn) + ")" : userPlan?.SubPlan?.PlanName;

            responseDataList["chargesStatus"] = userPlanText;

            return new ResponseType(status: 200, error: false, message: "Dashboard summary.", body: responseDataList);
        }
        public async Task<ResponseType> GetListDealsWithPipeline(string? search, int pageNumber, int pageSize)
        {
            var userId = DecryptedUserId;
            var userSettings = await context.UserSettings
                .AsNoTracking()
                .FirstOrDefaultAsync(us => us.UserId == userId);

            // Only the first character of the currency is used below, so "$" prints as "$" and
            // "USD" would print as "U".
            var userCurrency = userSettings?.Currency ?? "$";
            var userTimezone = userSettings?.Timezone;
            var userDateFormat = userSettings?.DateFormat ?? "yyyy-MM-dd";

            // Enumerable.Sum over double? skips null values and returns 0 for an empty set, so a
            // pipeline without matching deals shows a value like "$0.00".
            Func<IEnumerable<Deal>, double?> sumDealsAmount = deals => deals.Sum(d => d.ActualValue);
            Func<IEnumerable<Deal>, int> countDeals = deals => deals.Count();
            // Only the deal lists are de-duplicated by Id. Counts and sums run over the raw board
            // sequences.
            Func<IEnumerable<Deal>, IEnumerable<Deal>> filterDeals = deals => deals.DistinctBy(d => d.Id);

            // Both levels of boards, deals, deal users and deal teams are loaded eagerly, because
            // all later filtering and totals run in memory on these entities.
            var visiblePipelines = await context.Pipelines
                .AsNoTracking()
                .Include(p => p.Boards).ThenInclude(b => b.Deals).ThenInclude(d => d.DealUsers)
                .Include(p => p.Boards).ThenInclude(b => b.Deals).ThenInclude(d => d.DealTeams)
                .Include(p => p.Children).ThenInclude(c => c.Boards).ThenInclude(b => b.Deals).ThenInclude(d => d.DealUsers)
                .Include(p => p.Children).ThenInclude(c => c.Boards).ThenInclude(b => b.Deals).ThenInclude(d => d.DealTeams)
                .Where(p => p.ParentId == null &&
                            p.OrganizationId == user.OrganizationId &&
                            p.IsActive == true &&
                            p.IsArchive == false)
                .ToListAsync();

            var pipelineIds = visiblePipelines.Select(p => p.Id).ToList();
            
            // The early return sends a success response with no body.
            if (pipelineIds.Count == 0)
                return new ResponseType(200, false, "No pipelines found.");

            // Team membership comes from TeamUsers here, so every team of the user counts, not
            // only user.TeamId.
            var userTeamIds = await context.TeamUsers
                .AsNoTracking()
                .Where(tu => tu.UserId == userId)
                .Select(tu => tu.TeamId)
                .ToListAsync();

            // A deal belongs to the user when they are listed on it directly or when any of their
            // teams is.
            Func<Deal, bool> isUserDeal = d => d.DealUsers.Any(du => du.UserId == userId) || d.DealTeams.Any(dt => userTeamIds.Contains(dt.TeamId));
            Func<Deal, PipelineWithDealsDto> toDealDto = d => new PipelineWithDealsDto
            {
                DealId = d.Id,
                DealName = d.Name
            };
            
            // A pipeline with no children totals its own boards. A pipeline with children totals
            // only the children's boards, while its Deals list still comes from its own boards.
            // "N2" formats 1234.5 as 1,234.50 under the current culture.
            var dealsWithPipelines = visiblePipelines
                .Select(p => new DealsWithPipelinesDto
                {
                    PipelineId = p.Id,
                    PipelineName = p.Name,
                    CreatedDate = dateTimeHelper.ConvertToLocalTime(p.CreatedAt, userTimezone).ToString(userDateFormat),
                    Value = !p.Children.Any()
                        ? $"{userCurrency[0]}{sumDealsAmount(p.Boards.SelectMany(b => b.Deals).Where(isUserDeal))?.ToString("N2")}"
                        : $"{userCurrency[0]}{sumDealsAmount(p.Children.SelectMany(c => c.Boards).SelectMany(b => b.Deals).Where(isUserDeal))?.ToString("N2")}",
                    NoOfDeals = !p.Children.Any()
                        ? countDeals(p.Boards.SelectMany(b => b.Deals).Where(isUserDeal))
                        : countDeals(p.Children.SelectMany(c => c.Boards).SelectMany(b => b.Deals).Where(isUserDeal)),
                    ChildPipelines = p.Children.Select(child => new ChildPipelinesDto
                    {
                        PipelineId = child.Id,
                        PipelineName = child.Name,
                        NoOfDeals = countDeals(child.Boards.SelectMany(b => b.Deals).Where(isUserDeal)),
                        Value = $"{userCurrency[0]}{sumDealsAmount(child.Boards.SelectMany(b => b.Deals).Where(isUserDeal))?.ToString("N2")}",
                        CreatedDate = dateTimeHelper.ConvertToLocalTime(child.CreatedAt, userTimezone).ToString(userDateFormat),
                        Deals = filterDeals(child.Boards.SelectMany(b => b.Deals).Where(isUserDeal)).Select(toDealDto).ToList()
                    }).ToList(),
                    Deals = filterDeals(p.Boards.SelectMany(b => b.Deals).Where(isUserDeal)).Select(toDealDto).ToList()
                })
                .ToList();

            if (!string.IsNullOrWhiteSpace(search))
            {
                // The search runs after the DTOs are built. It is case-insensitive on pipeline,
                // child and deal names, and a top-level entry is kept whole when any one of them
                // matches.
                dealsWithPipelines = dealsWithPipelines
                    .Where(p => p.PipelineName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                                p.ChildPipelines.Any(c => c.PipelineName.Contains(search, StringComparison.OrdinalIgnoreCase)) ||
                                p.ChildPipelines.Any(c => c.Deals.Any(d => d.DealName.Contains(search, StringComparison.OrdinalIgnoreCase))) ||
                                p.Deals.Any(d => d.DealName.Contains(search, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
            }

            return new ResponseType(200, false, "Dashboard summary.", body: dealsWithPipelines);
        }

        public async Task<ResponseType> GetListChildPipelineByDealsId(Guid pipelineId)
        {
            Dictionary<string, object> responseDataList = new();

            var userId = DecryptedUserId;
            var userSettings = await context.UserSettings
                .AsNoTracking()
                .FirstOrDefaultAsync(us => us.UserId == userId);

            // Single quotes in the timezone are doubled because the value is placed inside a SQL
            // string literal.
            var userTimezone = userSettings?.Timezone?.Replace("'", "''");
            var userDateFormat = userSettings?.DateFormat;
            var userTimeFormat = userSettings?.TimeFormat;

            // Each deal is walked through its room and board to its pipeline, and only rows whose
            // pipeline's parent is pipelineId are kept, newest first. Stored times are read as
            // UTC, shifted to the user's zone and formatted. The team, team-user and task joins
            // add no columns, and the GROUP BY folds the repeated rows they produce into one row
            // per pipeline and deal. RoleName is always an empty string.
            var sql = $@"
                select 
                    p.Id AS PipelineId, 
                    p.CreatedAt, 
                    TRIM(p.Name) AS PipelineName,
                    d.Id,
                          '' as RoleName,
                          d.Status,
                    concat(FORMAT(p.CreatedAt AT TIME ZONE 'UTC' AT TIME ZONE '{userTimezone}', '{GetPostgresFormart(userDateFormat)}'), ' ', FORMAT(p.CreatedAt AT TIME ZONE 'UTC' AT TIME ZONE '{userTimezone}', '{GetPostgresFormart(userTimeFormat)}')) as CreatedDate,
                          FORMAT(d.[StatusDate] AT TIME ZONE 'UTC' AT TIME ZONE '{userTimezone}', '{GetPostgresFormart(userDateFormat)}') as StatusDate,
                          (SELECT STRING_AGG(p2.Name, ' → ') WITHIN GROUP (ORDER BY p2.CreatedAt DESC) 
                    FROM TR_Pipeline p2 
                    WHERE p2.Id = p.ParentId) as ParentPipeline
                from TR_Deal d 
                JOIN TR_DealRoom dr ON d.Id = dr.DealId 
                JOIN TR_Room r ON dr.RoomId = r.Id 
                JOIN TR_Board bd ON r.BoardId = bd.Id
                JOIN TR_Pipeline p ON bd.PipelineId = p.Id
                Left JOIN TR_Teams t ON t.TeamId = dr.TeamId
                Left JOIN TR_TeamUsers tu ON tu.TeamId = t.TeamId AND tu.Userid = '{DecryptedUserId}'
                Left Join TR_Task tk On tk.DealId = d.Id group by p.Id, p.CreatedAt, p.Name,p.ParentId, d.Id, d.Status,d.StatusDate
                having (p.CreatedAt is not null)
                AND p.ParentId = '{pipelineId}' 
                ORDER BY p.CreatedAt DESC";
            // The rows are mapped onto ListChildPipline and stored under a single key.
            var sqldata = await context.SqlQueryList<ListChildPipline>(sql).ToListAsync();
            responseDataList.Add("listChildPipeline", sqldata);

            return new ResponseType(status: (int)ResponseStatus.SUCCESS, error: false, message: "success", body: responseDataList);
        }

        public async Task<ResponseType> GetProposedRevenueData()
        {
            // IsLost != true also admits deals whose IsLost is null. A deal needs a positive
            // actual or proposed value, and the query has no user or organization filter.
            var deals = await context.Deals.AsNoTracking().Where(d => d.IsLost!=true && (d.ActualValue>0 || d.ProposedValue>0)).ToListAsync();

            // Whole Deal entities are returned. Deals whose status is neither Proposed nor
            // Progress are loaded but left out of both lists.
            var responseDataList = new Dictionary<string, dynamic>()
            {
                { "proposedDeals", deals.Where(d => d.Status == DealStatus.Proposed.ToString()).ToList() },
                { "progressDeals", deals.Where(d => d.Status == DealStatus.Progress.ToString()).ToList() }
            };

            return new ResponseType(status: (int)ResponseStatus.SUCCESS, error: false, message: "success", body: responseDataList);
        }

    }
}
