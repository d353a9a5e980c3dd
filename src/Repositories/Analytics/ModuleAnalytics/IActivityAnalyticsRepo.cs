/*
 * Declares four asynchronous activity analytics queries, each driven by one ModuleAnalyticsFilter
 * and returning a ResponseType, so filtering and result shape are left to implementations.
 */
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.Analytics.ModuleAnalytics;

public interface IActivityAnalyticsRepo
{
    Task<ResponseType> GetActivitiesCount(ModuleAnalyticsFilter filter);
    Task<ResponseType> GetActivitiesWithoutStatus(ModuleAnalyticsFilter filter);
    Task<ResponseType> GetRecentActivities(ModuleAnalyticsFilter filter);
    Task<ResponseType> GetMostActivitiesByUsers(ModuleAnalyticsFilter filter);
  
}
