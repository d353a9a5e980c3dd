/*
 * Contract for deal analytics queries. Every method takes the same ModuleAnalyticsFilter and
 * returns a ResponseType with counts, revenue per user, deals per pipeline or stage, stage values
 * or recent activities.
 */
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.Analytics.ModuleAnalytics;

public interface IDealAnalyticsRepo
{
    Task<ResponseType> GetDealsActivtiesCount(ModuleAnalyticsFilter filter);
    Task<ResponseType> GetRevenueByUsers(ModuleAnalyticsFilter filter);
    Task<ResponseType> GetUsersEngagedDeals(ModuleAnalyticsFilter filter);
    Task<ResponseType> GetDealsByPipelines(ModuleAnalyticsFilter filter);
    Task<ResponseType> GetDealsByStages(ModuleAnalyticsFilter filter);
    Task<ResponseType> GetStageWisePipelineValue(ModuleAnalyticsFilter filter);
    Task<ResponseType> GetRecentActivities(ModuleAnalyticsFilter filter);
}
