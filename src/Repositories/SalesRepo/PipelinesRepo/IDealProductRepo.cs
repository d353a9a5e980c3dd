/*
 * Declares deal-product operations: searching products for a pipeline, attaching or creating
 * products in a deal, updating and removing them, and paging a deal's products. Every method
 * returns ResponseType asynchronously.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.ProductDto;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public interface IDealProductRepo
    {
        Task<ResponseType> GetProductsList(Guid pipelineId, string searchQuery);
        Task<ResponseType> AddProductInDeal(AddProductInDealDto dto);
        Task<ResponseType> CreateDealProduct(CreateProductInDealDto dto);
        Task<ResponseType> UpdateDealProduct(Guid Id, UpdateProductInDealDto dto);
        Task<ResponseType> DeleteProduct(Guid productId);
        Task<ResponseType> GetProducts(Guid dealId, PaginationFilter paginationFilter, string search, int? sortBy);
    }
}
