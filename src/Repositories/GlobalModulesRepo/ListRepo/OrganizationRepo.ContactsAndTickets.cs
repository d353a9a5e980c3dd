/*
 * Reads an organization's contacts, saves display-field settings and links a deal record
 * ("ticket") to an organization. Contacts and tickets are scoped by the id that ExtractParentId
 * resolves from the JWT user id, so rows owned by another parent id are not found. GetContacts
 * loads everything, projects it to DTOs, then searches, sorts and pages in memory.
 * UpdateOrganizationDisplayFields applies a batch of visibility and index changes in one save.
 */
using obnora.Configurations;
using obnora.DTO;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.DTO.Pagination;
using obnora.Models;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using System.Data;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{
    public partial class OrganizationRepo : IOrganizationRepo
    {
        /// <summary>
        /// Lists an organization's contacts with their teams, users, organization summary and
        /// custom fields. Returns 404 when none exist, 200 with an empty list when the search
        /// matches none, and paged data otherwise.
        /// </summary>
        public async Task<ResponseType> GetContacts(Guid organizationId, PaginationFilter paginationFilter, string search, int? sortBy)
        {
            ResponseType response = new();
            try
            {
                PaginationFilter filter = new(paginationFilter.PageNumber, paginationFilter.PageSize);
                List<Contact> data = new List<Contact>();
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());

                // Both UserId and OrganizationId must match. All matching contacts and their
                // related rows load before any search or paging.
                data = await _context.Contacts.AsNoTracking()
                                              .Include(c => c.ContactTeams)
                                              .AsNoTracking()
                                              .Include(c => c.ContactUsers)
                                              .AsNoTracking()
                                              .Include(c => c.Organization)
                                              .AsNoTracking()
                                              .Include(x => x.ContactCustomFields)
                                              .ThenInclude(ocf => ocf.CustomFieldContact)
                                              .AsNoTracking()
                                              .Where(c => c.UserId == parentId && c.OrganizationId == organizationId)
                                              .OrderBy(c => c.FirstName)
                                              .ToListAsync();

                // Fills FormattedCreatedAt and FormattedUpdatedAt from the JWT timezone and
                // formats, and the projection below reads them.
                data.ConvertDatesToLocalTime(_timezoneHelper, _jwt.ExtractTimezone(), _jwt.ExtractDateFormat(), _jwt.ExtractTimeFormat());

                // Projection to ViewContactListDto (including organization and teamIds)
                var DB = data.Select(c => new ViewContactListDto
                {
                    Id = c.Id,
                    firstName = c.FirstName,
                    lastName = c.LastName,
                    email = c.Email,
                    phone = c.Phone,
                    title = c.Title,
                    isActive = c.IsActive,
                    createdAt = c.CreatedAt,
                    updatedAt = c.UpdatedAt,
                    Organization = c.Organization == null ? null : new OrganizationMiniDto
                    {
                        Id = c.Organization.Id,
                        Name = c.Organization.Name
                    },
                    teamIds = c.ContactTeams != null ? c.ContactTeams.Select(x => x.TeamId).ToList() : null,
                    userIds = c.ContactUsers != null ? c.ContactUsers.Select(x => x.UserId).ToList() : null,
                    FormatedCreatedAt = c.FormattedCreatedAt,
                    FormatedUpdatedAt = c.FormattedUpdatedAt,
                    CustomFields = c.ContactCustomFields.Select(ccf => new CustomFieldOrganizationDto
                    {
                        fieldId = ccf.CustomFieldContact.Id,
                        id = ccf.Id,
                        FieldName = ccf.CustomFieldContact.FieldName,
                        FieldValue = ccf.FieldValue,
                        CustomFieldType = ccf.CustomFieldContact.CustomFieldType.HasValue ? ccf.CustomFieldContact.CustomFieldType.ToString() : "",
                        SubType = ccf.CustomFieldContact.SubType.HasValue ? ccf.CustomFieldContact.SubType.ToString() : "",
                        IsEncrypted = ccf.CustomFieldContact.IsEncrypted,
                        PhoneCharacterLength = ccf.CustomFieldContact.PhoneCharacterLength,
                        FieldMultiValue = ccf.CustomFieldContact.FieldMultiValue,
                        DefaultValue = ccf.CustomFieldContact.DefaultValue,
                        IsRequired = ccf.CustomFieldContact.IsRequired
                    }).ToList()
                }).ToList();

                // Checked before search, so 404 means the organization has no contacts for this
                // parent id at all.
                if (!DB.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Contacts not found.";
                    return response;
                }

                // Apply search after mapping
                if (!string.IsNullOrEmpty(search))
                {
                    // Matches a case-insensitive substring of the first or last name, and a
                    // contact with a null last name is tested on first name only.
                    DB = DB.Where(a => a.firstName.Contains(search, StringComparison.OrdinalIgnoreCase) || (a.lastName != null && a.lastName.Contains(search, StringComparison.OrdinalIgnoreCase))).ToList();
                }

                // Only sortBy 2 gives descending first-name order. Null or any other value gives
                // ascending order.
                if (sortBy == 2)
                {
                    DB = DB.OrderByDescending(x => x.firstName).ToList();
                }
                else
                {
                    DB = DB.OrderBy(x => x.firstName).ToList();

                }
                
                // Reached when the search removed every contact, and returns 200 with the empty
                // list.
                if(DB == null || DB.Any() == false)
                {
                    response.StatusCode = 200;
                    response.Message = "No Contacts found against this filter,";
                    response.Data = DB;
                    return response;
                }
                // PageNumber 3 with PageSize 5 skips 10 contacts and returns items 11–15.
                var pagedData = DB.Skip((filter.PageNumber - 1) * filter.PageSize).Take(filter.PageSize);
                var totalRecords = DB.Count;

                // With 12 contacts and PageSize 5, TotalPages is ceil(2.4) = 3, and on page 3
                // HasNextPage is 15 < 12 = false.
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Contacts fetched successfully.",
                    Data = new
                    {
                        HasNextPage = filter.PageNumber * filter.PageSize < totalRecords,
                        HasPreviousPage = filter.PageNumber > 1,
                        Page = filter.PageNumber,
                        RowsPerPage = filter.PageSize,
                        TotalRecords = totalRecords,
                        TotalPages = (int)Math.Ceiling(totalRecords / (double)filter.PageSize),
                        Data = pagedData
                    }
                };
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Copies IsDisplayed and Index from each DTO onto the stored OrganizationDisplayFields row
        /// with the same id, in one SaveChanges. Ids with no stored row are ignored, and the result
        /// is always 200 unless an exception escapes.
        /// </summary>
        public async Task<ResponseType> UpdateOrganizationDisplayFields(List<UpdateDisplayFields> dto)
        {
            // Get all IDs from the DTO
            var ids = dto.Select(x => x.FieldId).ToList();

            // Fetch all matching records from the database
            var dbFields = await _context.OrganizationDisplayFields
                                         .Where(x => ids.Contains(x.Id))
                                         .ToListAsync();

            // ToDictionary throws if two DTOs share a FieldId. With no try/catch here, that
            // exception and any save error leave the method. An empty list or unmatched ids skip
            // saving but still return 200.
            if (dbFields.Any())
            {
                // Create a dictionary for fast lookup by FieldId
                var dtoLookup = dto.ToDictionary(x => x.FieldId);

                foreach (var field in dbFields)
                {
                    if (dtoLookup.TryGetValue(field.Id, out var updatedField))
                    {
                        // Only these two properties change, and other columns keep their stored
                        // values.
                        field.IsDisplayed = updatedField.IsDisplayed;
                        field.Index = updatedField.Index;

                        _context.OrganizationDisplayFields.Update(field);
                    }
                }

                await _context.SaveChangesAsync();
            }

            return new ResponseType
            {
                StatusCode = 200,
                Message = "Fields updated successfully."
            };
        }

        /// <summary>
        /// Sets OrganizationId on a deal record, called a ticket here, after checking that both the
        /// ticket and the organization belong to the caller's parent id. Returns 404 for either
        /// missing record.
        /// </summary>
        public async Task<ResponseType> AttachTicketToOrganization(Guid organizationId, Guid? ticketId)
        {
            try
            {
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());
                // Check if the ticket exists
                var ticket = await _context.Deals.FirstOrDefaultAsync(x => x.Id == ticketId && x.UserId == parentId);
                // A null ticketId never equals a stored Id, so it also ends here with 404.
                if (ticket == null)
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "Ticket not found.",
                        Data = null
                    };
                }

                // Check if the organization exists
                var organization = await _context.Organizations
                    .FirstOrDefaultAsync(org => org.Id == organizationId && org.UserId == parentId);

                // An organization owned by another parent id is treated the same as a missing one.
                if (organization == null)
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "Organization not found.",
                        Data = null
                    };
                }

                // Update the ticket's OrganizationId
                ticket.OrganizationId = organizationId;
                // UpdatedAt is set in UTC; local conversion happens only when data is read.
                ticket.UpdatedAt = DateTime.UtcNow;

                _context.Deals.Update(ticket);
                await _context.SaveChangesAsync();

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Ticket attached successfully."
                };
            }
            catch (Exception ex)
            {
                // Any exception becomes a 500 without rethrowing, and nothing has been saved if
                // SaveChangesAsync did not finish.
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.Message ?? ex.InnerException.Message
                };
            }
        }
    }
}
