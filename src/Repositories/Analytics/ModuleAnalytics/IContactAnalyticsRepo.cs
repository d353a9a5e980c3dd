/*
 * Declares two asynchronous contact analytics queries, both taking a ModuleAnalyticsFilter and
 * returning ResponseType.
 */
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.Analytics.ModuleAnalytics;

public interface IContactAnalyticsRepo
{
    Task<ResponseType> GetContactCounts(ModuleAnalyticsFilter dto);
    Task<ResponseType> GetContactsAnalysis(ModuleAnalyticsFilter dto);
}
