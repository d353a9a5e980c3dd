/*
 * Deal creation returns only the new deal's Id; DeleteDealResponseType has no members.
 */
namespace obnora.DTO.Sales.PipelineDto.DealDto.Response
{
    public class CreateDealResponseDto
    {
        public Guid Id { get; set; }
    }
    public class DeleteDealResponseType
    {
    }
}
