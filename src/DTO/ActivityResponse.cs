/*
 * Carries activity query results back to callers. ActivityDisplayTypeResponse pairs an untyped
 * grid payload with a paged table result. ActivityGridResponse is one row, with its amount and
 * closing date already held as strings. ActivityTableResponse adds page counters and the filter
 * that produced the page.
 */
namespace obnora.DTO
{
    public class ActivityDisplayTypeResponse
    {
        public object ResponseGrid { get; set; }
        public ActivityTableResponse ResponseTable { get; set; }

    }


    public class ActivityGridResponse
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Amount { get; set; }
        public string ClosingDate { get; set; }
        public string ActivityDescription { get; set; }
        public object AssignedTo { get; set; }
        public object Status { get; set; }
    }
    public class ActivityTableResponse
    {

        public bool HasNext { get; set; }
        public bool HasPrevious { get; set; }
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
        public int TotalCount { get; set; }
        public int TotalPages { get; set; }
        /// <summary>
        /// Data is untyped, so the reader must know which row type was stored here.
        /// </summary>
        public object Data { get; set; }
        public obnora.DTO.Pagination.PaginationFilter? Pagination { get; set; }
    }
}
