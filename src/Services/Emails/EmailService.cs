/*
 * Pages through the messages of one special mailbox folder over an IMAP client that is already
 * connected and logged in, and packs each page into a ResponseType. Five private methods share one
 * flow: list the folders of the first personal namespace, pick the target folder by a
 * case-insensitive name, and open it read-only. Each then checks the requested page against the
 * folder size, slices the reversed UID search result, downloads each message, reads its Seen flag,
 * maps it through _mailService.ParseEmail and adds the Cc and Bcc addresses. The methods differ
 * only in the folder names they accept and their not-found message.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using MimeKit;
using MimeKit.Text;
using MailKit.Net.Smtp;
using MailKit.Net.Imap;
using MailKit;
using System.Linq;
using obnora.DTO.Mails;
using MailKit.Search;
using obnora.Services.Mail;
using obnora.Services;


public partial class EmailService
{
    /// <summary>
    /// Returns one page of the Drafts folder. The possible results are 404 when no folder is named
    /// Drafts, 200 with a bare empty list for an empty folder, and 200 with the paged object on
    /// success. Any exception, including an out-of-range page number, gives 500.
    /// </summary>
    private async Task<ResponseType> FetchALLEmailsDraft(ImapClient client, Email email, int pageNumber, int pageSize)
    {
        ResponseType response = new ResponseType();
        List<FetchEmailsDto> mailList = new List<FetchEmailsDto>();
        // These keep their default values on the early returns and reach the response only through
        // the paged object built on success.
        int count = 0;
        bool hasNext = false;
        bool hasPrevious = false;
        int totalPages = 0;
        try
        {

            // Indexing PersonalNamespaces[0] throws when the server reports no personal namespace,
            // and the catch below turns that into a 500.
            var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);
            // Name is the folder's leaf name, so a folder called Drafts under any parent matches,
            // and the first one listed wins.
            var draftsFolder = folders.FirstOrDefault(f => f.Name.Equals("Drafts", StringComparison.OrdinalIgnoreCase));
            if (draftsFolder == null)
            {
                response.StatusCode = 404;
                response.Message = "Drafts folder not found.";
                return response;

            }

            // With read-only access, fetching bodies below does not change message flags, so the
            // Seen value read afterwards is the state before this call.
            await draftsFolder.OpenAsync(FolderAccess.ReadOnly);

            int totalMessages = draftsFolder.Count;


            // An empty folder returns Data as a plain empty list rather than the paged object
            // built at the end, so callers must handle both shapes.
            if (totalMessages == 0)
            {
                response.Message = "No emails in selected folder";
                response.StatusCode = 200;
                response.Data = mailList;
                return response;
            }



            // Rounds up so that a partial last page counts: 23 messages with pageSize 10 gives
            // ceil(2.3) = 3 pages.
            totalPages = (int)Math.Ceiling((double)totalMessages / pageSize);

            // Page numbers start at 1. Throwing here lands in the catch, so a bad page yields
            // status 500 with this message rather than a 4xx code.
            if (pageNumber < 1 || pageNumber > totalPages)
            {
                throw new InvalidOperationException("Invalid page number. No emails found on this page.");
            }

            // Zero-based offset into the reversed UID list, so page 3 of size 10 starts at 20.
            int startIndex = (pageNumber - 1) * pageSize;

            int endIndex = startIndex + pageSize;
            endIndex = Math.Min(endIndex, totalMessages);

            // SearchQuery.All returns every UID in the folder. The slicing below works on this
            // list, while totalPages above comes from the folder's message count.
            var uidSearch = await draftsFolder.SearchAsync(SearchQuery.All);

            count = uidSearch.Count();
            // More items exist past this page when the items covered so far are fewer than the
            // total. With 23 UIDs, page 2 gives 20 < 23 (true) and page 3 gives 30 < 23 (false).
            hasNext = (pageNumber * pageSize) < count;
            hasPrevious = pageNumber > 1;

            // Reversing puts the end of the search result first, so page 1 holds the last UIDs
            // listed. With 23 UIDs, page 3 skips 20 and Take returns only the 3 that are left,
            // which are the first 3 in the original order.
            var uidsToFetch = uidSearch.Reverse().Skip(startIndex).Take(pageSize).ToList();

            foreach (var uid in uidsToFetch)
            {
                // Each message costs two server round trips, the full download here and a flags
                // fetch below, and both are blocking calls inside this async method.
                var body = draftsFolder.GetMessage(uid);

                var summary = draftsFolder.Fetch(new List<UniqueId> { uid }, MessageSummaryItems.Flags).FirstOrDefault();
                // A missing summary or missing flags count as unread, so Status is true only when
                // the Seen flag is present.
                bool isRead = summary?.Flags?.HasFlag(MessageFlags.Seen) ?? false;


                // Status, UniqueId, Cc and Bcc are assigned after parsing, so they replace
                // whatever ParseEmail placed in those properties.
                var mailModel = _mailService.ParseEmail(body);
                mailModel.Status = isRead;
                mailModel.UniqueId = uid;
                // Mailboxes flattens address groups into single addresses, and a message with no
                // Cc recipients yields an empty string.
                mailModel.Cc = string.Join(", ", body.Cc.Mailboxes.Select(m => m.Address));
                mailModel.Bcc = string.Join(", ", body.Bcc.Mailboxes.Select(m => m.Address));


                mailList.Add(mailModel);
            }
            // Passing true sends a LOGOUT before the connection closes. The 404, empty-folder and
            // exception paths never reach this line, so on those paths the client stays connected
            // when the method returns.
            await client.DisconnectAsync(true);
            response.StatusCode = 200;
            response.Message = "Emails fetched successfully!";
            // This is an anonymous object, so its property names come from the local variable
            // names. Renaming a local changes the names callers read.
            response.Data = new
            {
                mails = mailList,
                pageNumber,
                pageSize,
                count,
                totalPages,
                hasPrevious,
                hasNext
            };

        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            // Uses the inner exception's message when there is one and falls back to the outer
            // message otherwise.
            response.Message = ex.InnerException?.Message ?? ex.Message;
        }

        return response;
    }

    /// <summary>
    /// Follows the same flow, status codes and response shapes as the Drafts method, but pages the
    /// folder named Archive.
    /// </summary>
    private async Task<ResponseType> FetchALLEmailsArchive(ImapClient client, Email email, int pageNumber, int pageSize)
    {
        ResponseType response = new ResponseType();
        List<FetchEmailsDto> mailList = new List<FetchEmailsDto>();
        int count = 0;
        bool hasNext = false;
        bool hasPrevious = false;
        int totalPages = 0;
        try
        {

            var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);
            // Only the whole name Archive is accepted, ignoring case, so an archive folder with
            // any other name gives 404.
            var archiveFolder = folders.FirstOrDefault(f => f.Name.Equals("Archive", StringComparison.OrdinalIgnoreCase));
            if (archiveFolder == null)
            {
                response.StatusCode = 404;
                response.Message = "Archive folder not found.";
                return response;
            }

            await archiveFolder.OpenAsync(FolderAccess.ReadOnly);

            int totalMessages = archiveFolder.Count;


            if (totalMessages == 0)
            {
                response.Message = "No emails in selected folder";
                response.StatusCode = 200;
                response.Data = mailList;
                return response;
            }

            totalPages = (int)Math.Ceiling((double)totalMessages / pageSize);

            if (pageNumber < 1 || pageNumber > totalPages)
            {
                throw new InvalidOperationException("Invalid page number. No emails found on this page.");
            }

            int startIndex = (pageNumber - 1) * pageSize;

            int endIndex = startIndex + pageSize;
            endIndex = Math.Min(endIndex, totalMessages);

            var uidSearch = await archiveFolder.SearchAsync(SearchQuery.All);

            count = uidSearch.Count();
            hasNext = (pageNumber * pageSize) < count;
            hasPrevious = pageNumber > 1;

            var uidsToFetch = uidSearch.Reverse().Skip(startIndex).Take(pageSize).ToList();

            foreach (var uid in uidsToFetch)
            {
                var body = archiveFolder.GetMessage(uid);

                var summary = archiveFolder.Fetch(new List<UniqueId> { uid }, MessageSummaryItems.Flags).FirstOrDefault();
                bool isRead = summary?.Flags?.HasFlag(MessageFlags.Seen) ?? false;


                var mailModel = _mailService.ParseEmail(body);
                mailModel.Status = isRead;
                mailModel.UniqueId = uid;
                mailModel.Cc = string.Join(", ", body.Cc.Mailboxes.Select(m => m.Address));
                mailModel.Bcc = string.Join(", ", body.Bcc.Mailboxes.Select(m => m.Address));


                mailList.Add(mailModel);
            }
            await client.DisconnectAsync(true);
            response.StatusCode = 200;
            response.Message = "Emails fetched successfully!";
            response.Data = new
            {
                mails = mailList,
                pageNumber,
                pageSize,
                count,
                totalPages,
                hasPrevious,
                hasNext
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
    /// Follows the same flow for unwanted mail, paging the first listed folder named Junk or Spam.
    /// </summary>
    private async Task<ResponseType> FetchALLEmailsJunk(ImapClient client, Email email, int pageNumber, int pageSize)
    {
        ResponseType response = new ResponseType();
        List<FetchEmailsDto> mailList = new List<FetchEmailsDto>();
        int count = 0;
        bool hasNext = false;
        bool hasPrevious = false;
        int totalPages = 0;
        try
        {

            var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);
            // Either name matches. When both folders exist, the one GetFoldersAsync lists first is
            // used and the other is never read.
            var junkFolder = folders.FirstOrDefault(f => f.Name.Equals("Junk", StringComparison.OrdinalIgnoreCase)
                                               || f.Name.Equals("Spam", StringComparison.OrdinalIgnoreCase));
            if (junkFolder == null)
            {
                response.StatusCode = 404;
                response.Message = "Junk folder not found.";
                return response;
            }

            await junkFolder.OpenAsync(FolderAccess.ReadOnly);

            // As in the other methods, this count, not the UID search below, decides totalPages
            // and the page-range check.
            int totalMessages = junkFolder.Count;


            if (totalMessages == 0)
            {
                response.Message = "No emails in selected folder";
                response.StatusCode = 200;
                response.Data = mailList;
                return response;
            }

            totalPages = (int)Math.Ceiling((double)totalMessages / pageSize);

            if (pageNumber < 1 || pageNumber > totalPages)
            {
                throw new InvalidOperationException("Invalid page number. No emails found on this page.");
            }

            int startIndex = (pageNumber - 1) * pageSize;

            int endIndex = startIndex + pageSize;
            endIndex = Math.Min(endIndex, totalMessages);

            var uidSearch = await junkFolder.SearchAsync(SearchQuery.All);

            count = uidSearch.Count();
            hasNext = (pageNumber * pageSize) < count;
            hasPrevious = pageNumber > 1;

            var uidsToFetch = uidSearch.Reverse().Skip(startIndex).Take(pageSize).ToList();

            foreach (var uid in uidsToFetch)
            {
                var body = junkFolder.GetMessage(uid);

                var summary = junkFolder.Fetch(new List<UniqueId> { uid }, MessageSummaryItems.Flags).FirstOrDefault();
                bool isRead = summary?.Flags?.HasFlag(MessageFlags.Seen) ?? false;


                var mailModel = _mailService.ParseEmail(body);
                mailModel.Status = isRead;
                mailModel.UniqueId = uid;
                mailModel.Cc = string.Join(", ", body.Cc.Mailboxes.Select(m => m.Address));
                mailModel.Bcc = string.Join(", ", body.Bcc.Mailboxes.Select(m => m.Address));
                mailList.Add(mailModel);
            }
            await client.DisconnectAsync(true);
            response.StatusCode = 200;
            response.Message = "Emails fetched successfully!";
            response.Data = new
            {
                mails = mailList,
                pageNumber,
                pageSize,
                count,
                totalPages,
                hasPrevious,
                hasNext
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
    /// Follows the same flow for outgoing mail, accepting a folder named Sent or Sent Mail.
    /// </summary>
    private async Task<ResponseType> FetchALLEmailsSent(ImapClient client, Email email, int pageNumber, int pageSize)
    {
        ResponseType response = new ResponseType();
        List<FetchEmailsDto> mailList = new List<FetchEmailsDto>();
        int count = 0;
        bool hasNext = false;
        bool hasPrevious = false;
        int totalPages = 0;
        try
        {

            var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);
            // Names are compared in full, so a sent-mail folder with any other name is not found
            // and the method returns 404.
            var sentFolder = folders.FirstOrDefault(f => f.Name.Equals("Sent", StringComparison.OrdinalIgnoreCase)
                                               || f.Name.Equals("Sent Mail", StringComparison.OrdinalIgnoreCase));
            if (sentFolder == null)
            {
                response.StatusCode = 404;
                response.Message = "Sent folder not found.";
                return response;
            }

            await sentFolder.OpenAsync(FolderAccess.ReadOnly);

            int totalMessages = sentFolder.Count;


            if (totalMessages == 0)
            {
                response.Message = "No emails in selected folder";
                response.StatusCode = 200;
                response.Data = mailList;
                return response;
            }
            totalPages = (int)Math.Ceiling((double)totalMessages / pageSize);

            if (pageNumber < 1 || pageNumber > totalPages)
            {
                throw new InvalidOperationException("Invalid page number. No emails found on this page.");
            }

            int startIndex = (pageNumber - 1) * pageSize;

            int endIndex = startIndex + pageSize;
            endIndex = Math.Min(endIndex, totalMessages);

            var uidSearch = await sentFolder.SearchAsync(SearchQuery.All);

            count = uidSearch.Count();
            // The same page arithmetic applies here: with pageSize 10 and 23 UIDs, only pages 1
            // and 2 report hasNext.
            hasNext = (pageNumber * pageSize) < count;
            hasPrevious = pageNumber > 1;

            var uidsToFetch = uidSearch.Reverse().Skip(startIndex).Take(pageSize).ToList();
            foreach (var uid in uidsToFetch)
            {
                var body = sentFolder.GetMessage(uid);

                var summary = sentFolder.Fetch(new List<UniqueId> { uid }, MessageSummaryItems.Flags).FirstOrDefault();
                bool isRead = summary?.Flags?.HasFlag(MessageFlags.Seen) ?? false;


                var mailModel = _mailService.ParseEmail(body);
                mailModel.Status = isRead;
                mailModel.UniqueId = uid;
                mailModel.Cc = string.Join(", ", body.Cc.Mailboxes.Select(m => m.Address));
                mailModel.Bcc = string.Join(", ", body.Bcc.Mailboxes.Select(m => m.Address));
                mailList.Add(mailModel);
            }
            await client.DisconnectAsync(true);
            response.StatusCode = 200;
            response.Message = "Emails fetched successfully!";
            response.Data = new
            {
                mails = mailList,
                pageNumber,
                pageSize,
                count,
                totalPages,
                hasPrevious,
                hasNext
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
    /// Follows the same flow for deleted mail, accepting a folder named Trash or Deleted. The
    /// folder is opened read-only, so nothing here moves, deletes or expunges messages.
    /// </summary>
    private async Task<ResponseType> FetchALLEmailsTrash(ImapClient client, Email email, int pageNumber, int pageSize)
    {
        ResponseType response = new ResponseType();
        List<FetchEmailsDto> mailList = new List<FetchEmailsDto>();
        int count = 0;
        bool hasNext = false;
        bool hasPrevious = false;
        int totalPages = 0;
        try
        {

            var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);
            // The first listed folder that matches either name is used.
            var trash = folders.FirstOrDefault(f => f.Name.Equals("Trash", StringComparison.OrdinalIgnoreCase)
                                               || f.Name.Equals("Deleted", StringComparison.OrdinalIgnoreCase));
            if (trash == null)
            {
                response.StatusCode = 404;
                response.Message = "Trash folder not found.";
                return response;
            }

            await trash.OpenAsync(FolderAccess.ReadOnly);

            int totalMessages = trash.Count;


            if (totalMessages == 0)
            {
                response.Message = "No emails in selected folder";
                response.StatusCode = 200;
                response.Data = mailList;
                return response;
            }
            totalPages = (int)Math.Ceiling((double)totalMessages / pageSize);

            if (pageNumber < 1 || pageNumber > totalPages)
            {
                throw new InvalidOperationException("Invalid page number. No emails found on this page.");
            }

            int startIndex = (pageNumber - 1) * pageSize;

            int endIndex = startIndex + pageSize;
            endIndex = Math.Min(endIndex, totalMessages);

            var uidSearch = await trash.SearchAsync(SearchQuery.All);

            count = uidSearch.Count();
            hasNext = (pageNumber * pageSize) < count;
            hasPrevious = pageNumber > 1;

            // Offsets count from the end of the search result, so adding new UIDs between calls
            // shifts which messages fall on each page.
            var uidsToFetch = uidSearch.Reverse().Skip(startIndex).Take(pageSize).ToList();

            foreach (var uid in uidsToFetch)
            {
                var body = trash.GetMessage(uid);

                var summary = trash.Fetch(new List<UniqueId> { uid }, MessageSummaryItems.Flags).FirstOrDefault();
                bool isRead = summary?.Flags?.HasFlag(MessageFlags.Seen) ?? false;


                var mailModel = _mailService.ParseEmail(body);
                mailModel.Status = isRead;
                mailModel.UniqueId = uid;
                mailModel.Cc = string.Join(", ", body.Cc.Mailboxes.Select(m => m.Address));
                mailModel.Bcc = string.Join(", ", body.Bcc.Mailboxes.Select(m => m.Address));
                mailList.Add(mailModel);
            }
            // After this disconnect, using the same client again requires a fresh connect and
            // login.
            await client.DisconnectAsync(true);
            response.StatusCode = 200;
            response.Message = "Emails fetched successfully!";
            response.Data = new
            {
                mails = mailList,
                pageNumber,
                pageSize,
                count,
                totalPages,
                hasPrevious,
                hasNext
            };

        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            // Falls back to the outer message when no inner exception is present.
            response.Message = ex.InnerException?.Message ?? ex.Message;
        }

        return response;
    }



}
