/*
 * Renames or hides, and deletes, a mail folder in the signed-in user's mailbox through Microsoft
 * Graph. Both methods first check the account with CheckEmailAccount, then build a Graph client
 * from that account's credentials with the Mail.Read and Mail.ReadWrite scopes, then send a PATCH
 * or DELETE for the folder id. Outcomes are reported in a ResponseType and never thrown to the
 * caller.
 */
using System.Net.Mail;
using System.Net.Mime;
using Microsoft.EntityFrameworkCore;
using obnora.DTO.Emails;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using obnora.Utils.Config;
using Microsoft.Graph;
using Microsoft.Graph.Me.SendMail;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions; 
using ResponseType = obnora.Utils.ResponseTypes.ResponseType;
namespace obnora.Services.Emails
{
    public partial class OutlookEmailService : IEmailService
    {
        public async Task<ResponseType> UpdateMailFolderAsync(UpdateMailFolderDto updateMailFolderDto)
        {
            ResponseType response = new ResponseType();
            try
            {
                // check is dynamic, so StatusCode, Data and Message are resolved at runtime; only
                // a 200 result lets the Graph call go ahead.
                dynamic check = await CheckEmailAccount(updateMailFolderDto.AccountId);
                if (check.StatusCode == 200)
                {
                    var account = check.Data;
                    var credentials = new SimpleTokenCredential(account);
                    string[] graphScopes =
                    {
                    "Mail.Read",
                    "Mail.ReadWrite"
                    };

                    var graphClient = new GraphServiceClient(Settings.GraphAuthentication(credentials, graphScopes), Settings.GraphBaseUrl);
                    // Only the display name and hidden flag are set on the body sent with the
                    // PATCH.
                    var mailFolder = new MailFolder
                    {
                        DisplayName = updateMailFolderDto.FolderName,
                        IsHidden = updateMailFolderDto.IsHidden
                    };

                    // Me targets the mailbox of the user behind the token, and FolderId picks the
                    // folder; the updated folder Graph returns is handed back in Data.
                    var result = await graphClient.Me.MailFolders[updateMailFolderDto.FolderId].PatchAsync(mailFolder);
                    response.StatusCode = 200;
                    response.Message = "Mail folder has been updated successfully!";
                    response.Data = result;
                }
                else
                {
                    // A failed account check passes its own status and message through unchanged,
                    // and Graph is never called.
                    response.StatusCode = check.StatusCode;
                    response.Message = check.Message;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a Graph error such as an unknown folder id, is reported
                // as 500 with the exception message.
                response.StatusCode = 500;
                response.Message = ex.Message;
            }
            return response;
        }
        public async Task<ResponseType> DeleteMailFolderAsync(DeleteMailFolderDto dto)
        {
            ResponseType response = new ResponseType();
            try
            {
                dynamic check = await CheckEmailAccount(dto.AccountId);
                if (check.StatusCode == 200)
                {
                    var account = check.Data;
                    var credentials = new SimpleTokenCredential(account);
                    string[] graphScopes =
                    {
                    "Mail.Read",
                    "Mail.ReadWrite"
                    };

                    var graphClient = new GraphServiceClient(Settings.GraphAuthentication(credentials, graphScopes), Settings.GraphBaseUrl);
                    // The delete returns no folder, so Data is left unset on success.
                    await graphClient.Me.MailFolders[dto.FolderId].DeleteAsync();

                    response.StatusCode = 200;
                    response.Message = "Mail folder has been deleted successfully!";
                }
                else
                {
                    response.StatusCode = check.StatusCode;
                    response.Message = check.Message;
                }
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.Message;
            }
            return response;
        }
    }
}
