/*
 * Reads a mailbox's folder tree, or one folder's details, from Microsoft Graph for a stored email
 * account. Each public method first calls CheckEmailAccount with the account id. A non-200 result
 * is passed straight back; otherwise its Data is the bearer token used to build a new
 * GraphServiceClient for that call. ListFoldersAsync maps each top-level folder through
 * CreateFolderResponseAsync, which recurses into child folders, and then puts well-known folders
 * first. The public methods turn exceptions into 500 responses carrying the exception message,
 * while GetMessage logs and rethrows.
 */
using Azure.Core;
using obnora.DTO.Emails;
using obnora.Models;
using obnora.Responses.emails;
using obnora.Utils.Config;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using MimeKit;
using Newtonsoft.Json;
using Pathoschild.Http.Client;
using ResponseType = obnora.Utils.ResponseTypes.ResponseType;

namespace obnora.Services.Emails;

public partial class OutlookEmailService : IEmailService
{
    /// <summary>
    /// On success, Data holds the sorted list of top-level folders, each carrying its nested
    /// children.
    /// </summary>
    public async Task<ResponseType> ListFoldersAsync(ListFolderDto listFolderDto)
    {
        var response = new ResponseType();

        try
        {
            var account = await CheckEmailAccount(listFolderDto.AccountId);

            if (account.StatusCode != 200)
            {
                response.StatusCode = account.StatusCode;
                response.Message = account.Message;
                return response;
            }

            var accessToken = account.Data;
            var scopes = new[] { "Mail.Read" };
            var tokenCredential = new SimpleTokenCredential(accessToken);
            // No client is shared between calls, so every request uses the token just returned for
            // this account.
            var graphClient = new GraphServiceClient(Settings.GraphAuthentication(tokenCredential, scopes), Settings.GraphBaseUrl);
            
            var folders = await graphClient.Me.MailFolders
                .GetAsync((requestConfiguration) => {
                    // One request returns at most 250 top-level folders, and only this first page
                    // is read; hidden folders are asked for explicitly.
                    requestConfiguration.QueryParameters.Top = 250;
                    requestConfiguration.QueryParameters.IncludeHiddenFolders = "true";
                });
            
            // An empty folder list from Graph is reported as 404 rather than as an empty 200.
            if (folders?.Value?.Count == 0)
            {
                response.StatusCode = 404;
                response.Message = "No folders found on the server!";
                return response;
            }
            
            // Names are matched exactly and case-sensitively against DisplayName, so a renamed or
            // localized folder falls into the unmatched group.
            List<string> desiredOrder = ["Inbox", "Drafts", "Sent Items", "Deleted Items", "Junk Email", "Archive", "Notes"];
            List<ListFolderResponse> folderResponses = [];

            foreach (var folder in folders?.Value)
            {
                var folderResponse = await CreateFolderResponseAsync(graphClient, folder);
                folderResponses.Add(folderResponse);
            }

            // Each folder's sort key is its position in desiredOrder, and unmatched names get
            // int.MaxValue. For example, Archive gets 5, Inbox 0 and Projects int.MaxValue, giving
            // Inbox, Archive, Projects. OrderBy is stable, so unmatched folders keep Graph's
            // order, and child folders are never re-sorted.
            var sortedFolders = folderResponses.OrderBy(f =>
            {
                int index = desiredOrder.IndexOf(f.DisplayName);
                
                return index != -1 ? index : int.MaxValue;

            }).ToList();
            
            response.StatusCode = 200;
            response.Message = "Folders fetched successfully!";
            response.Data = sortedFolders;
            return response;
        }
        catch (Exception e)
        {
            response.StatusCode = 500;
            response.Message = e.Message;
            return response;
        }
    }

    /// <summary>
    /// Builds the response depth-first, awaiting one ChildFolders request for each folder that
    /// reports children. A deep or wide tree therefore costs many sequential Graph calls, all made
    /// with the caller's client.
    /// </summary>
    private async Task<ListFolderResponse> CreateFolderResponseAsync(GraphServiceClient graphClient, MailFolder folder)
    {
        var folderResponse = new ListFolderResponse
        {
            Id = folder.Id,
            DisplayName = folder.DisplayName,
            IsHidden = folder.IsHidden,
            ParentFolderId = folder.ParentFolderId,
            SizeInBytes = folder.AdditionalData,
            TotalItemCount = folder.TotalItemCount,
            UnreadItemCount = folder.UnreadItemCount,
            ChildFolderCount = folder.ChildFolderCount,
            ChildFolders = new List<ListFolderResponse>()
        };

        // ChildFolderCount is nullable, and a null count compares false here, so such a folder is
        // treated as a leaf.
        if (folder.ChildFolderCount > 0)
        {
            var childFolders = await graphClient.Me.MailFolders[folder.Id].ChildFolders
                .GetAsync((requestConfiguration) => {
                    // Each level reads at most 250 child folders from a single page.
                    requestConfiguration.QueryParameters.Top = 250;
                });

            foreach (var childFolder in childFolders?.Value)
            {
                var childResponse = await CreateFolderResponseAsync(graphClient, childFolder);
                folderResponse.ChildFolders.Add(childResponse);
            }
        }

        return folderResponse;
    }
    
    /// <summary>
    /// Fetches one folder by id. Unlike the list path, it neither recurses nor fills ChildFolders,
    /// so that property keeps whatever default ListFolderResponse gives it.
    /// </summary>
    public async Task<ResponseType> GetFolderAsync(GetFolderDto getFolderDto)
    {
        var response = new ResponseType();

        try
        {
            var account = await CheckEmailAccount(getFolderDto.AccountId);

            if (account.StatusCode != 200)
            {
                response.StatusCode = account.StatusCode;
                response.Message = account.Message;
                return response;
            }

            var accessToken = account.Data;
            var scopes = new[] { "Mail.Read" };
            var tokenCredential = new SimpleTokenCredential(accessToken);
            var graphClient = new GraphServiceClient(Settings.GraphAuthentication(tokenCredential, scopes), Settings.GraphBaseUrl);
            
            var folder = await graphClient.Me.MailFolders[getFolderDto.Id].GetAsync();

            // This check only guards a null result; any exception raised by the request is handled
            // by the catch below as a 500.
            if (folder == null)
            {
                response.StatusCode = 404;
                response.Message = "No folder found on the server!";
                return response;
            }
            
            var folderResponse = new ListFolderResponse()
            {
                Id = folder.Id,
                DisplayName = folder.DisplayName,
                IsHidden = folder.IsHidden,
                ParentFolderId = folder.ParentFolderId,
                SizeInBytes = folder.AdditionalData,
                TotalItemCount = folder.TotalItemCount, 
                UnreadItemCount = folder.UnreadItemCount,
                ChildFolderCount = folder.ChildFolderCount
            };
            
            response.StatusCode = 200;
            response.Message = "Folder details fetched successfully!";
            response.Data = folderResponse;
            return response;
        }
        catch (Exception e)
        {
            response.StatusCode = 500;
            response.Message = e.Message;
            return response;
        }
    }
    
    /// <summary>
    /// Fetches one message with a fixed field selection, using a raw token rather than an account
    /// id, so the account check is the caller's job.
    /// </summary>
    private async Task<Message> GetMessage(string accessToken, string messageId)
    {
        try
        {
            var scopes = new[] { "Mail.Read" };
            var tokenCredential = new SimpleTokenCredential(accessToken);
            var graphClient = new GraphServiceClient(Settings.GraphAuthentication(tokenCredential, scopes), Settings.GraphBaseUrl);

            var message = await graphClient.Me.Messages[messageId].GetAsync((requestConfiguration) =>
            {
                requestConfiguration.QueryParameters.Select = ["id", "isRead", "isDraft", "isRead", "isReadReceiptRequested", "isDeliveryReceiptRequested", "receivedDateTime", "conversationId", "conversationIndex", "importance", "bodyPreview", "createdDateTime", "from", "toRecipients", "subject", "hasAttachments", "flag", "singleValueExtendedProperties"];
                // Expands only the single extended property whose id appears in the filter string,
                // so singleValueExtendedProperties holds at most that entry.
                requestConfiguration.QueryParameters.Expand = new[] { "singleValueExtendedProperties($filter=id eq 'SystemTime 0x3FEF')" };
            });
            
            return message;
        }
        catch (Exception e)
        {
            // The exception is written to the console and rethrown unchanged, leaving the caller
            // to turn it into a response.
            Console.WriteLine(e);
            throw;
        }
    }
}
