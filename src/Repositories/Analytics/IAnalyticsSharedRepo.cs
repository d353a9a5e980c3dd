/*
 * Contract for helpers shared by the analytics repositories. It covers turning an optional filter
 * into a four-date tuple, finding the period before a range, building category labels and grouping
 * keys for dates, and computing a percentage from current and previous counts. It also loads
 * activity status, pipeline, user and team lists.
 */
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.Analytics;

public interface IAnalyticsSharedRepo
{
    (DateTime, DateTime, DateTime, DateTime) GetFilteredDates(AnalyticsFilterBy? filterBy);
    (DateTime previousStartDate, DateTime previousEndDate) GetPreviousPeriod(DateTime currentStartDate, DateTime currentEndDate);
    List<string> GenerateCategoriesByFilter(AnalyticsFilterBy filterBy, DateTime startDate, DateTime endDate);
    List<string> GenerateCategoriesByDateRange(DateTime startDate, DateTime endDate);
    string FormatDateForGrouping(DateTime date, AnalyticsFilterBy? filterBy,double? duration);
    double CalculateProgressPercentage(int current, int previous);
    Task<ResponseType> GetActivityStatusDDL();
    Task<ResponseType> GetPipelinesDDL(ModuleAnalyticsFilter filter);
    Task<ResponseType> GetUsers();
    Task<ResponseType> GetTeams();
}
