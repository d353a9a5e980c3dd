/*
 * Combines deal totals for all, won and lost deals, plus revenue as a number, with activity
 * totals, including deals that have no activities.
 */
namespace obnora.DTO.Analytics.Module.Deal{
    public class DealsActivitesCountDto{
        public int TotalDeals { get; set; }
        public int WonDeals { get; set; }
        public int LostDeals { get; set; }
        public double Revenue { get; set; }
        public int TotalActivities { get; set; }
        public int DealsWithoutActivities { get; set; }
        public int OverdueActivities { get; set; }
        public int CompletedActivities { get; set; }
    }
}
