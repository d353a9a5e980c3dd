/*
 * Builds an analytics overview of one pipeline: a query loads the pipeline with its teams, users,
 * boards, deals and activities, plus the boards of its child pipelines, and a second step turns a
 * loaded pipeline plus a date range and team/user filters into a PipelineOverviewDto.
 */
using obnora.Configurations;
using obnora.DTO;
using obnora.DTO.Analytics;
using obnora.DTO.Analytics.ModuleAnalytics.Pipeline;
using obnora.Models;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Analytics.ModuleAnalytics;

public partial class PipelineAnalyticsRepo : IPipelineAnalyticsRepo
{
    /// <summary>
    /// The pipeline is returned only when its Id equals pipelineId and either its ParentId or its
    /// UserId equals parentId. Otherwise FirstOrDefaultAsync yields null, and a pipelineId that is
    /// not a valid Guid string makes Guid.Parse throw a FormatException.
    /// </summary>
    private async Task<Models.Pipeline> GetPipelineOverviewQuery(Guid parentId, string pipelineId)
    {
        // AsNoTracking keeps this read-only graph out of the change tracker. AsSplitQuery sends
        // each included collection as its own SQL query instead of one join whose rows multiply
        // across boards, deals and activities.
        Models.Pipeline vm = await this._dbContext.Pipelines
                                             .AsNoTracking()
                                             .Include(p => p.PipelineTeams).ThenInclude(pt => pt.Team)
                                             .Include(p => p.PipelineUsers).ThenInclude(pu => pu.User)
                                             .Include(p => p.Boards).ThenInclude(b => b.Deals).ThenInclude(d => d.DealUsers)
                                             .Include(p => p.Boards).ThenInclude(b => b.Deals).ThenInclude(d => d.DealTeams)
                                             .Include(p => p.Children).ThenInclude(c => c.Boards).ThenInclude(b => b.Deals).ThenInclude(d => d.DealUsers)
                                             .Include(p => p.Children).ThenInclude(c => c.Boards).ThenInclude(b => b.Deals).ThenInclude(d => d.DealTeams)
                                             .Include(p => p.Children).ThenInclude(c => c.Boards).ThenInclude(b => b.Deals).ThenInclude(d => d.Activities)
                                             .Include(p => p.Children).ThenInclude(c => c.Boards).ThenInclude(b => b.Deals).ThenInclude(b => b.Activities).ThenInclude(b => b.ActivityUsers)
                                             .Include(p => p.Children).ThenInclude(c => c.Boards).ThenInclude(b => b.Deals).ThenInclude(b => b.Activities)
                                             .Include(p => p.Boards).ThenInclude(b => b.Deals).ThenInclude(b => b.Activities)
                                             .Include(p => p.Boards).ThenInclude(b => b.Deals).ThenInclude(b => b.Activities).ThenInclude(b => b.ActivityUsers)
                                             .AsSplitQuery()
                                             .Where(p => (p.ParentId == parentId || p.UserId == parentId) && p.Id == Guid.Parse(pipelineId))
                                             .FirstOrDefaultAsync();
        
        // Null when no pipeline matches, so callers must check it.
        return vm;
    }

    /// <summary>
    /// pipeline must be non-null, since its Name and Boards are read directly; the dates and
    /// filters go unchanged to both counting helpers.
    /// </summary>
    private PipelineOverviewDto ProcessPipelineOverviewData(Models.Pipeline pipeline, DateTime startDate, DateTime endDate, List<Guid> teamIds, Guid? userId)
    {
        // Stages counts only this pipeline's own boards, not its children's: a pipeline with four
        // boards reports 4.
        return new PipelineOverviewDto()
        {
            PipelineName = pipeline.Name,
            Stages = pipeline.Boards.Count,
            Deals = GetDealsCount(pipeline.Boards, startDate, endDate, teamIds, userId),
            Activities = GetActivitiesCount(pipeline.Boards, startDate, endDate, teamIds, userId)
        };
    }
}
