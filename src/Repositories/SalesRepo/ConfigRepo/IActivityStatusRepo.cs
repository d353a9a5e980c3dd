/*
 * Configures activity statuses: add and update share ActivityStastusDto, listing is paged with
 * search plus order and sortBy strings, and a dropdown list is separate from the paged one.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.ConfigDto.ActivityCrudDto;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.ConfigRepo;

public interface IActivityStatusRepo
{
    Task<ResponseType> AddActivityStatus(ActivityStastusDto activityStastusDto);
    Task<ResponseType> GetActivityStatus(PaginationFilter filter, string search, string order, string sortBy);
    Task<ResponseType> UpdateActivityStatus(Guid Id, ActivityStastusDto activityStastusDto);
    Task<ResponseType> DeleteActivityStatus(Guid id);
    Task<ResponseType> GetActivityStatusDDL();

}
