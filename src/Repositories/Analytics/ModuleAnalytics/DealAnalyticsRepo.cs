using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.DTO.Analytics.Module.Deal;
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.Models;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;

namespace obnora.Repositories.Analytics.ModuleAnalytics;

// The routes of api/module-analytics/deal; the counts and the engaged users are computed in the other pieces.
public partial class DealAnalyticsRepo : IDealAnalyticsRepo
{
    private readonly DatabaseContext _context;
    private readonly IJwtToken _claimsService;
    private readonly ITimezoneHelper _helperRepo;
    private readonly IAnalyticsSharedRepo _analyticsSharedRepo;
    private ITimezoneHelper _timeZoneService => _helperRepo;

    public DealAnalyticsRepo(DatabaseContext _context, IJwtToken _claimsService, ITimezoneHelper _helperRepo, IAnalyticsSharedRepo _analyticsSharedRepo)
    {
        this._context = _context;
        this._claimsService = _claimsService;
        this._helperRepo = _helperRepo;
        this._analyticsSharedRepo = _analyticsSharedRepo;
    }

    // The local start and end of the range that the filter names (FilterBy, or StartDate..EndDate).
    private (DateTime, DateTime) Dates(ModuleAnalyticsFilter dto)
    {
        DateTime startDate = DateTime.MinValue, endDate = DateTime.MinValue;
        if (dto.FilterBy != null) (startDate, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
        if (dto.StartDate != null && dto.EndDate != null)
        {
            startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day);
            endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);
        }
        return (startDate, endDate);
    }

    private static ResponseType Ok(object data) => new() { StatusCode = 200, Message = "Data fetched successfully.", Data = data };
    private static ResponseType Error(Exception ex) => new() { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };

    // The account's deals created or updated in the range (UTC), with their boards, pipelines, users and teams.
    private async Task<List<Deal>> DealsInRange(DateTime startDate, DateTime endDate)
    {
        var timezone = _claimsService.ExtractTimezone();
        var parentId = await new ExtractParentId(_context).GetParentIdAsync(_claimsService.ExtractUserId());
        startDate = _helperRepo.ConvertToUtc(startDate.Date, timezone);
        endDate = _helperRepo.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), timezone);
        return await _context.Deals.AsNoTracking()
            .Include(d => d.Board).ThenInclude(b => b.Pipeline)
            .Include(d => d.DealUsers!).ThenInclude(du => du.User)
            .Include(d => d.DealTeams!).ThenInclude(dt => dt.Team)
            .Where(d => d.UserId == parentId && !d.IsDeleted &&
                        ((d.CreatedAt >= startDate && d.CreatedAt <= endDate) ||
                         (d.UpdatedAt >= startDate && d.UpdatedAt <= endDate)))
            .ToListAsync();
    }

    public async Task<ResponseType> GetDealsActivtiesCount(ModuleAnalyticsFilter filter)
    {
        try
        {
            var (startDate, endDate) = Dates(filter);
            return Ok(await GetDealsActivitesCountAsync(startDate, endDate));
        }
        catch (Exception ex) { return Error(ex); }
    }

    public async Task<ResponseType> GetRevenueByUsers(ModuleAnalyticsFilter filter)
    {
        try
        {
            var (startDate, endDate) = Dates(filter);
            return Ok(await GetRevenueAsync(startDate, endDate));
        }
        catch (Exception ex) { return Error(ex); }
    }

    // Revenue of the won deals, by the deals' users and by their teams.
    private async Task<RevenueDataDto> GetRevenueAsync(DateTime startDate, DateTime endDate)
    {
        var currency = _claimsService.ExtractCurrency();
        var won = (await DealsInRange(startDate, endDate)).Where(d => d.Board.Name == "Won").ToList();
        return new RevenueDataDto
        {
            UsersRevenue = won.SelectMany(d => d.DealUsers!.Select(du => (du.User!.Name, d)))
                .GroupBy(x => x.Name)
                .Select(g => (g.Key, Count: g.Count(), Sum: g.Sum(x => x.d.Amount ?? 0)))
                .OrderByDescending(x => x.Sum)
                .Select(x => new DealsRevenueUserDto { Name = x.Key, DealsCount = x.Count, Revenue = $"{currency[0]} {x.Sum:N2}" })
                .ToList(),
            TeamsRevenue = won.SelectMany(d => d.DealTeams!.Select(dt => (dt.Team!.Name, d)))
                .GroupBy(x => x.Name)
                .Select(g => (g.Key, Count: g.Count(), Sum: g.Sum(x => x.d.Amount ?? 0)))
                .OrderByDescending(x => x.Sum)
                .Select(x => new DealsRevenueTeamDto { Name = x.Key, DealsCount = x.Count, Revenue = $"{currency[0]} {x.Sum:N2}" })
                .ToList()
        };
    }

    public async Task<ResponseType> GetUsersEngagedDeals(ModuleAnalyticsFilter filter)
    {
        try
        {
            var (startDate, endDate) = Dates(filter);
            var (bubbles, users) = await GetBubbleChartAndUsersDealsAsync(startDate, endDate);
            return Ok(new { BubbleChart = bubbles, UsersDeals = users });
        }
        catch (Exception ex) { return Error(ex); }
    }

    public async Task<ResponseType> GetDealsByPipelines(ModuleAnalyticsFilter filter)
    {
        try
        {
            var (startDate, endDate) = Dates(filter);
            var deals = await DealsInRange(startDate, endDate);
            var parentId = await new ExtractParentId(_context).GetParentIdAsync(_claimsService.ExtractUserId());
            var pipelines = await _context.Pipelines.AsNoTracking().Include(p => p.Children)
                .Where(p => p.UserId == parentId && p.ParentId == null && !p.IsDeleted).OrderBy(p => p.Name).ToListAsync();
            var data = pipelines.Select(p => new PipelineData
            {
                PipelineName = p.Name!,
                ParentId = p.ParentId,
                ChildPipelines = p.Children!.Select(c => new ChildPipelineData { Name = c.Name!, DealsCount = deals.Count(d => d.Board.PipelineId == c.Id) }).ToList(),
                DealsCount = deals.Count(d => d.Board.PipelineId == p.Id || p.Children!.Any(c => c.Id == d.Board.PipelineId))
            }).ToList();
            return Ok(data);
        }
        catch (Exception ex) { return Error(ex); }
    }

    public async Task<ResponseType> GetDealsByStages(ModuleAnalyticsFilter filter)
    {
        try
        {
            var (startDate, endDate) = Dates(filter);
            var stages = (await DealsInRange(startDate, endDate))
                .GroupBy(d => d.Board.Name)
                .Select(g => new DealStagesDto { StageName = g.Key!, DealsCount = g.Count() })
                .OrderByDescending(x => x.DealsCount).ToList();
            return Ok(new { stages = stages.Select(x => x.StageName).ToList(), deals = stages.Select(x => x.DealsCount).ToList() });
        }
        catch (Exception ex) { return Error(ex); }
    }

    // Amount of the deals in each stage, of one pipeline when pipelineValueId names it.
    public async Task<ResponseType> GetStageWisePipelineValue(ModuleAnalyticsFilter filter)
    {
        try
        {
            var (startDate, endDate) = Dates(filter);
            var stages = (await DealsInRange(startDate, endDate))
                .Where(d => string.IsNullOrEmpty(filter.pipelineValueId) || d.Board.PipelineId == Guid.Parse(filter.pipelineValueId))
                .GroupBy(d => d.Board.Name)
                .Select(g => new PipelineStagesDto { Name = g.Key!, Amount = g.Sum(d => d.Amount ?? 0) })
                .OrderByDescending(x => x.Amount).ToList();
            return Ok(new StageWisePipelineValueDto
            {
                TotalAmount = stages.Sum(x => x.Amount), Stages = stages.Select(x => x.Name).ToList(), Amount = stages.Select(x => x.Amount).ToList()
            });
        }
        catch (Exception ex) { return Error(ex); }
    }

    // The latest activities on the account's deals, in the user's time zone.
    public async Task<ResponseType> GetRecentActivities(ModuleAnalyticsFilter filter)
    {
        try
        {
            var (startDate, endDate) = Dates(filter);
            var timezone = _claimsService.ExtractTimezone();
            var dealIds = (await DealsInRange(startDate, endDate)).Select(d => d.Id).ToList();
            var activities = await _context.Activities.AsNoTracking().Include(a => a.ActivityStatus)
                .Where(a => a.DealId != null && dealIds.Contains(a.DealId.Value) && !a.IsDeleted)
                .OrderByDescending(a => a.CreatedAt).Take(10).ToListAsync();
            return Ok(activities.Select(a => new RecentActivityDto
            {
                ActivityName = a.Name!, Status = a.ActivityStatus?.Name!, CreatedOn = _helperRepo.ConvertToLocalTime(a.CreatedAt, timezone)
            }).ToList());
        }
        catch (Exception ex) { return Error(ex); }
    }
}
