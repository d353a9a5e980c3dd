/*
 * Lists the activities of one deal, paged by a PaginationFilter and narrowed by a search string.
 */
using obnora.DTO.Pagination;
using obnora.Utils.ResponseTypes;

namespace obnora.Services.Sales.Pipelines;

public interface IActivityService
{
    Task<ResponseType> GetActivities(Guid dealId, PaginationFilter paginationFilter, string search);
}
