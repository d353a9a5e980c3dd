/*
 * Per-user average response and resolution times, both already rendered as strings.
 */
namespace obnora.DTO
{
    public class ResolutionResponseResult
    {
        public Guid UserId { get; set; }
        public string UserName { get; set; }
        public string AverageResponseTime { get; set; }
        public string AverageResolutionTime { get; set; }
    }
}
