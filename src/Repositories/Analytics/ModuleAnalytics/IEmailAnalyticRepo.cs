/*
 * Contract for email analytics. Most queries take a CounterEmailAnalyticDto and return counts,
 * open and closed or responded splits, top senders or interactions, and associated accounts.
 * Reports are created with GenerateEmailReportAsync, listed with GetEmailGeneratedReportsAsync and
 * fetched by Guid through DownloadGeneratedEmailReportAsync.
 */
using obnora.DTO.Analytics.ModuleAnalytics.Email;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.Analytics.ModuleAnalytics;

public interface IEmailAnalyticRepo
{
    Task<ResponseType> GetEmailAccountsAsync();
    Task<ResponseType> GetEmailCountAsync(CounterEmailAnalyticDto dto);
    Task<ResponseType> GetOpenClosedAnalyticsAsync(CounterEmailAnalyticDto dto);
    Task<ResponseType> GetRespondedNotRespondedAsync(CounterEmailAnalyticDto dto);
    Task<ResponseType> GetTopEmailAnalysisAsync(CounterEmailAnalyticDto dto);
    Task<ResponseType> GetAssociatedAccountAsync(CounterEmailAnalyticDto dto);
    Task<ResponseType> GetTopInteractionAsync(CounterEmailAnalyticDto dto);
    Task<ResponseType> GetEmailGeneratedReportsAsync();
    Task<ResponseType> GenerateEmailReportAsync(GenerateEmailAnalyticReportDto dto);
    Task<ResponseType> DownloadGeneratedEmailReportAsync(Guid id);
}
