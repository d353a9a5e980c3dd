/*
 * Lists the deals to attach to, with an int message id and an email account id.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Sales.PipelineDto.DealEmail
{
    public class AttachToDealDto
    {
        public List<Guid> DealIds { get; set; }
        public int UniqueMessageId { get; set; }
        public Guid EmailAccountId { get; set; }
    }
}
