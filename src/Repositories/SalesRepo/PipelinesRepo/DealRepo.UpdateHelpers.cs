/*
 * Part of DealRepo that updates a ticket (a Deal row) and holds helpers for the rest of the class.
 * UpdateTicketContact applies closing date, priority, phone, board and owners to a deal of the
 * parent account, replaces its owner rows, and writes one HTML log of the changes through the deal
 * log repository. The sync helpers reconcile a deal's user or team rows against a wanted id list.
 * The tag and contact helpers rebuild a deal's tag and contact links from scratch. The static
 * validators check strings as dates, times, percentages or email addresses.
 */
using System.Net.Mail;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.DTO;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.Models;
using obnora.Repositories.GlobalModulesRepo;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;

namespace obnora.Repositories.SalesRepo.PipelinesRepo;

public partial class DealRepo : IDealRepo
{
    /// <summary>
    /// Scalar fields are saved first, in their own SaveChanges. Owner rows are replaced in a second
    /// save, and the log is written last, so an exception in the owner step returns 500 after the
    /// scalar changes are already stored.
    /// </summary>
    public async Task<object> UpdateTicketContact(Guid ticketId, UpdateTicketContactDto dto)
    {
        var response = new ResponseType();

        try
        {
            var parentId = await ParentIdAsync();
            // The deal must belong to the parent account. DealUsers and DealTeams are included so
            // the owner rows are loaded before the snapshot below is taken.
            var ticket = await _context.Deals.Where(d => d.Id == ticketId && d.UserId == parentId).Include(query => query.DealUsers)
                .Include(query => query.DealTeams)
                .FirstOrDefaultAsync();

            // OriginalValues.ToObject gives a detached copy of the scalar values as loaded, taken
            // before any field is changed, and the log reads the "from" values from it. Navigation
            // collections are not part of that copy, which is why DealUsers is copied over
            // separately on the next line.
            var oldTicket = ticket == null ? null : (Deal)_context.Entry(ticket).OriginalValues.ToObject();
            if (oldTicket != null) oldTicket.DealUsers = ticket.DealUsers.ToList();

            var authUserId = _jwt.ExtractUserId();
            var userA = await _context.Users.Where(u => u.Id == authUserId).FirstOrDefaultAsync();

            if (ticket == null)
            {
                response.StatusCode = 404;
                response.Message = "No such ticket found with the provided id.";
                return response;
            }

            var logText = $"<div style='font-family: Arial, sans-serif;font-size: 14px;'>" +
                          $"  <div><span style='font-weight: 500;font-size: 16px;'>{userA?.Name ?? ""} updated the ticket</span></div>" +
                          $"</div>";

            // Closing date changes only when one is supplied; a null leaves the stored date as it
            // is.
            if (dto.ClosingDate is not null)
            {
                ticket.ClosingDate = (DateTime)dto.ClosingDate;
                logText +=
                    $"  <div><span style='color: #666;'>Ticket Priority updated from</span> &nbsp;<span style='font-weight: 500;'>{oldTicket.ClosingDate}</span><span style='color: #666;'>to</span><span style='font-weight: 500;'>{dto.ClosingDate}</span></div>";
            }


            // Priority is always overwritten. A null dto.Priority becomes the default value of its
            // type rather than keeping the old priority.
            ticket.TicketPriority = dto.Priority.GetValueOrDefault();
            logText +=
                $"  <div><span style='color: #666;'>Ticket Priority changed from</span> &nbsp;<span style='font-weight: 500;'>{oldTicket.TicketPriority}</span><span style='color: #666;'>to </span><span style='font-weight: 500;'>{dto.Priority.GetValueOrDefault()}</span></div>";

            // The phone is replaced only when PhoneNumber is given, and CountryCode is copied
            // along with it even if null. The log shows both numbers as country code and number
            // joined together.
            if (dto.PhoneNumber != null)
            {
                logText +=
                    $"  <div><span style='color: #666;'>Phone changed from</span> &nbsp;<span style='font-weight: 500;'>{oldTicket.CountryCode + oldTicket.PhoneNumber}</span><span style='color: #666;'>to</span><span style='font-weight: 500;'>{dto.CountryCode + dto.PhoneNumber}</span></div>";

                ticket.CountryCode = dto.CountryCode;
                ticket.PhoneNumber = dto.PhoneNumber;
            }

            // BoardId is always taken from the dto, which moves the ticket to that board.
            ticket.BoardId = dto.BoardId;

            _context.Deals.Update(ticket);
            await _context.SaveChangesAsync();

            var ticketOwners = dto.TicketOwners;
            var ownerType = dto.OwnerType;
            // Owner replacement depends on the exact strings "Users" or "Teams"; any other value
            // leaves both owner tables untouched. In the "Users" branch, all team rows and user
            // rows are removed and one DealUser is added per id, so a deal ends up owned by users
            // only.
            if (ownerType == "Users")
            {
                var oldDealTeams = _context.DealTeams.Where(du => du.DealId == ticket.Id);
                _context.DealTeams.RemoveRange(oldDealTeams);

                var oldTags = _context.DealUsers.Where(du => du.DealId == ticket.Id);
                _context.DealUsers.RemoveRange(oldTags);
                foreach (var t in ticketOwners)
                {
                    var dealUser = new DealUser() { DealId = ticket.Id, UserId = t };
                    _context.DealUsers.Add(dealUser);
                }

                await _context.SaveChangesAsync();

                // This query runs lazily, only when String.Join in the log text enumerates it
                // after the save. At that point it reads back the new rows with their User names.
                var ticketUsers = _context.DealUsers
                    .Include(du => du.User)
                    .Where(du => du.DealId == ticket.Id && ticketOwners.Contains(du.UserId));

                logText +=
                    $"  <div><span style='color: #666;'>Ticket Owners changed from</span> &nbsp;<span style='font-weight: 500;'>{String.Join(", ", oldTicket.DealUsers.Select(du => du.User?.Name ?? ""))}</span><span style='color: #666;'>to</span><span style='font-weight: 500;'>{String.Join(", ", ticketUsers.Select(du => du.User.Name ?? ""))}</span></div>";
            }
            else if (ownerType == "Teams")
            {
                // Mirror of the "Users" branch: both owner tables are cleared and one DealTeam is
                // added per id, leaving the deal owned by teams only.
                var oldDealUsers = _context.DealUsers.Where(du => du.DealId == ticket.Id);
                _context.DealUsers.RemoveRange(oldDealUsers);

                var oldDealTeams = _context.DealTeams.Where(du => du.DealId == ticket.Id);
                _context.DealTeams.RemoveRange(oldDealTeams);
                foreach (var t in ticketOwners)
                {
                    var dealTeam = new DealTeam() { DealId = ticket.Id, TeamId = t };
                    _context.DealTeams.Add(dealTeam);
                }

                await _context.SaveChangesAsync();

                var ticketDealTeams = _context.DealTeams
                    .Include(dt => dt.Team)
                    .Where(dt => dt.DealId == ticket.Id && ticketOwners.Contains(dt.TeamId));

                logText +=
                    $"  <div><span style='color: #666;'>Ticket Owners changed from</span> &nbsp;<span style='font-weight: 500;'>{String.Join(", ", oldTicket.DealUsers.Select(du => du.User?.Name ?? ""))}</span><span style='color: #666;'>to</span><span style='font-weight: 500;'>{String.Join(", ", ticketDealTeams.Select(dt => dt.Team.Name ?? ""))}</span></div>";
            }
            
            // One log entry is written per call, whichever owner branch ran, attributed to the
            // signed-in user.
            await _dealLogRepo.CreatDealLog(authUserId, ticketId, logText);


            response.StatusCode = 200;
            response.Message = "Ticket updated successfully.";
            return response;
        }
        catch (Exception e)
        {
            response.StatusCode = 500;
            response.Message = e.InnerException?.Message ?? e.Message;
            return response;
        }
    }



    /// <summary>
    /// Reconciles a deal's user rows with newUserIds in one SaveChanges, leaving rows already
    /// present untouched. For example, existing users A and B with wanted B and C remove A, add C
    /// and keep B. Except returns distinct ids, so a duplicate in newUserIds adds only one row, and
    /// an empty list removes every user row of the deal.
    /// </summary>
    private async Task SyncDealUsersAsync(Guid dealId, List<Guid> newUserIds)
    {
// Fetch existing users for the given deal
        var existingDealUsers = await _context.DealUsers
            .Where(du => du.DealId == dealId)
            .ToListAsync();

// Extract existing user IDs
        var existingUserIds = existingDealUsers.Select(du => du.UserId).ToHashSet();

// Identify users to be added
        var usersToAdd = newUserIds.Except(existingUserIds).ToList();

// Identify users to be removed
        var usersToRemove = existingDealUsers.Where(du => !newUserIds.Contains(du.UserId)).ToList();

// Remove outdated DealUsers
        if (usersToRemove.Any())
        {
            _context.DealUsers.RemoveRange(usersToRemove);
        }

// Add new DealUsers
        foreach (var userId in usersToAdd)
        {
            _context.DealUsers.Add(new DealUser
            {
                DealId = dealId,
                UserId = userId
            });
        }

// Save changes
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Same reconciliation as SyncDealUsersAsync, applied to DealTeams with team ids.
    /// </summary>
    private async Task SyncDealTeamsAsync(Guid dealId, List<Guid> newTeamIds)
    {
// Fetch existing teams for the given deal
        var existingDealUsers = await _context.DealTeams
            .Where(du => du.DealId == dealId)
            .ToListAsync();

// Extract existing team IDs
        var existingTeamIds = existingDealUsers.Select(du => du.TeamId).ToHashSet();

// Identify teams to be added
        var teamsToAdd = newTeamIds.Except(existingTeamIds).ToList();

// Identify teams to be removed
        var teamsToRemove = existingDealUsers.Where(du => !newTeamIds.Contains(du.TeamId)).ToList();

// Remove outdated DealTeams
        if (teamsToRemove.Any())
        {
            _context.DealTeams.RemoveRange(teamsToRemove);
        }

// Add new DealTeams
        foreach (var teamId in teamsToAdd)
        {
            _context.DealTeams.Add(new DealTeam
            {
                DealId = dealId,
                TeamId = teamId
            });
        }

// Save changes
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Accepts only the exact pattern four-digit year, two-digit month and two-digit day separated
    /// by hyphens, parsed with the invariant culture. A trailing time part makes it fail.
    /// </summary>
    private static bool IsDateOnly(string input, out DateTime date)
    {
        return DateTime.TryParseExact(input, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);
    }

    /// <summary>
    /// Requires a space between date and time, a 24-hour hour and seconds, so a value with only
    /// hours and minutes fails.
    /// </summary>
    private static bool IsDateTime(string input, out DateTime dateTime)
    {
        return DateTime.TryParseExact(input, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
            out dateTime);
    }

    /// <summary>
    /// Relies on the MailAddress constructor throwing FormatException for a malformed address. It
    /// also accepts forms MailAddress allows, such as a display name with the address in angle
    /// brackets. A null or empty string makes the constructor throw an exception other than
    /// FormatException, which is not caught here.
    /// </summary>
    private bool IsValidEmail(string emailaddress)
    {
        try
        {
            MailAddress m = new MailAddress(emailaddress);

            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Whitespace is trimmed first, then any trailing percent signs. For example, "50%" becomes 50
    /// and passes, while "150" and "-1" fail the inclusive 0 to 100 range. decimal.TryParse uses
    /// the current culture, so the decimal separator follows it.
    /// </summary>
    private static bool IsPercentage(string str)
    {
        if (string.IsNullOrEmpty(str))
            return false;

        string trimmedStr = str.Trim().TrimEnd('%');
        bool isNumber = decimal.TryParse(trimmedStr, out decimal value);

        return isNumber && value >= 0 && value <= 100;
    }

    /// <summary>
    /// Matches 0 to 23 with an optional leading zero, so "7", "07" and "23" pass and "24" fails.
    /// </summary>
    public static bool IsHour(string timeString)
    {
        var pattern = @"^([01]?[0-9]|2[0-3])$";
        return Regex.IsMatch(timeString, pattern);
    }

    /// <summary>
    /// Minutes need exactly two digits, so "9:05" passes and "9:5" fails.
    /// </summary>
    public static bool IsHourMinute(string timeString)
    {
        var pattern = @"^([01]?[0-9]|2[0-3]):([0-5][0-9])$";
        return Regex.IsMatch(timeString, pattern);
    }

    /// <summary>
    /// The same as IsHourMinute, with a required two-digit seconds part from 00 to 59.
    /// </summary>
    public static bool IsHourMinuteSecond(string timeString)
    {
        var pattern = @"^([01]?[0-9]|2[0-3]):([0-5][0-9]):([0-5][0-9])$";
        return Regex.IsMatch(timeString, pattern);
    }

    /// <summary>
    /// Looks the deal up by id alone, without the parent-account scope used elsewhere in this
    /// class. An unknown id still returns 200, with nothing changed and no audit entry written.
    /// </summary>
    public async Task<ResponseType> UpdateDealDate(Guid dealId, DateTime datetime)
    {
        var response = new ResponseType();

        try
        {
            var deal = await _context.Deals.Where(d => d.Id == dealId).FirstOrDefaultAsync();

            if (deal != null)
            {
                deal.ClosingDate = datetime;
                _context.Deals.Update(deal);
                await _context.SaveChangesAsync();

                // The audit entry is written only after the closing date is saved, and it names
                // the deal.
                await _auditLogRepo.CreateAuditLog(_jwt.ExtractUserId(),
                    "Update",
                    "Ticket",
                    $"Updated closing date for ticket: {deal.Name}",
                    null,
                    "Deal",
                    dealId);
            }

            response.StatusCode = 200;
            response.Message = "Ticket updated successfully.";
            return response;
        }
        catch (Exception e)
        {
            response.StatusCode = 500;
            response.Message = e.InnerException?.Message ?? e.Message;
            return response;
        }
    }

    /// <summary>
    /// A null or empty list does nothing and skips the save. A tag with a non-empty Id is linked as
    /// it is. A tag with an empty Id is first created as a new Tag owned by userId and then linked.
    /// All rows are saved together in one SaveChanges at the end.
    /// </summary>
    private async Task AddTagsToDeal(IList<ListOfTags> tags, Guid dealId, Guid userId)
    {
        if (tags != null && tags.Any())
        {
            foreach (var tag in tags)
            {
                if (tag.Id != Guid.Empty)
                {
                    var dealTag = new DealTag()
                    {
                        TagId = tag.Id,
                        DealId = dealId,
                    };
                    _context.DealTags.Add(dealTag);
                }
                else
                {
                    var newTag = new Tag
                    {
                        Name = tag.Name,
                        UserId = userId
                    };

                    _context.Tags.Add(newTag);

                    var dealTag = new DealTag()
                    {
                        TagId = newTag.Id,
                        DealId = dealId,
                    };
                    _context.DealTags.Add(dealTag);
                }
            }

            await _context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Replaces all of the deal's tag links. The removal of the old links is saved on its own,
    /// before any new link is added. Unlike AddTagsToDeal, the new tags and links get UpdatedAt set
    /// to UTC now.
    /// </summary>
    private async Task UpdateTagsToDeal(IList<ListOfTags> tags, Guid dealId, Guid userId)
    {
        var oldSkills = await _context.DealTags
            .Where(x => x.DealId == dealId)
            .ToListAsync();

        _context.RemoveRange(oldSkills);
        await _context.SaveChangesAsync();

        foreach (var skill in tags)
        {
            if (skill.Id != Guid.Empty)
            {
                DealTag dealSkill = new DealTag()
                {
                    TagId = skill.Id,
                    DealId = dealId
                };

                _context.DealTags.Add(dealSkill);
            }
            else
            {
                Tag newSkill = new Tag
                {
                    Name = skill.Name,
                    UserId = userId,
                    UpdatedAt = DateTime.UtcNow
                };

                _context.Tags.Add(newSkill);

                DealTag dealSkill = new DealTag()
                {
                    TagId = newSkill.Id,
                    DealId = dealId,
                    UpdatedAt = DateTime.UtcNow
                };

                _context.DealTags.Add(dealSkill);
            }
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Replaces the deal's contact links in two saves: one deleting every existing link and one
    /// inserting the new ones. An empty contactIds leaves the deal with no contacts.
    /// </summary>
    private async Task UpdateDealContacts(Guid dealId, IList<Guid> contactIds)
    {
        var oldDealContacts = await _context.ContactDeals
            .Where(x => x.DealId == dealId)
            .ToListAsync();

        _context.ContactDeals.RemoveRange(oldDealContacts);
        await _context.SaveChangesAsync();

        var newDealContacts = contactIds
            .Select(contactId => new ContactDeal
            {
                DealId = dealId,
                ContactId = contactId
            })
            .ToList();

        _context.ContactDeals.AddRange(newDealContacts);
        await _context.SaveChangesAsync();
    }
}
