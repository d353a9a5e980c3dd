using obnora.Utils.Enums;

namespace obnora.DTO
{
    // paging and search for the survey lists; answered back with the page's Data and TotalCount
    public class SearchPage
    {
        public int PageNumber { get; set; } = 1;
        public int PageSize { get; set; } = 10;
        public string? Search { get; set; }
        public ContactSearchByCol? SearchBy { get; set; }
        public int TotalCount { get; set; }
        public object? Data { get; set; }
    }
}
