using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using obnora.DTO.Mails;
using obnora.Models;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;

// Members of EmailService that its callers name and no copy holds: the inbox listing, the read flag per folder,
// and the names under which MailController calls the drop-down and the filter.
public partial class EmailService
{
    public Task<ResponseType> GetEmailsForDDL() => GetUserMails();

    public Task<ResponseType> FilterEmails(Guid emailId, string folder, int pageNumber, int pageSize, Guid userId, string searchQuery, int? sortBy, FilterBy filterBy)
        => FetchAndFilterEmails(emailId, folder, searchQuery, pageNumber, pageSize, filterBy, sortBy);

    private async Task<ResponseType> FetchALLEmailsInbox(ImapClient client, Email email, int pageNumber, int pageSize)
    {
        var response = new ResponseType();
        var mailList = new List<FetchEmailsDto>();
        try
        {
            var inbox = client.Inbox;
            await inbox.OpenAsync(FolderAccess.ReadOnly);
            if (inbox.Count == 0)
            {
                response.StatusCode = 200;
                response.Message = "No emails in selected folder";
                response.Data = mailList;
                return response;
            }

            var totalPages = (int)Math.Ceiling((double)inbox.Count / pageSize);
            if (pageNumber < 1 || pageNumber > totalPages)
                throw new InvalidOperationException("Invalid page number. No emails found on this page.");

            var messageUIDs = await inbox.SearchAsync(SearchQuery.All);
            foreach (var uid in messageUIDs.Reverse().Skip((pageNumber - 1) * pageSize).Take(pageSize))
            {
                var message = await inbox.GetMessageAsync(uid);
                var summary = (await inbox.FetchAsync(new List<UniqueId> { uid }, MessageSummaryItems.Flags)).FirstOrDefault();
                var emailDto = _mailService.ParseEmail(message);
                emailDto.Status = summary?.Flags?.HasFlag(MessageFlags.Seen) ?? false;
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
                TotalCount = messageUIDs.Count,
                TotalPages = totalPages,
                HasPrevious = pageNumber > 1,
                HasNext = pageNumber * pageSize < messageUIDs.Count
            };
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
        }
        return response;
    }

    private Task<ResponseType> FetchEmailReadStatusSent(Email email, string uniqueId, string folderName, bool markAsRead)
        => FetchEmailReadStatus(email, uniqueId, folderName, markAsRead, "Sent", "Sent Mail");

    private Task<ResponseType> FetchEmailReadStatusJunk(Email email, string uniqueId, string folderName, bool markAsRead)
        => FetchEmailReadStatus(email, uniqueId, folderName, markAsRead, "Junk", "Spam");

    private Task<ResponseType> FetchEmailReadStatusTrash(Email email, string uniqueId, string folderName, bool markAsRead)
        => FetchEmailReadStatus(email, uniqueId, folderName, markAsRead, "Trash", "Deleted");

    // Sets or clears the \Seen flag of one message in the folder of that name (or one of the other names given).
    private async Task<ResponseType> FetchEmailReadStatus(Email email, string uniqueId, string folderName, bool markAsRead, params string[] names)
    {
        using var client = new ImapClient();
        await client.ConnectAsync(email.IMAPServer, email.IMAPPort, email.UseSSL);
        await client.AuthenticateAsync(email.UserEmail, EncryptionHelper.Decrypt(email.Password));
        var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);
        var folder = folderName.Equals("inbox", StringComparison.OrdinalIgnoreCase) ? client.Inbox
            : folders.FirstOrDefault(f => names.Append(folderName).Any(n => f.Name.Equals(n, StringComparison.OrdinalIgnoreCase) || f.FullName.Equals(n, StringComparison.OrdinalIgnoreCase)))
              ?? throw new InvalidOperationException(folderName + " folder not found.");
        await folder.OpenAsync(FolderAccess.ReadWrite);
        var uid = UniqueId.Parse(uniqueId);
        if (markAsRead) await folder.AddFlagsAsync(uid, MessageFlags.Seen, true);
        else await folder.RemoveFlagsAsync(uid, MessageFlags.Seen, true);
        await client.DisconnectAsync(true);
        return new ResponseType { StatusCode = 200, Message = "Email read status changed.", Data = markAsRead };
    }
}
