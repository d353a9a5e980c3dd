/*
 * Declares asynchronous update, delete and download operations for attachments addressed by Guid.
 */
using obnora.DTO.Global;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.GlobalModulesRepo.Attachments
{
    public interface IAttachmentRepo
    {
        Task<ResponseType> UpdateAttachmentAsync(Guid id, AttachmentUpdateDto dto);
        /// <summary>
        /// Besides the attachment id, deletion takes an actionId and a type string.
        /// </summary>
        Task<ResponseType> DeleteAttachmentAsync(Guid id, Guid actionId, string type);
        Task<ResponseType> DownloadAttachment(Guid Id);
    }
}
