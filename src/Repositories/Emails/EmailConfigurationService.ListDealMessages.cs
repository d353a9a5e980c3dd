/*
 * Lists the stored email messages linked to a deal, organization or contact, and enriches each
 * Outlook-backed one with its live content and conversation thread from GetOutlookMessage and
 * GetOutlookMessageThreads. Records are read from the database context without change tracking,
 * with their owning email account loaded so that its provider and access token are available for
 * those calls. Results and failures are both wrapped in a ResponseType that carries a status code,
 * a message and data.
 */
using Azure.Core;
using obnora.Models;
using obnora.Responses.emails;
using obnora.Utils.ResponseTypes;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using static obnora.Repositories.Emails.IEmailConfigurationService;

namespace obnora.Repositories.Emails
{
    public partial class EmailConfigurationService : IEmailConfigurationService
    {
        /// <summary>
        /// The id is matched against DealId, OrganizationId or ContactId, depending on type. Any
        /// other type value leaves the list empty, so the method returns 404.
        /// </summary>
        public async Task<ResponseType> ListDealMessagesAsync(Guid id, string type)
        {
            var response = new ResponseType();

            try
            {
                List<EmailMessage> messages = new List<EmailMessage>();

                // The comparison is exact and case-sensitive, so a value such as "Deal" matches no
                // branch.
                if (type == "deal")
                {
                    messages = await _context.EmailMessages.AsNoTracking().Include(query => query.Email).Where(query => query.DealId == id).ToListAsync();
                }
                else if (type == "organization")
                {
                    messages = await _context.EmailMessages.AsNoTracking().Include(query => query.Email).Where(query => query.OrganizationId == id).ToListAsync();
                }
                else if (type == "contact")
                {
                    messages = await _context.EmailMessages.AsNoTracking().Include(query => query.Email).Where(query => query.ContactId == id).ToListAsync();
                }

                // The same not-found text is returned whichever type was requested.
                if (messages.Count == 0)
                {
                    response.StatusCode = 404;
                    response.Message = "No such deal messages found!";
                    return response;
                }

                var deal_messages = new List<CrmMessageListResponse>();

                foreach (var message in messages)
                {
                    var messageDetails = new CrmMessageListResponse();

                    // Messages whose account provider is not "outlook" (compared in lowercase) are
                    // left out of the result. A null provider or account throws here and ends in
                    // the 500 branch.
                    if (message.Email.EmailServiceProvider.ToLower() == "outlook")
                    {
                        var messageContent = await GetOutlookMessage(message.Email.AccessToken, message.MessageId);
                        // Treating the result as dynamic lets StatusCode and Data be read at
                        // runtime.
                        dynamic result = messageContent;

                        // A message whose fetch does not return 200 is dropped from the list
                        // rather than reported.
                        if (result.StatusCode == 200)
                        {
                            var output = result.Data;

                            // The thread is looked up by the fetched message's ConversationId,
                            // using the same account token.
                            var thread = await this.GetOutlookMessageThreads(message.Email.AccessToken, output.ConversationId);

                            messageDetails.Id = output.Id;
                            messageDetails.To = output.To;
                            messageDetails.From = output.From;
                            messageDetails.FromEmailAddress = output.FromEmailAddress;
                            messageDetails.Subject = output.Subject;
                            messageDetails.ReceivedDate = output.ReceivedDate;
                            messageDetails.EmailAccountId = message.EmailId;
                            messageDetails.EmailProvider = message.Email.EmailServiceProvider;
                            messageDetails.IsDraft = output.IsDraft;
                            messageDetails.BodyContent = output.BodyContent;

                            // If the thread fetch fails, the message is still added with Threads
                            // left as it was created.
                            if (thread.StatusCode == 200)
                            {
                                foreach (var item in thread.Data)
                                {
                                    var threadMessage = new CrmMessageListResponse
                                    {
                                        Id = item.Id,
                                        To = item.To,
                                        From = item.From,
                                        FromEmailAddress = item.FromEmailAddress,
                                        Subject = item.Subject,
                                        ReceivedDate = item.ReceivedDate,
                                        BodyContent = item.BodyContent,
                                        EmailAccountId = message.EmailId,
                                        EmailProvider = message.Email.EmailServiceProvider,
                                        IsDraft = item.IsDraft
                                    };

                                    // Inserting each item at index 0 reverses the order the thread
                                    // call returned. For example, items A, B, C end up as C, B, A.
                                    messageDetails.Threads.Insert(0, threadMessage);
                                }
                            }

                            deal_messages.Add(messageDetails);
                        }
                    }
                }

                // A 200 is returned even when every message was skipped, in which case Data is an
                // empty list.
                response.StatusCode = 200;
                response.Message = "Messages fetched successfully!";
                response.Data = deal_messages;
                return response;
            }
            catch (Exception e)
            {
                // Any exception, whether from the database or the Outlook calls, becomes a 500
                // carrying the exception's message.
                response.StatusCode = 500;
                response.Message = e.Message;
                return response;
            }
        }
    }
}
