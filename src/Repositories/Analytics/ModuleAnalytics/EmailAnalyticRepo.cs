using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using obnora.Configurations;
using obnora.DTO.Analytics.ModuleAnalytics.Email;
using obnora.Models;
using obnora.Utils.Config;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;

namespace obnora.Repositories.Analytics.ModuleAnalytics;

// The figures of api/email-analytics. An Outlook account that is connected is read through Microsoft Graph
// (Settings.GraphBaseUrl); any other account answers from the messages the CRM keeps (EmailMessages, ClosedMessages).
// Reports are queued as RequestedReport rows that EmailAnalyticReportWorker fills with EmailReport rows.
public class EmailAnalyticRepo : IEmailAnalyticRepo
{
    /// <summary>
    /// The id of the extended property that GraphMails both expands and matches on; the expand
    /// filter and the p.Id comparison must use the same string, so both read it from here.
    /// </summary>
    const string OpenedClosedMessage = "String {0cc3f229-a48b-4c7f-b5f9-75579741eba0} Name IsOpenedClosed";
    private readonly DatabaseContext _dbContext;
    private readonly IJwtToken _jwtToken;
    private readonly ITimezoneHelper _timezoneHelper;
    private readonly IAnalyticsSharedRepo _analyticsSharedRepo;

    public EmailAnalyticRepo(DatabaseContext _dbContext, IJwtToken _jwtToken, ITimezoneHelper _timezoneHelper, IAnalyticsSharedRepo _analyticsSharedRepo)
    {
        this._dbContext = _dbContext;
        this._jwtToken = _jwtToken;
        this._timezoneHelper = _timezoneHelper;
        this._analyticsSharedRepo = _analyticsSharedRepo;
    }

    // One message of an account: who wrote to whom, when, and whether it was ours, read and closed.
    private record Mail(Guid AccountId, string Thread, string From, string To, DateTime At, bool IsSent, bool? IsRead, bool IsClosed);

    private static ResponseType Ok(object data) => new() { StatusCode = 200, Message = "Data fetched successfully.", Data = data };
    /// <summary>
    /// The inner exception's message is preferred, so a wrapped error reports its cause rather than
    /// the wrapper's message.
    /// </summary>
    private static ResponseType Error(Exception ex) => new() { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };

    // The signed-in user's mail accounts (and the account owner's).
    private async Task<List<Email>> Accounts()
    {
        var authUserId = _jwtToken.ExtractUserId();
        // Accounts of the parent user are included as well. When the user is the parent, both
        // conditions match the same rows and no account appears twice.
        var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(authUserId);
        // Ordered by address so the account list comes back in a stable order.
        return await _dbContext.Emails.AsNoTracking().Where(e => e.UserId == authUserId || e.UserId == parentId).OrderBy(e => e.UserEmail).ToListAsync();
    }

    // The range in UTC: StartDate..EndDate (whole days in the user's time zone) or else FilterBy.
    private (DateTime, DateTime) Range(CounterEmailAnalyticDto dto)
    {
        var timezone = _jwtToken.ExtractTimezone();
        // The FilterBy dates are always computed but are replaced only when both StartDate and
        // EndDate are given; a single one is ignored.
        var (startDate, endDate, _, _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy);
        if (dto.StartDate != null && dto.EndDate != null)
            (startDate, endDate) = (dto.StartDate.Value.Date, dto.EndDate.Value.Date.AddDays(1).AddTicks(-1));
        return (_timezoneHelper.ConvertToUtc(startDate, timezone), _timezoneHelper.ConvertToUtc(endDate, timezone));
    }

    private async Task<List<Mail>> Mails(CounterEmailAnalyticDto dto)
    {
        var (start, end) = Range(dto);
        // A null AccountId means all accounts. An id that is not among the user's accounts selects
        // nothing, so the figures come back as zeros rather than an error.
        var accounts = (await Accounts()).Where(a => dto.AccountId == null || a.Id == dto.AccountId).ToList();
        var mails = new List<Mail>();
        foreach (var account in accounts)
            mails.AddRange(account.EmailServiceProvider == "outlook" && account.IsConnected && !string.IsNullOrEmpty(account.AccessToken)
                ? await GraphMails(account, start, end) : await StoredMails(account, start, end));
        return mails;
    }

    private async Task<List<Mail>> StoredMails(Email account, DateTime start, DateTime end)
    {
        // Closed ids are loaded for the whole account, not only the range, and are matched in
        // memory below.
        var closed = await _dbContext.ClosedMessages.Where(c => c.EmailId == account.Id && c.IsClosed).Select(c => c.MessageId).ToListAsync();
        var messages = await _dbContext.EmailMessages.AsNoTracking()
            .Where(m => m.EmailId == account.Id && m.CreatedAt >= start && m.CreatedAt <= end).ToListAsync();
        // A stored message's thread is the other party's address, so its conversations are grouped
        // by address. IsRead is null here, so these messages count as neither read nor unread.
        return messages.Select(m => new Mail(account.Id, (m.IsSent ? m.To : m.From) ?? "", m.From ?? "", m.To ?? "", m.CreatedAt, m.IsSent, null,
            closed.Contains(m.MessageId))).ToList();
    }

    private async Task<List<Mail>> GraphMails(Email account, DateTime start, DateTime end)
    {
        var graph = new GraphServiceClient(Settings.GraphAuthentication(new SimpleTokenCredential(account.AccessToken!), new[] { "Mail.Read" }), Settings.GraphBaseUrl);
        var mails = new List<Mail>();
        // Each folder is queried on its own, and the folder alone decides IsSent.
        foreach (var folder in new[] { "inbox", "sentItems" })
        {
            var page = await graph.Me.MailFolders[folder].Messages.GetAsync(rc =>
            {
                // start and end are already UTC from Range, hence the Z suffix. Both bounds are
                // inclusive, as in StoredMails.
                rc.QueryParameters.Filter = $"receivedDateTime ge {start:yyyy-MM-ddTHH:mm:ssZ} and receivedDateTime le {end:yyyy-MM-ddTHH:mm:ssZ}";
                rc.QueryParameters.Expand = new[] { $"singleValueExtendedProperties($filter=id eq '{OpenedClosedMessage}')" };
                // At most 1000 messages per page; further pages are followed through OdataNextLink
                // until it is empty.
                rc.QueryParameters.Top = 1000;
            });
            while (page != null)
            {
            mails.AddRange((page?.Value ?? new()).Select(m => new Mail(account.Id, m.ConversationId ?? "",
                m.From?.EmailAddress?.Address ?? account.UserEmail, string.Join(",", m.ToRecipients?.Select(r => r.EmailAddress?.Address) ?? []),
                (m.ReceivedDateTime ?? m.CreatedDateTime ?? DateTimeOffset.UtcNow).UtcDateTime, folder == "sentItems", m.IsRead,
                m.SingleValueExtendedProperties?.Any(p => p.Id == OpenedClosedMessage && p.Value != "not-closed") == true)));
                page = string.IsNullOrEmpty(page.OdataNextLink) ? null
                    : await graph.Me.MailFolders[folder].Messages.WithUrl(page.OdataNextLink).GetAsync();
            }
        }
        return mails;
    }

    public async Task<ResponseType> GetEmailAccountsAsync()
    {
        try
        {
            var accounts = await Accounts();
            // No accounts gives a 404 rather than an empty list.
            if (accounts.Count == 0) return new ResponseType { StatusCode = 404, Message = "No email accounts found" };
            return Ok(accounts.Select(a => new { a.Id, Email = a.UserEmail, Provider = a.EmailServiceProvider, a.IsConnected }));
        }
        catch (Exception ex) { return Error(ex); }
    }

    public async Task<ResponseType> GetEmailCountAsync(CounterEmailAnalyticDto dto)
    {
        try
        {
            var mails = await Mails(dto);
            // ReadEmails + UnreadEmails can be less than ReceivedEmails, because stored messages
            // carry IsRead = null.
            var received = mails.Where(m => !m.IsSent).ToList();
            return Ok(new
            {
                TotalEmails = mails.Count, ReceivedEmails = received.Count, SentEmails = mails.Count - received.Count,
                ReadEmails = received.Count(m => m.IsRead == true), UnreadEmails = received.Count(m => m.IsRead == false)
            });
        }
        catch (Exception ex) { return Error(ex); }
    }

    // Conversations that were received: closed when one of their messages is closed, else open.
    public async Task<ResponseType> GetOpenClosedAnalyticsAsync(CounterEmailAnalyticDto dto)
    {
        try
        {
            // The key includes AccountId, so one thread seen by two accounts counts twice. Threads
            // that hold only sent messages are left out.
            var threads = (await Mails(dto)).GroupBy(m => (m.AccountId, m.Thread)).Where(t => t.Any(m => !m.IsSent)).ToList();
            var closed = threads.Count(t => t.Any(m => m.IsClosed));
            return Ok(new { Opened = threads.Count - closed, Closed = closed });
        }
        catch (Exception ex) { return Error(ex); }
    }

    // A received conversation is responded when its last message is ours.
    public async Task<ResponseType> GetRespondedNotRespondedAsync(CounterEmailAnalyticDto dto)
    {
        try
        {
            var threads = (await Mails(dto)).GroupBy(m => (m.AccountId, m.Thread)).Where(t => t.Any(m => !m.IsSent)).ToList();
            // OrderBy is stable, so when messages share the same At, the one added later decides.
            var responded = threads.Count(t => t.OrderBy(m => m.At).Last().IsSent);
            return Ok(new { Responded = responded, NotResponded = threads.Count - responded });
        }
        catch (Exception ex) { return Error(ex); }
    }

    // Received and sent messages by day of the user's time zone.
    public async Task<ResponseType> GetTopEmailAnalysisAsync(CounterEmailAnalyticDto dto)
    {
        try
        {
            var timezone = _jwtToken.ExtractTimezone();
            var (start, end) = Range(dto);
            var mails = await Mails(dto);
            var days = new List<string>();
            // Every local day of the range is listed, even with no mail, so Categories, Received
            // and Sent keep equal length and align by index; a range over three local days gives
            // three entries in each.
            for (var day = _timezoneHelper.ConvertToLocalTime(start, timezone).Date; day <= _timezoneHelper.ConvertToLocalTime(end, timezone).Date; day = day.AddDays(1))
                days.Add(day.ToString("yyyy-MM-dd"));
            // Uses the same "yyyy-MM-dd" format as Categories, so the string comparison matches.
            string Day(Mail m) => _timezoneHelper.ConvertToLocalTime(m.At, timezone).ToString("yyyy-MM-dd");
            return Ok(new
            {
                Categories = days,
                Received = days.Select(d => mails.Count(m => !m.IsSent && Day(m) == d)).ToList(),
                Sent = days.Select(d => mails.Count(m => m.IsSent && Day(m) == d)).ToList()
            });
        }
        catch (Exception ex) { return Error(ex); }
    }

    // The deals, contacts and organizations that the accounts' messages are attached to.
    public async Task<ResponseType> GetAssociatedAccountAsync(CounterEmailAnalyticDto dto)
    {
        try
        {
            var (start, end) = Range(dto);
            var ids = (await Accounts()).Where(a => dto.AccountId == null || a.Id == dto.AccountId).Select(a => a.Id).ToList();
            // Always read from stored messages, even for accounts whose other figures come from
            // Graph.
            var messages = await _dbContext.EmailMessages.AsNoTracking()
                .Where(m => ids.Contains(m.EmailId) && m.CreatedAt >= start && m.CreatedAt <= end).ToListAsync();
            return Ok(new
            {
                Deals = messages.Where(m => m.DealId != null).Select(m => m.DealId).Distinct().Count(),
                Contacts = messages.Where(m => m.ContactId != null).Select(m => m.ContactId).Distinct().Count(),
                Organizations = messages.Where(m => m.OrganizationId != null).Select(m => m.OrganizationId).Distinct().Count()
            });
        }
        catch (Exception ex) { return Error(ex); }
    }

    // The five addresses the accounts exchange most messages with.
    public async Task<ResponseType> GetTopInteractionAsync(CounterEmailAnalyticDto dto)
    {
        try
        {
            // The other party is taken: the recipients of sent mail and the sender of received
            // mail.
            var top = (await Mails(dto)).SelectMany(m => (m.IsSent ? m.To : m.From).Split(',', StringSplitOptions.RemoveEmptyEntries))
                .GroupBy(a => a.Trim().ToLower()).Select(g => new { Email = g.Key, Count = g.Count() })
                .OrderByDescending(x => x.Count).ThenBy(x => x.Email).Take(5).ToList();
            return Ok(top);
        }
        catch (Exception ex) { return Error(ex); }
    }

    private async Task<List<RequestedReport>> Reports()
    {
        var ids = (await Accounts()).Select(a => a.Id).ToList();
        // All reports are loaded and filtered in memory, newest first. A report is visible when it
        // shares at least one account with the user.
        return (await _dbContext.RequestedReports.AsNoTracking().OrderByDescending(r => r.CreatedAt).ToListAsync())
            .Where(r => r.SelectedAccounts != null && r.SelectedAccounts.Any(ids.Contains)).ToList();
    }

    public async Task<ResponseType> GetEmailGeneratedReportsAsync()
    {
        try
        {
            var reports = await Reports();
            return Ok(reports.Select(r => new { r.Id, r.FromDate, r.ToDate, r.SelectedAccounts, r.SelectedFilters, r.IsReportGenerated, r.CreatedAt }));
        }
        catch (Exception ex) { return Error(ex); }
    }

    public async Task<ResponseType> GenerateEmailReportAsync(GenerateEmailAnalyticReportDto dto)
    {
        try
        {
            var timezone = _jwtToken.ExtractTimezone();
            var accounts = (await Accounts()).Select(a => a.Id).ToList();
            var report = new RequestedReport
            {
                FromDate = _timezoneHelper.ConvertToUtc(dto.StartDate.Date, timezone),
                ToDate = _timezoneHelper.ConvertToUtc(dto.EndDate.Date.AddDays(1).AddTicks(-1), timezone),
                SelectedAccounts = dto.AccountIds?.Count > 0 ? dto.AccountIds.Where(accounts.Contains).ToList() : accounts,
                SelectedFilters = dto.FiltersBy
            };
            // Reached when every requested id belonged to someone else.
            if (report.SelectedAccounts.Count == 0) return new ResponseType { StatusCode = 404, Message = "No email accounts found" };
            _dbContext.RequestedReports.Add(report);
            // Only the request is saved. IsReportGenerated stays false until
            // EmailAnalyticReportWorker fills in the rows.
            await _dbContext.SaveChangesAsync();
            return new ResponseType { StatusCode = 200, Message = "Report requested; it will be generated shortly.", Data = new { report.Id } };
        }
        catch (Exception ex) { return Error(ex); }
    }

    public async Task<ResponseType> DownloadGeneratedEmailReportAsync(Guid id)
    {
        try
        {
            // Looked up through Reports(), so a report that shares no account with the user gets
            // the same 404 as one that does not exist.
            var report = (await Reports()).FirstOrDefault(r => r.Id == id);
            if (report == null) return new ResponseType { StatusCode = 404, Message = "Report not found" };
            if (!report.IsReportGenerated) return new ResponseType { StatusCode = 400, Message = "Report is not generated yet" };
            var rows = await _dbContext.EmailReports.AsNoTracking().Where(r => r.RequestedReportId == id).OrderBy(r => r.AccountEmail).ToListAsync();
            return Ok(new { report.Id, report.FromDate, report.ToDate, report.SelectedFilters, Accounts = rows });
        }
        catch (Exception ex) { return Error(ex); }
    }
}
