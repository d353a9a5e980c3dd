/*
 * Configures activity types: add and update take different DTO types, update also takes the id,
 * listing is paged with search, order and sortBy strings, and a dropdown list is offered.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.ConfigDto.ActivityCrudDto;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.ConfigRepo;

public interface IActivityTypeRepo
{
    Task<ResponseType> AddActivityType(ActivityTypeAddDto addActivityTypeDto);
    Task<ResponseType> GetActivityType(
        PaginationFilter filter,
        string search,
        string order,
        string sortBy
    );
    Task<ResponseType> UpdateActivityType(Guid Id, ActivityTypeUpdateDto updateActivityTypeDto);
    Task<ResponseType> DeleteActivityType(Guid id);
    Task<ResponseType> GetActivityTypeDDL();
}
