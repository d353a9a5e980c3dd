/*
 * Declares product operations: paged listing, lookup, create, update and delete, name and status
 * changes, display fields, logs, attachments, related deals and tickets, and search. Create and
 * update return dynamic; all others return ResponseType.
 */
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.ProductDto;

using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.ProductsRepo
{
    public interface IProductRepo
    {
        Task<ResponseType> GetProducts(PaginationFilter paginationFilter, string name,  string order, string sortBy);
        Task<ResponseType> GetProduct(Guid productId);
        Task<dynamic> CreateProduct(ProductCreateRequestDto productCreateRequestDto);
        Task<dynamic> UpdateProduct(Guid productId, ProductUpdateRequestDto productUpdateRequestDto);
        Task<ResponseType> DeleteProduct(Guid productId);
        Task<ResponseType> UpdateProductDisplayFields(List<UpdateDisplayFields> dto);
        Task<ResponseType> GetProductLogs(Guid productId);
        /// <summary>
        /// search is nullable here and in the ticket listing, while the attachment listing takes a
        /// non-nullable search string and an enum sort.
        /// </summary>
        Task<ResponseType> GetDealsById(Guid productId, PaginationFilter paginationFilter, string? search, int? sortBy);
        Task<ResponseType> AddAttachment(AddProductAttachment dto);
        Task<ResponseType> GetAttachments(Guid productId, PaginationFilter paginationFilter, string search, AttachmentSortBy? sortBy);
        Task<ResponseType> UpdateProductName(Guid productId, string productName);
        Task<ResponseType> UpdateProductStatus(Guid productId, ProductStatus status);
        Task<ResponseType> GetTicketsForEachProduct(Guid productId, PaginationFilter paginationFilter, string? search);
        Task<ResponseType> GetTcketsForPipeline(Guid pipelineId, Guid? boardId);
        /// <summary>
        /// ticketId is nullable, so the call accepts a null ticket id.
        /// </summary>
        Task<ResponseType> AttachTicketToProduct(Guid productId, Guid? ticketId);
        Task<ResponseType> SearchProduct(string query);
    }
}
