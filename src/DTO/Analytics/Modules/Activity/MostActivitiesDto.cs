/*
 * Pairs a username with that user's total activity count.
 */
namespace obnora.DTO.Analytics.Module.Activity{
    public class MostActivitiesByUsersDto{
        public string Username { get; set; }
        public int TotalActivities { get; set; }
    }
}
