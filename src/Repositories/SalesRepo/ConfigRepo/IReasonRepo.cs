/*
 * Manages reasons and remarks; reasons are listed and offered as a dropdown per ReasonType, while
 * reason and remark updates take only the new text and the id rather than a DTO.
 */
using obnora.DTO.Sales.ConfigDto;
using obnora.DTO.Pagination;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.ConfigRepo;

public interface IReasonRepo
{
    Task<ResponseType> AddReason(AddReasonDto winReasonDto);
    Task<ResponseType> AddRemark(AddRemarkDto dto);
    Task<ResponseType> GetReasons(PaginationFilter paginationFilter, ReasonType reasonType, string search, int? sortBy);
    Task<ResponseType> UpdateReason(string reason, Guid Id);
    Task<ResponseType> UpdateRemark(string remark, Guid Id);
    Task<ResponseType> DeleteReason(Guid id);
    Task<ResponseType> DeleteRemark(Guid remarkId);
    Task<ResponseType> GetReasonsDDL(ReasonType reasonType);
}
