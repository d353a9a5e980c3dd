/*
 * Builds the list of mailboxes (address and id) that the current user may pick from, reading the
 * user id from the JWT. A user whose parent id equals its own id gets every mailbox stored under
 * that id. Any other user gets their own Personal mailboxes plus Shared mailboxes linked to one of
 * their teams. The result is wrapped in a ResponseType: 200 with data, 404 when empty, or 500 with
 * the exception text.
 */
using obnora.DTO.Mails;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Enums;
using Helper = obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;

public partial class EmailService
{
    public async Task<ResponseType> GetUserMails()
    {
        var response = new ResponseType();
        try
        {
            // Extract userId from the JWT Token claims
            var userId = _jwtToken.ExtractUserId();

            var parentId = await new Helper.ExtractParentId(_context).GetParentIdAsync(userId);

            List<GetEmailsDDL> emails;


            // Equal ids take this branch, which filters on owner only, so mailboxes of every
            // access type are returned.
            if (parentId == userId)
            {
                emails = await _context.Emails.Where(x => x.UserId == parentId)
                                .Select(e => new GetEmailsDDL
                                {
                                    Email = e.UserEmail,
                                    EmailId = e.Id
                                }).ToListAsync();
            }

            else
            {
                // get logged in user teams
                var userTeamIds = await _context.UserTeams.Where(ut => ut.UserId == userId)
                                                        .Select(ut => ut.TeamId)
                                                        .ToListAsync();

                // Only mailboxes this user owns and marked Personal; Shared ones they own come
                // only through the team join below.
                var userSpecificEmails = await _context.Emails.Where(e => e.UserId == userId
                                                                     && e.AccessType == EmailAccessType.Personal)
                                                                 .Select(e => new GetEmailsDDL
                                                                 {
                                                                     Email = e.UserEmail,
                                                                     EmailId = e.Id
                                                                 }).ToListAsync();


                // Inner join of mailboxes to their team links, keeping Shared mailboxes whose team
                // is in userTeamIds; a mailbox linked to two of the user's teams yields one row
                // per link.
                var publcEmailsData = await _context.Emails.Join(_context.EmailTeams, e => e.Id, et => et.EmailId, (e, et) => new { e, et })
                                              .Where(joined => joined.e.AccessType == EmailAccessType.Shared
                                                            && userTeamIds.Contains(joined.et.TeamId))
                                              .Select(joined => new GetEmailsDDL
                                              {
                                                  Email = joined.e.UserEmail,
                                                  EmailId = joined.e.Id
                                              }).ToListAsync();


                // Both queries have already run, so the two lists are merged in memory.
                emails = userSpecificEmails.Union(publcEmailsData).ToList();
            }

            // An empty result is reported as 404, not as a 200 with an empty list.
            if (emails.Count == 0)
            {
                response.StatusCode = 404;
                response.Message = "No emails found.";
                return response;
            }

            response.StatusCode = 200;
            response.Message = "Email fetched successfully.";
            response.Data = emails;
            return response;
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            // The inner exception's message is preferred, since it usually carries the database
            // error.
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }

}
