/*
 * Groups named deals under a name, with a deal count stored apart from the list.
 */
namespace obnora.DTO.Analytics.ModuleAnalytics.Deal{
    public class UserDealDetailsDto
    {
        public string Name {get;set;}
        public List<DealDto> Deals {get;set;} = [];
        public int DealsCount {get;set;}
    }
    public class DealDto
    {
        public string Name {get;set;}
    }
}
