/*
 * Report request covering a date range, chosen accounts and filters, with a flag once it has been
 * generated.
 */
namespace obnora.Models;

public class RequestedReport : BaseModel
{
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public List<Guid>? SelectedAccounts { get; set; }
    public string[]? SelectedFilters { get; set; }
    public bool IsReportGenerated { get; set; }
}
