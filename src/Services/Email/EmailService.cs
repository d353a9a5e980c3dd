/*
 * Lists the mail accounts a signed-in user may see, reads one IMAP folder of a chosen account, and
 * sends mail through a chosen account. Each entry point takes the caller from the JWT, looks up
 * their parent id and their visibility level for "EmailAccounts", and applies one access rule with
 * three tiers. The listing puts that rule into its database query. Folder reading and sending load
 * a single account and call CanAccessEmail, which applies the same rule to one id. Each public
 * method catches exceptions and reports them as a status code and message in a ResponseType.
 */
using obnora.DTO.Mails;
using obnora.DTO.Pagination;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using MailKit.Net.Imap;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using VisibilityLevel = obnora.Utils.Enums.RoleEnums.VisibilityLevel;

public partial class EmailService
{
    /// <summary>
    /// Filters accounts by visibility in the database, then loads the projected rows into memory.
    /// Search, sorting and paging are then done on that list, so totalRecords counts the matches
    /// after the search.
    /// </summary>
    public async Task<ResponseType> GetUserEmailsForListing(PaginationFilter paginationFilter, string search, string order, string sortBy)
    {
        var response = new ResponseType();
        try
        {
            var filter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);
            var authUserId = _jwtToken.ExtractUserId();
            var helper = new ExtractParentId(_context);
            var parentId = await helper.GetParentIdAsync(authUserId);

            GetVisibilityLevel getVisibilityLevel = new GetVisibilityLevel(_context);
            var getVisibilityLevelResult = await getVisibilityLevel.GetVisibilityAsync(authUserId, "EmailAccounts");
            var visibilityLevel = getVisibilityLevelResult;

            //Email Line for view permission
            var query = _context.Emails.Include(e => e.EmailTeams).ThenInclude(et => et.Team).Include(e => e.Pipeline).AsQueryable();

            // The parent account, or anyone with All visibility, sees the parent's shared and
            // personal accounts plus their own personal accounts.
            if (authUserId == parentId || visibilityLevel == VisibilityLevel.All)
            {
                query = query.Where(e =>
                    (e.UserId == parentId && e.AccessType == EmailAccessType.Shared) || (e.UserId == parentId && e.AccessType == EmailAccessType.Personal) || (e.UserId == authUserId && e.AccessType == EmailAccessType.Personal)
                );
            }
            else if (visibilityLevel == VisibilityLevel.Team)
            {
                // Team ids are loaded into a list first so the Contains call below can be
                // translated into the SQL query.
                var userTeamIds = await _context.UserTeams
                        .Where(ut => ut.UserId == authUserId)
                        .Select(ut => ut.TeamId)
                        .ToListAsync();
                // Team visibility adds shared accounts linked to any of the caller's teams. Shared
                // accounts of teams the caller is not in stay hidden.
                query = query.Where(e =>
                (e.EmailTeams.Any(et => userTeamIds.Contains(et.TeamId)) && e.AccessType == EmailAccessType.Shared) ||
                (e.UserId == authUserId && e.AccessType == EmailAccessType.Personal) ||
                (e.UserId == parentId && e.AccessType == EmailAccessType.Personal)
                );
            }
            else
            {
                // Any other level sees only personal accounts, its own and the parent's. No shared
                // account is visible at this level.
                query = query.Where(e =>
                    (e.UserId == authUserId && e.AccessType == EmailAccessType.Personal) ||
                    (e.UserId == parentId && e.AccessType == EmailAccessType.Personal)
                );
            }


            // The OrderBy on Email sets the default order, which stays in place when no valid
            // order and sortBy are given.
            var getEmails = await query.Select(e => new GetAllEmailsList
            {
                UserId = e.UserId,
                Email = e.UserEmail,
                EmailId = e.Id,
                AccessType = e.AccessType,
                IsDeliveryReceipt = e.IsDeliveryReceipt,
                IsReadReceipt = e.IsReadReceipt,
                EmailProvider = e.EmailServiceProvider,
                CreatedDate = e.CreatedAt,
                IsConnected = e.IsConnected,
                PipelineId = e.PipelineId,
                PipelineName = e.Pipeline != null ? e.Pipeline.Name : null,
                Teams = e.EmailTeams.Select(et => new TeamInfo { Id = et.Team.Id, Name = et.Team.Name }).ToList()

            }).OrderBy(e => e.Email).ToListAsync();

            // A 404 is returned only when the visibility rule matches nothing. If the search below
            // removes every row, the method still returns 200 with an empty page and totalRecords
            // 0.
            if (!getEmails.Any())
            {
                response.StatusCode = 404;
                response.Message = "No emails found.";
                return response;
            }

            if (!string.IsNullOrEmpty(search))
            {
                // Lower-casing both sides makes this a case-insensitive substring match. Rows with
                // a null Email are dropped whenever a search is given.
                getEmails = getEmails.Where(e => e.Email != null && e.Email.ToLower().Contains(search.ToLower())).ToList();
            }

            // Sorting Logic
            if (!string.IsNullOrEmpty(order) && !string.Equals(order, "none", StringComparison.OrdinalIgnoreCase))
            {
                // An unknown sortBy value falls through the switch and keeps the default email
                // order. Any order other than "asc", in any letter case, sorts descending.
                switch (sortBy.ToLower())
                {
                    case "email":
                        getEmails = order.ToLower() == "asc" ? getEmails.OrderBy(e => e.Email).ToList() : getEmails.OrderByDescending(e => e.Email).ToList();
                        break;
                    case "isconnected":
                        getEmails = order.ToLower() == "asc" ? getEmails.OrderBy(e => e.IsConnected).ToList() : getEmails.OrderByDescending(e => e.IsConnected).ToList();
                        break;
                    case "emailprovider":
                        getEmails = order.ToLower() == "asc" ? getEmails.OrderBy(e => e.EmailProvider).ToList() : getEmails.OrderByDescending(e => e.EmailProvider).ToList();
                        break;
                    case "createdat":
                        getEmails = order.ToLower() == "asc" ? getEmails.OrderBy(e => e.CreatedDate).ToList() : getEmails.OrderByDescending(e => e.CreatedDate).ToList();
                        break;
                    case "accesstype":
                        getEmails = order.ToLower() == "asc" ? getEmails.OrderBy(e => e.AccessType).ToList() : getEmails.OrderByDescending(e => e.AccessType).ToList();
                        break;
                }
            }

            // Worked example: PageNumber 2, PageSize 10 and 25 matches skip 10 and take 10.
            // hasNextPage is true because 20 < 25, and totalPages is Ceiling(2.5) = 3.
            var result = getEmails.Skip((filter.PageNumber - 1) * filter.PageSize).Take(filter.PageSize);
            var totalRecords = getEmails.Count;
            var hasNextPage = filter.PageNumber * filter.PageSize < totalRecords;
            var hasPreviousPage = filter.PageNumber > 1;
            var totalPages = (double)totalRecords / filter.PageSize;
            var totalPageRounded = Convert.ToInt32(Math.Ceiling(totalPages));

            response.StatusCode = 200;
            response.Message = "Email fetched successfully.";
            response.Data = new
            {
                hasNextPage = hasNextPage,
                hasPreviousPage = hasPreviousPage,
                currentPage = filter.PageNumber,
                pageSize = filter.PageSize,
                totalRecords = totalRecords,
                totalPages = totalPageRounded,
                data = result,
            };
            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetUserEmailsForListing failed: {Message}", ex.Message);
            response.StatusCode = 500;
            // The inner exception's message is reported when there is one, so the client sees the
            // underlying error instead of a wrapper message.
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }


    /// <summary>
    /// Checks access to the account, connects over IMAP with its stored settings, and lists its
    /// folders. It then hands the open client to a handler chosen by the requested folder name.
    /// </summary>
    public async Task<ResponseType> GetAllFoldersMails(Guid EmailId, string FolderName, int pageNumber, int pageSize)
    {
        var response = new ResponseType();
        try
        {
            var email = await _context.Emails.Where(e => e.Id == EmailId).FirstOrDefaultAsync();
            // A missing account and a denied account get the same reply, a 200 with a message and
            // no data.
            if (email == null || !await CanAccessEmail(email.Id))
            {
                response.StatusCode = 200;
                response.Message = "No email configurations found for the user.";
                return response;
            }

            // The using declaration disposes the client on every exit path, including the early
            // return and exceptions that skip DisconnectAsync.
            using var client = new ImapClient();

            // Decrypt the IMAP password before using it

            string decryptedPassword = EncryptionHelper.Decrypt(email.Password); // Decrypt the IMAP password

            await client.ConnectAsync(email.IMAPServer, email.IMAPPort, email.UseSSL);
            await client.AuthenticateAsync(email.UserEmail, decryptedPassword);

            // Only folders under the first personal namespace are listed, and these are what the
            // default case below matches against.
            var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);

            var folderFound = new List<string>();

            // Check if it's a Gmail account
            if (folders.Any(folder => folder.FullName.Contains("[Gmail]")))
            {
                // The "[Gmail]/" prefix is stripped before the bare "[Gmail]" tag. "[Gmail]/Sent
                // Mail" becomes "Sent Mail", and the "[Gmail]" root itself becomes an empty
                // string.
                folderFound = folders.Select(folder =>
                {
                    return folder.FullName.Replace("[Gmail]/", "").Replace("[Gmail]", "");
                }).ToList();

                if (!folderFound.Any())
                {
                    response.StatusCode = 400;
                    response.Message = "No folder found!";
                    return response;
                }
            }
            else
            {
                // For non-Gmail accounts, show all folders
                folderFound = folders.Select(folder => folder.FullName).ToList();
            }


            // The requested name is normalised the same way, so "[Gmail]/Spam" reaches the "spam"
            // case and compares equal to the stripped folder list.
            FolderName = FolderName.Replace("[Gmail]/", "").Replace("[Gmail]", "");

            // The switch runs only when the IMAP host contains gmail, outlook or hotmail. For any
            // other host the newly created response is returned unchanged.
            if (email.IMAPServer.ToLower().Contains("gmail") || email.IMAPServer.ToLower().Contains("outlook") || email.IMAPServer.ToLower().Contains("hotmail"))
            {
                switch (FolderName.ToLower())
                {
                    // Matching is done on the lower-cased name. Paired labels such as sent mail
                    // and sent, spam and junk, or trash and deleted let one handler serve each
                    // provider's naming.
                    case "inbox":  //Meaning Inbox has 4 Tabs which are All Mail, Read, Unread, Importance
                        response = await FetchALLEmailsInbox(client, email, pageNumber, pageSize);
                        break;
                    case "drafts":
                        response = await FetchALLEmailsDraft(client, email, pageNumber, pageSize);
                        break;
                    case "important":
                        response = await FetchALLEmailsImportant(client, email, pageNumber, pageSize);
                        break;
                    case "sent mail":
                    case "sent":
                        response = await FetchALLEmailsSent(client, email, pageNumber, pageSize);
                        break;
                    case "spam":
                    case "junk":
                        response = await FetchALLEmailsJunk(client, email, pageNumber, pageSize);
                        break;
                    case "starred":
                        response = await FetchALLEmailsStarred(client, email, pageNumber, pageSize);
                        break;
                    case "flagged":
                        // This is the only handler that is not given the open IMAP client.
                        response = await FetchALLEmailsFlagged(email, pageNumber, pageSize);
                        break;
                    case "trash":
                    case "deleted":
                        response = await FetchALLEmailsTrash(client, email, pageNumber, pageSize);
                        break;
                    case "archive":
                        response = await FetchALLEmailsArchive(client, email, pageNumber, pageSize);
                        break;
                    case "notes":
                        response = await FetchALLEmailsNotes(client, email, pageNumber, pageSize);
                        break;
                    case "outbox":
                        response = await FetchALLEmailsOutbox(client, email, pageNumber, pageSize);
                        break;
                    case "all mail":
                        response = await FetchALLEmails(client, email, pageNumber, pageSize);
                        break;
                    default:
                        // For any other folder, just fetch emails from the folder
                        if (folderFound.Contains(FolderName, StringComparer.OrdinalIgnoreCase))
                        {
                            response = await FetchEmailsFromNewFolder(client, email, FolderName.ToLower(), pageNumber, pageSize);
                        }
                        else
                            response.Message = "Folder not recognized.";

                        break;
                }
            }
            // Passing true sends a LOGOUT before closing. This line is reached only when no
            // exception was thrown.
            await client.DisconnectAsync(true);
            return response;

        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }


    /// <summary>
    /// Chooses the sending path from the account's IMAP host. A non-empty list of results is what
    /// marks the send as successful.
    /// </summary>
    public async Task<ResponseType> SendEmails(SendEmails sendEmails)
    {
        var response = new ResponseType();
        try
        {
            var userId = _jwtToken.ExtractUserId();
            var email = await _context.Emails.FirstOrDefaultAsync(e => e.Id == sendEmails.EmailId);
            if (email == null || !await CanAccessEmail(email.Id))
            {
                _logger.LogError("No email configurations found for the user.");
                // This exception is caught by the method's own catch block, so the caller receives
                // a 500 with this message.
                throw new InvalidOperationException("No email configurations found for the user");
            }

            var userEmails = new List<SendEmailsDto>();
            if (email.IMAPServer.ToLower().Contains("gmail"))
            {
                // The Gmail path gets the whole request and returns a list of results. The account
                // loaded above is not passed to it.
                userEmails = await SendGmailEmails(sendEmails);
                _logger.LogInformation("User emails sent: {UserEmails}", userEmails);
            }

            if (email.IMAPServer.ToLower().Contains("outlook") || email.IMAPServer.ToLower().Contains("hotmail"))
            {
                // The Outlook path gets the loaded account and returns a single result, which is
                // added to the list.
                userEmails.Add(await SendOutlookEmails(email, sendEmails));
                _logger.LogInformation("User emails sent: {UserEmails}", userEmails);
            }

            // The list is empty when the host matches neither provider, or when the Gmail sender
            // returns no entries. In both cases the send is reported as a configuration error.
            if (!userEmails.Any())
            {
                _logger.LogError("Configuration Error. Please check your mail configurations and try again");
                response.StatusCode = 500;
                response.Message = "Configuration Error. Please check your mail configurations and try again";
                return response;
            }
            response.StatusCode = 200;
            response.Message = "Email sent successfully.";
            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while sending email");
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }

    /// <summary>
    /// Answers for a single account id with the same three-tier rule as the listing query. The two
    /// must be changed together, or accounts would be listed that cannot be opened, or the reverse.
    /// An id that does not exist gives false.
    /// </summary>
    private async Task<bool> CanAccessEmail(Guid emailId)
    {
        var authUserId = _jwtToken.ExtractUserId();
        var parentId = await new ExtractParentId(_context).GetParentIdAsync(authUserId);
        var visibilityLevel = await new GetVisibilityLevel(_context).GetVisibilityAsync(authUserId, "EmailAccounts");
        var query = _context.Emails.Where(e => e.Id == emailId);

        // Parent or All visibility allows the parent's shared and personal accounts and the
        // caller's own personal accounts.
        if (authUserId == parentId || visibilityLevel == VisibilityLevel.All)
        {
            return await query.AnyAsync(e =>
                (e.UserId == parentId && e.AccessType == EmailAccessType.Shared) || (e.UserId == parentId && e.AccessType == EmailAccessType.Personal) || (e.UserId == authUserId && e.AccessType == EmailAccessType.Personal));
        }
        // As in the listing, team ids are loaded first so Contains becomes part of the SQL query.
        if (visibilityLevel == VisibilityLevel.Team)
        {
            var userTeamIds = await _context.UserTeams
                    .Where(ut => ut.UserId == authUserId)
                    .Select(ut => ut.TeamId)
                    .ToListAsync();
            return await query.AnyAsync(e =>
                (e.EmailTeams.Any(et => userTeamIds.Contains(et.TeamId)) && e.AccessType == EmailAccessType.Shared) ||
                (e.UserId == authUserId && e.AccessType == EmailAccessType.Personal) ||
                (e.UserId == parentId && e.AccessType == EmailAccessType.Personal));
        }
        // At any other visibility level only the caller's own personal accounts and the parent's
        // personal accounts are allowed.
        return await query.AnyAsync(e =>
            (e.UserId == authUserId && e.AccessType == EmailAccessType.Personal) ||
            (e.UserId == parentId && e.AccessType == EmailAccessType.Personal));
    }
}
