/*
 * Wraps one page of results with its position. The constructor sets only the data, page number and
 * page size, so TotalPages, TotalCount, HasPrevious and HasNext stay zero or false until the
 * caller fills them.
 */
namespace obnora.Utils.Wrappers
{
    public class PagedResponse<T>
    {
        public T Data { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public int TotalPages { get; set; }
        public int TotalCount { get; set; }
        public bool HasPrevious { get; set; }
        public bool HasNext { get; set; }

        public PagedResponse(T data, int pageNumber, int pageSize)
        {
            Data = data;
            PageNumber = pageNumber;
            PageSize = pageSize;
        }
    }
}
