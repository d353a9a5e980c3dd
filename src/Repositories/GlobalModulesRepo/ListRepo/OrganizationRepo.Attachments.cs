/*
 * Handles deleting an organization and adding or reading the attachments and notes tied to one. It
 * works through the shared EF Core `_context`, the `_jwt` claim reader, the storage service and
 * `CreatOrganizationtLog`. Each write opens a database transaction, saves the entity, then writes
 * an organization log entry before committing, so the change and its log entry commit or roll back
 * together. File bytes go to external storage under a generated key, and only that key is kept in
 * the database. Reads return short-lived URLs from `_storageService.GetAsync` rather than file
 * contents.
 */
using System;
using System.Threading.Tasks;
using obnora.Configurations;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.Models;
using obnora.Services.Global;
using Google.Apis.Storage.v1.Data;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using obnora.Utils.Helper.TimezoneHelpers;
using Microsoft.EntityFrameworkCore;
using obnora.DTO.Pagination;
namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{
    public partial class OrganizationRepo : IOrganizationRepo
    {
        /// <summary>
        /// Soft-deletes an organization that has no contacts. Returns 404 if the id is unknown, 409
        /// if any contact is linked, 200 on success and 500 with the innermost available error
        /// message on an exception.
        /// </summary>
        public async Task<ResponseType> DeleteOrganization(Guid id)
        {
            var response = new ResponseType();

            // One transaction covers the IsDeleted update and the organization log entry, so a
            // failure in either undoes both.
            var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Extract the current authenticated user's id
                Guid authUserId = _jwt.ExtractUserId();

                var authUser = await _context.Users.FindAsync(authUserId);

                // Fetch organization including its contacts
                var organization = await _context.Organizations
                    .Include(o => o.Contacts)
                    .Where(o => o.Id == id)
                    .FirstOrDefaultAsync();

                if (organization == null)
                {
                    await transaction.RollbackAsync();
                    response.StatusCode = 404;
                    response.Message = "Organization not found";
                    return response;
                }

                // Business rule: cannot delete if organization has contacts
                if (organization.Contacts.Any())
                {
                    // The contact count comes from the Include above and sets the wording of the
                    // message, e.g. 1 gives "Organization has 1 contact." and 3 gives
                    // "Organization has 3 contacts.".
                    await transaction.RollbackAsync();
                    response.StatusCode = 409;
                    response.Message = $"Cannot delete this organization, " +
                                       $"Organization has {organization.Contacts.Count} " +
                                       $"{(organization.Contacts.Count > 1 ? "contacts" : "contact")}.";
                    return response;
                }

                // Soft delete: the row stays in the table and only the flag changes.
                organization.IsDeleted = true;
                _context.Organizations.Update(organization);
                await _context.SaveChangesAsync();

                // The name is HTML-encoded because the log text is an HTML fragment, so markup in
                // a name is shown as text.
                await CreatOrganizationtLog(authUserId, organization.Id, "<div><div>Organization deleted</div><div style='font-weight: 600;'>" + System.Net.WebUtility.HtmlEncode(organization.Name) + "</div></div>");
                // The commit runs before the audit log call, so the audit entry is written outside
                // this transaction.
                await transaction.CommitAsync();

                // Audit log handled
                await _auditLogRepo.CreateAuditLog(authUserId, "Delete", "Organization", "Deleted organization: " + organization.Name, null, "Organization", organization.Id);
                
                response.StatusCode = 200;
                response.Message = "Organization deleted successfully";
                return response;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                // EF Core wraps database errors, for example in DbUpdateException, so the inner
                // message usually carries the real cause.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
        /// <summary>
        /// Uploads the file to storage first, then records an Attachment row and an organization
        /// log entry in one transaction. Returns 409 if the upload reports a non-200 status.
        /// </summary>
        public async Task<ResponseType> AddAttachment(AddOrganizationAttachmentDto dto)
        {
            var response = new ResponseType();
            var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Extract the current authenticated user's id
                Guid authUserId = _jwt.ExtractUserId();
                var authUser = await _context.Users.FindAsync(authUserId);

                string config = _configuration["FilePaths:OrganizationAttachments"];
                // The key is the configured folder, then a 32-hex-digit GUID ("N" format), an
                // underscore and the client file name stripped of any directory part by
                // Path.GetFileName. For example, "report.pdf" becomes folder + "/" + 32 hex digits
                // + "_report.pdf", so repeated names never collide.
                string filePath = config + "/" + Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(dto.File.FileName);

                // The upload result is dynamic, and only its StatusCode is read. On failure the
                // method returns before any database row is added.
                dynamic uploadStatus = await _storageService.UploadAsync(dto.File, filePath);
                if (uploadStatus.StatusCode != 200)
                {
                    response.StatusCode = 409;
                    response.Message = "Unable to upload file, please try again later.";
                    return response;
                }
                // FileName keeps the name as uploaded, while FilePath holds the unique storage
                // key. Extension keeps the dot and is lowercased, e.g. "Scan.PDF" gives ".pdf".
                var attachment = new Models.Attachment()
                {
                    FilePath = filePath,
                    FileName = dto.File.FileName,
                    FileSize = dto.File.Length,
                    Extension = Path.GetExtension(dto.File.FileName).ToLower(),
                    OrganizationId = dto.OrganizationId,
                    UserId = authUserId
                };
                // A null or empty description leaves the property at its model default.
                if (!string.IsNullOrEmpty(dto.Description))
                {
                    attachment.Description = dto.Description;
                }
                _context.Attachments.Add(attachment);
                await _context.SaveChangesAsync();
                // The log entry is written inside the transaction, so a logging failure rolls back
                // the new row as well.
                await CreatOrganizationtLog(authUserId, dto.OrganizationId, "<div><div>Uploaded an attachment</div><div style='font-weight: 600;'>" + System.Net.WebUtility.HtmlEncode(dto.File.FileName) + "</div></div>");
                await transaction.CommitAsync();
                response.StatusCode = 200;
                response.Message = "Attachment uploaded successfully.";
                return response;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Lists an organization's attachments with signed URLs, an optional file-name search, an
        /// optional size sort and in-memory paging. Returns 404 when the organization has no
        /// attachments and 200 with an empty list when the search removes every row.
        /// </summary>
        public async Task<ResponseType> GetAttachments(Guid organizationId, PaginationFilter paginationFilter, string? search = null, AttachmentSortBy? sortBy = null)
        {
            var response = new ResponseType();
            try
            {
                // Extract pagination settings from requested pagination filter.
                var filter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);

                // Extract user timezone & date format from JWT token
                var userTimezone = _jwt.ExtractTimezone();
                var userDateFormat = _jwt.ExtractDateFormat();
                var userTimeFormat = _jwt.ExtractTimeFormat();

                // Attachments are returned only if the organization's UserId equals the id that
                // ExtractParentId resolves for the current user.
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());
                // Loads every matching attachment into memory, newest first, and pages afterwards.
                // IgnoreQueryFilters lets the ownership subquery match the organization even where
                // a global filter on Organizations would hide it.
                var attachments = await _context.Attachments
                    .AsNoTracking()
                    .Include(x => x.User)
                    .AsNoTracking()
                    .Where(x => x.OrganizationId == organizationId && _context.Organizations.IgnoreQueryFilters().Any(o => o.Id == organizationId && o.UserId == parentId))
                    .OrderByDescending(x => x.CreatedAt)
                    .ToListAsync();

                // Convert dates for all attachments
                attachments.ConvertDatesToLocalTime(_timezoneHelper, userTimezone, userDateFormat, userTimeFormat);

                // UserName falls back to "" when the uploading user was not loaded.
                var attachmentsDtos = attachments.Select(c => new ViewAttachmentsDto()
                {
                    Id = c.Id,
                    UserName = c.User != null ? c.User.Name : "",
                    FileName = c.FileName,
                    FilePath = c.FilePath,
                    FileSize = c.FileSize,
                    FileExtension = c.Extension,
                    Description = c.Description,
                    CreatedAt = c.CreatedAt,
                    UpdatedAt = c.UpdatedAt,
                    FormattedCreatedAt = c.FormattedCreatedAt,
                    FormattedUpdatedAt = c.FormattedUpdatedAt
                }).ToList();

                // This check runs before search, so 404 means the organization has no attachments
                // at all, not that nothing matched the search.
                if (!attachmentsDtos.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Attachments not found.";
                    return response;
                }

                // Each storage key is swapped for the value from GetAsync, one call per
                // attachment. This happens before search and paging, so rows later filtered out
                // are also resolved.
                foreach (var x in attachmentsDtos)
                {
                    x.FilePath = await _storageService.GetAsync(x.FilePath, 30);
                }

                // If search exists then apply filters to returned data
                if (!string.IsNullOrEmpty(search))
                {
                    // The search is a case-insensitive substring match on the original file name,
                    // e.g. "rep" matches "Report.pdf".
                    attachmentsDtos = attachmentsDtos.Where(a => a.FileName.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
                }
                // Apply Sort By Filters
                if (sortBy.HasValue)
                {
                    // Min sorts by ascending size and any other value by descending size. With no
                    // sortBy, the newest-first order from the query stays.
                    if (sortBy == AttachmentSortBy.Min)
                    {
                        attachmentsDtos = attachmentsDtos.OrderBy(x => x.FileSize).ToList();;
                    }
                    else
                    {
                        attachmentsDtos = attachmentsDtos.OrderByDescending(x => x.FileSize).ToList();
                    }
                }
                if (!attachmentsDtos.Any())
                {
                    response.StatusCode = 200;
                    response.Message = "No Attachments found against this filter,";
                    response.Data = attachmentsDtos;
                    return response;
                }

                // Pages are 1-based. For PageNumber 2 and PageSize 10 with 25 results, 10 are
                // skipped and items 11–20 are returned.
                var pagedData = attachmentsDtos
                   .Skip((filter.PageNumber - 1) * filter.PageSize)
                   .Take(filter.PageSize);
                var totalRecord = attachmentsDtos.Count;

                response.StatusCode = 200;
                response.Message = "Attachments fetched successfully.";
                // For the same 25 results, HasNextPage is 20 < 25 = true, HasPrevPage is true and
                // TotalPageNo is ceil(2.5) = 3.
                response.Data = new
                {
                    HasNextPage = filter.PageNumber * filter.PageSize < totalRecord,
                    HasPrevPage = filter.PageNumber > 1,
                    CurrentPageNo = filter.PageNumber,
                    PageSize = filter.PageSize,
                    TotalRecord = totalRecord,
                    TotalPageNo = (int)Math.Ceiling((double)totalRecord / (double)filter.PageSize),
                    Data = pagedData
                };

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
        /// Looks up an attachment by primary key and returns a URL from the storage service in
        /// Data, not the file bytes.
        /// </summary>
        public async Task<ResponseType> DownloadAttachment(Guid Id)
        {
            try
            {
                var attachment = await _context.Attachments.FindAsync(Id);

                if (attachment == null)
                {
                    return new ResponseType{
                        StatusCode = 404,
                        Message = "Attachment not found"
                        };
                }

                // Uses the same 30 argument as GetAttachments, so both paths produce URLs the same
                // way.
                var signedUrl = await _storageService.GetAsync(attachment.FilePath, 30);

                return new ResponseType{
                    StatusCode = 200,
                    Message = "Attachment downloaded successfully",
                    Data = signedUrl
                    };
            }
            catch (Exception ex)
            {
                // Unlike the other methods, this message uses only the outer exception message,
                // behind a fixed prefix.
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = "Error while retrieving file: " + ex.Message
                };
            }
        }
        /// <summary>
        /// Adds a note by the current user to an organization, logging "Added a note" in the same
        /// transaction.
        /// </summary>
        public async Task<ResponseType> AddNote(AddOrganizationNoteDto dto)
        {
            var response = new ResponseType();
            var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Extract the current authenticated user's id
                Guid authUserId = _jwt.ExtractUserId();
                var authUser = await _context.Users.FindAsync(authUserId);

                // The text is stored as given in dto.note, and OrganizationId is not checked here.
                var note = new Models.Note()
                {
                    OrganizationId = dto.OrganizationId,
                    UserId = authUserId,
                    Notes = dto.note
                };

                _context.Notes.Add(note);
                await _context.SaveChangesAsync();
                await CreatOrganizationtLog(authUserId, dto.OrganizationId, "Added a note");
                await transaction.CommitAsync();
                response.StatusCode = 200;
                response.Message = "Note added successfully.";
                return response;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
    }
}
