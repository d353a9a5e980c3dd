/*
 * Pairs an organization's name with a count of its deals.
 */
namespace obnora.DTO.Analytics.ModuleAnalytics.Organization
{
    public class OrganizationAnalysisDto
    {
        public string Name { get; set; }
        public int NoOfDeals { get; set; }
    }
}
