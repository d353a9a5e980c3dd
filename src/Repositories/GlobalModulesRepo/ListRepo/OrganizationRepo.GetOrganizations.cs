/*
 * Returns one page of organizations for the calling user, as a ResponseType. Which organizations
 * the user may see depends on their parent id and their visibility level for "Organizations". The
 * full list comes from GetAllOrganizations or GetAllOrganizationsForTeamsorSelf, then is narrowed
 * by name, sorted, filtered and counted before the page is cut. The display-field layout stored
 * for the parent id is returned alongside the page.
 */
using AutoMapper;
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.DTO.Pagination;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.GlobalModulesRepo.ListRepo;

public partial class OrganizationRepo : IOrganizationRepo
{
    public async Task<ResponseType> GetOrganizations(PaginationFilter? paginationFilter, string? name,
        string? order, string? sortBy, OrganizationEnums.OrganizationFilterBy? filterBy)
    {
        ResponseType response = new();
        try
        {
            // paginationFilter is read without a null check, so a null filter throws here and the
            // catch below turns it into a 500 response.
            PaginationFilter validPaginationFilter = new PaginationFilter(paginationFilter.PageNumber,
                paginationFilter.PageSize);
            var userId = _jwt.ExtractUserId();
            // Guid.Parse throws a FormatException when the extracted id is not a GUID, which also
            // ends in a 500 response.
            Guid UserId = Guid.Parse(userId.ToString());
            ExtractParentId ep = new ExtractParentId(_context);
            var parentId = await ep.GetParentIdAsync(UserId);
            GetVisibilityLevel gv = new GetVisibilityLevel(_context);
            var userVisibility = await gv.GetVisibilityAsync(UserId, "Organizations");
            ;

            var allOrganizations = new List<ViewOrganizationListDto>();
            // A user whose parent id is their own id, or who has visibility All, gets every
            // organization under the parent. Everyone else gets the list that matches their team
            // or self visibility level.
            if (parentId == UserId || userVisibility == RoleEnums.VisibilityLevel.All)
            {
                allOrganizations = await GetAllOrganizations(parentId);
            }
            else
            {
                allOrganizations = await GetAllOrganizationsForTeamsorSelf(UserId, userVisibility);
            }

            ;
            if (!string.IsNullOrEmpty(name))
            {
                // The name match is a case-insensitive substring test, so "acme" keeps "ACME Corp"
                // and "Acme Ltd".
                allOrganizations = allOrganizations
                    .Where(o => o.OrganizationName.Contains(name, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            ;
            //for the Sorting
            if (!string.IsNullOrEmpty(order) && !string.Equals(order, "none", StringComparison.OrdinalIgnoreCase))
            {
                switch (sortBy.ToLower())
                {
                    case "organizationname":
                        allOrganizations = order.ToLower() == "asc"
                            ? allOrganizations.OrderBy(o => o.OrganizationName).ToList()
                            : allOrganizations.OrderByDescending(o => o.OrganizationName).ToList();
                        break;
                    case "email":
                        allOrganizations = order.ToLower() == "asc"
                            ? allOrganizations.OrderBy(o => o.Email).ToList()
                            : allOrganizations.OrderByDescending(o => o.Email).ToList();
                        break;
                    case "phonenumber":
                        allOrganizations = order.ToLower() == "asc"
                            ? allOrganizations.OrderBy(o => o.PhoneNumber).ToList()
                            : allOrganizations.OrderByDescending(o => o.PhoneNumber).ToList();
                        break;
                    case "website":
                        allOrganizations = order.ToLower() == "asc"
                            ? allOrganizations.OrderBy(o => o.Website).ToList()
                            : allOrganizations.OrderByDescending(o => o.Website).ToList();
                        break;
                    case "createdat":
                        allOrganizations = order.ToLower() == "asc"
                            ? allOrganizations.OrderBy(o => o.CreatedAt).ToList()
                            : allOrganizations.OrderByDescending(o => o.CreatedAt).ToList();
                        break;
                    case "createdbyname":
                        allOrganizations = order.ToLower() == "asc"
                            ? allOrganizations.OrderBy(o => o.CreatedByName).ToList()
                            : allOrganizations.OrderByDescending(o => o.CreatedByName).ToList();
                        break;
                    default:
                        break;
                }
                ;
            }

            // The optional filter runs after name matching and sorting, and before counting, so
            // the totals reflect it.
            if (filterBy.HasValue)
            {
                allOrganizations = await ApplyFiltersOnOrganizations(filterBy, allOrganizations);
            }

            // The count is taken from the whole filtered list, before paging, so the page metadata
            // describes the full result.
            var totalRecords = allOrganizations.Count;
            ;
            // Page numbers start at 1. For example, page 3 with size 10 skips 20 rows and takes up
            // to 10.
            var paginatedResults = allOrganizations.Skip((validPaginationFilter.PageNumber - 1) *
                                                         validPaginationFilter.PageSize).Take(
                validPaginationFilter.PageSize);
            // Display fields are keyed by the parent id, so all users under the same parent share
            // one column layout. "Created Date" is renamed "Created At" in the output.
            var displayFields = await
                _context.OrganizationDisplayFields
                    .Where(x => x.UserId == parentId)
                    .Select(x => new
                    {
                        x.IsCustomField,
                        x.Id,
                        Name = x.Name == "Created Date" ? "Created At" : x.Name,
                        x.IsDisplayed,
                        x.Index
                    })
                    .ToListAsync();
            // Only an empty filtered list gives 404. A page number past the end with records
            // present still returns 200 with an empty organizations page.
            if (totalRecords == 0)
            {
                response.StatusCode = 404;
                response.Message = "No organizations found!";
                return response;
            }

            {
                // With page 2, size 10 and 25 records, hasNextPage is true because 20 < 25, and
                // totalPages is ceil(25 / 10) = 3.
                response = new ResponseType()
                {
                    StatusCode = 200,
                    Message = "Data found.",
                    Data = new
                    {
                        hasNextPage = validPaginationFilter.PageNumber * validPaginationFilter.PageSize < totalRecords,
                        hasPreviousPage = validPaginationFilter.PageNumber > 1,
                        currentPage = validPaginationFilter.PageNumber,
                        pageSize = validPaginationFilter.PageSize,
                        totalRecords,
                        totalPages = (int)Math.Ceiling(totalRecords / Convert.ToDouble(validPaginationFilter.PageSize)),
                        displayFields = displayFields.OrderBy(x => x.Index),
                        organizations = paginatedResults
                    }
                };
                return response;
            }
        }

        catch (Exception ex)
        {
            response.StatusCode = 500;
            // The inner exception's message is preferred when there is one, so the client sees the
            // underlying cause.
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }
}
