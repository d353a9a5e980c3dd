using Microsoft.EntityFrameworkCore;
using obnora.DTO;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.DTO.Pagination;
using obnora.Models;
using obnora.Utils.Enums.ContactEnums;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{
    // The members of IContactRepo that no copy of ContactRepo holds, written after their OrganizationRepo twins
    // (ddl, by id, deals, activities, update) and the list helpers that ContactRepo.GetContacts.cs calls.
    public partial class ContactRepo
    {
        /// <summary>
        /// Dropdown source: every contact owned by the caller's parent account, as id, "First
        /// Last", email and organization id, ordered by first name.
        /// </summary>
        public async Task<ResponseType> GetContactsDropDownlist()
        {
            var response = new ResponseType();
            try
            {
                // Contacts are owned by the id GetParentIdAsync returns for the caller, so every
                // query in this file filters on that id rather than on the caller's own id.
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());
                response.Data = await _context.Contacts.AsNoTracking().Where(c => c.UserId == parentId)
                    .OrderBy(c => c.FirstName)
                    .Select(c => new { c.Id, Name = c.FirstName + " " + c.LastName, c.Email, c.OrganizationId })
                    .ToListAsync();
                response.StatusCode = 200;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        public async Task<ResponseType> GetContactById(Guid contactId)
        {
            var response = new ResponseType();
            try
            {
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());
                // Matching on both owner and id means another account's contact returns the same
                // 404 as a missing one.
                var contacts = await ContactsQuery().Where(c => c.UserId == parentId && c.Id == contactId).ToListAsync();
                if (contacts.Count == 0)
                {
                    response.StatusCode = 404;
                    response.Message = "Contact not found.";
                    return response;
                }
                // ToListDtos takes a list, so the single match goes through it and First picks it
                // out. The count check above keeps First from throwing.
                response.Data = ToListDtos(contacts).First();
                response.StatusCode = 200;
                response.Message = "Contact details retrieved successfully!";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Returns deals where the contact is the primary contact or is linked through
        /// ContactDeals. A single Where over Deals returns each deal once, even when both
        /// conditions hold.
        /// </summary>
        public async Task<ResponseType> GetDealById(Guid contactId, PaginationFilter paginationFilter, string? search, int? sortBy)
        {
            var response = new ResponseType();
            try
            {
                var filter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);
                var userTimezone = _jwt.ExtractTimezone();
                var userDateFormat = _jwt.ExtractDateFormat();
                var userCurrency = _jwt.ExtractCurrency();
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());
                // The deal query below filters on the contact id alone. This owner check is what
                // limits results to the caller's account.
                if (!await _context.Contacts.AnyAsync(c => c.Id == contactId && c.UserId == parentId))
                {
                    response.StatusCode = 404;
                    response.Message = "Contact not found.";
                    return response;
                }
                var deals = await _context.Deals.AsNoTracking()
                    .Include(x => x.Board).ThenInclude(x => x.Pipeline)
                    .Include(x => x.User)
                    .Where(x => x.ContactId == contactId || x.ContactDeals!.Any(cd => cd.ContactId == contactId))
                    .OrderBy(x => x.Name)
                    .ToListAsync();
                // The DTO copies the entity's dates and Formatted* values, so this conversion runs
                // before the projection.
                deals.ConvertDatesToLocalTime(_timezoneHelper, userTimezone, userDateFormat, _jwt.ExtractTimeFormat());

                // Amount is prefixed with the first character of the currency string, for example
                // "$ 1200". A deal without an amount shows an empty string.
                var viewDeals = deals.Select(x => new ViewDealsInContactDto
                {
                    Id = x.Id,
                    PipelineId = x.Board.PipelineId,
                    PipelineName = x.Board.Pipeline?.Name,
                    Name = x.Name,
                    ClosingDate = x.ClosingDate.HasValue ? _timezoneHelper.ConvertToLocalTime(x.ClosingDate.Value, userTimezone).ToString(userDateFormat) : null,
                    Amount = x.Amount.HasValue ? $"{userCurrency[0]} {x.Amount}" : "",
                    CreatedAt = x.CreatedAt,
                    UpdatedAt = x.UpdatedAt,
                    FormattedCreatedAt = x.FormattedCreatedAt,
                    FormattedUpdatedAt = x.FormattedUpdatedAt,
                    UserName = x.User?.Name
                }).Where(d => string.IsNullOrEmpty(search) || d.Name!.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
                // Only 2 reverses the order. Any other sortBy keeps the ascending name order from
                // the query, applied after the search.
                if (sortBy == 2) viewDeals = viewDeals.OrderByDescending(x => x.Name).ToList();
                // Paged returns 404 when the search leaves no rows, unlike GetAttachments.
                return Paged(viewDeals, filter, "Tickets");
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Activities are reached only through a deal that belongs to the contact, so activities
        /// without a deal are never returned.
        /// </summary>
        public async Task<ResponseType> GetActivitiesById(Guid contactId, PaginationFilter paginationFilter, string? search, int? sortBy)
        {
            var response = new ResponseType();
            try
            {
                var filter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);
                var userTimezone = _jwt.ExtractTimezone();
                var userDateFormat = _jwt.ExtractDateFormat();
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());
                if (!await _context.Contacts.AnyAsync(c => c.Id == contactId && c.UserId == parentId))
                {
                    response.StatusCode = 404;
                    response.Message = "Contact not found.";
                    return response;
                }
                var activities = await _context.Activities.AsNoTracking()
                    .Include(x => x.User)
                    .Include(x => x.ActivityStatus)
                    .Include(x => x.ActivityUsers)!.ThenInclude(x => x.User)
                    .Where(x => x.Deal != null && (x.Deal.ContactId == contactId || x.Deal.ContactDeals!.Any(cd => cd.ContactId == contactId)))
                    .OrderBy(x => x.Name)
                    .ToListAsync();
                activities.ConvertDatesToLocalTime(_timezoneHelper, userTimezone, userDateFormat, _jwt.ExtractTimeFormat());

                // ClosingDate is the activity's Date, converted to the user's zone and date
                // format. A missing status shows as "Without Status".
                var viewActivities = activities.Select(a => new ViewActivitiesInContactDto
                {
                    Id = a.Id,
                    UserName = a.User?.Name,
                    Name = a.Name,
                    ClosingDate = _timezoneHelper.ConvertToLocalTime(a.Date, userTimezone).ToString(userDateFormat),
                    Status = a.ActivityStatus?.Name ?? "Without Status",
                    Users = a.ActivityUsers?.Select(au => new ViewUserInActivitiesContactDto { Id = au.UserId, Name = au.User?.Name }).ToList(),
                    CreatedAt = a.CreatedAt,
                    UpdatedAt = a.UpdatedAt,
                    FormattedCreatedAt = a.FormattedCreatedAt,
                    FormattedUpdatedAt = a.FormattedUpdatedAt,
                    DealId = a.DealId
                }).Where(a => string.IsNullOrEmpty(search) || (a.Name ?? "").Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
                if (sortBy == 2) viewActivities = viewActivities.OrderByDescending(x => x.Name).ToList();
                return Paged(viewActivities, filter, "Activities");
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Overwrites the contact's fields, upserts its custom fields and replaces its team and
        /// user links, all in one transaction.
        /// </summary>
        public async Task<object> UpdateContact(UpdateContactDto contactDto, Guid Id)
        {
            var response = new ResponseType();
            // Checked before the transaction opens. One list empty and the other filled passes;
            // only two non-empty lists are refused.
            if (contactDto.teamIds != null && contactDto.teamIds.Any() && contactDto.userIds != null && contactDto.userIds.Any())
            {
                response.StatusCode = 409;
                response.Message = "You cannot specify both users and teams at the same time. Please select either users or teams, but not both.";
                return response;
            }
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                var authUserId = _jwt.ExtractUserId();
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(authUserId);
                // Loaded with tracking and with teams and users included, so the edits are saved
                // and RemoveRange below can delete the existing links.
                var contact = await _context.Contacts.Include(c => c.ContactTeams).Include(c => c.ContactUsers)
                    .FirstOrDefaultAsync(c => c.Id == Id && c.UserId == parentId);
                if (contact == null)
                {
                    response.StatusCode = 404;
                    response.Message = "Contact not found.";
                    return response;
                }
                // Email is unique per account, compared case-insensitively and excluding this
                // contact, so saving the contact's own email does not conflict. The stored value
                // is lowercased to match.
                if (!string.IsNullOrEmpty(contactDto.email) && await _context.Contacts.AnyAsync(x => x.Id != Id && x.UserId == parentId && x.Email!.ToLower() == contactDto.email.ToLower()))
                {
                    response.StatusCode = 409;
                    response.Message = "Contact already exist with the same email.";
                    return response;
                }
                // Phone numbers are compared exactly, so "+1 555" and "+1555" count as different
                // numbers.
                if (!string.IsNullOrEmpty(contactDto.phone) && await _context.Contacts.AnyAsync(x => x.Id != Id && x.UserId == parentId && x.Phone == contactDto.phone))
                {
                    response.StatusCode = 409;
                    response.Message = "Contact already exist with the same phone number.";
                    return response;
                }

                contact.OrganizationId = contactDto.organizationId;
                contact.FirstName = contactDto.firstName;
                contact.LastName = contactDto.lastName;
                contact.Email = contactDto.email?.ToLower();
                contact.Phone = contactDto.phone;
                // CountryCode is the only field kept when the dto leaves it null. All other
                // fields, the organization included, take the dto value even when it is null.
                contact.CountryCode = contactDto.countryCode ?? contact.CountryCode;
                contact.Title = contactDto.title;
                contact.UpdatedAt = DateTime.UtcNow;

                // Upserts custom fields by field id, with one query per field. Fields missing from
                // the dto keep their stored values.
                foreach (var customField in contactDto.CustomFields ?? new())
                {
                    var value = await _context.ContactCustomFields.FirstOrDefaultAsync(x => x.ContactId == Id && x.CustomFieldContactId == customField.key);
                    if (value != null) value.FieldValue = customField.value;
                    else _context.ContactCustomFields.Add(new ContactCustomField { ContactId = Id, CustomFieldContactId = customField.key, FieldValue = customField.value });
                }

                // Links are replaced wholesale: a null or empty teamIds or userIds clears every
                // link of that kind.
                _context.ContactTeams.RemoveRange(contact.ContactTeams!);
                _context.ContactUsers.RemoveRange(contact.ContactUsers!);
                foreach (var teamId in contactDto.teamIds ?? new List<Guid>())
                    _context.ContactTeams.Add(new ContactTeam { ContactId = Id, TeamId = teamId });
                foreach (var userId in contactDto.userIds ?? new List<Guid>())
                    _context.ContactUsers.Add(new ContactUser { ContactId = Id, UserId = userId });
                await _context.SaveChangesAsync();

                // Written after SaveChanges but before the commit, so the log is committed
                // together with the update.
                await CreatContactLog(authUserId, Id, $"<div><div>Contact updated</div><div style='font-weight: 600;'>{System.Net.WebUtility.HtmlEncode(contact.FirstName)} {System.Net.WebUtility.HtmlEncode(contact.LastName)}</div></div>");
                await transaction.CommitAsync();
                // The audit entry is written only after the commit has succeeded.
                await _auditLogRepo.CreateAuditLog(authUserId, "Update", "Contact", $"Updated contact: {contact.FirstName} {contact.LastName}", null, "Contact", Id);

                response.StatusCode = 200;
                response.Message = "Contact updated successfully.";
                return response;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        // The account's contacts (an admin, or a role that sees all).
        private async Task<List<ViewContactListDto>> GetAllContacts(Guid parentId) =>
            ToListDtos(await ContactsQuery().Where(c => c.UserId == parentId).OrderBy(c => c.FirstName).ToListAsync());

        // The contacts a sub-user's visibility level shows: its teams' (Team) or its own (Self).
        private async Task<List<ViewContactListDto>> GetAllContactsForTeamsorSelf(Guid authUserId, RoleEnums.VisibilityLevel visibility)
        {
            var teamIds = visibility == RoleEnums.VisibilityLevel.Team
                ? await _context.UserTeams.Where(x => x.UserId == authUserId).Select(x => x.TeamId).ToListAsync()
                : new List<Guid>();
            // With an empty teamIds the team condition matches nothing. Self then sees only
            // contacts assigned to the user or created by the user.
            return ToListDtos(await ContactsQuery()
                .Where(c => c.ContactTeams!.Any(ct => teamIds.Contains(ct.TeamId)) || c.ContactUsers!.Any(cu => cu.UserId == authUserId) || c.CreatedById == authUserId)
                .OrderBy(c => c.FirstName).ToListAsync());
        }

        /// <summary>
        /// Filters in memory by calendar date. "Recently" means created or modified today, compared
        /// against the server's DateTime.Today.
        /// </summary>
        private async Task<List<ViewContactListDto>> ApplyFilterOnContacts(ContactsFilterBy filter, List<ViewContactListDto> contacts)
        {
            var today = DateTime.Today;
            // Monday-based week: (DayOfWeek + 6) % 7 maps Monday to 0 and Sunday to 6. On a
            // Wednesday it gives 2, so the week starts two days back.
            var startOfThisWeek = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            return filter switch
            {
                ContactsFilterBy.NewLastWeek => contacts.Where(x => x.createdAt.Date >= startOfThisWeek.AddDays(-7) && x.createdAt.Date < startOfThisWeek).ToList(),
                ContactsFilterBy.NewThisWeek => contacts.Where(x => x.createdAt.Date >= startOfThisWeek).ToList(),
                ContactsFilterBy.RecentlyCreatedContacts => contacts.Where(x => x.createdAt.Date >= today).ToList(),
                ContactsFilterBy.RecentlyModifiedContacts => contacts.Where(x => x.updatedAt.Date >= today).ToList(),
                _ => contacts
            };
        }

        /// <summary>
        /// AsSplitQuery sends one SQL query per collection include. This avoids the row
        /// multiplication of joining teams, users and custom fields in one query.
        /// </summary>
        private IQueryable<Contact> ContactsQuery() => _context.Contacts.AsNoTracking()
            .Include(c => c.Organization)
            .Include(c => c.CreatedBy)
            .Include(c => c.ContactTeams)
            .Include(c => c.ContactUsers)
            .Include(c => c.ContactCustomFields)!.ThenInclude(ccf => ccf.CustomFieldContact)
            .AsSplitQuery();

        /// <summary>
        /// Converts the entities' dates in place before mapping. A missing organization or creator
        /// maps to Guid.Empty with an empty name.
        /// </summary>
        private List<ViewContactListDto> ToListDtos(List<Contact> contacts)
        {
            contacts.ConvertDatesToLocalTime(_timezoneHelper, _jwt.ExtractTimezone(), _jwt.ExtractDateFormat(), _jwt.ExtractTimeFormat());
            return contacts.Select(c => new ViewContactListDto
            {
                Id = c.Id,
                firstName = c.FirstName ?? "",
                lastName = c.LastName ?? "",
                email = c.Email ?? "",
                phone = c.Phone ?? "",
                title = c.Title,
                isActive = c.IsActive,
                createdAt = c.CreatedAt,
                updatedAt = c.UpdatedAt,
                FormatedCreatedAt = c.FormattedCreatedAt,
                FormatedUpdatedAt = c.FormattedUpdatedAt,
                Organization = new OrganizationMiniDto { Id = c.Organization?.Id ?? Guid.Empty, Name = c.Organization?.Name ?? "" },
                Owner = new OrganizationMiniDto { Id = c.CreatedBy?.Id ?? Guid.Empty, Name = c.CreatedBy?.Name ?? "" },
                teamIds = c.ContactTeams?.Select(x => x.TeamId).ToList(),
                userIds = c.ContactUsers?.Select(x => x.UserId).ToList(),
                CustomFields = c.ContactCustomFields?.Select(ccf => new CustomFieldOrganizationDto
                {
                    fieldId = ccf.CustomFieldContact?.Id,
                    id = ccf.Id,
                    FieldName = ccf.CustomFieldContact?.FieldName ?? "",
                    FieldValue = ccf.FieldValue,
                    IsRequired = ccf.CustomFieldContact?.IsRequired ?? false
                }).ToList()
            }).ToList();
        }

        /// <summary>
        /// Shared pager with 1-based pages that returns 404 on an empty list. Example: 25 items
        /// with size 10 give TotalPages 3, and page 3 has HasNextPage false.
        /// </summary>
        private static ResponseType Paged<T>(List<T> items, PaginationFilter filter, string what)
        {
            if (items.Count == 0) return new ResponseType { StatusCode = 404, Message = $"{what} not found." };
            return new ResponseType
            {
                StatusCode = 200,
                Message = $"{what} fetched successfully.",
                Data = new
                {
                    HasNextPage = filter.PageNumber * filter.PageSize < items.Count,
                    HasPreviousPage = filter.PageNumber > 1,
                    PageNumber = filter.PageNumber,
                    PageSize = filter.PageSize,
                    TotalRecords = items.Count,
                    TotalPages = (int)Math.Ceiling(items.Count / (double)filter.PageSize),
                    Data = items.Skip((filter.PageNumber - 1) * filter.PageSize).Take(filter.PageSize)
                }
            };
        }
    }
}
