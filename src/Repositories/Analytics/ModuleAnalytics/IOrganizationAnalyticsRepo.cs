/*
 * Contract for organization analytics: counts, recently created organizations and an analysis, all
 * driven by ModuleAnalyticsFilter.
 */
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.Analytics.ModuleAnalytics;

public interface IOrganizationAnalyticsRepo
{
    Task<ResponseType> GetOrganizationsCount(ModuleAnalyticsFilter filter);
    Task<ResponseType> GetRecentCreatedOrganizations(ModuleAnalyticsFilter filter);
    Task<ResponseType> GetOrganizationAnalysis(ModuleAnalyticsFilter filter);
   
}
