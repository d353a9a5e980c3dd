/*
 * Contract for product analytics: totals, active and inactive counts, top users and recent
 * products, each filtered by ModuleAnalyticsFilter.
 */
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.Analytics.ModuleAnalytics
{
    public interface IProductAnalyticsRepo
    {
        Task<ResponseType> GetProductsCount(ModuleAnalyticsFilter filter);
        Task<ResponseType> GetActiveInActiveCount(ModuleAnalyticsFilter filter);
        Task<ResponseType> GetTopUsersProduct(ModuleAnalyticsFilter filter);
        Task<ResponseType> GetRecentProducts(ModuleAnalyticsFilter filter);
    }
}
