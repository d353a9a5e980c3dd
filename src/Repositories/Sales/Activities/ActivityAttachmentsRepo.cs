/*
 * Manages files attached to sales activities by pairing a storage-service call with a row in the
 * Attachments table. Add, update and delete also write an activity-log entry for the calling user,
 * whose id comes from the JWT claims. Adding uploads the file first and saves the row only after a
 * 200 upload result. Updating runs inside a database transaction and may upload a replacement
 * before deleting the old object, while deleting removes the stored object before the row. Listing
 * loads every row for an activity, converts dates to the user's settings, filters, sorts and pages
 * in memory, and each public operation turns caught exceptions into a 500 ResponseType.
 */
using obnora.Configurations;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.ActivityDto;
using obnora.Models;
using obnora.Services.Global;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo
{
    public class ActivityAttachmentsRepo: IActivityAttachmentsRepo
    {
        private DatabaseContext _context;
        private IJwtToken _jwt;
        private IActivityLogsRepo _activityLogsRepo;
        private Microsoft.Extensions.Configuration.IConfiguration _configuration;
        private IGoogleCloudStorageService _storageService;
        private readonly ITimezoneHelper _timezoneHelper;
        /// <summary>
        /// All collaborators are injected; the configuration supplies the folder prefixes used to
        /// build storage object paths.
        /// </summary>
        public ActivityAttachmentsRepo(DatabaseContext _context, IJwtToken _jwt, IActivityLogsRepo _activityLogsRepo, Microsoft.Extensions.Configuration.IConfiguration _configuration, IGoogleCloudStorageService _storageService, ITimezoneHelper _timezoneHelper)
        {
            this._context = _context;
            this._jwt = _jwt;
            this._activityLogsRepo = _activityLogsRepo;
            this._configuration = _configuration;
            this._storageService = _storageService;
            this._timezoneHelper = _timezoneHelper;
        }

        /// <summary>
        /// Uploads the file, stores its metadata against the activity, then logs the upload.
        /// Guid.Parse throws FormatException on a malformed ActivityId, which ends in the catch as
        /// a 500.
        /// </summary>
        public async Task<ResponseType> AddAttachment(AddActivityAttachmentDto dto)
        {
            var response = new ResponseType();

            try
            {
                var authUserId = _jwt.ExtractUserId();
                var user = await _context.Users.FindAsync(authUserId);

                // Path is prefix + "/" + new GUID + "_" + bare file name, e.g. prefix "att" and
                // file "a.pdf" give "att/<guid>_a.pdf". The GUID keeps two uploads with the same
                // name apart, and Path.GetFileName drops any directory part sent by the client.
                string filePath = this._configuration["FilePaths:ActivityAttachments"] + "/" + Guid.NewGuid().ToString() + "_" + Path.GetFileName(dto.File.FileName);
                // Only StatusCode is read from the dynamic result; any value other than 200
                // returns 409 before a row is written.
                dynamic result = await this._storageService.UploadAsync(dto.File, filePath);
                if (result.StatusCode != 200)
                {
                    response.StatusCode = 409;
                    response.Message = "Unable to upload file, please try again later.";
                    return response;
                }

                // Lowercased extension with its leading dot, e.g. "Report.PDF" gives ".pdf"; a
                // name without an extension gives an empty string.
                var ext = Path.GetExtension(dto.File.FileName).ToLower();

                var newAttachment = new Attachment()
                {
                    FilePath = filePath,
                    Description = dto.Description,
                    FileName = dto.File.FileName,
                    FileSize = dto.File.Length,
                    ActivityId = Guid.Parse(dto.ActivityId),
                    Extension = ext,
                    UserId = authUserId
                };

                this._context.Attachments.Add(newAttachment);
                // The row is saved before the log entry, so the attachment exists even if writing
                // the log throws afterwards.
                await this._context.SaveChangesAsync();

                // The file name is HTML-encoded because the log message is stored as markup, so a
                // name containing tags is shown as text.
                await this._activityLogsRepo.CreateActivityLog(authUserId, newAttachment.ActivityId.Value, $"<div><div>Uploaded an attachment</div><div style='font-weight: 600;'>{System.Net.WebUtility.HtmlEncode(newAttachment.FileName)}</div></div>");

                response.StatusCode = 200;
                response.Message = "Attachment uploaded successfully.";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // The inner exception's message is preferred when present, since save failures
                // usually wrap the underlying database error.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Replaces an attachment's file metadata and, when the name check below passes, its stored
        /// object; the row change and the log entry share one transaction.
        /// </summary>
        public async Task<ResponseType> UpdateAttachment(Guid Id, AddActivityAttachmentDto dto)
        {
            var response = new ResponseType();
            // The transaction is started before the try so the catch block can roll it back.
            var transaction = await this._context.Database.BeginTransactionAsync();

            try
            {
                var authUserId = this._jwt.ExtractUserId();
                var user = await this._context.Users.FindAsync(authUserId);

                // Matching on both Id and ActivityId means an attachment id belonging to another
                // activity yields 404.
                var attachment = await this._context.Attachments
                    .Where(a => a.Id == Id && a.ActivityId == Guid.Parse(dto.ActivityId))
                    .FirstOrDefaultAsync();

                if (attachment == null)
                {
                    return new ResponseType()
                    {
                        StatusCode = 404,
                        Message = "No attachment found"
                    };
                }

                // The new object is uploaded before the old one is deleted, so a failed upload
                // returns 409 and leaves the existing stored file and row untouched.
                if (dto.File.Name != attachment.FileName)
                {
                    string filePath = this._configuration["FilePaths:DealAttachments"] + "/" + Guid.NewGuid().ToString() + "_" + Path.GetFileName(dto.File.FileName);

                    dynamic result = await this._storageService.UploadAsync(dto.File, filePath);
                    if (result.StatusCode != 200)
                    {
                        response.StatusCode = 409;
                        response.Message = "Unable to upload file, please try again later.";
                        return response;
                    }

                    await this._storageService.DeleteAsync(attachment.FilePath);

                    attachment.FilePath = filePath;
                }

                // These fields are overwritten from the incoming file whether or not a new object
                // was uploaded.
                attachment.Description = dto.Description;
                attachment.FileName = dto.File.FileName;
                attachment.FileSize = dto.File.Length;
                attachment.Extension = Path.GetExtension(dto.File.FileName).ToLower();

                this._context.Attachments.Update(attachment);
                await this._context.SaveChangesAsync();

                await this._activityLogsRepo.CreateActivityLog(authUserId, Guid.Parse(dto.ActivityId), $"<div><div>Updated attachment</div><div style='font-weight: 600;'>{System.Net.WebUtility.HtmlEncode(dto.File.FileName)}</div></div>");

                // The commit comes only after both the save and the log succeed; an exception in
                // either leads to the rollback below.
                await transaction.CommitAsync();

                response.StatusCode = 200;
                response.Message = "Attachment updated successfully.";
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
        /// Looks an attachment up by primary key alone and returns whatever GetAsync yields for its
        /// stored path as Data, passing 30 through unchanged.
        /// </summary>
        public async Task<ResponseType> DownloadAttachment(Guid Id)
        {
            try
            {
                var attachment = await this._context.Attachments.FindAsync(Id);
                if (attachment == null)
                {
                    return new ResponseType()
                    {
                        StatusCode = 404,
                        Message = "Attachment not found"
                    };
                }

                var result = await _storageService.GetAsync(attachment.FilePath, 30);
                return new ResponseType()
                {
                    StatusCode = 200,
                    Message = "Attachment downloaded successfully",
                    Data = result
                };
            }
            catch (Exception ex)
            {
                return new ResponseType()
                {
                    StatusCode = 500,
                    Message = $"Error while retrieving file: {ex.Message}"
                };
            }
        }

        public async Task<ResponseType> GetAttachments(Guid activityId, PaginationFilter paginationFilter, string? search, AttachmentSortBy? sortBy)
        {
            var response = new ResponseType();

            try
            {
                // The page number and size are copied into a fresh filter that drives the
                // skip/take and the paging flags below.
                var filter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);

                var userTimezone = _jwt.ExtractTimezone();
                var userDateFormat = _jwt.ExtractDateFormat();
                var userTimeFormat = _jwt.ExtractTimeFormat();

                // All attachments of the activity are loaded with their uploader; search, sorting
                // and paging then happen in memory.
                var data = await this._context.Attachments
                .Include(x => x.User)
                .Where(x => x.ActivityId == activityId)
                .AsNoTracking()
                .ToListAsync();

                // Conversion runs on untracked entities before projection, so the formatted fields
                // copied below reflect the user's timezone and formats, and the changes are never
                // saved.
                data.ConvertDatesToLocalTime(_timezoneHelper, userTimezone, userDateFormat, userTimeFormat);

                var result = data
                .Select(c => new ViewAttachmentsDto
                {
                    Id = c.Id,
                    UserName = c.User != null ? c.User.Name : "",
                    FileName = c.FileName,
                    FilePath = c.FilePath,
                    FileExtension = c.Extension,
                    FileSize = c.FileSize,
                    Description = c.Description,
                    CreatedAt = c.CreatedAt,
                    UpdatedAt = c.UpdatedAt,
                    FormattedCreatedAt = c.FormattedCreatedAt,
                    FormattedUpdatedAt = c.FormattedUpdatedAt
                })
                .ToList();

                // An activity with no attachments at all returns 404 before any search; the later
                // check uses a separate message for a filter that removes everything.
                if (!result.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Attachments not found.";
                    return response;
                }

                if (!string.IsNullOrEmpty(search))
                {
                    // Case-insensitive because both sides are lowercased; a row matches on file
                    // name or description, e.g. "Inv" matches "invoice.pdf".
                    var searchName = search.ToLower();
                    result = result
                    .Where(t => t.FileName.ToLower().Contains(searchName) || t.Description.ToLower().Contains(searchName))
                    .ToList();
                }

                // Min sorts by ascending file size and Max by descending; any other value keeps
                // the loaded order.
                if (sortBy.HasValue)
                {
                    if (sortBy == AttachmentSortBy.Min)
                    {
                        result = result.OrderBy(x => x.FileSize).ToList();
                    }
                    else if (sortBy == AttachmentSortBy.Max)
                    {
                        result = result.OrderByDescending(x => x.FileSize).ToList();
                    }
                }

                if (!result.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "No attachments found against this filter.";
                    return response;
                }

                // Each filtered item's stored path is replaced with the GetAsync result before
                // paging, so every match costs one storage call, not only those on the returned
                // page.
                foreach (var x in result)
                {
                    x.FilePath = await this._storageService.GetAsync(x.FilePath, 30);
                }

                // Example: page 2, size 10, 25 records skips 10 and takes 10; hasNextPage is 20 <
                // 25, true; totalPages is ceil(2.5) = 3. Page 3 takes the last 5 and hasNextPage
                // is 30 < 25, false.
                var data2 = result.Skip((filter.PageNumber - 1) * filter.PageSize).Take(filter.PageSize);
                // Counted after search filtering, so totals and page flags describe the filtered
                // set.
                var totalRecords = result.Count();

                response.StatusCode = 200;
                response.Message = "Attachments fetched successfully.";
                response.Data = new
                {
                    hasNextPage = filter.PageNumber * filter.PageSize < totalRecords,
                    hasPreviousPage = filter.PageNumber > 1,
                    pageNumber = filter.PageNumber,
                    pageSize = filter.PageSize,
                    totalRecords = totalRecords,
                    totalPages = (int)Math.Ceiling(totalRecords / (double)filter.PageSize),
                    data = data2.ToList()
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
        /// Removes the stored object first, then the row, then logs. The DeleteAsync result is not
        /// checked, so only an exception stops the row from being removed.
        /// </summary>
        public async Task<ResponseType> DeleteAttachment(Guid Id, Guid ActivityId)
        {
            var response = new ResponseType();

            try
            {
                var authUserId = this._jwt.ExtractUserId();

                var attachment = await this._context.Attachments
                    .Where(a => a.Id == Id && a.ActivityId == ActivityId)
                    .FirstOrDefaultAsync();
                if (attachment == null)
                {
                    return new ResponseType()
                    {
                        StatusCode = 404,
                        Message = "No attachment found"
                    };
                }

                await this._storageService.DeleteAsync(attachment.FilePath);

                this._context.Attachments.Remove(attachment);
                await this._context.SaveChangesAsync();

                // Unlike add and update, this log entry is plain text and does not name the
                // deleted file.
                await this._activityLogsRepo.CreateActivityLog(authUserId, ActivityId, "Deleted an attachment.");

                return new ResponseType()
                {
                    StatusCode = 200,
                    Message = "Attachmend deleted successfully"
                };
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }


    }
}
