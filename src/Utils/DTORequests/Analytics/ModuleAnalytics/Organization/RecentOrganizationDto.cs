/*
 * Pairs an organization's name with a CreatedBy string.
 */
namespace obnora.DTO.Analytics.ModuleAnalytics.Organization{
    public class RecentOrganizationDto{
        public string Name {get;set;}
        public string CreatedBy {get;set;}
    }
}
