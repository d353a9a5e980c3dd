/*
 * Declares tag management: paged listing with search, order and sortBy, an unpaged GetAllTag, add,
 * and an update whose UpdateTagDto is passed without a separate id.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.ConfigDto.TagDto;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.ConfigRepo;

public interface ITagRepo
{
    Task<ResponseType> GetTags(PaginationFilter filter, string search, string order, string sortBy);
    Task<ResponseType> DeleteTag(Guid id);
    Task<ResponseType> AddTag(TagDto tagDto);
    Task<ResponseType> UpdateTag(UpdateTagDto updateTagDto);
    Task<ResponseType> GetAllTag();

}
