/*
 * Generates pending email analytics reports in the background, reading mailbox data from Microsoft
 * Graph for each connected Outlook account named in a requested report. On every interval,
 * RunAsync calls DoTheReportGenerationThing, which loads requested reports not yet generated from
 * the database, builds a Graph client from each account's stored access token, and calls a
 * counting helper for each requested metric. The helpers read the inbox for the report's date
 * range, group messages by conversation, and, for most metrics, fetch each whole conversation
 * before classifying it. Each successful account produces one EmailReport row, and its report is
 * flagged as generated in the same save.
 */
using Azure.Core;
using AutoMapper;
using obnora.Configurations;
using obnora.Models;
using obnora.Responses.emails;
using obnora.Utils.Config;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Microsoft.Extensions.Hosting;
using Microsoft.Graph;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Serilog;
using System.Dynamic;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Kiota.Abstractions;
using Microsoft.AspNetCore.Http.HttpResults;

namespace obnora.ServiceWorkers;

/// <summary>
/// Registered as a hosted service; it owns its own cancellation source so StopAsync can end the
/// loop that StartAsync leaves running.
/// </summary>
public class EmailAnalyticReportWorker : IHostedService
{
    private readonly ILogger<EmailAnalyticReportWorker> _logger;

    private readonly IServiceProvider _serviceProvider;

    private readonly IConfiguration _configuration;
    /// <summary>
    /// Tenant, client id and client secret are set once in the constructor; the Graph calls below
    /// authenticate with each account's stored access token instead.
    /// </summary>
    private readonly string _tenantId;
    private readonly string _clientId;
    private readonly string _clientSecret;
    /// <summary>
    /// The first constant is an OData filter clause used inside $expand so Graph returns only the
    /// named extended property; the second is the bare property id that ClosedOpenedCount compares
    /// property Ids against.
    /// </summary>
    const string OpenedClosedMessage = "id eq 'String {0cc3f229-a48b-4c7f-b5f9-75579741eba0} Name IsOpenedClosed'";
    const string OpenedClosedPropertyId = "String {0cc3f229-a48b-4c7f-b5f9-75579741eba0} Name IsOpenedClosed";

    public EmailAnalyticReportWorker(
        ILogger<EmailAnalyticReportWorker> logger,
        IServiceProvider serviceProvider,
        IConfiguration configuration)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _configuration = configuration;

        // The tenant is fixed rather than read from configuration, while the two application
        // credentials come from the AzureAd configuration section.
        _tenantId = "common";
        _clientId = _configuration.GetValue<string>("AzureAd:APPLICATION_ID");
        _clientSecret = _configuration.GetValue<string>("AzureAd:CLIENT_SECRET");
    }

    /// <summary>
    /// Cancelled only by StopAsync; its token is the one RunAsync and every Graph or database call
    /// in a pass observe.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();

    // The loop runs beside the host (StartAsync must return for the host to start) until StopAsync.
    public Task StartAsync(CancellationToken cancellationToken) { _ = RunAsync(_stopping.Token); return Task.CompletedTask; }

    // Start work flow
    private async Task RunAsync(CancellationToken stoppingToken)
    {
        // Cancellation surfaces as OperationCanceledException from Task.Delay or a pass, and
        // catching it here ends the loop quietly instead of faulting the discarded task.
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await DoTheReportGenerationThing(stoppingToken);
                // The interval is read from configuration on every iteration, so a changed value
                // applies from the next wait; when the key is missing the default of 5.0 minutes
                // is used.
                await Task.Delay(TimeSpan.FromMinutes(_configuration.GetValue("EmailAnalyticReportWorker:IntervalMinutes", 5.0)), stoppingToken); // Runs every 5 minutes
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Email analytic report worker is stopping.");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Only signals the token; the running pass is not awaited, so the host may finish stopping
        // while a Graph call is still unwinding.
        _stopping.Cancel();

    }

    /// <summary>
    /// One pass over all pending reports. A failure for one account is logged and the next account
    /// is tried; a failure outside the account loop, or a cancellation, is logged by the outer
    /// catch and ends the pass.
    /// </summary>
    private async Task DoTheReportGenerationThing(CancellationToken cancellationToken)
    {
        // A fresh scope per pass gives each pass its own DatabaseContext, since a hosted service
        // is a singleton and cannot hold a scoped context.
        using var scope = _serviceProvider.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<DatabaseContext>();

        try
        {
        // Reports whose flag is still false are reloaded every pass, so a report whose accounts
        // all fail or are skipped is retried at the next interval.
        var reports = await dbContext.RequestedReports
            .Where(query => query.IsReportGenerated == false)
            .ToListAsync();
     
        if (reports.Count <= 0) return;

            var emailScopes = new[] { "Mail.Read" };

            foreach (var report in reports)
            {
                // A report with a null or empty account list is skipped and never flagged, so it
                // is picked up again on every pass.
                if (report?.SelectedAccounts?.Count > 0)
                {
                    foreach (var account in report.SelectedAccounts)
                    {
                        // OperationCanceledException is excluded from this catch, so cancellation
                        // escapes to the outer handler instead of moving on to the next account.
                        try
                        {
                        // Whitelist of metric names; any requested filter not in this list is
                        // dropped, and a null filter list becomes empty, which still saves a
                        // report holding only the account email and report id.
                        var allFilters = new[] {
                            "totalEmail",
                            "replied",
                            "notReplied",
                            "read",
                            "unread",
                            "closedEmail",
                            "openedEmail",
                            "notResponded",
                            "responded",
                            "avgResponseTime"
                        };

                        var validFilters = report.SelectedFilters?
                                               .Where(query => allFilters.Contains(query))
                                               .ToArray() ?? Array.Empty<string>();

                        // For Each Connected Account
                        var emailAccount = await dbContext.Emails
                            .Where(query => !string.IsNullOrEmpty(query.AccessToken) && query.IsConnected == true && query.EmailServiceProvider == "outlook" && query.Id == account)
                            .FirstOrDefaultAsync();

                        // No row is written when the account is not a connected Outlook account
                        // with a non-empty token, or when its owning user is missing; the report
                        // then stays pending.
                        if (emailAccount is not null)
                        {
                            // The stored token is used directly as a bearer credential; an expired
                            // token makes the Graph call throw, and the per-account catch logs it.
                            var credential = new SimpleTokenCredential(emailAccount.AccessToken);
                            var graphClient = new GraphServiceClient(Settings.GraphAuthentication(credential, emailScopes), Settings.GraphBaseUrl);

                            var me = await graphClient.Me.GetAsync();

                            var StartDate = report.FromDate;
                            var EndDate = report.ToDate;

                            // Setting is included because the not-responded window and the time
                            // zone both come from it; the code reads it without a null check.
                            var currentUser = await dbContext.Users.Include(query => query.Setting).Where(query => query.Id == emailAccount.UserId).FirstOrDefaultAsync(cancellationToken);

                            if (currentUser is not null)
                            {
                                var _timezoneHelper = scope.ServiceProvider.GetRequiredService<ITimezoneHelper>();

                                int notRespondedHour = currentUser.Setting.NotRespondedHours;
                                string userTimezone = currentUser.Setting.TimeZone;

                                var newReport = new EmailReport();

                                // Dates are converted to ISO 8601 round-trip strings with an
                                // offset, because the count helpers put them straight into a Graph
                                // $filter on receivedDateTime.
                                if (validFilters.Contains("totalEmail"))
                                {
                                    var startDateString = new DateTimeOffset(report.FromDate).ToString("o");
                                    var endDateString = new DateTimeOffset(report.ToDate).ToString("o");

                                    var totalEmailsCount = await TotalEmailsCount(graphClient, startDateString, endDateString, userTimezone, _timezoneHelper);

                                    if (validFilters.Contains("totalEmail")) newReport.TotalEmailCount = totalEmailsCount.ToString();
                                }

                                // Paired metrics share one helper call, and only the requested
                                // side is copied onto the report; for example, asking only for
                                // "replied" still computes both numbers but stores just
                                // RepliedCount.
                                if (validFilters.Contains("replied") || validFilters.Contains("notReplied"))
                                {
                                    dynamic repliedNotRepliedCount = await RepliedNotRepliedCount(graphClient, StartDate, EndDate, userTimezone, _timezoneHelper);

                                    if (validFilters.Contains("replied")) newReport.RepliedCount = repliedNotRepliedCount.Replied.ToString();
                                    if (validFilters.Contains("notReplied")) newReport.NotRepliedCount = repliedNotRepliedCount.NotReplied.ToString();
                                }

                                // Read and unread are separate count-only queries, so each one
                                // costs a Graph request only when its filter is selected.
                                if (validFilters.Contains("read") || validFilters.Contains("unread"))
                                {
                                    string startDateString = new DateTimeOffset(report.FromDate).ToString("o");
                                    string endDateString = new DateTimeOffset(report.ToDate).ToString("o");

                                    if (validFilters.Contains("read"))
                                    {
                                        var totalReadEmailsCount = await TotalReadEmailsCount(graphClient, startDateString, endDateString, userTimezone, _timezoneHelper);
                                        newReport.ReadCount = totalReadEmailsCount.ToString();
                                    }

                                    if (validFilters.Contains("unread"))
                                    {
                                        var totalUnReadEmailsCount = await TotalUnreadEmailsCount(graphClient, startDateString, endDateString, userTimezone, _timezoneHelper);
                                        newReport.UnreadCount = totalUnReadEmailsCount.ToString();;
                                    }
                                }

                                if (validFilters.Contains("closedEmail") || validFilters.Contains("openedEmail"))
                                {
                                    dynamic closedOpenedCount = await ClosedOpenedCount(graphClient, StartDate, EndDate, userTimezone, _timezoneHelper);

                                    if (validFilters.Contains("closedEmail")) newReport.ClosedCount = closedOpenedCount.Closed.ToString();
                                    if (validFilters.Contains("openedEmail")) newReport.OpenedCount = closedOpenedCount.Opened.ToString();
                                }

                                // The user's NotRespondedHours setting sets how long a customer's
                                // last message may wait before the thread counts as not responded.
                                if (validFilters.Contains("notResponded") || validFilters.Contains("responded"))
                                {
                                    dynamic respondedNotRespondedCount = await RespondedNotRespondedCount(graphClient, StartDate, EndDate, notRespondedHour, userTimezone, _timezoneHelper);

                                    if (validFilters.Contains("notResponded")) newReport.NotRespondedCount = respondedNotRespondedCount.NotResponded.ToString();
                                    if (validFilters.Contains("responded")) newReport.RespondedCount = respondedNotRespondedCount.Responded.ToString();
                                }

                                if (validFilters.Contains("avgResponseTime"))
                                {
                                    var averageResponseTime = await AvgResponseTimeCount(graphClient, StartDate, EndDate, userTimezone, _timezoneHelper);

                                    if (validFilters.Contains("avgResponseTime")) newReport.AvgResponseTime = averageResponseTime;
                                }
                                
                                newReport.AccountEmail = emailAccount.UserEmail;
                                newReport.RequestedReportId = report.Id;
                                
                                // The flag is set on the first account that succeeds, and
                                // SaveChangesAsync commits the new row and the flag together;
                                // later accounts of the same report still run in this pass because
                                // the list is already in memory.
                                dbContext.EmailReports.Add(newReport);
                                report.IsReportGenerated = true;
                                await dbContext.SaveChangesAsync(cancellationToken);
                            }
                        }
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            // Logged with report and account ids; nothing from this account is
                            // saved and the loop continues with the next account.
                            _logger.LogError(ex, "Failed to generate email report {ReportId} for account {AccountId}", report.Id, account);
                        }
                    }
                }
            }
            return;
        }
        catch (Exception ex)
        {
            // A cancellation that arrives during a pass also ends up here and is logged as an
            // error before RunAsync's delay throws and stops the loop.
            _logger.LogError(ex, "Email analytic report generation failed.");
            return;
        }
    }

    /// <summary>
    /// Classifies each inbox conversation in the range by who sent its latest non-draft message and
    /// how long ago, returning NotResponded and Responded on an ExpandoObject.
    /// </summary>
    private async Task<ExpandoObject> RespondedNotRespondedCount(GraphServiceClient graphClient, DateTime startDate, DateTime endDate, int notRespondedHour, string userTimezone, ITimezoneHelper _timezoneHelper)
    {
        int notRespondedCount = 0;
        int respondedCount = 0;
        // Now in the user's time zone; compared against each thread's deadline, which is converted
        // the same way.
        var currentTime = _timezoneHelper.ConvertToLocalTime(DateTime.UtcNow, userTimezone);

        var me = await graphClient.Me.GetAsync();

        var start = new DateTimeOffset(startDate).ToString("o");
        var end = new DateTimeOffset(endDate).ToString("o");

        // Fetch inbox messages
        var response = await graphClient.Me.MailFolders["inbox"].Messages.GetAsync(
            (requestConfiguration) =>
            {
                // Bounds are inclusive (ge and le), so a message received exactly at the range end
                // is included.
                requestConfiguration.QueryParameters.Filter = $"receivedDateTime ge {start} and receivedDateTime le {end}";
                // The expand asks Graph to return the opened or closed extended property alongside
                // each message.
                requestConfiguration.QueryParameters.Expand = new[] { $"singleValueExtendedProperties($filter={OpenedClosedMessage})" };
                // Graph returns pages of up to 1000 messages; the loop below follows OdataNextLink
                // until no link remains and appends each page to the first one.
                requestConfiguration.QueryParameters.Top = 1000;
            });

        var messages = response.Value;
        var nextLink = response.OdataNextLink;
        while (!string.IsNullOrEmpty(nextLink))
        {
            var page = await graphClient.Me.MailFolders["inbox"].Messages.WithUrl(nextLink).GetAsync();
            messages.AddRange(page?.Value ?? new List<Message>());
            nextLink = page?.OdataNextLink;
        }

        // Grouping by ConversationId turns inbox messages into threads; only each group's key is
        // used below, because the whole conversation is fetched again.
        var groupedByConversationId = messages
            .GroupBy(message => message.ConversationId)
            .Select(thread => new
            {
                ThreadId = thread.Key,
                Messages = thread.OrderBy(msg => msg.ReceivedDateTime).ToList()
            })
            .ToList();

        foreach (var group in groupedByConversationId)
        {
            // Queries all of the user's messages, not just the inbox, so the user's own replies in
            // sent items become part of the thread.
            var threadResponse = await graphClient.Me.Messages.GetAsync((requestConfiguration) =>
                {
                    requestConfiguration.QueryParameters.Filter = $"conversationId eq '{group.ThreadId}'";
                    requestConfiguration.QueryParameters.Expand = new[] { $"singleValueExtendedProperties($filter={OpenedClosedMessage})" };
                });

            List<Message> messagesList = threadResponse.Value;

            // Drafts are excluded so an unsent reply does not make the thread look answered; the
            // latest remaining message by received time decides the outcome.
            var filteredMessage = messagesList
                .Where(query => query.IsDraft == false)
                .OrderBy(query => query.ReceivedDateTime)
                .LastOrDefault();

            if (filteredMessage is not null)
            {
                // The deadline is the last message's received clock time plus NotRespondedHours,
                // converted to local. With 48 hours and a customer message received at 10:00 on
                // day 1, the deadline is 10:00 on day 3, and a pass at noon on day 2 counts the
                // thread in neither total.
                var messageDate = filteredMessage.ReceivedDateTime!.Value.DateTime;
                var adjust48HourTime = _timezoneHelper.ConvertToLocalTime(messageDate.AddHours(notRespondedHour), userTimezone);

                    // The outcome is decided from filteredMessage alone; this loop only picks
                    // which branch records it, based on whether each message carries extended
                    // properties.
                    foreach (var singleMessage in messagesList)
                    {
                        if (singleMessage.SingleValueExtendedProperties is not null)
                        {
                            foreach (var property in singleMessage.SingleValueExtendedProperties)
                            {
                                // A property whose Id differs from the filter-clause constant lets
                                // the thread be counted; the break leaves only this property loop,
                                // and the scan moves on to the next message in the thread.
                                if (property.Id != OpenedClosedMessage)
                                {
                                    // Not responded means the latest message is from someone other
                                    // than the mailbox owner and its deadline has passed; a
                                    // customer message still inside the window is counted in
                                    // neither total.
                                    if (filteredMessage.From.EmailAddress.Address != me.Mail && adjust48HourTime <= currentTime)
                                    {
                                        // Increment count if customer message replied to TO_Time AND TO_Time is less
                                        notRespondedCount++;
                                        break;
                                    }
                                    else if (filteredMessage.From.EmailAddress.Address == me.Mail)
                                    {
                                        // Increment count if the last message in the thread is from the user
                                        respondedCount++;
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A message with no expanded properties records the outcome, and this
                            // break leaves the message loop, so the thread is counted at most once
                            // on this path.
                            if (filteredMessage.From.EmailAddress.Address != me.Mail && adjust48HourTime <= currentTime)
                            {
                                // Increment count if customer message replied to TO_Time IS FALSE AND TO_Time is less
                                notRespondedCount++;
                                break;
                            }
                            else if (filteredMessage.From.EmailAddress.Address == me.Mail)
                            {
                                // Increment count if the last message in the thread is from the user
                                respondedCount++;
                                break;
                            }
                        }
                    }
            }
        }

        // An ExpandoObject is returned so the caller can read NotResponded and Responded through
        // dynamic.
        dynamic response2 = new ExpandoObject();

        response2.NotResponded = notRespondedCount;
        response2.Responded = respondedCount;

        return response2;
    }

    /// <summary>
    /// Counts inbox messages received in the range without downloading them: Top of 1 and the
    /// page-size header keep the payload to one message, while $count asks Graph for the total.
    /// </summary>
    private async Task<int> TotalEmailsCount(GraphServiceClient graphClient, string startDate, string endDate, string userTimezone, ITimezoneHelper _timezoneHelper)
    {
        int totalEmails = 0;
        try
        {
            // Fetch inbox messages
            var response = await graphClient.Me.MailFolders["inbox"].Messages.GetAsync(
                (requestConfiguration) =>
                {
                    requestConfiguration.QueryParameters.Filter = $"receivedDateTime ge {startDate} and receivedDateTime le {endDate}";
                    requestConfiguration.QueryParameters.Top = 1;
                    // The ConsistencyLevel eventual header is what Graph requires for $count on
                    // message collections; without it the count may not be returned.
                    requestConfiguration.Headers.Add("Prefer", "odata.maxpagesize=1");
                    requestConfiguration.Headers.Add("ConsistencyLevel", "eventual");
                    requestConfiguration.QueryParameters.Count = true;
                });

            // A missing response or count becomes 0, and the 64-bit count is narrowed to int.
            totalEmails = (int)(response?.OdataCount).GetValueOrDefault();
        }
        catch (Exception ex)
        {
            // The exception is written to the console and rethrown, so the per-account catch still
            // logs it and nothing is saved for that account.
            Console.WriteLine(ex);
            throw;
        }

        return totalEmails;
    }

    /// <summary>
    /// Same count-only query as TotalEmailsCount with isRead eq false added; a missing count yields
    /// 0, and errors propagate to the per-account catch.
    /// </summary>
    private async Task<int> TotalUnreadEmailsCount(GraphServiceClient graphClient, string startDate, string endDate, string userTimezone, ITimezoneHelper _timezoneHelper)
    {
        int totalEmails = 0;
        // Fetch inbox messages
        var response = await graphClient.Me.MailFolders["inbox"].Messages.GetAsync(
            (requestConfiguration) =>
            {
                requestConfiguration.QueryParameters.Filter = $"receivedDateTime ge {startDate} and receivedDateTime le {endDate} and isRead eq false";
                requestConfiguration.QueryParameters.Top = 1;
                requestConfiguration.Headers.Add("Prefer", "odata.maxpagesize=1");
                requestConfiguration.Headers.Add("ConsistencyLevel", "eventual");
                requestConfiguration.QueryParameters.Count = true;
            });

        totalEmails = (int)(response?.OdataCount).GetValueOrDefault();
        return totalEmails;
    }

    /// <summary>
    /// Mirror of TotalUnreadEmailsCount with isRead eq true, so read plus unread equals the total
    /// for the same range when counts are exact.
    /// </summary>
    private async Task<int> TotalReadEmailsCount(GraphServiceClient graphClient, string startDate, string endDate, string userTimezone, ITimezoneHelper _timezoneHelper)
    {
        int totalEmails = 0;
        // Fetch inbox messages
        var response = await graphClient.Me.MailFolders["inbox"].Messages.GetAsync(
            (requestConfiguration) =>
            {
                requestConfiguration.QueryParameters.Filter = $"receivedDateTime ge {startDate} and receivedDateTime le {endDate} and isRead eq true";
                requestConfiguration.QueryParameters.Top = 1;
                requestConfiguration.Headers.Add("Prefer", "odata.maxpagesize=1");
                requestConfiguration.Headers.Add("ConsistencyLevel", "eventual");
                requestConfiguration.QueryParameters.Count = true;
            });

        totalEmails = (int)(response?.OdataCount).GetValueOrDefault();
        return totalEmails;
    }

    /// <summary>
    /// Decides opened or closed per inbox conversation from the extended property on its latest
    /// inbox message, with no refetch of the full thread.
    /// </summary>
    private async Task<ExpandoObject> ClosedOpenedCount(GraphServiceClient graphClient, DateTime startDate, DateTime endDate, string userTimezone, ITimezoneHelper _timezoneHelper)
    {
        var me = await graphClient.Me.GetAsync();

        var start = new DateTimeOffset(startDate).ToString("o");
        var end = new DateTimeOffset(endDate).ToString("o");

        // Fetch inbox messages
        var response = await graphClient.Me.MailFolders["inbox"].Messages.GetAsync(
            (requestConfiguration) =>
            {
                // The same range filter, property expansion and paging as
                // RespondedNotRespondedCount, but the result is used only within the inbox groups.
                requestConfiguration.QueryParameters.Filter = $"receivedDateTime ge {start} and receivedDateTime le {end}";
                requestConfiguration.QueryParameters.Expand = new[] { $"singleValueExtendedProperties($filter={OpenedClosedMessage})" };
                requestConfiguration.QueryParameters.Top = 1000;
            });

        var messages = response.Value;
        var nextLink = response.OdataNextLink;
        while (!string.IsNullOrEmpty(nextLink))
        {
            var page = await graphClient.Me.MailFolders["inbox"].Messages.WithUrl(nextLink).GetAsync();
            messages.AddRange(page?.Value ?? new List<Message>());
            nextLink = page?.OdataNextLink;
        }
        var groupedByConversationId = messages
            .GroupBy(message => message.ConversationId)
            .Select(thread => new
            {
                ThreadId = thread.Key,
                Messages = thread.OrderBy(msg => msg.ReceivedDateTime).ToList()
            })
            .ToList();

        int closedCount = 0;
        int openedCount = 0;

        foreach (var group in groupedByConversationId)
        {
            // The group was sorted by ReceivedDateTime, so LastOrDefault is the most recently
            // received inbox message of the thread.
            var lastMessage = group.Messages.LastOrDefault();
            if (lastMessage is not null)
            {
                // With properties present, each matching property valued "not-closed" adds one to
                // opened and any other value adds one to closed; a non-null list without the
                // property adds to neither.
                if (lastMessage.SingleValueExtendedProperties is not null)
                {
                    openedCount += lastMessage.SingleValueExtendedProperties.Count(query => query.Id == OpenedClosedPropertyId && query.Value == "not-closed");
                }
                else if (lastMessage.SingleValueExtendedProperties is null)
                {
                    // A message with no expanded properties counts as opened.
                    openedCount++;
                }

                if (lastMessage.SingleValueExtendedProperties is not null)
                {
                    closedCount += lastMessage.SingleValueExtendedProperties.Count(query => query.Id == OpenedClosedPropertyId && query.Value != "not-closed");
                }
            }
        }

        // Returned as an ExpandoObject carrying Closed and Opened for the caller's dynamic access.
        dynamic response2 = new ExpandoObject();

        response2.Closed = closedCount;
        response2.Opened = openedCount;

        return response2;
    }

    /// <summary>
    /// Counts inbox conversations as replied when the latest non-draft message in the whole
    /// conversation comes from the mailbox owner, and as not replied otherwise.
    /// </summary>
    private async Task<ExpandoObject> RepliedNotRepliedCount(GraphServiceClient graphClient, DateTime startDate, DateTime endDate, string userTimezone, ITimezoneHelper _timezoneHelper)
    {
        dynamic response = new ExpandoObject();

        var start = new DateTimeOffset(startDate).ToString("o");
        var end = new DateTimeOffset(endDate).ToString("o");

        var me = await graphClient.Me.GetAsync();

        // The sent count and received-thread count are filled into this object, but only Replied
        // and NotReplied go back on the returned ExpandoObject.
        EmailInteractionResponse result = new EmailInteractionResponse();

        // Fetch inbox messages
        var receivedMessages = await graphClient.Me.MailFolders["inbox"].Messages.GetAsync(
            (requestConfiguration) =>
            {
                requestConfiguration.QueryParameters.Filter = $"receivedDateTime ge {start} and receivedDateTime le {end}";
                requestConfiguration.QueryParameters.Top = 1000;
            });

        // Count-only query on sent items, using the same Top of 1, page-size, eventual-consistency
        // and $count settings as TotalEmailsCount.
        var sentMessages = await graphClient.Me.MailFolders["sentItems"].Messages.GetAsync((requestConfiguration) =>
            {
                requestConfiguration.QueryParameters.Filter = $"receivedDateTime ge {start} and receivedDateTime le {end}";
                requestConfiguration.QueryParameters.Top = 1;
                requestConfiguration.Headers.Add("Prefer", "odata.maxpagesize=1");
                requestConfiguration.Headers.Add("ConsistencyLevel", "eventual");
                requestConfiguration.QueryParameters.Count = true;
            });

        var receivedMessageList = receivedMessages?.Value;
        var nextLink = receivedMessages?.OdataNextLink;
        while (!string.IsNullOrEmpty(nextLink))
        {
            var page = await graphClient.Me.MailFolders["inbox"].Messages.WithUrl(nextLink).GetAsync();
            receivedMessageList.AddRange(page?.Value ?? new List<Message>());
            nextLink = page?.OdataNextLink;
        }

        // A null first page leaves messageGroup null, and the null-forgiving access just below
        // would then throw into the per-account catch.
        var messageGroup = receivedMessageList is not null ? receivedMessageList
            .GroupBy(message => message.ConversationId)
            .Select(thread => new
            {
                ThreadId = thread.Key,
                Messages = thread.OrderBy(msg => msg.ReceivedDateTime).ToList()
            })
            .ToList() : null;

        // ReceivedEmailCount is the number of distinct inbox conversations, not the number of
        // messages.
        result.SentEmailCount = sentMessages?.OdataCount.ToString() ?? "0";
        result.ReceivedEmailCount = messageGroup!.Count.ToString();

        int repliedCount = 0;
        int notRepliedCount = 0;

        foreach (var group in messageGroup)
        {
            var threadResponse = await graphClient.Me.Messages.GetAsync((requestConfiguration) =>
                {
                    requestConfiguration.QueryParameters.Filter = $"conversationId eq '{group.ThreadId}'";
                    requestConfiguration.QueryParameters.Expand = new[] { $"singleValueExtendedProperties($filter={OpenedClosedMessage})" };
                });

            List<Message> messagesList = threadResponse.Value;

            // A conversation with one message, or none, counts as not replied without checking the
            // sender; for example, a lone customer email is not replied.
            if (messagesList.Count <= 1)
            {
                notRepliedCount++;
            }
            else
            {
                // For longer threads, drafts are dropped and the latest message by received time
                // decides: from the mailbox owner's address is replied, anything else is not
                // replied, and a thread of only drafts counts toward neither.
                var lastMessage = messagesList
                    .Where(query => query.IsDraft == false)
                    .OrderBy(query => query.ReceivedDateTime)
                    .LastOrDefault();

                if (lastMessage is not null)
                {
                    if (lastMessage.From.EmailAddress.Address == me.Mail)
                    {
                        repliedCount++;
                    }
                    else
                    {
                        notRepliedCount++;
                    }
                }
            }
        }

        response.Replied = repliedCount;
        response.NotReplied = notRepliedCount;

        return response;
    }

    /// <summary>
    /// Averages the time from a mailbox owner's message to the next message from someone else
    /// across inbox conversations, and returns it as hours:minutes:seconds.
    /// </summary>
    private async Task<string> AvgResponseTimeCount(GraphServiceClient graphClient, DateTime startDate, DateTime endDate, string userTimezone, ITimezoneHelper _timezoneHelper)
    {
        var me = await graphClient.Me.GetAsync();
        
        EmailInteractionResponse result = new EmailInteractionResponse();

        var start = new DateTimeOffset(startDate).ToString("o");
        var end = new DateTimeOffset(endDate).ToString("o");

        var receivedMessages = await graphClient.Me.MailFolders["inbox"].Messages.GetAsync(
            (requestConfiguration) =>
            {
                requestConfiguration.QueryParameters.Filter = $"receivedDateTime ge {start} and receivedDateTime le {end}";
                requestConfiguration.QueryParameters.Top = 1000;
            });

        var sentMessages = await graphClient.Me.MailFolders["sentItems"].Messages.GetAsync((requestConfiguration) =>
            {
                requestConfiguration.QueryParameters.Filter = $"receivedDateTime ge {start} and receivedDateTime le {end}";
                requestConfiguration.QueryParameters.Top = 1;
                requestConfiguration.Headers.Add("Prefer", "odata.maxpagesize=1");
                requestConfiguration.Headers.Add("ConsistencyLevel", "eventual");
                requestConfiguration.QueryParameters.Count = true;
            });

        
        // Despite its name, this holds the list of inbox messages, extended by paging, not a
        // count.
        var receivedMessageCount = receivedMessages?.Value;
        var nextLink = receivedMessages?.OdataNextLink;
        while (!string.IsNullOrEmpty(nextLink))
        {
            var page = await graphClient.Me.MailFolders["inbox"].Messages.WithUrl(nextLink).GetAsync();
            receivedMessageCount.AddRange(page?.Value ?? new List<Message>());
            nextLink = page?.OdataNextLink;
        }

        var messageGroup = receivedMessageCount is not null ? receivedMessageCount
            .GroupBy(message => message.ConversationId)
            .Select(thread => new
            {
                ThreadId = thread.Key,
                Messages = thread.OrderBy(msg => msg.ReceivedDateTime).ToList()
            })
            .ToList() : null;

        result.SentEmailCount = sentMessages?.OdataCount.ToString() ?? "0";
        result.ReceivedEmailCount = messageGroup!.Count.ToString();

        // The running total and the number of measured replies; the average is their quotient.
        var totalResponseTime = TimeSpan.Zero;
        var validResponse = 0;
        // DateTime.MinValue marks that no owner message is pending; the marker is declared outside
        // the thread loop, so a pending time carries into the next thread.
        var firstMessageSentAt = DateTime.MinValue;

        foreach (var group in messageGroup)
        {
            var threadResponse = await graphClient.Me.Messages.GetAsync((requestConfiguration) =>
                {
                    requestConfiguration.QueryParameters.Filter = $"conversationId eq '{group.ThreadId}'";
                    requestConfiguration.QueryParameters.Expand = new[] { $"singleValueExtendedProperties($filter={OpenedClosedMessage})" };
                });

            List<Message> messagesList = threadResponse.Value;

            // Messages are walked in the order Graph returned them, with no sort; an owner message
            // sets or replaces the pending start time, and the next message from someone else
            // closes the pair.
            foreach (var message in messagesList)
            {
                if (message.From.EmailAddress.Address == me.Mail)
                {
                    // The start uses CreatedDateTime of the owner's message while the end uses
                    // ReceivedDateTime of the other party's message, both as clock time without
                    // offset.
                    firstMessageSentAt = message.CreatedDateTime!.Value.DateTime;

                }
                else if (firstMessageSentAt != DateTime.MinValue)
                {
                    // A pair adds its gap to the total, and the marker is reset so a later message
                    // from the same party is not measured again until the owner writes once more.
                    var responseTime = message.ReceivedDateTime!.Value.DateTime - firstMessageSentAt;
                    totalResponseTime += responseTime;
                    validResponse++;
                    firstMessageSentAt = DateTime.MinValue;
                }
            }
        }

        var avgResponseTimeInMinutes = TimeSpan.Zero;

        // With no measured pairs the average stays zero and formats as "00:00:00".
        if (validResponse > 0)
        {
            // Averaging by ticks keeps sub-second precision; for example, gaps of 30 and 90
            // minutes total 120 minutes, which divided by 2 gives 60 minutes.
            avgResponseTimeInMinutes = TimeSpan.FromTicks(totalResponseTime.Ticks / validResponse);
        }

        // Whole hours are written separately because the \:mm\:ss pattern drops the days
        // component; an average of 90061 seconds gives 25 hours, 1 minute and 1 second, which
        // formats as "25:01:01", and 60 minutes gives "01:00:00".
        result.EmailResponseTime = ((int)avgResponseTimeInMinutes.TotalHours).ToString("00") + avgResponseTimeInMinutes.ToString(@"\:mm\:ss");

        var averageString = result.EmailResponseTime;

        return averageString;
    }
}
