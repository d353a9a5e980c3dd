/*
 * Pairs a deal stage name with the number of deals in it.
 */
namespace obnora.DTO.Analytics.Module.Deal{
    public class DealStagesDto{
        public string StageName {get;set;}
        public int DealsCount {get;set;}
    }
}
