/*
 * Builds one page of the signed-in user's contact list as a ResponseType. It resolves the user's
 * parent account and contacts visibility level, and loads either every contact under the parent or
 * a team or self subset. That set is then searched, sorted, optionally filtered and paged, all in
 * memory. The parent's display-field settings are returned beside the page so the caller can lay
 * out columns. Exceptions from any step become a 500 response instead of propagating.
 */
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Pagination;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq.Expressions;

namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{
    public partial class ContactRepo: IContactRepo
    {
        /// <summary>
        /// Returns 200 with paging data when at least one contact survives filtering, 404 when none
        /// do, and 500 with an exception message on failure.
        /// </summary>
        public async Task<ResponseType> GetContacts(PaginationFilter paginationFilter, string? Name, string order, string sortBy, Utils.Enums.ContactEnums.ContactsFilterBy? filterBy)
        {
            var response = new ResponseType();
            try
            {
                // Only the page number and page size are carried into this fresh filter, and all
                // paging math below reads from it.
                var validFilter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);
                var userId = _jwt.ExtractUserId();
                var user = await _context.Users.FindAsync(userId);
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(userId);
                var visibilityLevel = await new GetVisibilityLevel(_context).GetVisibilityAsync(userId, "Contacts");
                var allContacts = new List<ViewContactListDto>();
                // The parent account itself, or any user whose contacts visibility is All, sees
                // every contact under the parent; everyone else gets the set chosen by their own
                // visibility level.
                if (parentId == userId || visibilityLevel == Utils.Enums.RoleEnums.VisibilityLevel.All)
                {
                    allContacts = await GetAllContacts(parentId);
                }
                else
                {
                    allContacts = await GetAllContactsForTeamsorSelf(userId, visibilityLevel);
                }

                if (!string.IsNullOrEmpty(Name))
                {
                    // The search runs over the already loaded list, so string.Contains here is
                    // ordinal and case-sensitive. A contact matches if any of the six fields
                    // contains the term.
                    allContacts = allContacts.Where(c => c.firstName.Contains(Name) || c.lastName.Contains(Name) || c.email.Contains(Name) || c.phone.Contains(Name) || c.Organization.Name.Contains(Name) || c.Owner.Name.Contains(Name)).ToList();
                }

                // An empty order or "none" keeps the loaded order. Any order other than "asc"
                // (case-insensitive) sorts descending.
                if (!string.IsNullOrEmpty(order) && !string.Equals(order, "none", StringComparison.OrdinalIgnoreCase))
                {
                    // Unrecognised sortBy values fall to the default case and leave the list in
                    // its current order.
                    switch (sortBy.ToLower())
                    {
                        case "firstname":
                            allContacts = order.ToLower() == "asc" ? allContacts.OrderBy(c => c.firstName).ToList() : allContacts.OrderByDescending(c => c.firstName).ToList();
                            break;
                        case "email":
                            allContacts = order.ToLower() == "asc" ? allContacts.OrderBy(c => c.email).ToList() : allContacts.OrderByDescending(c => c.email).ToList();
                            break;
                        case "phone":
                            allContacts = order.ToLower() == "asc" ? allContacts.OrderBy(c => c.phone).ToList() : allContacts.OrderByDescending(c => c.phone).ToList();
                            break;
                        case "organizationname":
                            allContacts = order.ToLower() == "asc" ? allContacts.OrderBy(c => c.Organization.Name).ToList() : allContacts.OrderByDescending(c => c.Organization.Name).ToList();
                            break;
                        case "isactive":
                            allContacts = order.ToLower() == "asc" ? allContacts.OrderBy(c => c.isActive).ToList() : allContacts.OrderByDescending(c => c.isActive).ToList();
                            break;
                        default:
                            break;
                    }
                }

                if (filterBy.HasValue)
                {
                    // This filter runs after sorting, so it receives the already ordered list.
                    allContacts = await ApplyFilterOnContacts(filterBy.Value, allContacts);
                }

                // The total is counted after search and filtering but before paging, and it drives
                // hasNext, pages and the 404 branch.
                var totalRecords = allContacts.Count;

                // Example: page 2 with size 10 and 25 records skips 10 and takes 10. hasNext is 20
                // < 25, which is true, and pages is ceil(2.5) = 3.
                var result = allContacts.Skip((validFilter.PageNumber - 1) * validFilter.PageSize).Take(validFilter.PageSize);

                // Display-field settings are read for the parent account, not the caller, and a
                // stored name of "Created Date" is reported as "Created At".
                var containsCustomField = await _context.ContactDisplayFields.Where(x => x.UserId == parentId).Select(x => new { x.IsCustomField, x.Id, Name = x.Name == "Created Date" ? "Created At" : x.Name, x.IsDisplayed, x.Index }).ToListAsync();

                // A page number past the end still yields 200 with empty records, as long as the
                // filtered total is non-zero.
                if (totalRecords > 0)
                    response = new ResponseType
                    {
                        StatusCode = 200,
                        Message = "Data found.",
                        Data = new
                        {
                            hasNext = (validFilter.PageNumber * validFilter.PageSize) < totalRecords,
                            hasPrevious = validFilter.PageNumber > 1,
                            pageNumber = validFilter.PageNumber,
                            count = validFilter.PageSize,
                            recordsFiltered = totalRecords,
                            pages = (int)Math.Ceiling((double)totalRecords / validFilter.PageSize),
                            containsCustomField,
                            records = result
                        }
                    }; 
                else
                {
                    response.StatusCode = 404;
                    response.Message = "No contacts found!";
                }
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // The first inner exception's message is used when there is one, otherwise the
                // exception's own.
                response.Message = ex.InnerException?.Message ?? ex.Message;
            }

            return response;
        }
    }
}
