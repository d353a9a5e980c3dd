/*
 * Handles deal attachments; add and update take separate DTO types, update carries no id argument,
 * and deletion needs both the attachment and deal ids.
 */
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.DealNoteDto;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.PipelinesRepo;

public interface IDealAttachmentRepo
{
    Task<ResponseType> AddAttachment(AddDealAttachmentDto dto);
    Task<ResponseType> UpdateAttachment(UpdateDealAttachment dto);
    Task<ResponseType> DeleteAttachment(Guid Id, Guid DealId);
    Task<ResponseType> GetAttachments(Guid dealId, PaginationFilter paginationFilter, string search, AttachmentSortBy? sortBy);
    Task<ResponseType> DownloadAttachment(Guid Id);
}
