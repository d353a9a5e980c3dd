/*
 * Declares a repository contract with one async method that returns won-deal data for a filter,
 * plus a simple name and integer value pair.
 */
using obnora.DTO.Analytics.UserAnalytics;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using System.Threading.Tasks;

namespace obnora.Repositories.Analytics.UserAnalytics
{
    public interface IUserAnalyticsRepo
    {
        public Task<ResponseType> GetWonDeals(UserAnalyticsFilter dto);
    }
    public class AnalyticsLabel
    {
        public string Name { get; set; }
        public int Value { get; set; }
    }
}
