/*
 * Pairs an optional contact name with a count of deals.
 */
namespace obnora.DTO.Analytics.ModuleAnalytics.Contact{
    public class ContactAnalysisDto{
        public string? Name { get; set; }
        public int Deals { get; set; }
    }
}
