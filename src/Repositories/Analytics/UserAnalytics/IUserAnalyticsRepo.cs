/*
 * Declares the asynchronous query contract behind per-user analytics on pipelines, deals,
 * activities, products and organization contacts. All fourteen members take the same
 * UserAnalyticsFilter and return a Task of ResponseType, so callers build one filter and read
 * every result the same way.
 */
using obnora.DTO.Analytics.UserAnalytics;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.Analytics.UserAnalytics
{
    public interface IUserAnalyticsRepo
    {
        /// <summary>
        /// The contract itself imposes no call order and no shared state between these queries.
        /// </summary>
        Task<ResponseType> GetEngagedPipelines(UserAnalyticsFilter dto);
        Task<ResponseType> GetPipelinesRevenue(UserAnalyticsFilter dto);
        Task<ResponseType> GetDealsWorking(UserAnalyticsFilter dto);
        Task<ResponseType> GetWonDeals(UserAnalyticsFilter dto);
        Task<ResponseType> GetLossDeals(UserAnalyticsFilter dto);
        Task<ResponseType> GetOpenDeals(UserAnalyticsFilter dto);
        Task<ResponseType> GetDealsByStages(UserAnalyticsFilter dto);
        Task<ResponseType> GetActivitiesWithoutStatus(UserAnalyticsFilter dto);
        Task<ResponseType> GetRecentActiveActivities(UserAnalyticsFilter dto);
        Task<ResponseType> GetRecentCompletedActivities(UserAnalyticsFilter dto);
        Task<ResponseType> GetProducts(UserAnalyticsFilter dto);
        Task<ResponseType> GetClosedDeals(UserAnalyticsFilter dto);
        Task<ResponseType> GetMovedDeals(UserAnalyticsFilter dto);
        Task<ResponseType> GetOrganizationsContacts(UserAnalyticsFilter dto);
    }
}
