/*
 * Lists mail for one account in one of two ways and returns a ResponseType whose StatusCode,
 * Message and Data carry the outcome. CheckEmailAccount first supplies an access token, and that
 * token authorizes both a Graph SDK client and a plain HTTP client rooted at the signed-in user's
 * endpoint. A custom request fetches the given message ids one at a time through the SDK, filters
 * them in memory, and marks each with the closed state stored in the ClosedMessages table.
 * Otherwise an OData query string is built from the search, filter and sort options, and folder
 * pages are read over HTTP until enough distinct conversations are collected, each with its thread
 * fetched through the SDK. Any exception becomes a 500 response.
 */
using Azure.Core;
using obnora.Utils.Config;
using obnora.DTO.Emails;
using obnora.Models;
using System.Linq.Expressions;
using obnora.Responses.emails;
using obnora.Utils.Enums.Emails;
using obnora.Utils.ResponseTypes;
using FluentValidation;
using FluentValidation.Results;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Microsoft.Graph.Me.Messages;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions.Authentication;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Pathoschild.Http.Client;
using System.Net;
using System.Net.Mail;
using AccessToken = Azure.Core.AccessToken;
using BodyType = Microsoft.Graph.Models.BodyType;
using Message = Microsoft.Graph.Models.Message;
using ResponseType = obnora.Utils.ResponseTypes.ResponseType;

namespace obnora.Services.Emails;

public partial class OutlookEmailService : IEmailService
{
    public async Task<ResponseType> ListMessagesAsync(ListMessageDto? messageDto)
    {
        // Every exit returns this one object; the catch at the end fills it with a 500 when
        // anything throws.
        var response = new ResponseType();
        try
        {
            //Ensure access token is valid
            dynamic tokenResponse = await CheckEmailAccount(messageDto.AccountId);
            // The result of CheckEmailAccount is dynamic; any status other than 200 is passed back
            // with its message, and no mail request is made.
            if (tokenResponse.StatusCode != 200)
            {
                response.StatusCode = tokenResponse.StatusCode;
                response.Message = tokenResponse.Message;
                return response;
            }

            // On success, Data holds the bearer token that both clients below use.
            var accessToken = tokenResponse.Data;

            var scopes = "Mail.Read";
            var tokenCredential = new SimpleTokenCredential(accessToken);
            // The SDK client serves the per-id lookups and the thread queries; it wraps the same
            // token with the Mail.Read scope.
            var graphClient = new GraphServiceClient(Settings.GraphAuthentication(tokenCredential, new[] { scopes }), Settings.GraphBaseUrl);

            // The trailing slash matters: relative paths such as mailFolders/... resolve under
            // /me/, and this raw client sends the hand-built OData query string exactly as
            // written.
            var fluentClient = new FluentClient(Settings.GraphBaseUrl + "/me/");
            fluentClient.BaseClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {accessToken}");


            // IsCustom selects the id-list path, whose Data is a plain list; the other path wraps
            // its list together with pages and recordPerPage.
            if (messageDto.IsCustom)
            {
                //Use the Microsoft graph SDK
                if (messageDto?.Messages == null || messageDto?.Messages?.Length == 0)
                {
                    // A null or empty id list ends early with 404 rather than with an empty 200.
                    response.StatusCode = 404;
                    response.Message = "No mail found!";
                    return response;
                }

                var messages = messageDto.Messages;
                var messagesTitle = new List<object>();
                foreach (var messageId in messages)
                {
                    Message originalMessage;
                    try
                    {
                        // A failure to fetch one id drops only that id, and the loop goes on with
                        // the rest.
                        originalMessage = await graphClient.Me.Messages[messageId].GetAsync();
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    var message = originalMessage;
                    var addtoResult = true;

                    // These three checks match the OData filters of the other branch but run in
                    // memory; FilterOn selects at most one of them, and any other value keeps
                    // every fetched message.
                    if (messageDto.FilterOn == EmailFilterByEnum.Unread && message.IsRead == true)
                    {
                        addtoResult = false;
                    }

                    // Importance is compared by its lowercased enum text, so only High passes and
                    // Normal or Low messages are dropped.
                    if (messageDto.FilterOn == EmailFilterByEnum.Important &&
                        message.Importance.ToString().ToLower() != "high")
                    {
                        addtoResult = false;
                    }

                    if (messageDto.FilterOn == EmailFilterByEnum.HasAttachments && message.HasAttachments != true)
                    {
                        addtoResult = false;
                    }

                    if (addtoResult)
                    {
                        messagesTitle.Add(message);
                    }
                }

                var listMessages = new List<ListMessageResponse>();
                // messagesTitle holds plain objects, so each entry is read through dynamic binding
                // against the Graph Message properties.
                foreach (dynamic msgLine in messagesTitle)
                {
                    var newMessage = new ListMessageResponse
                    {
                        Id = msgLine?.Id,
                        IsRead = msgLine?.IsRead,
                        IsDraft = msgLine?.IsDraft,
                        IsReadReceiptRequested = msgLine?.IsReadReceiptRequested,
                        IsDeliveryReceiptRequested = msgLine?.IsDeliveryReceiptRequested,
                        ReceivedDateTime = msgLine?.ReceivedDateTime,
                        ConversationId = msgLine?.ConversationId,
                        ConversationIndex = msgLine?.ConversationIndex,
                        Importance = msgLine?.Importance.ToString(),
                        BodyPreview = msgLine?.BodyPreview,
                        From = msgLine?.From?.EmailAddress,
                        Subject = msgLine?.Subject,
                        CreatedDateTime = msgLine?.CreatedDateTime,
                        ToRecipients = msgLine?.ToRecipients,
                        BodyContent = msgLine?.Body?.Content,
                        CcRecipients = msgLine?.CcRecipients,
                        BccRecipients = msgLine?.BccRecipients,
                        HasAttachments = msgLine?.HasAttachments,
                        Attachments = msgLine?.Attachments,
                    };

                    // Runs one database lookup per message, keyed by message id and account id;
                    // when no row matches, IsClosed keeps its default value.
                    var check = await _context.ClosedMessages.FirstOrDefaultAsync(query =>
                    query.MessageId == newMessage.Id && query.EmailId == messageDto.AccountId);
                    if (check != null)
                    {
                        newMessage.IsClosed = check.IsClosed;
                    }

                    listMessages.Add(newMessage);
                }

                response.StatusCode = 200;
                response.Message = "Emails fetched successfully!";
                response.Data = listMessages;
            }
            else
            {
                // The query string is built up step by step: a clause starts with ? while
                // defaultQuery is still empty, and otherwise joins with " and " inside the filter
                // or with & as a new parameter.
                var searchQuery = messageDto.SearchQuery;
                //Filter
                var defaultQuery = "";
                if (!string.IsNullOrEmpty(searchQuery))
                {
                    // Single quotes are doubled to fit inside an OData string literal, then the
                    // whole term is percent-encoded; a search for abc gives contains(subject,
                    // 'abc') or contains(body/content, 'abc').
                    var escapedQuery = Uri.EscapeDataString(searchQuery.Replace("'", "''"));
                    defaultQuery = $"?$filter=(contains(subject, '{escapedQuery}') or contains(body/content, '{escapedQuery}'))";
                }

                // Filters extend the same $filter with and; for example, a search plus Unread
                // gives ?$filter=(contains(...) or contains(...)) and isRead eq false.
                if (messageDto.FilterOn == EmailFilterByEnum.Unread)
                {
                    if (!string.IsNullOrEmpty(defaultQuery))
                    {
                        defaultQuery += " and isRead eq false";
                    }
                    else
                    {
                        defaultQuery = "?$filter=isRead eq false";
                    }
                }

                if (messageDto.FilterOn == EmailFilterByEnum.Important)
                {
                    if (!string.IsNullOrEmpty(defaultQuery))
                    {
                        defaultQuery += " and importance eq 'high'";
                    }
                    else
                    {
                        defaultQuery = "?$filter=importance eq 'high'";
                    }
                }

                if (messageDto.FilterOn == EmailFilterByEnum.HasAttachments)
                {
                    if (!string.IsNullOrEmpty(defaultQuery))
                    {
                        defaultQuery += " and hasAttachments eq true";
                    }
                    else
                    {
                        defaultQuery = "?$filter=hasAttachments eq true";
                    }
                }
                string sortKey;
                string orderValue;
                //Sorter
                if (messageDto.SortBy == EmailSortByEnum.Importance)
                {
                    // The lowercased enum name doubles as the Graph property name, so Importance
                    // produces $orderby=importance desc.
                    sortKey = messageDto.SortBy.ToString().ToLower();
                    orderValue = "desc";
                    if (!string.IsNullOrEmpty(sortKey))
                    {
                        if (!string.IsNullOrEmpty(defaultQuery))
                        {
                            defaultQuery += $"&$orderby={sortKey} {orderValue}";
                        }
                        else
                        {
                            defaultQuery += $"?$orderby={sortKey} {orderValue}";
                        }
                    }
                }
                if (messageDto.SortBy == EmailSortByEnum.Subject)
                {
                    // Subject sorts ascending and appends &$orderby=subject asc after any filter.
                    sortKey = messageDto.SortBy.ToString().ToLower();
                    orderValue = "asc";

                    if (!string.IsNullOrEmpty(sortKey))
                    {
                        if (!string.IsNullOrEmpty(defaultQuery))
                        {
                            defaultQuery += $"&$orderby={sortKey} {orderValue}";
                        }
                        else
                        {
                            defaultQuery += $"?$orderby={sortKey} {orderValue}";
                        }
                    }
                }
                if (messageDto.SortBy == EmailSortByEnum.From)
                {
                    // From needs the nested path, giving $orderby=from/emailAddress/name asc.
                    sortKey = messageDto.SortBy.ToString().ToLower();
                    orderValue = "asc";

                    if (!string.IsNullOrEmpty(sortKey))
                    {
                        if (!string.IsNullOrEmpty(defaultQuery))
                        {
                            defaultQuery += $"&$orderby={sortKey}/emailAddress/name {orderValue}";
                        }
                        else
                        {
                            defaultQuery += $"?$orderby={sortKey}/emailAddress/name {orderValue}";
                        }
                    }
                }

                // The extended-property $expand is always appended, so from here on defaultQuery
                // is never empty and pagination parameters join with &. The property ids are sent
                // unchanged, and matching values come back in singleValueExtendedProperties.
                if (!string.IsNullOrEmpty(defaultQuery))
                {
                    defaultQuery +=
                        "&$expand=singleValueExtendedProperties($filter=id eq 'String {24982ed4-9f0f-473d-8ee3-c046c78b6e64} Name IsBlocked' or id eq 'String {91802161-ffd5-447b-ac53-d9cc95be9de3} Name IsPinned' or id eq 'String {df18bdfc-c65f-4996-8038-3e641aa8b695} Name isFlagged' or id eq 'String {05b6e2a9-f000-48d9-bed9-9792093ac8b5} Name IsReported' or id eq 'String {0cc3f229-a48b-4c7f-b5f9-75579741eba0} Name IsOpenedClosed' or id eq 'SystemTime 0x3FEF')";
                }
                else
                {
                    defaultQuery =
                        "?&$expand=singleValueExtendedProperties($filter=id eq 'String {24982ed4-9f0f-473d-8ee3-c046c78b6e64} Name IsBlocked' or id eq 'String {91802161-ffd5-447b-ac53-d9cc95be9de3} Name IsPinned' or id eq 'String {df18bdfc-c65f-4996-8038-3e641aa8b695} Name isFlagged' or id eq 'String {05b6e2a9-f000-48d9-bed9-9792093ac8b5} Name IsReported' or id eq 'String {0cc3f229-a48b-4c7f-b5f9-75579741eba0} Name IsOpenedClosed' or id eq 'SystemTime 0x3FEF')";
                }

                //Pagination
                var recordPerPage = messageDto.Top;
                // Skip is the starting offset within the folder; after each round it grows by a
                // full page, however many messages that round kept.
                var skip = messageDto.Skip;

                int numberOfRecords = 0, pages = 0;
                List<ListMessageResponse> listMessages = [];
                // Holds the conversation ids already listed across all rounds, so each
                // conversation appears once, represented by the first message the folder query
                // returned for it.
                HashSet<string> ids = [];

                // Example with Top 10 and Skip 0: the first round asks for $skip=0&$top=10; if
                // three of those repeat earlier conversations, seven are kept and the next round
                // asks for $skip=10&$top=10. This goes on until ten are kept or a round returns
                // nothing. A Top of zero or less never enters the loop and returns an empty list.
                while (numberOfRecords < recordPerPage)
                {
                    var paginationQuery = defaultQuery;
                    if (!string.IsNullOrEmpty(paginationQuery))
                    {
                        // Each round reuses the same base query; only $skip changes, while $top
                        // stays at the page size.
                        paginationQuery = paginationQuery + $"&$skip={skip}" + $"&$top={recordPerPage}";
                    }
                    else
                    {
                        paginationQuery = $"?$skip={skip}" + $"&$top={recordPerPage}";
                    }

                    // FolderId is placed into the path as given; the body is parsed dynamically,
                    // and its value array holds the messages.
                    var listAllMessages = await fluentClient.GetAsync($"mailFolders/{messageDto.FolderId}/messages{paginationQuery}")
                        .AsString();
                    IEnumerable<dynamic> originalMessages =
                        JsonConvert.DeserializeObject<dynamic>(listAllMessages).value;

                    //Check if emails are available and grouped emails based on conversation id
                    if (originalMessages == null || !originalMessages.Any()) break;
                    foreach (dynamic message in originalMessages)
                    {
                        try
                        {
                            var conversationId = message.conversationId?.ToString();
                            // Messages without a conversation id are skipped as well and are not
                            // counted.
                            if (conversationId == null || ids.Contains(conversationId)) continue;
                            ids.Add(conversationId);
                            // The raw JSON uses Graph's camelCase names; nested objects are
                            // converted with ToObject, and missing recipient or property arrays
                            // become empty lists instead of null.
                            var newMessage = new ListMessageResponse
                            {
                                Id = message.id,
                                IsRead = message.isRead,
                                IsDraft = message.isDraft,
                                IsReadReceiptRequested = message.isReadReceiptRequested,
                                IsDeliveryReceiptRequested = message.isDeliveryReceiptRequested,
                                ReceivedDateTime = message.receivedDateTime,
                                ConversationId = message.conversationId,
                                Importance = message.importance,
                                BodyPreview = message.bodyPreview,
                                From = message.from?.emailAddress?.ToObject<EmailAddress>(),
                                Subject = message.subject,
                                CreatedDateTime = message.createdDateTime,
                                ToRecipients = message?.toRecipients == null ? new List<Recipient>() : message?.toRecipients.ToObject<List<Recipient>>(),
                                Body = message.body?.ToObject<ItemBody>(),
                                CcRecipients = message?.ccRecipients == null ? new List<Recipient>() : message?.ccRecipients.ToObject<List<Recipient>>(),
                                BccRecipients = message?.bccRecipients == null ? new List<Recipient>() : message?.bccRecipients.ToObject<List<Recipient>>(),
                                HasAttachments = message.hasAttachments,


                                SingleValueExtendedProperties = message?.singleValueExtendedProperties == null ? new List<ExtendedProperties>() : message?.singleValueExtendedProperties.ToObject<List<ExtendedProperties>>(),
                            };

                            // IsFlag starts false for every listed conversation, and nothing later
                            // in this method changes it.
                            newMessage.IsFlag = false;
                            // A second Graph call per kept conversation fetches its messages
                            // newest first; an exception here has no catch inside this loop, so it
                            // ends in the 500 response.
                            var originalMessage = await graphClient.Me.Messages.GetAsync((conf) =>
                            {
                                conf.QueryParameters.Filter = $"conversationId eq '{newMessage.ConversationId}'";
                                conf.QueryParameters.Orderby = ["createdDateTime desc"];
                            });
                            var threadMessages = originalMessage.Value;
                            var threads = new List<ListMessageResponse>();
                            foreach (var threadMessage in threadMessages)
                            {
                                var threadData = new ListMessageResponse
                                {
                                    Id = threadMessage?.Id,
                                    ReceivedDateTime = threadMessage.ReceivedDateTime,
                                    ConversationId = threadMessage.ConversationId,
                                    Importance = threadMessage.Importance.ToString(),
                                    BodyPreview = threadMessage.BodyPreview,
                                    From = threadMessage?.From?.EmailAddress,
                                    Subject = threadMessage?.Subject,
                                    HasAttachments = threadMessage?.HasAttachments,
                                    SingleValueExtendedProperties = threadMessage?.SingleValueExtendedProperties?.Select(extProp =>
                                    new ExtendedProperties
                                    {
                                        Id = extProp.Id,
                                        Value = extProp.Value
                                    }).ToList(),
                                };
                                // Inserting each message at index 0 reverses the newest-first
                                // result, so Threads runs from oldest to newest.
                                threads.Insert(0, threadData);
                            }
                            newMessage.Threads = threads;

                            listMessages.Add(newMessage);
                            numberOfRecords++;
                            // Leaves the foreach as soon as the page is full; the while condition
                            // then fails too, so the rest of this round's messages are never
                            // examined.
                            if (numberOfRecords >= recordPerPage) break;
                        }
                        finally
                        {
                            // The finally also runs on continue and break, so pages grows by one
                            // for every message examined, including skipped ones.
                            pages++;
                        }
                    }

                    skip = skip + recordPerPage;
                }
                response.StatusCode = 200;
                response.Message = "Emails fetched successfully!";
                // Data is an anonymous object here, unlike the plain list that the custom path
                // returns.
                response.Data = new
                {
                    pages,
                    recordPerPage,
                    listMessages
                };
            }
        }
        catch (Exception e)
        {
            // Any exception, whether from the token check, HTTP, JSON parsing or the thread
            // lookups, becomes a 500 with the exception's message, and partial results are
            // discarded.
            response.StatusCode = 500;
            response.Message = e.Message;
        }

        return response;
    }
}
