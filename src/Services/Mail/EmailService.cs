using MimeKit;
using MailKit;
using obnora.Models;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using obnora.DTO.Mails;
using MailKit.Net.Imap;
using SearchQuery = MailKit.Search.SearchQuery;
using MailKit.Security;
using obnora.Utils.ResponseTypes;
using MailKit.Net.Smtp;


/// <summary>
/// Service layer for handling email-related operations such as fetching and sending emails.
/// </summary>
public partial class EmailService
{

    #region PrivateFunction

    /// <summary>
    /// Fetches all emails from the "Important" folder.
    /// </summary>
    /// <param name="client">The IMAP client to use.</param>
    /// <param name="email">The email account settings.</param>
    /// <param name="pageNumber">The page number for pagination.</param>
    /// <param name="pageSize">The number of emails per page.</param>
    /// <returns>A response type indicating the result of the operation.</returns>
    private async Task<ResponseType> FetchALLEmailsImportant(ImapClient client, Email email, int pageNumber, int pageSize)
    {
        ResponseType response = new ResponseType();
        List<FetchEmailsDto> mailList = new List<FetchEmailsDto>();
        int count = 0;
        bool hasNext = false;
        bool hasPrevious = false;
        int totalPages = 0;

        try
        {

            // Get the "Important" folder
            var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);
            var important = folders.FirstOrDefault(f => f.Name.Equals("Important", StringComparison.OrdinalIgnoreCase));

            if (important == null)
            {
                response.StatusCode = 404;
                response.Message = "Important folder not found.";
                return response;
            }

            await important.OpenAsync(FolderAccess.ReadOnly);

            int totalCount = important.Count;

            if (totalCount == 0)
            {
                response.Message = "No emails in selected folder";
                response.StatusCode = 200;
                response.Data = mailList;
                return response; // Return empty list if no messages exist
            }

            // Calculate total pages
            totalPages = (int)Math.Ceiling((double)totalCount / pageSize);

            // Validate pageNumber
            if (pageNumber < 1 || pageNumber > totalPages)
            {
                throw new InvalidOperationException("Invalid page number. No emails found on this page.");
            }

            int startIndex = (pageNumber - 1) * pageSize;
            int endIndex = startIndex + pageSize;

            // Ensure endIndex does not exceed totalCount (Prevent out-of-range issues)
            endIndex = Math.Min(endIndex, totalCount);

            // Fetch the last (pageSize) emails for the given page
            var messageUIDs = await important.SearchAsync(SearchQuery.All);
            count = messageUIDs.Count();
            hasNext = pageNumber * pageSize < count;
            hasPrevious = pageNumber > 1;

            var uids = messageUIDs.Reverse().Skip(startIndex).Take(pageSize).ToList();

            foreach (var uid in uids)
            {
                // Fetch full message content
                var message = important.GetMessage(uid);

                // Check the read/unread status
                var status = important.Fetch(new List<UniqueId> { uid }, MessageSummaryItems.Flags)
                    .FirstOrDefault()?.Flags?.HasFlag(MessageFlags.Seen) ?? false;

                // Parse email 
                var emailDto = _mailService.ParseEmail(message);
                emailDto.Status = status;
                emailDto.UniqueId = uid;
                emailDto.Cc = string.Join(", ", message.Cc.Mailboxes.Select(m => m.Address));
                emailDto.Bcc = string.Join(", ", message.Bcc.Mailboxes.Select(m => m.Address));

                mailList.Add(emailDto);
            }

            await client.DisconnectAsync(true);

            response.StatusCode = 200;
            response.Message = "Emails fetched successfully!";
            response.Data = new
            {
                Emails = mailList,
                PageNumber = pageNumber,
                PageSize = pageSize,
                TotalCount = count,
                TotalPages = totalPages,
                HasPrevious = hasPrevious,
                HasNext = hasNext
            };
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
        }

        return response;
    }


    /// <summary>
    /// Fetches all emails from the "Flagged" folder.
    /// </summary>
    /// <param name="email">The email account settings.</param>
    /// <param name="pageNumber">The page number for pagination.</param>
    /// <param name="pageSize">The number of emails per page.</param>
    /// <returns>A response type indicating the result of the operation.</returns>
    private async Task<ResponseType> FetchALLEmailsFlagged(Email email, int pageNumber, int pageSize)
    {
        ResponseType response = new ResponseType();
        List<FetchEmailsDto> mailList = new List<FetchEmailsDto>();
        int count = 0;
        bool hasNext = false;
        bool hasPrevious = false;
        int totalPages = 0;

        try
        {
            using (var client = new ImapClient())
            {
                string decryptedPassword = obnora.Utils.Helper.EncryptionHelper.Decrypt(email.Password);

                // Connect to the IMAP server
                await client.ConnectAsync(email.IMAPServer, email.IMAPPort, email.UseSSL);

                // Authenticate with email credentials
                await client.AuthenticateAsync(email.UserEmail, decryptedPassword);


                // Get the "Flagged" folder
                var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);
                var flagged = folders.FirstOrDefault(f => f.Name.Equals("Flagged", StringComparison.OrdinalIgnoreCase));

                if (flagged == null)
                {
                    response.StatusCode = 404;
                    response.Message = "Flagged folder not found.";
                    return response;
                }

                await flagged.OpenAsync(FolderAccess.ReadOnly);

                int totalCount = flagged.Count;

                if (totalCount == 0)
                {
                    response.Message = "No emails in selected folder";
                    response.StatusCode = 200;
                    response.Data = mailList;
                    return response; // Return empty list if no messages exist
                }

                // Calculate total pages
                totalPages = (int)Math.Ceiling((double)totalCount / pageSize);

                // Validate pageNumber
                if (pageNumber < 1 || pageNumber > totalPages)
                {
                    throw new InvalidOperationException("Invalid page number. No emails found on this page.");
                }



                int startIndex = (pageNumber - 1) * pageSize;
                int endIndex = startIndex + pageSize;

                // Ensure endIndex does not exceed totalCount (Prevent out-of-range issues)
                endIndex = Math.Min(endIndex, totalCount);

                // Fetch the last (pageSize) emails for the given page
                var messageUIDs = await flagged.SearchAsync(SearchQuery.All);
                count = messageUIDs.Count();
                hasNext = pageNumber * pageSize < count;
                hasPrevious = pageNumber > 1;

                var uids = messageUIDs.Reverse().Skip(startIndex).Take(pageSize).ToList();

                foreach (var uid in uids)
                {
                    // Fetch full message content
                    var message = flagged.GetMessage(uid);

                    // Check the read/unread status
                    var status = flagged.Fetch(new List<UniqueId> { uid }, MessageSummaryItems.Flags)
                        .FirstOrDefault()?.Flags?.HasFlag(MessageFlags.Seen) ?? false;

                    // Parse email
                    var emailDto = _mailService.ParseEmail(message);
                    emailDto.Status = status;
                    emailDto.UniqueId = uid;
                    emailDto.Cc = string.Join(", ", message.Cc.Mailboxes.Select(m => m.Address));
                    emailDto.Bcc = string.Join(", ", message.Bcc.Mailboxes.Select(m => m.Address));
                    mailList.Add(emailDto);
                }

                await client.DisconnectAsync(true);
            }

            response.StatusCode = 200;
            response.Message = "Emails fetched successfully!";
            response.Data = new
            {
                Emails = mailList,
                PageNumber = pageNumber,
                PageSize = pageSize,
                TotalCount = count,
                TotalPages = totalPages,
                HasPrevious = hasPrevious,
                HasNext = hasNext
            };
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
        }

        return response;
    }


    /// <summary>
    /// Fetches all emails from the "Starred" folder.
    /// </summary>
    /// <param name="client">The IMAP client to use.</param>
    /// <param name="email">The email account settings.</param>
    /// <param name="pageNumber">The page number for pagination.</param>
    /// <param name="pageSize">The number of emails per page.</param>
    /// <returns>A response type indicating the result of the operation.</returns>
    private async Task<ResponseType> FetchALLEmailsStarred(ImapClient client, Email email, int pageNumber, int pageSize)
    {
        ResponseType response = new ResponseType();
        List<FetchEmailsDto> mailList = new List<FetchEmailsDto>();
        int count = 0;
        bool hasNext = false;
        bool hasPrevious = false;
        int totalPages = 0;

        try
        {

            // Get the "Starred" folder
            var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);
            var Starred = folders.FirstOrDefault(f => f.Name.Equals("Starred", StringComparison.OrdinalIgnoreCase));

            if (Starred == null)
            {
                response.StatusCode = 404;
                response.Message = "Starred folder not found.";
                return response;
            }

            await Starred.OpenAsync(FolderAccess.ReadOnly);

            int totalCount = Starred.Count;

            if (totalCount == 0)
            {
                response.Message = "No emails in selected folder";
                response.StatusCode = 200;
                response.Data = mailList;
                return response; // Return empty list if no messages exist
            }

            // Calculate total pages
            totalPages = (int)Math.Ceiling((double)totalCount / pageSize);

            // Validate pageNumber
            if (pageNumber < 1 || pageNumber > totalPages)
            {
                throw new InvalidOperationException("Invalid page number. No emails found on this page.");
            }

            int startIndex = (pageNumber - 1) * pageSize;
            int endIndex = startIndex + pageSize;

            // Ensure endIndex does not exceed totalCount (Prevent out-of-range issues)
            endIndex = Math.Min(endIndex, totalCount);

            // Fetch the last (pageSize) emails for the given page
            var messageUIDs = await Starred.SearchAsync(SearchQuery.All);
            count = messageUIDs.Count();
            hasNext = pageNumber * pageSize < count;
            hasPrevious = pageNumber > 1;

            var uids = messageUIDs.Reverse().Skip(startIndex).Take(pageSize).ToList();

            foreach (var uid in uids)
            {
                // Fetch full message content
                var message = Starred.GetMessage(uid);

                // Check the read/unread status
                var status = Starred.Fetch(new List<UniqueId> { uid }, MessageSummaryItems.Flags)
                    .FirstOrDefault()?.Flags?.HasFlag(MessageFlags.Seen) ?? false;

                // Parse email
                var emailDto = _mailService.ParseEmail(message);
                emailDto.Status = status;
                emailDto.UniqueId = uid;
                emailDto.Cc = string.Join(", ", message.Cc.Mailboxes.Select(m => m.Address));
                emailDto.Bcc = string.Join(", ", message.Bcc.Mailboxes.Select(m => m.Address));

                mailList.Add(emailDto);
            }

            await client.DisconnectAsync(true);

            response.StatusCode = 200;
            response.Message = "Emails fetched successfully!";
            response.Data = new
            {
                Emails = mailList,
                PageNumber = pageNumber,
                PageSize = pageSize,
                TotalCount = count,
                TotalPages = totalPages,
                HasPrevious = hasPrevious,
                HasNext = hasNext
            };
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
        }

        return response;
    }


    /// <summary>
    /// Fetches all emails from the "Notes" folder.
    /// </summary>
    /// <param name="client">The IMAP client to use.</param>
    /// <param name="email">The email account settings.</param>
    /// <param name="pageNumber">The page number for pagination.</param>
    /// <param name="pageSize">The number of emails per page.</param>
    /// <returns>A response type indicating the result of the operation.</returns>
    private async Task<ResponseType> FetchALLEmailsNotes(ImapClient client, Email email, int pageNumber, int pageSize)
    {
        ResponseType response = new ResponseType();
        List<FetchEmailsDto> mailList = new List<FetchEmailsDto>();
        int count = 0;
        bool hasNext = false;
        bool hasPrevious = false;
        int totalPages = 0;

        try
        {
            // Get the "Notes" folder
            var notes = await client.GetFolderAsync("Notes");

            if (notes == null)
            {
                response.StatusCode = 404;
                response.Message = "Notes folder not found.";
                return response;
            }

            await notes.OpenAsync(FolderAccess.ReadOnly);

            int totalCount = notes.Count;

            if (totalCount == 0)
            {
                response.Message = "No emails in selected folder";
                response.StatusCode = 200;
                response.Data = mailList;
                return response; // Return empty list if no messages exist
            }

            // Calculate total pages
            totalPages = (int)Math.Ceiling((double)totalCount / pageSize);

            // Validate pageNumber
            if (pageNumber < 1 || pageNumber > totalPages)
            {
                throw new InvalidOperationException("Invalid page number. No emails found on this page.");
            }

            int startIndex = (pageNumber - 1) * pageSize;
            int endIndex = startIndex + pageSize;

            // Ensure endIndex does not exceed totalCount (Prevent out-of-range issues)
            endIndex = Math.Min(endIndex, totalCount);

            // Fetch the last (pageSize) emails for the given page
            var messageUIDs = await notes.SearchAsync(SearchQuery.All);
            var uids = messageUIDs.Reverse().Skip(startIndex).Take(pageSize).ToList();

            count = messageUIDs.Count();
            hasNext = pageNumber * pageSize < count;
            hasPrevious = pageNumber > 1;

            foreach (var uid in uids)
            {
                // Fetch full message content
                var message = notes.GetMessage(uid);

                // Check the read/unread status
                var status = notes.Fetch(new List<UniqueId> { uid }, MessageSummaryItems.Flags)
                    .FirstOrDefault()?.Flags?.HasFlag(MessageFlags.Seen) ?? false;

                // Parse email
                var emailDto = _mailService.ParseEmail(message);
                emailDto.Status = status;
                emailDto.UniqueId = uid;
                emailDto.Cc = string.Join(", ", message.Cc.Mailboxes.Select(m => m.Address));
                emailDto.Bcc = string.Join(", ", message.Bcc.Mailboxes.Select(m => m.Address));

                mailList.Add(emailDto);
            }

            await client.DisconnectAsync(true);

            response.StatusCode = 200;
            response.Message = "Emails fetched successfully!";
            response.Data = new
            {
                Emails = mailList,
                PageNumber = pageNumber,
                PageSize = pageSize,
                TotalCount = count,
                TotalPages = totalPages,
                HasPrevious = hasPrevious,
                HasNext = hasNext
            };
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
        }

        return response;
    }


    /// <summary>
    /// Fetches all emails from the "Outbox" folder.
    /// </summary>
    /// <param name="client">The IMAP client to use.</param>
    /// <param name="email">The email account settings.</param>
    /// <param name="pageNumber">The page number for pagination.</param>
    /// <param name="pageSize">The number of emails per page.</param>
    /// <returns>A response type indicating the result of the operation.</returns>
    private async Task<ResponseType> FetchALLEmailsOutbox(ImapClient client, Email email, int pageNumber, int pageSize)
    {
        ResponseType response = new ResponseType();
        List<FetchEmailsDto> mailList = new List<FetchEmailsDto>();
        int count = 0;
        bool hasNext = false;
        bool hasPrevious = false;
        int totalPages = 0;

        try
        {
            // Get the "Outbox" folder
            var outbox = await client.GetFolderAsync("Outbox");

            if (outbox == null)
            {
                response.StatusCode = 404;
                response.Message = "Outbox folder not found.";
                return response;
            }

            await outbox.OpenAsync(FolderAccess.ReadOnly);

            int totalCount = outbox.Count;

            if (totalCount == 0)
            {
                response.Message = "No emails in selected folder";
                response.StatusCode = 200;
                response.Data = mailList;
                return response; // Return empty list if no messages exist
            }

            // Calculate total pages
            totalPages = (int)Math.Ceiling((double)totalCount / pageSize);

            // Validate pageNumber
            if (pageNumber < 1 || pageNumber > totalPages)
            {
                throw new InvalidOperationException("Invalid page number. No emails found on this page.");
            }

            int startIndex = (pageNumber - 1) * pageSize;
            int endIndex = startIndex + pageSize;

            // Ensure endIndex does not exceed totalCount (Prevent out-of-range issues)
            endIndex = Math.Min(endIndex, totalCount);

            // Fetch the last (pageSize) emails for the given page
            var messageUIDs = await outbox.SearchAsync(SearchQuery.All);
            count = messageUIDs.Count();
            hasNext = pageNumber * pageSize < count;
            hasPrevious = pageNumber > 1;

            var uids = messageUIDs.Reverse().Skip(startIndex).Take(pageSize).ToList();

            foreach (var uid in uids)
            {
                // Fetch full message content
                var message = outbox.GetMessage(uid);

                // Check the read/unread status
                var status = outbox.Fetch(new List<UniqueId> { uid }, MessageSummaryItems.Flags)
                    .FirstOrDefault()?.Flags?.HasFlag(MessageFlags.Seen) ?? false;

                // Parse email
                var emailDto = _mailService.ParseEmail(message);
                emailDto.Status = status;
                emailDto.UniqueId = uid;
                emailDto.Cc = string.Join(", ", message.Cc.Mailboxes.Select(m => m.Address));
                emailDto.Bcc = string.Join(", ", message.Bcc.Mailboxes.Select(m => m.Address));

                mailList.Add(emailDto);
            }

            await client.DisconnectAsync(true);

            response.StatusCode = 200;
            response.Message = "Emails fetched successfully!";
            response.Data = new
            {
                Emails = mailList,
                PageNumber = pageNumber,
                PageSize = pageSize,
                TotalCount = count,
                TotalPages = totalPages,
                HasPrevious = hasPrevious,
                HasNext = hasNext
            };
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
        }

        return response;
    }

    /// <summary>
    /// Fetches all emails from the "All Mail" folder.
    /// </summary>
    /// <param name="client">The IMAP client to use.</param>
    /// <param name="email">The email account settings.</param>
    /// <param name="pageNumber">The page number for pagination.</param>
    /// <param name="pageSize">The number of emails per page.</param>
    /// <returns>A response type indicating the result of the operation.</returns>
    private async Task<ResponseType> FetchALLEmails(ImapClient client, Email email, int pageNumber, int pageSize)
    {
        ResponseType response = new ResponseType();
        List<FetchEmailsDto> mailList = new List<FetchEmailsDto>();
        int count = 0;
        bool hasNext = false;
        bool hasPrevious = false;
        int totalPages = 0;

        try
        {
            // Get the "All Mail" folder
            var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);
            var allmails = folders.FirstOrDefault(f => f.Name.Equals("All Mail", StringComparison.OrdinalIgnoreCase));

            if (allmails == null)
            {
                response.StatusCode = 404;
                response.Message = "All Mail folder not found.";
                return response;
            }

            await allmails.OpenAsync(FolderAccess.ReadOnly);

            int totalCount = allmails.Count;

            if (totalCount == 0)
            {
                response.Message = "No emails in selected folder";
                response.StatusCode = 200;
                response.Data = mailList;
                return response; // Return empty list if no messages exist
            }

            // Calculate total pages
            totalPages = (int)Math.Ceiling((double)totalCount / pageSize);

            // Validate pageNumber
            if (pageNumber < 1 || pageNumber > totalPages)
            {
                throw new InvalidOperationException("Invalid page number. No emails found on this page.");
            }

            int startIndex = (pageNumber - 1) * pageSize;
            int endIndex = startIndex + pageSize;

            // Ensure endIndex does not exceed totalCount (Prevent out-of-range issues)
            endIndex = Math.Min(endIndex, totalCount);

            // Fetch the last (pageSize) emails for the given page
            var messageUIDs = await allmails.SearchAsync(SearchQuery.All);
            count = messageUIDs.Count();
            hasNext = pageNumber * pageSize < count;
            hasPrevious = pageNumber > 1;

            var uids = messageUIDs.Reverse().Skip(startIndex).Take(pageSize).ToList();

            foreach (var uid in uids)
            {
                // Fetch full message content
                var message = allmails.GetMessage(uid);

                // Check the read/unread status
                var status = allmails.Fetch(new List<UniqueId> { uid }, MessageSummaryItems.Flags)
                    .FirstOrDefault()?.Flags?.HasFlag(MessageFlags.Seen) ?? false;

                // Parse email
                var emailDto = _mailService.ParseEmail(message);
                emailDto.Status = status;
                emailDto.UniqueId = uid;
                mailList.Add(emailDto);
            }

            await client.DisconnectAsync(true);

            response.StatusCode = 200;
            response.Message = "Emails fetched successfully!";
            response.Data = new
            {
                Emails = mailList,
                PageNumber = pageNumber,
                PageSize = pageSize,
                TotalCount = count,
                TotalPages = totalPages,
                HasPrevious = hasPrevious,
                HasNext = hasNext
            };
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
        }

        return response;
    }

    #endregion PrivateFunction
}
