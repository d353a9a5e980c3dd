using MailKit;
using MailKit.Net.Imap;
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

    // The inbox is listed as any other folder of the account.
    private Task<ResponseType> FetchALLEmailsInbox(ImapClient client, Email email, int pageNumber, int pageSize)
        => FetchEmailsFromNewFolder(client, email, "INBOX", pageNumber, pageSize);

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
