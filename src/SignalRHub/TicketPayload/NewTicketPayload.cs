/*
 * Plain data holder for a newly created ticket, with its pipeline and an optional current user id.
 */
namespace obnora.SignalRHub.TicketPayload
{
    public class NewTicketPayload
    {
        public Guid Id { get; set; }
        public string? Title { get; set; }
        public string? Priority { get; set; }
        public string? Description { get; set; }
        public Guid PipelineId { get; set; }
        public string? PipelineTitle { get; set; }
        public Guid? CurrentUserId { get; set; }
        
    }
}
