/*
 * Carries filters for an email analytics count: an optional start and end date, an
 * AnalyticsFilterBy value and an optional account id.
 */
using System.ComponentModel.DataAnnotations;
using obnora.Repositories;
using obnora.Utils.Enums.Analytics;

namespace obnora.DTO.Analytics.ModuleAnalytics.Email{
    public class CounterEmailAnalyticDto{

        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public AnalyticsFilterBy FilterBy { get; set; }
        public Guid? AccountId { get; set; }

    }
}
