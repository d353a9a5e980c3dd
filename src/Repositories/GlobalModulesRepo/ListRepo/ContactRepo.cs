/*
 * Serves a contact's notes and activity logs, creates contacts with their deal, team and user
 * links, and updates contact status, display-field settings and the deal attached to a contact.
 * Reads take the caller's timezone and date and time formats from the JWT, load rows with EF Core
 * and shape them into view DTOs. Every method but CreatContactLog and UpdateContactDisplayFields
 * catches exceptions and returns a ResponseType whose StatusCode stands in for an HTTP status.
 * AddDealContact runs its saves inside one database transaction, and CreatContactLog saves on the
 * same context so the log row falls inside that transaction too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using obnora.Configurations;
using obnora.DTO.Pagination;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.Models;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{
    public partial class ContactRepo : IContactRepo
    {
        /// <summary>
        /// Loads every note for the contact, then searches, sorts and pages in memory, so page size
        /// does not limit how many rows are read from the database.
        /// </summary>
        public async Task<ResponseType> GetNotes(Guid contactId, PaginationFilter paginationFilter, string? search, int? sortBy)
        {
            var response = new ResponseType();
            try
            {
                // Only PageNumber and PageSize are carried over into the PaginationFilter built
                // here, and all paging math below uses this copy.
                var validFilter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);
                // The timezone, date format and time format come from the caller's token and are
                // passed together to the date conversion below.
                var userTimezone = _jwt.ExtractTimezone();
                var userDateFormat = _jwt.ExtractDateFormat();
                var userTimeFormat = _jwt.ExtractTimeFormat();

                //get the all the notes
                var allNotes = await _context.Notes
                        .AsNoTracking()
                        .Include(x => x.User)
                        .AsNoTracking()
                        .Where(x => x.ContactId == contactId)
                        .OrderByDescending(x => x.CreatedAt)
                        .ToListAsync();

                // Convert dates to local time and apply formatting
                allNotes.ConvertDatesToLocalTime(_timezoneHelper, userTimezone, userDateFormat, userTimeFormat);

                // The projection reads FormattedCreatedAt and FormattedUpdatedAt, so the date
                // conversion above must run first; a note with no linked User gets an empty
                // UserName.
                var viewNotes = allNotes
                    .Select(note => new ViewContactNotesDto
                    {
                        Id = note.Id,
                        UserName = note.User != null ? note.User.Name : "",
                        Note = note.Notes,
                        CreatedAt = note.CreatedAt,
                        UpdatedAt = note.UpdatedAt,
                        FormattedCreatedAt = note.FormattedCreatedAt,
                        FormattedUpdatedAt = note.FormattedUpdatedAt
                    }).ToList();

                // This check runs before the search filter, so 404 means the contact has no notes
                // at all; a search that matches nothing still returns 200 with an empty page.
                if (!viewNotes.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Notes not found.";
                    return response;
                }

                if (!string.IsNullOrEmpty(search))
                {
                    // Matching is a case-insensitive substring test on the note text.
                    viewNotes = viewNotes.Where(a => a.Note.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                // With no sortBy the list keeps the newest-first order from the query; sortBy 2
                // sorts by note text Z to A, and any other value sorts A to Z.
                if (sortBy.HasValue)
                {
                    if (sortBy == 2)
                    {
                        viewNotes = viewNotes.OrderByDescending(x => x.Note).ToList();
                    }
                    else
                    {
                        viewNotes = viewNotes.OrderBy(x => x.Note).ToList();
                    }
                }

                // Skip and Take are deferred, so the page is enumerated when Data is read; for
                // example, page 2 with size 10 skips 10 rows and takes rows 11 to 20.
                var pageData = viewNotes
                    .Skip((validFilter.PageNumber - 1) * validFilter.PageSize)
                    .Take(validFilter.PageSize);
                // The count is taken after search, so paging figures describe the filtered list
                // rather than all notes.
                var totalRecords = viewNotes.Count;

                response.StatusCode = 200;
                response.Message = "Notes fetched successfully.";
                // For example, 25 matching notes with page 2 and size 10 give hasNextPage true (20
                // < 25), hasPreviousPage true and totalPages 3 (ceiling of 2.5).
                response.Data = new
                {
                    hasNextPage = validFilter.PageNumber * validFilter.PageSize < totalRecords,
                    hasPreviousPage = validFilter.PageNumber > 1,
                    validFilter.PageNumber,
                    validFilter.PageSize,
                    totalRecords = totalRecords,
                    totalPages = (int)Math.Ceiling((totalRecords) / (double)validFilter.PageSize),
                    data = pageData
                };
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // The inner exception's message is preferred when there is one, since it usually
                // carries the database error.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Adds one log row for the contact and saves it at once; inside AddDealContact this save
        /// runs on the same context and so joins that method's open transaction.
        /// </summary>
        public async Task CreatContactLog(Guid authUserId, Guid contactId, string text)
        {
            try
            {
                var contactLog = new ContactLog
                {
                    UserId = authUserId,
                    ContactId = contactId,
                    Text = text,
                };
                _context.ContactLogs.Add(contactLog);
                await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
                // Rethrowing lets a caller such as AddDealContact catch the failure and roll back
                // its transaction.
                throw;
            }
        }

        /// <summary>
        /// Returns every log for the contact, newest first, with no paging or search.
        /// </summary>
        public async Task<ResponseType> GetLogs(Guid contactId)
        {
            var response = new ResponseType();
            try
            {
                var userTimezone = _jwt.ExtractTimezone();
                var userDateFormat = _jwt.ExtractDateFormat();
                var userTimeFormat = _jwt.ExtractTimeFormat();

                //get the all the logs
                var allLogs = await _context.ContactLogs
                        .AsNoTracking()
                        .Include(x => x.User)
                        .AsNoTracking()
                        .Where(x => x.ContactId == contactId)
                        .OrderByDescending(x => x.CreatedAt)
                        .ToListAsync();

                // Convert dates to local time and apply formatting
                allLogs.ConvertDatesToLocalTime(_timezoneHelper, userTimezone, userDateFormat, userTimeFormat);

                // Create ViewContactLogs objects with formatted dates
                var viewLogs = allLogs.Select(log => new ViewContactLogs
                {
                    Id = log.Id,
                    UserName = log.User != null ? log.User.Name : "",
                    Text = log.Text,
                    CreatedAt = log.CreatedAt,
                    UpdatedAt = log.UpdatedAt,
                    FormattedCreatedAt = log.FormattedCreatedAt,
                    FormattedUpdatedAt = log.FormattedUpdatedAt
                }).ToList();

                // An empty list is reported as 404 rather than 200 with no data.
                if (!viewLogs.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "logs not found.";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "Logs fetched successfully.";
                response.Data = viewLogs;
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
        /// Creates a contact owned by the caller's parent account and optionally links it to a
        /// deal, teams and users, then writes a creation log.
        /// </summary>
        public async Task<ResponseType> AddDealContact(AddContactDto contactDto)
        {
            var response = new ResponseType();
            // The transaction is opened before the try so the catch block can roll back every save
            // made below.
            var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                var authUserId = _jwt.ExtractUserId();
                var authUser = await _context.Users.FindAsync(authUserId);

                //get parent id
                var extractParentId = new Utils.Helper.ExtractParentId(_context);
                // The contact is owned by this parent id rather than the caller, so contacts made
                // by users who share a parent fall in one pool.
                Guid parentId = await extractParentId.GetParentIdAsync(authUserId);

                //check if the  contact email exist
                var contactExist = false;
                // The duplicate check only applies when an email is given; the comparison ignores
                // case and is limited to contacts owned by the same parent.
                if (contactDto.email != null)
                {
                    contactExist = await _context.Contacts
                        .Where(x => (x.Email.ToLower() == contactDto.email.ToLower() && x.UserId == parentId))
                        .AnyAsync();
                }

                // A 409 returns before anything has been added to the context.
                if (contactExist)
                {
                    response.StatusCode = 409;
                    response.Message = "Contact already exist with the same email.";
                    return response;
                }

                //create new contact object
                var newContact = new Contact
                {
                    OrganizationId = contactDto.organizationId,
                    FirstName = contactDto.firstName,
                    LastName = contactDto.lastName,
                    Email = contactDto.email != null ? contactDto.email.ToLower() : null,
                    Phone = contactDto.phone,
                    Title = contactDto.title,
                    IsActive = true,
                    UserId = parentId
                };
                // The email is stored lower-cased, which keeps it consistent with the
                // case-insensitive duplicate check above.
                _context.Contacts.Add(newContact);

                // dealId is a string; Guid.Parse throws on a malformed value, which lands in the
                // catch and rolls back the transaction.
                if (contactDto.dealId != null)
                {
                    var contactDeal = new ContactDeal
                    {
                        ContactId = newContact.Id,
                        DealId = Guid.Parse(contactDto.dealId)
                    };
                    _context.ContactDeals.Add(contactDeal);
                }

                // This first save writes the contact and its optional deal link together.
                await _context.SaveChangesAsync();

                // Add the creator as a contact user when they're not the parent and no teams were given
                if (authUserId != parentId && (contactDto.teamIds == null || !contactDto.teamIds.Any()))
                {
                    (contactDto.userIds ??= new List<Guid>()).Add(authUserId);
                }

                //create new contact teams
                if (contactDto.teamIds != null)
                {
                    // Each team id becomes one ContactTeam row; an empty list adds none but still
                    // saves.
                    foreach (var teamId in contactDto.teamIds)
                    {
                        var contactTeam = new ContactTeam
                        {
                            ContactId = newContact.Id,
                            TeamId = teamId
                        };
                        _context.ContactTeams.Add(contactTeam);
                    }
                    await _context.SaveChangesAsync();
                }

                //create new contact users
                if (contactDto.userIds != null)
                {
                    // For example, a caller who is not the parent and sends no teams was appended
                    // to userIds above, so they get a ContactUser row here even if the request
                    // listed no users.
                    foreach (var id in contactDto.userIds)
                    {
                        var contactUser = new ContactUser
                        {
                            ContactId = newContact.Id,
                            UserId = id
                        };
                        _context.ContactUsers.Add(contactUser);
                    }
                    await _context.SaveChangesAsync();
                }

                //create contact log
                await CreatContactLog(authUserId, newContact.Id,
                $"<div>" +
                $"<div>Created new contact</div>" +
                $"<div style='font-weight: 600;'>{System.Net.WebUtility.HtmlEncode(newContact.FirstName)} {System.Net.WebUtility.HtmlEncode(newContact.LastName)}</div>" +
                $"</div>");

                // The commit covers the contact, deal link, teams, users and the log written by
                // CreatContactLog.
                await transaction.CommitAsync();
                response.StatusCode = 200;
                response.Message = $"Contact created successfully";
                return response;
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown by CreatContactLog, undoes every save made
                // since the transaction began.
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Applies visibility and ordering from the request to the display-field rows whose ids
        /// match; this method has no try, so errors reach the caller as exceptions.
        /// </summary>
        public async Task<ResponseType> UpdateContactDisplayFields(List<UpdateDisplayFields> dto)
        {
            // Requested ids with no matching row are ignored without error.
            var fieldIds = dto.Select(x => x.FieldId).ToList();

            //get and update the contact display fields
            var fields = await _context.ContactDisplayFields
                .Where(x => fieldIds.Contains(x.Id))
                .ToListAsync();

            // When no row matches, nothing is saved, but the response is still 200.
            if (fields.Any())
            {
                // ToDictionary throws if two entries in the request share a FieldId.
                var updates = dto.ToDictionary(x => x.FieldId);
                foreach (var item in fields)
                {
                    if (updates.TryGetValue(item.Id, out var update))
                    {
                        item.IsDisplayed = update.IsDisplayed;
                        item.Index = update.Index;
                        _context.ContactDisplayFields.Update(item);
                    }
                }
                await _context.SaveChangesAsync();
            }

            var response = new ResponseType();
            response.StatusCode = 200;
            response.Message = "Fields updated successfully.";
            return response;
        }

        /// <summary>
        /// Sets a contact's active flag; the id arrives as a string and is parsed inside the query.
        /// </summary>
        public async Task<ResponseType> UpdateStatus(string Id, bool status)
        {
            try
            {
                var authUserId = _jwt.ExtractUserId();
                var authUser = await _context.Users.FindAsync(authUserId);

                //get parent id
                var extractParentId = new Utils.Helper.ExtractParentId(_context);
                // The parent id is computed here but no later step reads it.
                Guid parentId = await extractParentId.GetParentIdAsync(authUserId);

                //validate contact
                var existingContact = await _context.Contacts
                    .Include(c => c.ContactTeams)
                    .Include(c => c.ContactUsers)
                    .FirstOrDefaultAsync(c => c.Id == Guid.Parse(Id));
                if (existingContact == null)
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "Contact not found."
                    };
                }

                existingContact.IsActive = status;
                // UpdatedAt is stamped in UTC, the same as AttachTicketToContact does.
                existingContact.UpdatedAt = DateTime.UtcNow;

                _context.Contacts.Update(existingContact);
                await _context.SaveChangesAsync();

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Status updated successfully!"
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }

        /// <summary>
        /// Points a row in Deals at the given contact by setting its ContactId, replacing any
        /// contact it was linked to before.
        /// </summary>
        public async Task<ResponseType> AttachTicketToContact(Guid contactId, Guid? ticketId)
        {
            try
            {
                // A null ticketId matches no row and so returns 404.
                var ticket = await _context.Deals.FirstOrDefaultAsync(x => x.Id == ticketId);
                if (ticket == null)
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "Ticket not found.",
                        Data = null
                    };
                }

                // The deal is checked before the contact, so when both are missing the message
                // names the ticket.
                var contact = await _context.Contacts.FirstOrDefaultAsync(cont => cont.Id == contactId);
                if (contact == null)
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "Contact not found.",
                        Data = null
                    };
                }

                // Only this row's ContactId changes; the contact row itself is not modified.
                ticket.ContactId = contactId;
                ticket.UpdatedAt = DateTime.UtcNow;
                _context.Deals.Update(ticket);
                await _context.SaveChangesAsync();
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Ticket attached successfully."
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.Message ?? ex.InnerException.Message
                };
            }
        }
    }
}
