/*
 * Requests an email analytics report over a required date range and a required filter list, with
 * an optional list of account ids.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Analytics.ModuleAnalytics.Email{
    public class GenerateEmailAnalyticReportDto{
        public List<Guid>? AccountIds { get; set; }

        [Required]
        public string[] FiltersBy { get; set; }

        [Required]
        public DateTime StartDate { get; set; }

        [Required]
        public DateTime EndDate { get; set; }
    }
}
