/*
 * Declares create, update, delete, paged listing and dropdown retrieval for deal types; add and
 * update share one DTO.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.DealType;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public interface IDealTypeRepo
    {
        Task<ResponseType> Add(AddOrUpdateDealTypeDto dto);
        Task<ResponseType> Update(Guid Id, AddOrUpdateDealTypeDto dto);
        Task<ResponseType> Delete(Guid Id);
        /// <summary>
        /// Order and sortBy arrive as strings, unlike the int? sortBy of the note and product
        /// listings.
        /// </summary>
        Task<ResponseType> GetAll(PaginationFilter paginationFilter, string search, string order, string sortBy);
        Task<ResponseType> GetDDL();
    }
}
