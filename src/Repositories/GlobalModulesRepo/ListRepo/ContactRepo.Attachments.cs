/*
 * Manages a contact's removal and the attachments and notes kept for it: a contact is soft-deleted
 * only if it has no deals, files are uploaded to storage and recorded, attachment lists are
 * filtered, sorted and paged, single files are fetched as storage URLs, and notes are added. Each
 * write opens a database transaction, saves its entity, writes a contact log line through
 * CreatContactLog and only then commits, so the entity and its log entry succeed or fail together.
 * The signed-in user id read from _jwt is stamped on logs, attachments and notes. Failures are
 * caught and returned as a ResponseType with status 500 and a message, not thrown.
 */
using obnora.Configurations;
using Microsoft.EntityFrameworkCore;
using obnora.DTO.Pagination;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.TokenClaims;
using obnora.Services.Global;

namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{
    public partial class ContactRepo : IContactRepo
    {
        /// <summary>
        /// Marks a contact as deleted instead of removing the row, and refuses when any deal still
        /// refers to it.
        /// </summary>
        public async Task<ResponseType> DeleteContact(Guid id)
        {
            var response = new ResponseType();
            var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                var authUserId = _jwt.ExtractUserId();
                var authUser = await _context.Users.FindAsync(authUserId);

                // ContactDeals is loaded eagerly so the deal check below counts real rows and does
                // not see an empty, unloaded collection.
                var contact = await _context.Contacts
                        .Include(c => c.ContactDeals)
                        .Where(c => c.Id == id)
                        .FirstOrDefaultAsync();

                if (contact == null)
                {
                    response.StatusCode = 404;
                    response.Message = "Contact not found";
                    return response;
                }

                // A contact with deals gets 409 and stays unchanged; with 2 deals the message ends
                // "contact has 2 deals.", and with 1 it ends "1 deal.".
                if (contact.ContactDeals.Any())
                {
                    response.StatusCode = 409;
                    response.Message = $"Cannot delete this contact, " +
                        $"contact has {contact.ContactDeals.Count()} {(contact.ContactDeals.Count() > 1 ? "deals" : "deal")}.";
                    return response;
                }

                // The log body is HTML markup, so the names are HTML-encoded before they are put
                // into it; the log is written inside the same transaction as the soft delete.
                await CreatContactLog(authUserId, contact.Id, $"<div><div>Contact deleted</div><div style=\"font-weight: 600;\">{System.Net.WebUtility.HtmlEncode(contact.FirstName)} {System.Net.WebUtility.HtmlEncode(contact.LastName)}</div></div>");

                // Only the IsDeleted flag changes, so the row and its links to other data remain
                // in the database.
                contact.IsDeleted = true;
                _context.Contacts.Update(contact);
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
                
                // Create audit log
                await _auditLogRepo.CreateAuditLog(
                    authUserId,
                    "Delete",
                    "Contact",
                    $"Deleted contact: {contact.FirstName} {contact.LastName}",
                    null,
                    "Contact",
                    id
                );
                
                response.StatusCode = 200;
                response.Message = "Contact deleted successfully";

                return response;
            }
            catch (Exception e)
            {
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                response.Message = e.InnerException?.Message ?? e.Message;

                return response;
            }
        }

        /// <summary>
        /// Uploads the file first and creates the database row only after the upload reports
        /// success.
        /// </summary>
        public async Task<ResponseType> AddAttachment(AddContactAttachmentDto dto)
        {
            var response = new ResponseType();
            var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                var authUserId = _jwt.ExtractUserId();
                var authUser = await _context.Users.FindAsync(authUserId);

                // A new GUID sits between the configured folder and the original name, so two
                // uploads of the same file name get different paths; with a folder setting of
                // "docs" and file "a.pdf" the path is "docs/<guid>_a.pdf".
                var filePath = _configuration["FilePaths:ContactAttachments"] + "/" + Guid.NewGuid() + "_" + dto.File.FileName;
                // The result is dynamic, so its StatusCode member is looked up at run time; if it
                // is missing, the exception is caught below and the response is a 500.
                dynamic result = await _storageService.UploadAsync(dto.File, filePath);
                // The extension keeps its leading dot, for example ".pdf", and is empty when the
                // name has no dot.
                var extension = Path.GetExtension(dto.File.FileName);

                // A failed upload returns 409 before any row is added, so no Attachment record
                // points at a missing file.
                if (result.StatusCode != 200)
                {
                    response.StatusCode = 409;
                    response.Message = "Unable to upload file, please try again later.";
                    return response;
                }


                var newAttachment = new Attachment
                {
                    FilePath = filePath,
                    Description = dto.Description,
                    FileName = dto.File.FileName,
                    FileSize = dto.File.Length,
                    ContactId = dto.ContactId,
                    UserId = authUserId,
                    Extension = extension
                };

                _context.Attachments.Add(newAttachment);
                await _context.SaveChangesAsync();

                await CreatContactLog(authUserId, dto.ContactId, "<div><div>Uploaded an attachment</div><div style='font-weight: 600;'>" + System.Net.WebUtility.HtmlEncode(dto.File.FileName) + "</div></div>");

                // Committing here saves the Attachment row and the contact log entry together.
                await transaction.CommitAsync();

                response.StatusCode = 200;
                response.Message = "Attachment uploaded successfully.";

                return response;
            }
            catch (Exception e)
            {
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                response.Message = e.InnerException?.Message ?? e.Message;
                return response;
            }
        }


        /// <summary>
        /// Loads every attachment of the contact and then does the URL lookup, search, sort and
        /// paging in memory.
        /// </summary>
        public async Task<ResponseType> GetAttachments(Guid contactId, PaginationFilter paginationFilter, string? search, AttachmentSortBy? sortBy)
        {
            var response = new ResponseType();
            try
            {
                // The filter is rebuilt through the PaginationFilter constructor instead of using
                // the incoming object directly.
                var filter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);

                var userTimezone = _jwt.ExtractTimezone();
                var userDateFormat = _jwt.ExtractDateFormat();
                var userTimeFormat = _jwt.ExtractTimeFormat();

                var attachmentsDataFromDb = await _context.Attachments
                    .AsNoTracking()
                    .Include(x => x.User)
                    .AsNoTracking()
                    .Where(x => x.ContactId == contactId)
                    .OrderBy(x => x.FileName)
                    .ToListAsync();

                // Dates are converted in place with the user's timezone and formats before
                // mapping, so the DTOs copy the converted and formatted values.
                attachmentsDataFromDb.ConvertDatesToLocalTime(_timezoneHelper, userTimezone, userDateFormat, userTimeFormat);

                var attachments = attachmentsDataFromDb.Select(c => new ViewAttachmentsDto
                {
                    Id = c.Id,
                    UserName = c.User != null ? c.User.Name : "",
                    FileName = c.FileName,
                    FilePath = c.FilePath,
                    FileSize = c.FileSize,
                    Description = c.Description,
                    CreatedAt = c.CreatedAt,
                    UpdatedAt = c.UpdatedAt,
                    FormattedCreatedAt = c.FormattedCreatedAt,
                    FormattedUpdatedAt = c.FormattedUpdatedAt,
                }).ToList();

                // The 404 check runs before the search, so a contact with attachments but no
                // search matches gets 200 with an empty page, not 404.
                if (!attachments.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Attachments not found.";
                    return response;
                }

                //get signed url for each attachment
                foreach (var x in attachments)
                {
                    // Each stored path is swapped for the value GetAsync returns, one awaited call
                    // per attachment, including attachments that the search or paging later drops.
                    x.FilePath = await _storageService.GetAsync(x.FilePath);
                }


                // Apply search if provided
                if (!string.IsNullOrEmpty(search))
                {
                    // The search is a case-insensitive substring match on the file name only.
                    attachments = attachments.Where(a =>
                        a.FileName.Contains(search, StringComparison.OrdinalIgnoreCase)
                    ).ToList();
                }

                // Apply sorting
                if (sortBy != null)
                {
                    // Min sorts by size from smallest up, and any other value sorts from largest
                    // down; a null sortBy keeps the file-name order. OrderBy is stable, so files
                    // of equal size stay in name order.
                    if (sortBy == AttachmentSortBy.Min)
                    {
                        attachments = attachments.OrderBy(x => x.FileSize).ToList();
                    }
                    else
                    {
                        attachments = attachments.OrderByDescending(x => x.FileSize).ToList();
                    }
                }


                // For page 2 with size 10, this skips 10 items and takes the next 10; the sequence
                // is only run when Data is read.
                var paginatedAttachments = attachments
                    .Skip((filter.PageNumber - 1) * filter.PageSize)
                    .Take(filter.PageSize);

                // The total counts records after the search, so the paging figures describe the
                // filtered list.
                var totalRecords = attachments.Count;

                response.StatusCode = 200;
                response.Message = "Attachments fetched successfully.";
                // With page 2, size 10 and 25 records, HasNextPage is true because 20 < 25, and
                // TotalPage is Ceiling(2.5) = 3.
                response.Data = new
                {
                    HasNextPage = (filter.PageNumber * filter.PageSize) < totalRecords,
                    HasPreviousPage = filter.PageNumber > 1,
                    PageNumber = filter.PageNumber,
                    PageSize = filter.PageSize,
                    TotalRecords = totalRecords,
                    TotalPage = (int)Math.Ceiling(totalRecords / (double)filter.PageSize),
                    Attachments = paginatedAttachments,
                };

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
        /// Returns the value GetAsync gives for the stored path as Data, without a transaction and
        /// without reading the signed-in user.
        /// </summary>
        public async Task<ResponseType> DownloadAttachment(Guid Id)
        {
            try
            {
                var attachment = await _context.Attachments.FindAsync(Id);

                if(attachment == null)
                {
                    return new ResponseType { StatusCode = 404, Message = "Attachment not found" };
                }

                var signedUrl = await _storageService.GetAsync(attachment.FilePath);

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Attachment downloaded successfully",
                    Data = signedUrl
                };
            }
            catch (Exception e)
            {
                // Unlike the other methods, this message has a prefix and uses only the outer
                // exception's message.
                return new ResponseType { StatusCode = 500, Message = "Error while retrieving file: " + e.Message };
            }
        }
        
        /// <summary>
        /// Saves a note for the contact and logs the plain text "Added a note", both inside one
        /// transaction.
        /// </summary>
        public async Task<ResponseType> AddNote(AddContactNoteDto dto)
        {
            var response = new ResponseType();
            var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                var authUserId = _jwt.ExtractUserId();
                var authUser = await _context.Users.FindAsync(authUserId);

                var note = new Note
                {
                    ContactId = dto.ContactId,
                    UserId = authUserId,
                    Notes = dto.note,
                };

                _context.Notes.Add(note);
                await _context.SaveChangesAsync();

                await CreatContactLog(authUserId, dto.ContactId, "Added a note");

                // The commit saves the note and its log entry together; an exception before this
                // point rolls both back.
                await transaction.CommitAsync();

                response.StatusCode = 200;
                response.Message = "Note added successfully.";

                return response;
            }
            catch (Exception e)
            {
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                response.Message = e.InnerException?.Message ?? e.Message;
                return response;
            }
        }
    }
}
