/*
 * Builds one page of the organization list the current user may see. The user's visibility level
 * for the Organization module and their user and organization ids pick the permitted rows from the
 * organization service. Those rows are sorted, optionally text-filtered, paged and mapped into a
 * successful ResponseType.
 */
using obnora.Data;
using obnora.DTO.Pagination;
using obnora.DTO.Global.ListDto;
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using obnora.Utils.PaginationUtils;
using obnora.Controllers.GlobalModules.Services;
using Microsoft.AspNetCore.SignalR;
using obnora.Utils.Enums;

namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{
    public partial class OrganizationRepo:IOrganizationRepo
    {
        public async Task<ResponseType> GetAllOrganizationsList(PaginationFilter paginationFilter, string? name,string? order, string? sortBy, Utils.Enums.OrganizationEnums.OrganizationFilterBy? filterBy)
{

    // The visibility level, user id and organization id together decide which rows the service
    // returns.
    var visibilityLevel = await _navBarService
        .GetCurrentUserMenuVisibility(EnumModules.Organization);

    var userId = await _authService.GetCurrentUserId();
    var organizationId = await _authService.GetCurrentOrganizationId();

    IEnumerable<ViewOrganizationListDto> query = await _organizationService
        .VisibilityPermisionFilterForOrganizationList(
            visibilityLevel, userId, organizationId
        );

    // CreatedAt sorts newest first except for Oldest, and CreatedByName breaks ties. A null
    // filterBy takes the default branch.
    switch (filterBy)
    {
        case Utils.Enums.OrganizationEnums.OrganizationFilterBy.RecentlyCreated:
            query = query.OrderByDescending(o => o.CreatedAt)
                         .ThenBy(o => o.CreatedByName);
            break;

        case Utils.Enums.OrganizationEnums.OrganizationFilterBy.RecentlyuUpdated:
            query = query.OrderByDescending(o => o.CreatedAt)
                         .ThenBy(o => o.CreatedByName);
            break;

        case Utils.Enums.OrganizationEnums.OrganizationFilterBy.Oldest:
            query = query.OrderBy(o => o.CreatedAt)
                         .ThenBy(o => o.CreatedByName);
            break;

        default:
            query = query.OrderByDescending(o => o.CreatedAt)
                         .ThenBy(o => o.CreatedByName);
            break;
    }

    // The search is case-insensitive and matches part of the name, phone or website; for example
    // "ab" matches "Abc Ltd". Null fields are skipped, and null or empty text keeps every row.
    if (!string.IsNullOrEmpty(name))
    {
        query = query.Where(o =>
            (o.OrganizationName != null && o.OrganizationName.ToLower().Contains(name.ToLower())) ||
            (o.PhoneNumber != null && o.PhoneNumber.ToLower().Contains(name.ToLower())) ||
            (o.Website != null && o.Website.ToLower().Contains(name.ToLower()))
        );
    }

    // A missing order or sortBy falls back to "CreatedAt" and "desc".
    var pagedResult = await PaginationUtility<
        Data.Global.OrgDb.OrganizationDb,
        ViewOrganizationListDto
    >.GetPagedResultAsync(
        query,
        paginationFilter,
        order ?? "CreatedAt",
        sortBy ?? "desc"
    );

    var result = MapOrganizationDtoListToJsonResult(pagedResult.Items);

    // pageSize and currentPage are copied from the request filter.
    return new ResponseType
    {
        Data = new
        {
            totalCount = pagedResult.TotalCount,
            totalPages = pagedResult.TotalPages,
            pageSize = paginationFilter.PageSize,
            currentPage = paginationFilter.PageNumber,
            data = result,
        },
        Message = "Data retrieved successfully",
        Success = true
    };
}

    }
}
