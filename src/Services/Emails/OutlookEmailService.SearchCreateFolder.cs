/*
 * Creates Outlook mail folders through Microsoft Graph for a stored email account: a search folder
 * that filters messages by subject text, and a plain mail folder either at the mailbox's top level
 * or under a parent. Both methods first call CheckEmailAccount and stop with its status and
 * message if it isn't 200. They then build a Graph client from the account data with Mail.Read and
 * Mail.ReadWrite scopes. On success they return status 200 with the created folder as Data, and
 * any exception becomes status 500 carrying the exception message.
 */
using AutoMapper;
using AutoMapper.Execution;
using Azure.Core;
using obnora.DTO.Emails;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Config;
using obnora.Utils.ResponseTypes;
using Google.Api.Gax;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Microsoft.Graph.Me.SendMail;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Identity.Client;
using MimeKit;
using Newtonsoft.Json;
using Pathoschild.Http.Client;
using System.Net.Cache;
using System.Net.Http.Headers;
using File = System.IO.File;
using ResponseType = obnora.Utils.ResponseTypes.ResponseType;

namespace obnora.Services.Emails
{
    public partial class OutlookEmailService : IEmailService
    {
        /// <summary>
        /// The search is not run here; it creates a search folder under FolderId whose contents
        /// Graph fills from the filter, and returns that folder object instead of a list of
        /// messages.
        /// </summary>
        public async Task<ResponseType> SearchMessageAsync(SearchMessageDto searchMessageDto)
        {
            ResponseType response = new ResponseType();
            try
            {
                dynamic emailAccounts = await CheckEmailAccount(searchMessageDto.AccountId);
                // The dynamic result is checked at runtime, and a non-200 status and message are
                // passed through unchanged.
                if (emailAccounts.StatusCode != 200)
                {
                    response.StatusCode = (int)emailAccounts.StatusCode;
                    response.Message = emailAccounts.Message;
                    return response;
                }
                dynamic clientData = emailAccounts.Data;
                string[] scopes = new[] { "Mail.Read", "Mail.ReadWrite" };

                // A new client is built on every call from the account data, so nothing is cached
                // between requests.
                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(new SimpleTokenCredential(clientData), scopes), Settings.GraphBaseUrl);

                MailSearchFolder parentSearchFolder = new MailSearchFolder {
                    OdataType = "microsoft.graph.mailSearchFolder",
                    DisplayName = searchMessageDto.Query,
                    IncludeNestedFolders = true,
                    SourceFolderIds = new List<string> { searchMessageDto.FolderId },
                    FilterQuery = "contains(subject, '" + searchMessageDto.Query?.Replace("'", "''") + "')"
                };

                var newFolder = await graphClient.Me.MailFolders[searchMessageDto.FolderId].ChildFolders.PostAsync(parentSearchFolder);

                response.StatusCode = 200;
                response.Message = "Message search result fetched successfully!";
                response.Data = newFolder;
                return response;
            }
            catch (Exception ex)
            {
                // Every failure, including Graph errors with their own status codes, is reported
                // as 500, and only the exception message is kept.
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }
        public async Task<ResponseType> CreateMailFolderAsync(CreateMailFolderDto createMailFolderDto)
        {
            ResponseType response = new ResponseType();
            try {
                dynamic emailAccounts = await CheckEmailAccount(createMailFolderDto.AccountId);
                if (emailAccounts.StatusCode != 200)
                {
                    response.StatusCode = (int)emailAccounts.StatusCode;
                    response.Message = emailAccounts.Message;
                    return response;
                }
                dynamic clientData = emailAccounts.Data;
                string[] scopes = new[] { "Mail.Read", "Mail.ReadWrite" };

                var graphClient = new GraphServiceClient(Settings.GraphAuthentication(new SimpleTokenCredential(clientData), scopes), Settings.GraphBaseUrl);

                var newMailFolder = new MailFolder
                {
                    DisplayName = createMailFolderDto.FolderName,
                    IsHidden = createMailFolderDto.IsHidden
                };

                // A null or empty ParentId creates the folder at the top level of the mailbox. Any
                // other value makes it a child of that folder.
                if (!string.IsNullOrEmpty(createMailFolderDto.ParentId))
                {
                    var childMailFolder = await graphClient.Me.MailFolders[createMailFolderDto.ParentId].ChildFolders.PostAsync(newMailFolder);
                    response.StatusCode = 200;
                    response.Message = "Mail folder has been created successfully!";
                    response.Data = childMailFolder;
                    return response;
                }
                var mailFolder = await graphClient.Me.MailFolders.PostAsync(newMailFolder);

                response.StatusCode = 200;
                response.Message = "Mail folder has been created successfully!";
                response.Data = mailFolder;
                return response;
            } catch (Exception ex)
            {
                // Graph errors are not told apart from other exceptions here either, so a caller
                // sees only 500 and the message text.
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }

        }
    }
}
