/*
 * Declares adding and updating a deal reason; both calls take the same AddDealReasonDto and return
 * ResponseType.
 */
using obnora.DTO.Sales.PipelineDto.DealReasonDto;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public interface IDealReasonRepo
    {
        Task<ResponseType> AddDealReason(AddDealReasonDto dto);
        Task<ResponseType> UpdateDealReason(AddDealReasonDto dto);
    }
}
