/*
 * Request to keep a ticket closed under a pipeline, with an optional reason.
 */
namespace obnora.DTO
{
    public class KeepInClosedRequest
    {
        public Guid PipelineId { get; set; }
        public Guid TicketId { get; set; }
        public string? Reason { get; set; }
    }
}
