/*
 * Handles attachments for one activity: add and update share AddActivityAttachmentDto, listing is
 * paged with search and an optional AttachmentSortBy, and deletion needs both the attachment and
 * activity ids.
 */
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.ActivityDto;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo;

public interface IActivityAttachmentsRepo
{
    Task<ResponseType> AddAttachment(AddActivityAttachmentDto dto);
    Task<ResponseType> UpdateAttachment(Guid Id, AddActivityAttachmentDto dto);
    Task<ResponseType> GetAttachments(Guid activityId, PaginationFilter paginationFilter, string search, AttachmentSortBy? sortBy);
    Task<ResponseType> DownloadAttachment(Guid Id);
    Task<ResponseType> DeleteAttachment(Guid Id, Guid ActivityId);
}
