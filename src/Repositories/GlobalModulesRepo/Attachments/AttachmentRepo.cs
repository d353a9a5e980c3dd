/*
 * Manages attachment records in the database and their files in cloud storage: replacing an
 * attachment's file and metadata, removing it, and fetching a value for downloading it. Update and
 * delete take the caller's user id from the JWT, change the attachment row, save it, and then add
 * a log entry to the contact, organization or product log chosen by the caller's type. Every
 * method catches exceptions and reports failures through ResponseType status codes rather than
 * throwing.
 */
using AutoMapper;
using obnora.Configurations;
using obnora.DTO.Global;
using obnora.Models;
using obnora.Services.Global;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;

namespace obnora.Repositories.GlobalModulesRepo.Attachments
{
    public class AttachmentRepo : IAttachmentRepo
    {
        private readonly DatabaseContext _context;
        /// <summary>
        /// Supplies the id of the calling user, which is used as the attachment owner on update and
        /// as the author of each log entry.
        /// </summary>
        private readonly IJwtToken _jwt;
        /// <summary>
        /// Read only for the FilePaths:DealAttachments setting, which is the folder prefix for
        /// newly uploaded files.
        /// </summary>
        private readonly IConfiguration _configuration;
        private readonly IGoogleCloudStorageService _storageService;

        public AttachmentRepo(DatabaseContext context, IJwtToken jwt, IConfiguration configuration, IGoogleCloudStorageService storageService)
        {
            _context = context;
            _jwt = jwt;
            _configuration = configuration;
            _storageService = storageService;
        }

        /// <summary>
        /// Returns 404 if the id matches no attachment. A failed upload returns 409 with the record
        /// unchanged. Otherwise it returns 200 after saving the record and, when the type matches,
        /// one log entry.
        /// </summary>
        public async Task<ResponseType> UpdateAttachmentAsync(Guid id, AttachmentUpdateDto dto)
        {
            ResponseType response = new ResponseType();
            try
            {
                Guid authUserId = _jwt.ExtractUserId();
                User? authUser = await _context.Users.FindAsync(authUserId);
                Attachment? attachment = await _context.Attachments.FindAsync(id);

                if (attachment == null)
                {
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Message = "No such attachment found against the provided id";
                    return response;
                }

                // A new upload happens only when the form file's Name differs from the stored
                // FileName. Otherwise the stored FilePath is kept and only the metadata below is
                // rewritten.
                if (dto.File.Name != attachment.FileName)
                {
                    // The GUID prefix keeps two uploads with the same name from colliding, and
                    // GetFileName drops any directory part. For example, setting "deals" and file
                    // "x/report.pdf" give "deals/<guid>_report.pdf".
                    var filePath = $"{_configuration["FilePaths:DealAttachments"]}/{Guid.NewGuid()}_{Path.GetFileName(dto.File.FileName)}";
                    dynamic statusUpload = await _storageService.UploadAsync(dto.File, filePath);
                    // The upload result is dynamic, so a missing StatusCode member is only found
                    // at runtime and lands in the catch as a 500.
                    if (statusUpload.StatusCode != 200)
                    {
                        response.StatusCode = StatusCodes.Status409Conflict;
                        response.Message = "Unable to upload file, please try again later.";
                        return response;
                    }
                    // The old file is deleted only after the new upload succeeds, so a failed
                    // upload leaves the existing file in place.
                    await _storageService.DeleteAsync(attachment.FilePath);
                    attachment.FilePath = filePath;
                }

                attachment.Description = dto.Description;
                attachment.FileName = dto.File.FileName;
                attachment.FileSize = dto.File.Length;
                // Lower-casing the extension makes "Report.PDF" store as ".pdf".
                attachment.Extension = Path.GetExtension(dto.File.FileName).ToLower();
                // Ownership moves to whoever made this update.
                attachment.UserId = authUserId;
                _context.Attachments.Update(attachment);
                // The attachment is saved before the log entry, so a failure while logging still
                // leaves the updated attachment saved.
                await _context.SaveChangesAsync();

                string logText = $"has updated an attachment.";

                // A type matching none of the three cases writes no log entry, and the method
                // still returns 200.
                switch (dto.Type)
                {
                    case NoteActionType.Contact:
                        ContactLog contactLog = new ContactLog
                        {
                            UserId = authUserId,
                            ContactId = dto.ActionId,
                            Text = logText
                        };
                        _context.ContactLogs.Add(contactLog);
                        await _context.SaveChangesAsync();
                        break;

                    case NoteActionType.Organization:
                        OrganizationLog organizationLog = new OrganizationLog
                        {
                            UserId = authUserId,
                            OrganizationId = dto.ActionId,
                            Text = logText
                        };
                        _context.OrganizationsLogs.Add(organizationLog);
                        await _context.SaveChangesAsync();
                        break;

                    case NoteActionType.Product:
                        ProductLog productLog = new ProductLog
                        {
                            UserId = authUserId,
                            ProductId = dto.ActionId,
                            Text = logText
                        };
                        _context.ProductLogs.Add(productLog);
                        await _context.SaveChangesAsync();
                        break;
                }

                response.StatusCode = StatusCodes.Status200OK;
                response.Message = "Attachment updated successfully!";
                return response;
            }
            catch (Exception e)
            {
                // The exception text goes straight into the response message.
                response.StatusCode = StatusCodes.Status500InternalServerError;
                response.Message = e.Message;
                return response;
            }
        }

        /// <summary>
        /// Unlike update, the log target is chosen by a string. Matching is exact and
        /// case-sensitive, so "Contact" matches no case and writes no log.
        /// </summary>
        public async Task<ResponseType> DeleteAttachmentAsync(Guid id, Guid actionId, string type)
        {
            ResponseType response = new ResponseType();
            try
            {
                Guid authUserId = _jwt.ExtractUserId();
                User? authUser = await _context.Users.FindAsync(authUserId);
                Attachment? attachment = await _context.Attachments.FindAsync(id);

                if (attachment == null)
                {
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Message = "No such attachment found against the provided id";
                    return response;
                }

                // The stored file is deleted before the row is removed. If SaveChanges then
                // throws, the row remains but points to a file that has already been deleted from
                // storage.
                await _storageService.DeleteAsync(attachment.FilePath);
                _context.Attachments.Remove(attachment);
                await _context.SaveChangesAsync();

                // If no user is found for the token id, the name interpolates as empty and the
                // text starts with a space.
                string logText = $"{authUser?.Name} has removed an attachment.";

                switch (type)
                {
                    case "contact":
                        ContactLog contactLog = new ContactLog
                        {
                            UserId = authUserId,
                            ContactId = actionId,
                            Text = logText
                        };
                        _context.ContactLogs.Add(contactLog);
                        await _context.SaveChangesAsync();
                        break;

                    case "organization":
                        OrganizationLog organizationLog = new OrganizationLog
                        {
                            UserId = authUserId,
                            OrganizationId = actionId,
                            Text = logText
                        };
                        _context.OrganizationsLogs.Add(organizationLog);
                        await _context.SaveChangesAsync();
                        break;

                    case "product":
                        ProductLog productLog = new ProductLog
                        {
                            UserId = authUserId,
                            ProductId = actionId,
                            Text = logText
                        };
                        _context.ProductLogs.Add(productLog);
                        await _context.SaveChangesAsync();
                        break;
                }

                response.StatusCode = StatusCodes.Status200OK;
                response.Message = "Attachment removed successfully!";
                return response;
            }
            catch (Exception e)
            {
                response.StatusCode = StatusCodes.Status500InternalServerError;
                response.Message = e.Message;
                return response;
            }
        }

        /// <summary>
        /// Looks up the attachment and returns 404 when it is missing. Otherwise it puts the
        /// storage service's result for its FilePath into Data.
        /// </summary>
        public async Task<ResponseType> DownloadAttachment(Guid Id)
        {
            try
            {
                var attachment = await _context.Attachments.FindAsync(Id);
                if (attachment == null)
                {
                    return new ResponseType {
                        StatusCode = StatusCodes.Status404NotFound,
                        Message = "Attachment not found"
                    };
                }

                // The second argument is passed through to GetAsync unchanged.
                var url = await _storageService.GetAsync(attachment.FilePath, 30);

                return new ResponseType {
                    StatusCode = StatusCodes.Status200OK,
                    Message = "Attachment downloaded successfully",
                    Data = url
                };
            }
            catch (Exception e)
            {
                // Unlike the other methods, this one prefixes the exception text with a fixed
                // phrase.
                return new ResponseType {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Message = $"Error while retrieving file: {e.Message}"
                };
            }
        }
    }
}
