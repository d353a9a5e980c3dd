/*
 * Pages an EF Core query in two round trips, a count and then a Skip/Take fetch, and returns the
 * rows with page metadata.
 */
using Microsoft.EntityFrameworkCore;

namespace obnora.Utils.Extensions
{
    public static class IQueryableExtensions
    {
        public static async Task<PaginatedResult<T>> ToPageAsync<T>(this IQueryable<T> source, int pageSize = 0, int currentPage = 1)
        {
            var totalCount = await source.CountAsync();
            // A pageSize of 0 puts all rows on one page. Math.Max keeps it at least 1, so an empty
            // source gives 0 pages and currentPage 1 instead of dividing by zero.
            if (pageSize == 0)
            {
                pageSize = Math.Max(totalCount, 1);
            }
            var totalPages = (int)Math.Ceiling(totalCount / (double)pageSize);

            // An out-of-range page is clamped to the last one. For example, 45 rows at pageSize 10
            // give 5 pages, so page 7 becomes 5: it skips 40 rows and returns 5, with HasNext
            // false.
            if (currentPage > totalPages)
            {
                currentPage = totalPages > 0 ? totalPages : 1;
            }
            List<T> data = await source.Skip((currentPage - 1) * pageSize).Take(pageSize).ToListAsync();

            var pagination = new PaginationDetails
            {
                CurrentPage = currentPage,
                TotalPages = totalPages,
                TotalCount = totalCount,
                HasNext = currentPage < totalPages,
                HasPrevious = currentPage > 1
            };

            return new PaginatedResult<T>
            {
                Data = data,
                Count = totalCount,
                Pagination = pagination,
            };

        }

    }

    public class PaginatedResult<T>
    {
        public List<T> Data { get; set; }
        public int Count { get; set; }
        public PaginationDetails Pagination { get; set; }
    }

    public class PaginationDetails
    {
        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }
        public int TotalCount { get; set; }
        public bool HasNext { get; set; }
        public bool HasPrevious { get; set; }
    }
}
