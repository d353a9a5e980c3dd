/*
 * Declares eight asynchronous pipeline analytics queries, all taking one ModuleAnalyticsFilter and
 * returning a Task of ResponseType for callers to await.
 */
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.Analytics.ModuleAnalytics;

public interface IPipelineAnalyticsRepo
{
    Task<ResponseType> GetPipelinesWithDealsCount(ModuleAnalyticsFilter dto);
    Task<ResponseType> GetPipelinesWithoutDeal(ModuleAnalyticsFilter dto);
    /// <summary>
    /// The three Top5 queries share one signature; any limit or ordering lives in implementations,
    /// not this contract.
    /// </summary>
    Task<ResponseType> GetTop5PipelinesByWonDeals(ModuleAnalyticsFilter dto);
    Task<ResponseType> GetTop5PipelinesByLostDeals(ModuleAnalyticsFilter dto);
    Task<ResponseType> GetTop5PipelinesWithHighestRevenue(ModuleAnalyticsFilter dto);
    Task<ResponseType> GetPipelinesConnectedWithUsersTeams(ModuleAnalyticsFilter dto);
    Task<ResponseType> GetPipelineValues(ModuleAnalyticsFilter dto);
    Task<ResponseType> GetPipelineOverview(ModuleAnalyticsFilter dto);
}
