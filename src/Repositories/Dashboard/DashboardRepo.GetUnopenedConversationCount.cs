/*
 * Counts the caller's Outlook conversations in a time window and how many of them are still marked
 * "not-closed", and returns both numbers. It looks up the user, the parent account and the
 * connected mailboxes in the database. For each mailbox it calls Microsoft Graph with the stored
 * access token and pages through inbox messages not sent by the mailbox owner. It then groups
 * those messages by conversation and reads the IsOpenedClosed extended property on each
 * conversation's newest message.
 */
using obnora.Data;
using obnora.DTO.Dashboard;
using obnora.Models;
using obnora.Repositories.Email;
using obnora.Services;
using obnora.Services.Session;
using obnora.Utils.Config;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;
using Google.Cloud.Storage.V1;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Serilog;
using System.Security.Claims;
using obnora.DTO.Pagination;
using obnora.DTO.Emails.Dashboard;
using obnora.Services.UserFilter;
using obnora.Repositories.User;
using obnora.Services.RedisCache;

namespace obnora.Repositories.Dashboard
{
    public partial class DashboardRepo : IDashboardRepo
    {
        public async Task<ResponseType> GetUnopenedConversationCount(EmailKpiDto emailKpiDto)
        {
            var response = new ResponseType();
            try
            {
                var timezone = _userSession.ExtractTimezone();
                var authUserId = _userSession.ExtractUserId();
                var parentId = await _commonRepo.GetParentIdAsync(authUserId);
                var emailSettings = await _context.UserSettings.FirstOrDefaultAsync(query => query.UserId == authUserId);
                var timegap = emailSettings?.NotRespondedHours ?? 72;

                var currentTimeInUtc = _loggedInUserDetailsService.ConvertToLocalTime(DateTime.UtcNow, timezone);

                // Keeps connected Outlook accounts (provider compared case-insensitively) that the
                // caller created, or controller accounts owned by the parent. The query stays
                // deferred until ToListAsync, so the optional Id filter below is applied in the
                // database.
                var mailAccounts = _context.Emails.Where(query =>
                    query.EmailServiceProvider.ToLower() == "outlook" &&
                    query.IsConnected == true &&
                    (
                        query.AccessType == EmailAccessRoleEnums.Email_Creator && query.UserId == authUserId ||
                        query.AccessType == EmailAccessRoleEnums.Email_Controller && query.UserId == parentId
                    ));

                if (emailKpiDto.EmailAccountKpiId != null)
                {
                    // A malformed account id makes Guid.Parse throw, which the catch turns into a
                    // 500 response.
                    mailAccounts = mailAccounts.Where(query => query.Id == Guid.Parse(emailKpiDto.EmailAccountKpiId));
                }

                var emails = await mailAccounts.ToListAsync();

                // Returns 404 before any Graph call when no account matches, including when the
                // requested account id exists but belongs to someone else.
                if (emails.Count == 0)
                {
                    response.StatusCode = 404;
                    response.Message = "No emails found on the server!";
                    return response;
                }

                string[] graphScopes = ["Mail.Read"];
                var totalCount = 0;
                var unopenedCount = 0;

                // This range is used only when the request does not supply both StartDate and
                // EndDate.
                var timeRange = GetTimeRange(emailKpiDto.FilterBy, timezone);

                foreach (var email in emails)
                {
                    var getConversation = email.AccessToken;
                    var tokenCredential = new SimpleTokenCredential(getConversation);
                    var graphClient = new GraphServiceClient(tokenCredential, graphScopes);
                    // The profile gives the mailbox address that the filter below uses to exclude
                    // the owner's own sent messages.
                    var user = await graphClient.Me.GetAsync();

                    var start = "";
                    var end = "";

                    if (emailKpiDto.StartDate != null && emailKpiDto.EndDate != null)
                    {
                        var formattedStart = DateTime.Parse(emailKpiDto.StartDate);
                        var formattedEnd = DateTime.Parse(emailKpiDto.EndDate);
                        // DateTimeOffset takes its offset from the parsed DateTime's Kind, and "o"
                        // gives the ISO 8601 form the OData filter needs.
                        start = new DateTimeOffset(formattedStart).ToString("o");
                        end = new DateTimeOffset(formattedEnd).ToString("o");
                    }
                    else
                    {
                        start = new DateTimeOffset(timeRange.start).ToString("o");
                        end = new DateTimeOffset(timeRange.end).ToString("o");
                    }

                    var inbox = await graphClient.Me.MailFolders["inbox"].Messages.GetAsync(option =>
                    {
                        // Falls back to UserPrincipalName when Mail is null. It lowercases the
                        // address and doubles single quotes so the address stays a valid OData
                        // string literal.
                        option.QueryParameters.Filter = $"receivedDateTime ge {start} and receivedDateTime le {end} and !(from/emailAddress/address eq '{(user.Mail ?? user.UserPrincipalName).ToLower().Replace("'", "''")}') and isDraft eq false";
                        option.QueryParameters.Select = ["Subject", "From", "conversationId", "receivedDateTime", "BodyPreview", "body", "isDraft"];
                        option.QueryParameters.Top = 5000;
                        // Expands only the IsOpenedClosed property, so a message's extended
                        // property list holds at most that entry.
                        option.QueryParameters.Expand = ["SingleValueExtendedProperties($filter=Id eq 'String {0cc3f229-a48b-4c7f-b5f9-75579741eba0} Name IsOpenedClosed')"];
                    });

                    var allMessages = new List<Microsoft.Graph.Models.Message>();
                    // Follows OdataNextLink until Graph stops returning one, so the count covers
                    // every page, not just the first.
                    while (inbox?.Value != null)
                    {
                        allMessages.AddRange(inbox.Value);
                        if (string.IsNullOrEmpty(inbox.OdataNextLink)) break;
                        inbox = await graphClient.Me.MailFolders["inbox"].Messages.WithUrl(inbox.OdataNextLink).GetAsync();
                    }

                    // Sorting each group newest first makes FirstOrDefault below pick the
                    // conversation's latest message.
                    var groupedThreads = allMessages
                        .GroupBy(message => message.ConversationId)
                        .Select(thread => new
                        {
                            ConversationId = thread.Key,
                            Messages = thread.OrderByDescending(msg => msg.ReceivedDateTime).ToList(),
                        }).ToList();

                    foreach (var thread in groupedThreads)
                    {
                        var latestMessage = thread.Messages.FirstOrDefault();

                        if (latestMessage != null)
                        {
                            // With three threads whose latest messages have "not-closed", "closed"
                            // and a null property list, the result is total 3 and unopened 2. A
                            // null list counts as both total and unopened.
                            if (latestMessage.SingleValueExtendedProperties != null)
                            {
                                unopenedCount += latestMessage.SingleValueExtendedProperties.Count(query => query.Id == "String {0cc3f229-a48b-4c7f-b5f9-75579741eba0} Name IsOpenedClosed" && query.Value == "not-closed");
                            }
                            else if (latestMessage.SingleValueExtendedProperties == null)
                            {
                                unopenedCount += 1;
                                totalCount += 1;
                            }

                            // An empty but non-null list adds nothing to either count.
                            if (latestMessage.SingleValueExtendedProperties != null)
                            {
                                totalCount += latestMessage.SingleValueExtendedProperties.Count(query => query.Id == "String {0cc3f229-a48b-4c7f-b5f9-75579741eba0} Name IsOpenedClosed");
                            }
                        }
                    }
                }

                response.StatusCode = 200;
                response.Message = "Message details fetched successfully!";
                // Data carries a two-element array: index 0 is the total and index 1 is the
                // unopened count, summed over all accounts.
                response.Data = new { totalCount = new[] { totalCount, unopenedCount } };
            }
            catch (Exception ex)
            {
                // Any failure, such as a Graph error, an expired token or an unparsable date,
                // returns 500 with the exception message and no partial counts.
                response.StatusCode = 500;
                response.Message = ex.Message;
            }

            return response;
        }
    }
}
