/*
 * Loads one message from the account's IMAP mailbox and returns the attachment list extracted from
 * its MIME body. The account is fetched by id and access-checked, and its decrypted password is
 * used to log in. The caller's folder name is normalized, then mapped either to a well-known
 * folder found by name or to any existing folder by full name. The folder is opened read-only and
 * the message fetched by uid. Its structure is printed to the console, and ExtractAttachments
 * fills the list returned as Data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using obnora.Configurations;
using obnora.DTO.Mails;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using MailKit;
using MailKit.Net.Imap;
using Microsoft.EntityFrameworkCore;
using MimeKit;

public partial class EmailService
{

	/// <summary>
	/// Returns a GetEmailDetail, which adds EmailExists to the ResponseType fields. EmailExists is
	/// set false for a missing account, a missing message and exceptions, and true on success.
	/// </summary>
	public async Task<ResponseType> EmailDetails(Guid emailId, string uid, string FolderName)
    {
        var emailres = new GetEmailDetail();
        var attachments = new List<GetEmailDetailsDto>();
        var response = new ResponseType();

        try
        {
            var emailConfig = await _context.Emails.FirstOrDefaultAsync(e => e.Id == emailId);
            // A missing account and a denied account both give 400.
            if (emailConfig == null || !await CanAccessEmail(emailConfig.Id))
            {
                emailres.StatusCode = 400;
                emailres.Message = "No email configurations found for the user.";
                emailres.EmailExists = false;
                return emailres;
            }

            using (var client = new ImapClient())
            {
                var decryptedPassword = EncryptionHelper.Decrypt(emailConfig.Password);
                // UseSSL is passed straight to the bool overload of ConnectAsync.
                await client.ConnectAsync(emailConfig.IMAPServer, emailConfig.IMAPPort, emailConfig.UseSSL);
                await client.AuthenticateAsync(emailConfig.UserEmail, decryptedPassword);

                var allFolders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);
                var folderNames = new List<string>();
                // If any full name contains "[Gmail]", that prefix is removed from every name, so
                // "[Gmail]/Sent Mail" is listed as "Sent Mail". Other servers keep their full
                // names. Only the default case below consults this list.
                if (allFolders.Any(folder => folder.FullName.Contains("[Gmail]")))
                {
                    folderNames = allFolders
                   .Select(folder => folder.FullName.Replace("[Gmail]/", "").Replace("[Gmail]", ""))
                   .ToList();


                    if (!folderNames.Any())
                    {
                        emailres.StatusCode = 400;
                        emailres.Message = "No folder found!";
                        return emailres;
                    }
                }
                else
                {
                    folderNames = allFolders
                   .Select(folder => folder.FullName)
                   .ToList();
                }

                // This second listing of the same namespace is searched by Name, the last segment
                // of each path, so "[Gmail]/Starred" is found as "Starred".
                var predefinedFolders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);

                // The caller's name gets the same prefix removal; a null FolderName throws here
                // and ends as a 500.
                FolderName = FolderName.Replace("[Gmail]/", "").Replace("[Gmail]", "");
                MimeMessage message = null;

                // Hosts without gmail, outlook or hotmail in their name skip the switch, so
                // message stays null and the method answers 404 below.
                if (emailConfig.IMAPServer.ToLower().Contains("gmail") || emailConfig.IMAPServer.ToLower().Contains("outlook") || emailConfig.IMAPServer.ToLower().Contains("hotmail"))
                {
                    switch (FolderName.ToLower())
                    {
                        case "inbox":
                            // Inbox is reached through MailKit's Inbox property instead of a name
                            // search.
                            var inbox = client.Inbox;
                            await inbox.OpenAsync(FolderAccess.ReadOnly);
                            var inboxUniqueId = MailKit.UniqueId.Parse(uid);
                            var inboxMessage = await inbox.GetMessageAsync(inboxUniqueId);
                            message = inboxMessage;
                            break;

                        case "drafts":
                            // Each named case takes the first folder whose Name matches one of its
                            // spellings, ignoring case. If no such folder exists, OpenAsync is
                            // called on null and the exception ends in the 500 branch. A uid that
                            // does not parse, or is not in the folder, also ends there.
                            var draftsfolders = predefinedFolders.FirstOrDefault(fn => fn.Name.Equals("Drafts", StringComparison.OrdinalIgnoreCase));
                            await draftsfolders.OpenAsync(FolderAccess.ReadOnly);
                            var draftsUniqueId = MailKit.UniqueId.Parse(uid);
                            var draftsMessage = await draftsfolders.GetMessageAsync(draftsUniqueId);
                            message = draftsMessage;

                            break;

                        case "important":
                            var importantFolder = predefinedFolders.FirstOrDefault(fn => fn.Name.Equals("Important", StringComparison.OrdinalIgnoreCase));
                            await importantFolder.OpenAsync(FolderAccess.ReadOnly);
                            var importantUniqueId = MailKit.UniqueId.Parse(uid);
                            var importantMessage = await importantFolder.GetMessageAsync(importantUniqueId);
                            message = importantMessage;
                            break;

                        case "sent mail":
                        case "sent":
                            // Either spelling matches, whichever one the server uses.
                            var sentFolder = predefinedFolders.FirstOrDefault(f => f.Name.Equals("Sent", StringComparison.OrdinalIgnoreCase) || f.Name.Equals("Sent Mail", StringComparison.OrdinalIgnoreCase));
                            await sentFolder.OpenAsync(FolderAccess.ReadOnly);
                            var sentUniqueId = MailKit.UniqueId.Parse(uid);
                            var sentMessage = await sentFolder.GetMessageAsync(sentUniqueId);
                            message = sentMessage;
                            break;

                        case "spam":
                        case "junk":
                            var spam = predefinedFolders.FirstOrDefault(fn => fn.Name.Equals("Spam", StringComparison.OrdinalIgnoreCase) || fn.Name.Equals("Junk", StringComparison.OrdinalIgnoreCase));
                            await spam.OpenAsync(FolderAccess.ReadOnly);
                            var spamUniqueId = MailKit.UniqueId.Parse(uid);
                            var spamMessage = await spam.GetMessageAsync(spamUniqueId);
                            message = spamMessage;
                            break;

                        case "starred":
                            var starred = predefinedFolders.FirstOrDefault(fn => fn.Name.Equals("Starred", StringComparison.OrdinalIgnoreCase));
                            await starred.OpenAsync(FolderAccess.ReadOnly);
                            var starredUniqueId = MailKit.UniqueId.Parse(uid);
                            var starredMessage = await starred.GetMessageAsync(starredUniqueId);
                            message = starredMessage;
                            break;

                        case "flagged":
                            var flagged = predefinedFolders.FirstOrDefault(fn => fn.Name.Equals("Flagged", StringComparison.OrdinalIgnoreCase));
                            await flagged.OpenAsync(FolderAccess.ReadOnly);
                            var flaggedUniqueId = MailKit.UniqueId.Parse(uid);
                            var flaggedMessage = await flagged.GetMessageAsync(flaggedUniqueId);
                            message = flaggedMessage;
                            break;

                        case "trash":
                        case "deleted":
                            var trash = predefinedFolders.FirstOrDefault(fn => fn.Name.Equals("Trash", StringComparison.OrdinalIgnoreCase) || fn.Name.Equals("Deleted", StringComparison.OrdinalIgnoreCase));
                            await trash.OpenAsync(FolderAccess.ReadOnly);
                            var trashUniqueId = MailKit.UniqueId.Parse(uid);
                            var trashMessage = await trash.GetMessageAsync(trashUniqueId);
                            message = trashMessage;
                            break;

                        case "archive":
                            var archive = predefinedFolders.FirstOrDefault(fn => fn.Name.Equals("Archive", StringComparison.OrdinalIgnoreCase));
                            await archive.OpenAsync(FolderAccess.ReadOnly);
                            var archiveUniqueId = MailKit.UniqueId.Parse(uid);
                            var archiveMessage = await archive.GetMessageAsync(archiveUniqueId);
                            message = archiveMessage;
                            break;

                        case "notes":
                            var notes = predefinedFolders.FirstOrDefault(fn => fn.Name.Equals("Notes", StringComparison.OrdinalIgnoreCase));
                            await notes.OpenAsync(FolderAccess.ReadOnly);
                            var notesUniqueId = MailKit.UniqueId.Parse(uid);
                            var notesMessage = await notes.GetMessageAsync(notesUniqueId);
                            message = notesMessage;
                            break;

                        case "outbox":
                            var outbox = predefinedFolders.FirstOrDefault(fn => fn.Name.Equals("Outbox", StringComparison.OrdinalIgnoreCase));
                            await outbox.OpenAsync(FolderAccess.ReadOnly);
                            var outboxUniqueId = MailKit.UniqueId.Parse(uid);
                            var outboxMessage = await outbox.GetMessageAsync(outboxUniqueId);
                            message = outboxMessage;
                            break;

                        case "all mail":
                            var allmail = predefinedFolders.FirstOrDefault(fn => fn.Name.Equals("All Mail", StringComparison.OrdinalIgnoreCase));
                            await allmail.OpenAsync(FolderAccess.ReadOnly);
                            var allmailUniqueId = MailKit.UniqueId.Parse(uid);
                            var allmailMessage = await allmail.GetMessageAsync(allmailUniqueId);
                            message = allmailMessage;
                            break;
                        default:
                            // Any other name must equal a listed name, ignoring case; the folder
                            // is then opened by that name through GetFolderAsync.
                            if (folderNames.Contains(FolderName, StringComparer.OrdinalIgnoreCase))
                            {
                                var folder = await client.GetFolderAsync(FolderName);
                                await folder.OpenAsync(FolderAccess.ReadOnly);
                                var ccUniqueId = MailKit.UniqueId.Parse(uid);
                                var ccMessage = await folder.GetMessageAsync(ccUniqueId);
                                message = ccMessage;
                            }
                            else
                            {
                                emailres.Message = "Folder not recognized.";
                            }
                            break;
                    }
                }
               

                // A null message here means the host was unsupported, the folder was not
                // recognized, or the fetch found nothing; all of these give 404.
                if (message == null)
                {
                    emailres.StatusCode = 404;
                    emailres.Message = "Email not found.";
                    emailres.EmailExists = false;
                    return emailres;
                }


                // Debug: Print the MIME structure of the email body
                Console.WriteLine("Email structure:");
                // The structure dump goes to the console only and does not appear in the response.
                PrintPart(message.Body, 0);

                // ExtractAttachments receives the list that is returned as Data below.
                ExtractAttachments(message.Body, attachments);
                await client.DisconnectAsync(true);
            }
            // Data holds only the extracted attachment list, not the message headers or body.
            emailres.StatusCode = 200;
            emailres.Message = "Attachments fetched successfully.";
            emailres.EmailExists = true;
            emailres.Data = attachments;
            return emailres;
        }
        catch (Exception ex)
        {
            // Connection, login, folder and fetch failures all land here with the exception text.
            emailres.StatusCode = 500;
            emailres.Message = $"An error occurred: {ex.Message}";
            emailres.EmailExists = false;
            return emailres;
        }
    }

}
