/*
 * Paging input with fallback defaults, and paging output that tells where a page sits in the whole
 * result.
 */
namespace obnora.DTO.Pagination
{
    public class PaginationFilter
    {
        public int PageNumber { get; set; }
        public int PageSize { get; set; }

        public PaginationFilter()
        {
            PageNumber = 1;
            PageSize = 10;
        }

        /// <summary>
        /// Out-of-range input is replaced: page 0 becomes 1 and size -5 becomes 10, while large
        /// values pass unchanged.
        /// </summary>
        public PaginationFilter(int pageNumber, int pageSize)
        {
            PageNumber = pageNumber < 1 ? 1 : pageNumber;
            PageSize = pageSize < 1 ? 10 : pageSize;
        }
    }

    public class PaginationData
    {
        /// <summary>
        /// Plain setters only; nothing here derives HasNext or HasPrevious from CurrentPage and
        /// TotalPages.
        /// </summary>
        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }
        public int TotalCount { get; set; }
        public bool HasNext { get; set; }
        public bool HasPrevious { get; set; }
    }
}
