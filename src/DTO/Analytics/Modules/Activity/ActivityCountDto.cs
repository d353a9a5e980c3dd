/*
 * Holds four activity totals: all activities, those with no linked deal, overdue ones and
 * completed ones.
 */
namespace obnora.DTO.Analytics.Module.Activity{
    public class ActivityCountDto{
        public int TotalActivities { get; set; }
        public int ActivitiesWithoutDeals { get; set; }
        public int OverdueActivities { get; set; }
        public int CompletedActivities { get; set; }
    }
}
