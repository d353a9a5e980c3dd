/*
 * Declares a paged, searchable activity listing for one deal.
 */
using obnora.DTO.Pagination;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.PipelinesRepo;

public interface IDealActivityRepo
{
    Task<ResponseType> GetActivities(Guid dealId, PaginationFilter paginationFilter, string search);
}
