/*
 * Manages files attached to sales-pipeline deals by keeping an Attachment row in step with an
 * object in cloud storage and writing an HTML entry to the deal's activity log after each change.
 * Adding and updating upload the file first under a unique path, then save the row and the log
 * entry inside a database transaction. Reads never expose stored paths. GetAttachments loads every
 * attachment of a deal, then searches, sorts, signs and pages in memory, and DownloadAttachment
 * signs a single path. Results come back as ResponseType status codes, and exceptions raised
 * inside each try block become 500 responses. The acting user and the date display settings come
 * from the current request's token claims.
 */
using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.Utils.TokenClaims;
using obnora.Utils.ResponseTypes;
using obnora.DTO.Sales.PipelineDto.DealNoteDto;
using obnora.Services.Global;
using obnora.Models;
using obnora.DTO.Pagination;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public class DealAttachmentRepo : IDealAttachmentRepo
    {
        private readonly DatabaseContext cn;
        private readonly IJwtToken jwt;
        private readonly IConfiguration _configuration;
        private readonly IGoogleCloudStorageService _storageService;
        /// <summary>
        /// Writes the activity-log entries. Add, update and delete each call it after
        /// SaveChangesAsync, so a log entry is written only once the row change has been saved.
        /// </summary>
        private readonly IDealLogRepo _dealLogRepo;
        private readonly ITimezoneHelper _timezoneHelper;

        public DealAttachmentRepo(
            DatabaseContext _context,
            IJwtToken _jwt,
            IConfiguration _configuration,
            IGoogleCloudStorageService _storageService,
            IDealLogRepo _dealLogRepo,
            ITimezoneHelper _timezoneHelper
        )
        {
            this.cn = _context;
            this.jwt = _jwt;
            this._configuration = _configuration;
            this._storageService = _storageService;
            this._dealLogRepo = _dealLogRepo;
            this._timezoneHelper = _timezoneHelper;
        }
        public async Task<ResponseType> AddAttachment(AddDealAttachmentDto dto)
        {
            var response = new ResponseType() { };
            // The transaction covers the row insert and the log entry. The storage upload is not
            // part of it. Returning before CommitAsync, as the 409 branch does, disposes the
            // transaction uncommitted.
            using var transaction = await cn.Database.BeginTransactionAsync();

            try
            {
                var authUserId = jwt.ExtractUserId();
                // A missing user row leaves authUser null, and the log entry then shows an empty
                // "Attached by" name instead of failing.
                var authUser = await cn.Users.FindAsync(authUserId);

                // File path
                var filePath = _configuration["FilePaths:DealAttachments"] + "/" + Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(dto.File.FileName);

                // The result is dynamic, so StatusCode is resolved at run time. A result without
                // that member throws here and ends in the catch block.
                dynamic uploadResult = await _storageService.UploadAsync(dto.File, filePath);
                if (uploadResult.StatusCode != 200)
                {
                    response.StatusCode = 409;
                    response.Message = "Unable to upload file, please try again later.";
                    return response;
                }

                // The extension is stored lower-cased, so "Report.PDF" is saved with ".pdf".
                var extension = Path.GetExtension(dto.File.FileName).ToLower();

                // Guid.Parse throws FormatException for a malformed DealId. The catch block then
                // rolls back and returns 500.
                var attachment = new Attachment() { FilePath = filePath, Description = dto.Description, FileName = dto.File.FileName, FileSize = dto.File.Length, Extension = extension, DealId = Guid.Parse(dto.DealId), UserId = authUserId };

                cn.Attachments.Add(attachment);
                await cn.SaveChangesAsync();

                // TakeOwnership only changes the wording of this log entry. Nothing else in the
                // method reads it. The file name is HTML-encoded so that it shows as text inside
                // the markup.
                await _dealLogRepo.CreatDealLog(authUserId, Guid.Parse(dto.DealId), $"<div style='font-family: Arial, sans-serif;font-size: 14px;'>" +
                                                                                    $"  <div><span style='font-weight: 500;font-size: 16px;'>File attached {(dto.TakeOwnership ? "and took ownership" : "(ownership unchanged)")}</span></div>" +
                                                                                    $"  <div><span style='color: #666;'>File name</span> &nbsp;<span style='font-weight: 500;'>{System.Net.WebUtility.HtmlEncode(dto.File.FileName)}</span></div>" +
                                                                                    $"  <div><span style='color: #666;'>Attached by</span> &nbsp;<span style='font-weight: 500;'>{authUser?.Name}</span></div>" +
                                                                                    $"</div>");

                await transaction.CommitAsync();

                response.StatusCode = 200;
                response.Message = "Attachment uploaded successfully.";
                return response;
            }
            catch (Exception error)
            {
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                // The inner exception's message is preferred because it usually carries the
                // database error behind a save failure.
                response.Message = error.InnerException?.Message ?? error.Message;
                return response;
            }
        }

        public async Task<ResponseType> GetAttachments(Guid dealId, PaginationFilter paginationFilter, string? search, AttachmentSortBy? sortBy)
        {
            var response = new ResponseType() { };

            try
            {
                var filter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);

                // Get user's timezone settings
                var userTimezone = jwt.ExtractTimezone();
                var userDateFormat = jwt.ExtractDateFormat();
                var userTimeFormat = jwt.ExtractTimeFormat();
                
                // Every attachment of the deal is loaded. Search, sorting and paging then all run
                // in memory on this list.
                var data = await cn.Attachments.AsNoTracking().Include(x => x.User).AsNoTracking().Where(x => x.DealId == dealId).ToListAsync();
                // This runs before the projection below, which copies the formatted date fields
                // from these same entities.
                data.ConvertDatesToLocalTime(_timezoneHelper, userTimezone, userDateFormat, userTimeFormat);
                
                // FileName is the default order. A missing User yields an empty UserName instead
                // of a null dereference.
                var viewAttachmentsDtosModel = data.Select(c => new ViewAttachmentsDto
                {
                    Id = c.Id,
                    UserName = c.User is not null ? c.User.Name : "",
                    FileExtension = c.Extension,
                    FileName = c.FileName,
                    FilePath = c.FilePath,
                    FileSize = c.FileSize,
                    Description = c.Description,
                    CreatedAt = c.CreatedAt,
                    UpdatedAt = c.UpdatedAt,
                    FormattedCreatedAt = c.FormattedCreatedAt,
                    FormattedUpdatedAt = c.FormattedUpdatedAt
                }).OrderBy(a => a.FileName).ToList();

                // Search filter
                if (!string.IsNullOrEmpty(search))
                {
                    var searchName = search.ToLower();

                    // Lower-casing both sides makes this a case-insensitive substring match, so
                    // "inv" matches "Invoice.pdf".
                    viewAttachmentsDtosModel = viewAttachmentsDtosModel.Where(t => t.FileName.ToLower().Contains(searchName)).ToList();
                }

                // Sorting
                if (sortBy.HasValue)
                {
                    // LINQ's OrderBy is stable, so files of equal size keep the file-name order
                    // set above. Other enum values leave that order unchanged.
                    if (sortBy == AttachmentSortBy.Min) viewAttachmentsDtosModel = viewAttachmentsDtosModel.OrderBy(x => x.FileSize).ToList();
                    else if (sortBy == AttachmentSortBy.Max) viewAttachmentsDtosModel = viewAttachmentsDtosModel.OrderByDescending(x => x.FileSize).ToList();
                }

                // The 404 covers both a deal with no attachments and a search that matches
                // nothing, so an empty page is never returned with 200.
                if (!viewAttachmentsDtosModel.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Attachments not found.";
                    return response;
                }

                // Convert file paths to signed URLs
                foreach (var x in viewAttachmentsDtosModel)
                {
                    // Each stored path is replaced by a signed URL, using the same expiry argument
                    // as DownloadAttachment. This runs for every filtered item, including those on
                    // pages not returned.
                    x.FilePath = await _storageService.GetAsync(x.FilePath, 30);
                }

                // Worked example: PageNumber 2 and PageSize 10 with 25 matches skips 10 and takes
                // items 11–20. NextPage is then 20 < 25, true, and TotalPages is ceiling(2.5),
                // which is 3.
                var paginationResult = viewAttachmentsDtosModel.Skip((filter.PageNumber - 1) * filter.PageSize).Take(filter.PageSize);
                var totalCount = viewAttachmentsDtosModel.Count();

                response.StatusCode = 200;
                response.Message = "Attachments fetched successfully.";
                response.Data = new
                {
                    NextPage = filter.PageNumber * filter.PageSize < totalCount,
                    PreviousPage = filter.PageNumber > 1,
                    CurrentPage = filter.PageNumber,
                    PageSize = filter.PageSize,
                    TotalCount = totalCount,
                    TotalPages = (int)Math.Ceiling((double)totalCount / filter.PageSize),
                    Items = paginationResult
                };

                return response;
            }
            catch (Exception error)
            {
                response.StatusCode = 500;
                response.Message = error.InnerException?.Message ?? error.Message;
                return response;
            }
        }
        public async Task<ResponseType> DownloadAttachment(Guid Id)
        {
            try
            {
                // FindAsync looks up by primary key only, so no deal check is made here, unlike in
                // update and delete.
                var attachment = await cn.Attachments.FindAsync(Id);

                if (attachment == null)
                {
                    return new ResponseType { StatusCode = 404, Message = "Attachment not found" };
                }

                // Generate signed URL with 30 minutes expiry
                var signedUrl = await _storageService.GetAsync(attachment.FilePath, 30);

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Attachment downloaded successfully",
                    Data = signedUrl
                };
            }
            catch (Exception ex)
            {
                // Unlike the other methods, this reports the outer exception's message with a
                // fixed prefix.
                return new ResponseType { StatusCode = 500, Message = "Error while retrieving file: " + ex.Message };
            }
        }

        /// <summary>
        /// Maps a file name's extension, compared case-insensitively, to a MIME type. An unknown or
        /// missing extension falls back to application/octet-stream.
        /// </summary>
        private string GetContentType(string fileName)
        {
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            return ext switch
            {
                ".jpg" => "image/jpeg",
                ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".pdf" => "application/pdf",
                ".doc" => "application/msword",
                ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ".xls" => "application/vnd.ms-excel",
                ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                _ => "application/octet-stream"
            };
        }

        public async Task<ResponseType> UpdateAttachment(UpdateDealAttachment dto)
        {
            var response = new ResponseType() { };
            // As in AddAttachment, the upload happens inside the try but outside the database
            // transaction's effect. Only the row update and the log entry are rolled back on
            // failure.
            using var transaction = await cn.Database.BeginTransactionAsync();

            try
            {
                var authUserId = jwt.ExtractUserId();
                var authUser = await cn.Users.FindAsync(authUserId);

                // The attachment must belong to the given deal as well as match the Id. An
                // attachment under another deal is reported as 404.
                var attachment = await cn.Attachments.Where(a => a.Id == Guid.Parse(dto.Id) && a.DealId == Guid.Parse(dto.DealId)).FirstOrDefaultAsync();

                if (attachment == null)
                {
                    return new ResponseType { StatusCode = 404, Message = "No attachment found" };
                }

                // This stays null when no new file is uploaded. The storage delete near the end
                // then does nothing.
                string? oldFilePath = null;

                // Check if the file name has changed
                if (dto.File.Name != attachment.FileName)
                {
                    // Define the new file path
                    var filePath = _configuration["FilePaths:DealAttachments"] + "/" + Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(dto.File.FileName);

                    // Keep the old file until the database has been updated
                    oldFilePath = attachment.FilePath;

                    // Upload the new file
                    dynamic uploadResult = await _storageService.UploadAsync(dto.File, filePath);
                    // On upload failure the row is not yet modified, and the old file and path
                    // remain in use.
                    if (uploadResult.StatusCode != 200)
                    {
                        response.StatusCode = 409;
                        response.Message = "Unable to upload file, please try again later.";
                        return response;
                    }

                    // Update the file path in the database
                    attachment.FilePath = filePath;
                }

                // Update the other part of the attachment
                attachment.Description = dto.Description;
                // Name, size and extension are overwritten from the incoming file even when the
                // branch above uploaded nothing, so the stored path may then still point at the
                // earlier object.
                attachment.FileName = dto.File.FileName;
                attachment.FileSize = dto.File.Length;
                // The extension is lower-cased the same way as in AddAttachment.
                attachment.Extension = Path.GetExtension(dto.File.FileName).ToLower();

                // Save changes to the database
                cn.Attachments.Update(attachment);
                // Update marks every property as modified, so all columns of the row are written,
                // not only the changed ones.
                await cn.SaveChangesAsync();

                await _dealLogRepo.CreatDealLog(authUserId, Guid.Parse(dto.DealId), $"<div style='font-family: Arial, sans-serif;font-size: 14px;font-weight: 500;'>" +
                                                                                    $"<div><span style='font-weight: 500;font-size: 16px;'>Attachment updated.</span></div>" +
                                                                                    $"<div><span style='color: #666;'>File name</span> &nbsp;<span style='font-weight: 500;'>{System.Net.WebUtility.HtmlEncode(attachment?.FileName)}</span></div>" +
                                                                                    $"<div><span style='color: #666;'>Attached by</span> &nbsp;<span style='font-weight: 500;'>{authUser?.Name}</span></div> </div>");

                // Delete the old file now that the new one is stored and referenced
                if (oldFilePath != null) await _storageService.DeleteAsync(oldFilePath);

                // The commit comes after the old object is deleted. If that delete throws, the row
                // and log changes are rolled back.
                await transaction.CommitAsync();

                response.StatusCode = 200;
                response.Message = "Attachment updated successfully.";
                return response;
            }
            catch (Exception error)
            {
                await transaction.RollbackAsync();

                response.StatusCode = 500;
                response.Message = error.InnerException?.Message ?? error.Message;
                return response;
            }
        }

        public async Task<ResponseType> DeleteAttachment(Guid Id, Guid DealId)
        {
            var response = new ResponseType() { };

            try
            {
                var authUserId = jwt.ExtractUserId();

                // Matching on both Id and DealId means the cast below can rely on DealId having a
                // value.
                var attachment = await cn.Attachments.Where(a => a.Id == Id && a.DealId == DealId).FirstOrDefaultAsync();

                if (attachment == null)
                {
                    return new ResponseType { StatusCode = 404, Message = "No attachment found" };
                }

                // Delete the file from storage
                await _storageService.DeleteAsync(attachment.FilePath);

                cn.Attachments.Remove(attachment);
                await cn.SaveChangesAsync();
                // The log entry here is plain text rather than the HTML blocks written by add and
                // update, and it does not name the file.
                await _dealLogRepo.CreatDealLog(authUserId, (Guid)attachment.DealId, "Removed an attachment");

                return new ResponseType { StatusCode = 200, Message = "Attachmend deleted successfully" };
            }
            catch (Exception error)
            {
                response.StatusCode = 500;
                response.Message = error.InnerException?.Message ?? error.Message;
                return response;
            }
        }
    }
}
