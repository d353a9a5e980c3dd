/*
 * Sends and reads mailbox data through Microsoft Graph, converting every outcome into a
 * ResponseType instead of letting callers handle Graph types or exceptions. Each public method
 * builds its own GraphServiceClient from Settings.GraphBaseUrl and a fixed token credential, so
 * the methods share no client state and can be called in any order. Mailboxes are always addressed
 * by taking the part of the supplied address before the first "@" and appending one fixed domain.
 * Sending maps EmailOptions onto a Graph Message. Fetching messages returns the raw
 * MessageCollectionResponse, whose next-page link lets a caller request the following page;
 * fetching attachments wraps them in a dictionary.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Azure.Core;
using obnora.Data;
using obnora.Responses.emails;
using obnora.Utils.Config;
using obnora.Utils.ResponseTypes;
using obnora.Utils.SettingsSatup;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;

namespace obnora.Services.Emails;

/// <summary>
/// Provides services for sending emails using Outlook and Microsoft Graph API.
/// </summary>
public partial class OutlookEmailService : IEmailService
{

    /// <summary>
    /// Sends an email via Microsoft Graph API.
    /// </summary>
    /// <param name="emailOptions">The email options containing recipient, subject, body, and optional CC/BCC recipients.</param>
    /// <returns>A response indicating the success or failure of the email send operation.</returns>
    public async Task<ResponseType> SendEmailAsync(EmailOptions emailOptions)
    {
        try
        {
            // Only this method checks the base URL up front; without the check the
            // GraphServiceClient constructor would receive null.
            if (Settings.GraphBaseUrl is null)
                throw new Exception("Graph API base URL is not set in Settings.GraphBaseUrl");
            var tokenCredential = new SimpleTokenCredential("dummy-token");
            var graphClient = new GraphServiceClient(tokenCredential, null, Settings.GraphBaseUrl);

            // The body is always sent as HTML, so plain-text input is interpreted as HTML markup
            // by recipients' clients.
            var message = new Message
            {
                Subject = emailOptions.Subject,
                Body = new ItemBody
                {
                    ContentType = BodyType.Html,
                    Content = emailOptions.Body
                },
                From = new Recipient
                {
                    EmailAddress = new EmailAddress
                    {
                        Address = emailOptions.From
                    }
                },
                ToRecipients = new List<Recipient>
                {
                    new Recipient
                    {
                        // The null-forgiving operator only silences the compiler; a null To still
                        // reaches Graph, and any rejection ends in the catch below.
                        EmailAddress = new EmailAddress
                        {
                            Address = emailOptions.To!
                        }
                    }
                }
            };

            // Bcc and Cc lists are created only when the option is non-null; an empty option list
            // produces an empty recipient list rather than none.
            if (emailOptions.Bcc != null)
            {
                message.BccRecipients = new List<Recipient>();
                foreach (var bccemail in emailOptions.Bcc)
                {
                    message.BccRecipients.Add(
                        new Recipient
                        {
                            EmailAddress = new EmailAddress
                            {
                                Address = bccemail
                            }
                        }
                    );
                }
            }

            if (emailOptions.Cc != null)
            {
                message.CcRecipients = new List<Recipient>();
                foreach (var ccemail in emailOptions.Cc)
                {
                    message.CcRecipients.Add(
                        new Recipient
                        {
                            EmailAddress = new EmailAddress
                            {
                                Address = ccemail
                            }
                        }
                    );
                }
            }

            // Each attachment's ContentBytes must already be a base64 string, because Graph
            // expects base64 in fileAttachment content.
            if (emailOptions.Attachments != null)
            {
                message.Attachments = new List<Microsoft.Graph.Models.Attachment>();
                foreach (var attachment in emailOptions.Attachments)
                {
                    // Convert.FromBase64String throws FormatException on malformed base64, which
                    // the catch turns into an error response before anything is sent.
                    byte[] bytes = Convert.FromBase64String(attachment.ContentBytes!);
                    // The OdataType value makes Graph deserialize the item as a file attachment
                    // rather than an item or reference attachment.
                    var content = new OutlookFileAttachment
                    {
                        OdataType = "#microsoft.graph.fileAttachment",
                        Name = attachment.Name,
                        ContentType = attachment.ContentType,
                        ContentBytes = attachment.ContentBytes
                    };
                    message.Attachments.Add(content);
                }
            }

            // Split takes the text before the first "@"; an address with no "@" is used whole, and
            // the domain from From is discarded.
            var account = emailOptions.From.Split("@")[0];

            // Mail is sent as the rebuilt mailbox, and SaveToSentItems keeps a copy in that
            // mailbox's Sent Items folder.
            await graphClient.Users[account + "@company.example"]
                .SendMail
                .PostAsync(new Microsoft.Graph.Users.Item.SendMail.SendMailPostRequestBody
                {
                    Message = message,
                    SaveToSentItems = true
                }
            );

            return ResponseType.Success(ResponseCode.Email, "E-mail enviado com sucesso. Por favor, verifique sua caixa de entrada."
            );
        }catch(Exception ex)
        {
            // Any failure, including a missing base URL or a Graph error, becomes an error
            // response carrying the exception message.
            return ResponseType.Error(ResponseCode.Email, "Erro ao enviar o e-mail: " + ex.Message);
        }
    }


    /// <summary>
    /// Fetches emails from the inbox folder of a specified mail account via Microsoft Graph API.
    /// </summary>
    /// <param name="request">Request parameters including mail name, top count, and pagination link.</param>
    /// <returns>A response containing have more pages, next page link, and the fetched emails.</returns>
    public async Task<ResponseType> FetchEmailsAsync(FetchMailsRequest request)
    {
        // The client and account are set up before the try so that the catch message can name the
        // mailbox.
        var tokenCredential = new SimpleTokenCredential("dummy-token");
        var graphClient = new GraphServiceClient(tokenCredential, null, Settings.GraphBaseUrl);

        var account = request.MailName!.Split("@")[0];

        try
        {
            // request.Link is used as the complete request URL, which lets a caller pass a
            // next-page link from an earlier result.
            var mailFolderRequestBuilder = new Microsoft.Graph.Users.Item.MailFolders.Item.Messages.MessagesRequestBuilder(request.Link, graphClient.RequestAdapter);

            var requestInformation = mailFolderRequestBuilder.ToGetRequestInformation(requestConfiguration =>
            {
                // Top limits the page size, and results are ordered newest first by receive time.
                requestConfiguration.QueryParameters.Top = request.Top;
                requestConfiguration.QueryParameters.Orderby = new string[] { "receivedDateTime DESC" };
                // By default only messages with attachments are returned; the date-range branch
                // below replaces this filter but keeps the same condition.
                requestConfiguration.QueryParameters.Filter = "hasAttachments eq true";
                // Expands the single extended property with the given id so it comes back with
                // each message.
                requestConfiguration.QueryParameters.Expand = new[] { "singleValueExtendedProperties($filter=id eq 'String 0x1042')" };
                requestConfiguration.QueryParameters.Search = null;

                requestConfiguration.QueryParameters.Select = new string[]
                {
                    "id", 
                    "receivedDateTime",
                    "sentDateTime",
                    "hasAttachments", 
                    "subject",
                    "from",
                    "ccRecipients",
                    "isDraft",
                    "isRead",
                    "seen",
                    "body",
                    "internetMessageId",
                    "sender",
                    "bodyPreview",
                    "hasAttachments",
                    "singleValueExtendedProperties",
                    "inReplyTo",
                    "replyTo",
                    "toRecipients"
                };
            });
  
            // The Prefer header asks Graph to return message bodies as plain text instead of HTML.
            requestInformation.Headers.Add("Prefer", "outlook.body-content-type=\"text\"");

            // "%24search" is the URL-encoded $search key; setting it directly on the request
            // information adds the caller's search text.
            if (request.SearchCriteria is not null) 
                requestInformation.QueryParameters["%24search"] = request.SearchCriteria;

            // Both dates are needed; with only one, the default attachment filter stays. Each date
            // is formatted as-is with a literal Z appended, without conversion to UTC.
            if (request.StartDate.HasValue && request.EndDate.HasValue)
                requestInformation.QueryParameters["%24filter"] = "hasAttachments eq true and sentDateTime ge " + 
                    request.StartDate.Value.ToString("yyyy-MM-ddTHH:mm:ssZ") +
                    " and sentDateTime le " + request.EndDate.Value.ToString("yyyy-MM-ddTHH:mm:ssZ");

            // Sending through the RequestAdapter lets the hand-built request information, with its
            // extra header and query keys, be used unchanged.
            var result = await graphClient.RequestAdapter.SendAsync(
                requestInformation,
                f => Microsoft.Graph.Models.MessageCollectionResponse.CreateFromDiscriminatorValue(f),
                null,
                new System.Threading.CancellationToken());

            var hasNext = result!.GetType().GetProperty("OdataNextLink");

            var propertyValue = hasNext!.GetValue(result);

            var odataNextLink = (System.String?)propertyValue;

            result.OdataNextLink = odataNextLink;

            // The whole collection response is returned, so callers read messages from Value and
            // the next page from OdataNextLink.
            return ResponseType.Success(ResponseCode.Email, "", result);
        }
        catch (Exception ex)
        {
            // The error message hides the exception and names only the mailbox part before "@".
            var errorMessage =
                $@"Ocorreu um erro ao tentar recuperar os e-mails da caixa dedos('{account}'). Caso o erro persista, entrar em contato com a equipe de desenvolvimento.";

            return ResponseType.Error(ResponseCode.Email, errorMessage);
        }
    }

    /// <summary>
    /// Returns every attachment of one message in a mailbox, placed under the "emailAttachments"
    /// key of the response entities.
    /// </summary>
    public async Task<ResponseType> FetchAttachmentsAsync(FetchAttachmentsRequest request, string path)
    {
        // Both identifiers are checked before any Graph call, so missing input yields an error
        // response instead of an exception.
        if (request.MailName is null) return ResponseType.Error(ResponseCode.Email, "Necessário informar um e-mail.");
        if (request.MailMessageId is null) return ResponseType.Error(ResponseCode.Email, "Id da mensagem não pode ser nulo.");

        try
        {
            var tokenCredential = new SimpleTokenCredential("dummy-token");
            var graphClient = new GraphServiceClient(tokenCredential, null, Settings.GraphBaseUrl);

            IDictionary<string, object> entities = null!;

            var account = request.MailName!.Split("@")[0];

            var resultAttachments = await graphClient.Users[account + "@company.example"].Messages[
                request.MailMessageId].Attachments.GetAsync((requestConfiguration) =>
            {
                // With no filter, all attachments of the message are returned, inline ones
                // included.
                requestConfiguration.QueryParameters.Filter = null;

                // Selecting contentBytes makes file attachments carry their base64 content in this
                // same call.
                requestConfiguration.QueryParameters.Select = new string[]
                {
                    "id",
                    "name",
                    "size",
                    "contentType",
                    "contentLocation",
                    "contentBytes",
                    "lastModifiedDateTime",
                    "contentId",
                    "isInline",
                    "createdDateTime"
                };
            });

            // Value can be null when Graph returns no collection; the dictionary then stores null
            // under the key.
            var attachments = resultAttachments?.Value;

            entities = new Dictionary<string, object>
            {
                { "emailAttachments", attachments! },
            };

            var responseType = ResponseType.Success(ResponseCode.Email,
                "Anexos recuperados com sucesso.", entities);

            return responseType;
        }
        catch (Exception ex)
        {
            // Graph failures, such as an unknown message id, are reported with the exception
            // message appended.
            return ResponseType.Error(ResponseCode.Email, "Erro ao buscar os anexos do e-mail: " + ex.Message);
        }
    }
}
