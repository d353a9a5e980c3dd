/*
 * Wraps one page of already-fetched data in a PagedResponse with totals and paging flags. HasNext
 * comes from the caller rather than being derived here.
 */
using obnora.DTO.Pagination;
using obnora.Utils.Wrappers;

namespace obnora.Utils.Helper
{
    public class PaginationHelper
    {
        public static PagedResponse<List<T>> CreatePagedReponse<T>(List<T> pagedData, PaginationFilter validFilter, int totalRecords, bool hasNext)
        {
            var response = new PagedResponse<List<T>>(pagedData, validFilter.PageNumber, validFilter.PageSize);
            // Pages round up: 45 records at PageSize 10 give 4.5, so 5 pages. A PageSize of 0
            // yields infinity or NaN, which Convert.ToInt32 rejects with an OverflowException.
            var totalPages = ((double)totalRecords / validFilter.PageSize);
            int roundedTotalPages = Convert.ToInt32(Math.Ceiling(totalPages));
            response.PageSize = validFilter.PageSize;
            response.TotalCount = totalRecords;
            response.TotalPages = roundedTotalPages;
            response.HasPrevious = validFilter.PageNumber > 1;
            response.HasNext = hasNext;
            return response;

        }
    }
}
