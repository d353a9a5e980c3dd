/*
 * Returns one page of a mail folder's messages after an in-memory search, day-range filter and
 * priority sort. FetchFilterEmails is asked for the whole folder, and its listing is unwrapped and
 * mapped to FilterEmailsDto. The search, date and sort steps then each replace the list in turn,
 * and Skip/Take cuts the page last. A non-OK fetch response is passed back as it is, and any
 * exception becomes a 500.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using obnora.Utils.ResponseTypes;
using obnora.DTO.Mails;
using Newtonsoft.Json;
using Microsoft.AspNetCore.SignalR;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MailKit.Search;
using MimeKit;
using Microsoft.Extensions.Options;
using MailKit.Net.Smtp;
using System.Net.Mail;
using MimeKit.Utils;
using Hangfire;
using Google.Apis.Storage.v1.Data;
using System.Web;
using obnora.Utils.Constants;
using Twilio.Rest.Api.V2010.Account;


    /// <summary>
    /// Init Class For Service File
    /// </summary>
    public partial class EmailService
    {

        /// <summary>
        /// Fetches filtered emails based on search query, date range, and sorting.
        /// </summary>
        /// <param name="EmailId">email ID of the user</param>
        /// <param name="folder">folder name (e.g., "Inbox", "Sent") from where messages are fetched</param>
        /// <param name="searchQuery">search text</param>
        /// <param name="pageNumber">index of the page for paagination</param>
        /// <param name="pageSize">number of objects per page</param>
        /// <param name="filterBy">range for dates</param>
        /// <param name="sortBy">1 for non-urgent first, 2 for normal first, any other value for urgent first</param>
        /// <returns> A <see cref="ResponseType"/> containing Filtered Emails </returns>
        public async Task<ResponseType> FetchAndFilterEmails(Guid EmailId, string folder, string searchQuery, int pageNumber, int pageSize, FilterBy? filterBy, int? sortBy)
        {
            ResponseType response = new ResponseType();
            try
            {
                ResponseType res = await FetchFilterEmails(EmailId, folder, 1, int.MaxValue); // the whole folder: the search, dates and sort below see every message, and the page is cut after them
                res.Data = (res.Data?.GetType().GetProperty("Emails") ?? res.Data?.GetType().GetProperty("mails"))?.GetValue(res.Data) ?? res.Data; // the listings hold the messages under "Emails" or "mails"
                // Only an OK fetch goes on to filtering; any other status code skips all of it and
                // the fetch's own response is returned unchanged.
                if (res.StatusCode == (int)HttpStatusCodes.OK)
                {
                    List<FilterEmailsDto> emails = new List<FilterEmailsDto>();
                    // When Data is not a sequence of FetchEmailsDto, for example null after the
                    // unwrap above, nothing is mapped and the list stays empty.
                    if (res.Data is IEnumerable<FetchEmailsDto> fetchedEmails)
                    {
                        foreach (var email in fetchedEmails)
                        {
                            FilterEmailsDto em = new FilterEmailsDto()
                            {
                                SenderName = email.Sender,
                                RecipientName = email.To,
                                Subject = email.Subject,
                                Body = email.Body,
                                DateReceived = email.DateTime,
                                Priority = email.Priority
                            };
                            emails.Add(em);
                        }
                    }

                    // An empty folder or an unrecognised payload ends here with status OK, this
                    // message and no Data, before any search, date or page step runs.
                    if (emails == null || !emails.Any())
                    {
                        response.StatusCode = (int)HttpStatusCodes.OK;
                        response.Message = "No Emails found related to search.";
                        return response;
                    }

                    // Matching is a case-insensitive substring test on subject, body, sender and
                    // recipient, and a null field counts as no match. For example, query "inv"
                    // keeps a message whose subject is "Invoice"; a null or empty query keeps
                    // every message.
                    if (!string.IsNullOrEmpty(searchQuery))
                    {
                        emails = emails.Where(e =>
                                            (e.Subject?.Contains(searchQuery, StringComparison.OrdinalIgnoreCase) ?? false) ||
                                            (e.Body?.Contains(searchQuery, StringComparison.OrdinalIgnoreCase) ?? false) ||
                                            (e.SenderName?.Contains(searchQuery, StringComparison.OrdinalIgnoreCase) ?? false) ||
                                            (e.RecipientName?.Contains(searchQuery, StringComparison.OrdinalIgnoreCase) ?? false)
                                        ).ToList();
                    }

                    // The range applies only when both ends are given; with either end missing, no
                    // date filtering happens at all.
                    if (filterBy?.FromDate != null && filterBy?.ToDate != null)
                    {
                        // Both ends and each message time are cut to their calendar date, so the
                        // range covers whole days at both ends: a message at 23:59 on the ToDate
                        // day is kept.
                        DateTime fromDate = filterBy.FromDate.Value.Date;
                        DateTime toDate = filterBy.ToDate.Value.Date;
                        emails = emails.Where(e => e.DateReceived.Date >= fromDate && e.DateReceived.Date <= toDate).ToList();
                    }

                    // Each order ranks priorities 0 to 3, and any value outside the three named
                    // levels ranks 3, last. OrderBy is stable, so messages of equal rank keep the
                    // order the fetch returned; with no sortBy, that fetched order is left as it
                    // is.
                    if (sortBy != null)
                    {
                        if (sortBy == 1)
                        {
                            emails = [.. emails.OrderBy(t => t.Priority == MessagePriority.NonUrgent ? 0 :
                                                           t.Priority == MessagePriority.Normal ? 1 :
                                                           t.Priority == MessagePriority.Urgent ? 2 : 3)];
                        }
                        else if (sortBy == 2)
                        {
                            emails = [.. emails.OrderBy(t => t.Priority == MessagePriority.Normal ? 0 :
                                                            t.Priority == MessagePriority.Urgent ? 1 :
                                                            t.Priority == MessagePriority.NonUrgent ? 2 : 3)];
                        }
                        else
                        {
                            emails = [.. emails.OrderBy(t => t.Priority == MessagePriority.Urgent ? 0 :
                                                           t.Priority == MessagePriority.Normal ? 1 :
                                                           t.Priority == MessagePriority.NonUrgent ? 2 : 3)];
                        }
                    }
                    // Pages are 1-based: pageNumber 3 with pageSize 20 skips 60 and takes the next
                    // 20. A pageNumber of 0 or less gives a negative skip, which Skip treats as
                    // zero, so the first page comes back; pageSize 0 always yields an empty page.
                    emails = emails.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToList();
                    // Reached both when the search or date filter removed everything and when the
                    // page starts past the end of the list; either way the answer is OK with no
                    // Data.
                    if (emails == null || !emails.Any())
                    {
                        response.StatusCode = (int)HttpStatusCodes.OK;
                        response.Message = "No Emails found related to filter.";
                        return response;
                    }

                    response.StatusCode = (int)HttpStatusCodes.OK;
                    response.Message = "Emails filtered successfully.";
                    response.Data = emails;
                    return response;
                }
                return res;
            }
            catch (Exception filterEx)
            {
                response.StatusCode = (int)HttpStatusCodes.InternalServerError;
                // The inner exception's message is preferred when there is one, and Data stays
                // unset.
                response.Message = filterEx.InnerException?.Message ?? filterEx.Message;
                return response;
            }
        }
    }
