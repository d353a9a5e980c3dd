/*
 * Adds file attachments to a mailbox message, and lists a message's attachments, through Microsoft
 * Graph for a stored email account. Both methods first check the account with CheckEmailAccount,
 * then build a Graph client from that account's token credential and call the message's
 * attachments endpoint. Every outcome, including failures, comes back as a ResponseType whose
 * StatusCode and Message describe it, rather than as a thrown exception.
 */
using obnora.DTO.Emails;
using obnora.Utils.Config;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Http;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using ResponseType = obnora.Utils.ResponseTypes.ResponseType;

namespace obnora.Services.Emails
{
    public partial class OutlookEmailService
    {
        public async Task<ResponseType> AddAttachmentAsync(AddAttachmentDto addAttachmentDto)
        {
            var response = new ResponseType();

            try
            {
                // The result is read as dynamic, so StatusCode, Message and Data are resolved at
                // runtime; any status other than 200 is returned to the caller as is.
                dynamic checkEmailAccount = await CheckEmailAccount(addAttachmentDto.AccountId);

                if (checkEmailAccount.StatusCode != 200)
                {
                    response.StatusCode = checkEmailAccount.StatusCode;
                    response.Message = checkEmailAccount.Message;
                    return response;
                }

                var account = checkEmailAccount.Data;

                var scopes = new[] { "Mail.Read", "Mail.ReadWrite" };
                var credential = new SimpleTokenCredential(account);

                // A new client is built on each call from this account's credential, so no client
                // is shared between accounts or requests.
                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(credential, scopes), Settings.GraphBaseUrl);

                // Each file is posted in its own request, in list order; if one fails, the files
                // posted before it stay on the message while the catch reports 500.
                foreach (var attachmentFile in addAttachmentDto.Attachments)
                {
                    // A null FileName becomes an empty name, and Base64 text that cannot be
                    // decoded throws a FormatException, which also ends as a 500.
                    var attachmentItem = new FileAttachment
                    {
                        OdataType = "#microsoft.graph.fileAttachment",
                        Name = attachmentFile.FileName ?? "",
                        ContentBytes = Convert.FromBase64String(attachmentFile.Base64Content)
                    };

                    var result = await graphClient.Me.Messages[addAttachmentDto.Id].Attachments.PostAsync(attachmentItem);
                }

                response.StatusCode = StatusCodes.Status200OK;
                response.Message = "Attachment has been added successfully!";
                response.Data = null;
                return response;
            }
            catch (Exception ex)
            {
                // Any exception, including an error returned by Graph, becomes a 500 that carries
                // only the exception's message.
                response.StatusCode = StatusCodes.Status500InternalServerError;
                response.Message = ex.Message;
                return response;
            }
        }

        public async Task<ResponseType> ListAttachmentsAsync(ListAttachmentDto listAttachmentDto)
        {
            var response = new ResponseType();

            try
            {
                dynamic checkEmailAccount = await CheckEmailAccount(listAttachmentDto.AccountId);

                if (checkEmailAccount.StatusCode != 200)
                {
                    response.StatusCode = checkEmailAccount.StatusCode;
                    response.Message = checkEmailAccount.Message;
                    return response;
                }

                var account = checkEmailAccount.Data;

                var scopes = new[] { "Mail.Read", "Mail.ReadWrite" };
                var credential = new SimpleTokenCredential(account);
                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(credential, scopes), Settings.GraphBaseUrl);

                var attachments = await graphClient.Me.Messages[listAttachmentDto.Id].Attachments.GetAsync((requestConfiguration) =>
                {
                    // Top limits the reply to at most 250 attachments, and only this first page is
                    // read, since no next-page link is followed.
                    requestConfiguration.QueryParameters.Top = 250;
                });

                // Only a missing collection gives 404; an empty collection still returns 200 with
                // an empty list as Data.
                if (attachments?.Value == null)
                {
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Message = "No attachments found against the provided message!";
                    return response;
                }

                response.StatusCode = StatusCodes.Status200OK;
                response.Message = "Attachments fetched successfully!";
                response.Data = attachments.Value;

                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = StatusCodes.Status500InternalServerError;
                response.Message = ex.Message;
                return response;
            }
        }
    }
}
