/*
 * Loads the organizations whose UserId matches a given id, along with their contacts, creator,
 * users, teams and custom fields, and maps them to list DTOs; it then narrows such a list with a
 * date-based filter. GetAllOrganizations reads the database without tracking and with split
 * queries. It then adjusts the dates using the timezone and formats taken from the JWT, replaces
 * each stored logo value with the storage service's result, and maps the entities.
 * ApplyFiltersOnOrganizations works only in memory on that mapped list, comparing CreatedAt or
 * UpdatedAt dates with the server's current date.
 */
using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.DTO;
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.Utils.Enums;
using obnora.Utils.Enums.OrganizationEnums;
using obnora.Utils.TokenClaims;
using System.Collections.Generic;
using obnora.Services.Global;
using obnora.Utils.Enums.CustomFields;
using Google.Cloud.Storage.V1;
using obnora.Utils.Helper.TimezoneHelpers;

namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{
  public partial class OrganizationRepo : IOrganizationRepo
  {
    /// <summary>
    /// Retrieves a list of organizations based on the specified parent ID.
    /// </summary>
    /// <param name="parentId">The ID of the parent organization.</param>
    /// <returns>A list of <see cref="ViewOrganizationListDto"/> representing the organizations.</returns>

    private async Task<List<ViewOrganizationListDto>> GetAllOrganizations(Guid parentId)
    {
      //fetching all the organizations tagged with the current user
      var orgList = await _context.Organizations.AsNoTracking()
                                                .Include(x => x.Contacts)
                                                .Include(x => x.CreatedBy)
                                                .Include(o => o.OrganizationUsers)
                                                .Include(x => x.OrganizationTeams)
                                                .Include(o => o.OrganizationCustomFields)
                                                .ThenInclude(ocf => ocf.CustomFieldOrganization)
                                                .Where(o => o.UserId == parentId)
                                                .AsNoTracking()
                                                .OrderBy(c => c.Name)
                                                .AsSplitQuery()
                                                .ToListAsync();

      // Runs before the mapping below, so whatever this conversion changes on the entities, such
      // as the formatted dates, is what the DTOs copy.
      orgList.ConvertDatesToLocalTime(_timezoneHelper, _jwt.ExtractTimezone(), _jwt.ExtractDateFormat(),
            _jwt.ExtractTimeFormat());

      foreach (var item in orgList)
      {
        // Only organizations with a logo call the storage service, and the calls are awaited one
        // after another, so the time grows with the number of logos.
        if (item.Logo != null) item.Logo = await _storageService.GetAsync(item.Logo, 30);
      }

      //converting the organization entity object to viewOrganizationdto object
      var res = orgList.Select(o => new ViewOrganizationListDto
      {
        Id = o.Id,
        UserId = o.UserId,
        CreatedById = o.CreatedById,
        CreatedByName = o.CreatedBy.Name,
        OrganizationName = o.Name,
        Email = o.Email,
        PhoneNumber = o.PhoneNumber,
        CountryCode = o.CountryCode,
        Website = o.Website,
        Description = o.Description,
        Industry = o.Industry,
        NumberOfEmployees = o.NumberOfEmployees,
        Contacts = o.Contacts.Select(x => x.FirstName).ToList(),
        UpdatedAt = o.UpdatedAt,
        CreatedAt = o.CreatedAt,
        FormatedCreatedAt = o.FormattedCreatedAt,
        FormatedUpdatedAt = o.FormattedUpdatedAt,
        Address = o.Address,
        City = o.City,
        State = o.State,
        Country = o.Country,
        ZipCode = o.ZipCode,
        ExpectedUsers = o.ExpectedUsers,
        Logo = o.Logo,
        teamIds = o.OrganizationTeams != null
                                       ? o.OrganizationTeams.Select(x => x.TeamId).ToList()
                                       : null,
        userIds = o.OrganizationUsers != null ? o.OrganizationUsers.Select(x => x.UserId).ToList() :
                                                    null,
        CustomFields = o.OrganizationCustomFields.Select(ocf => new CustomFieldOrganizationDto
        {
          fieldId = ocf.CustomFieldOrganization.Id,
          id = ocf.Id,
          FieldName = ocf.CustomFieldOrganization.FieldName,
          FieldValue = ocf.FieldValue,
          CustomFieldType = ocf.CustomFieldOrganization.CustomFieldType?.ToString() ?? "",
          SubType = ocf.CustomFieldOrganization.SubType?.ToString() ?? "",
          IsEncrypted = ocf.CustomFieldOrganization.IsEncrypted,
          PhoneCharacterLength = ocf.CustomFieldOrganization.PhoneCharacterLength,
          FieldMultiValue = ocf.CustomFieldOrganization.FieldMultiValue,
          DefaultValue = ocf.CustomFieldOrganization.DefaultValue,
          IsRequired = ocf.CustomFieldOrganization.IsRequired,
        }).ToList()
      }).ToList();
      // The list keeps the order by Name from the query. teamIds and userIds are null when their
      // collection is null, and a missing custom field type or subtype becomes an empty string.
      return res;
    }
    /// <summary>
    /// Applies filters to the list of view organization list items based on the specified filter criteria.
    /// </summary>
    /// <param name="filter">The organization filter to apply.</param>
    /// <param name="organizations">The list of organization list items to filter.</param>
    /// <returns>The filtered list of view organization list items.</returns>
    private async Task<List<ViewOrganizationListDto>> ApplyFiltersOnOrganizations(OrganizationFilterBy? filter, List<ViewOrganizationListDto> organizations)
    {
      // DateTime.Today is the server's local date at midnight, and every case below compares
      // against it.
      var now = DateTime.Today;
      // Starts empty, so any case that does not assign a list returns no organizations.
      List<ViewOrganizationListDto>? filteredOrganizations = new List<ViewOrganizationListDto>();

      switch (filter)
      {
        case OrganizationFilterBy.NewLastWeek:
          // Weeks run Monday to Sunday, and DayOfWeek counts Sunday as 0. On a Wednesday (3) the
          // start is today minus 9 days, the previous Monday. On a Sunday another 7 days are taken
          // off, giving today minus 13, because that Sunday still belongs to the current week.
          var today = now.Date;

          // Calculate Last week's start (Monday)
          var startOfLastWeek = today.AddDays(-(int)now.DayOfWeek - 6 - (now.DayOfWeek == DayOfWeek.Sunday ? 7 : 0));

          // Calculate Last week's end (Sunday)
          var endOfLastWeek = startOfLastWeek.AddDays(6);

          // Both bounds are inclusive and compare only the date part, so all seven days from
          // Monday through Sunday are kept.
          filteredOrganizations = organizations.Where(x => x.CreatedAt.Date >= startOfLastWeek && x.CreatedAt.Date <= endOfLastWeek).ToList();
          break;
        case OrganizationFilterBy.NewThisWeek:
          today = now.Date;
          // Calculate This week's start (Monday)
          int daysUntilStartOfWeek = -(int)now.DayOfWeek;
          // On a Wednesday, -3 + 1 = -2 lands on Monday; on a Monday, -1 + 1 = 0 is today; on a
          // Sunday, 0 - 6 = -6 goes back to that week's Monday.
          var startOfThisWeek = today.AddDays(daysUntilStartOfWeek + (now.DayOfWeek == DayOfWeek.Sunday ? -6 : 1));
          // There is no upper bound, so dates later than today also pass.
          filteredOrganizations = organizations.Where(x => x.CreatedAt.Date >= startOfThisWeek).ToList();
          break;
        case OrganizationFilterBy.RecentlyCreatedOrganizations:
          // Because now is today's midnight, this keeps only organizations created today or later.
          filteredOrganizations = organizations.Where(x => x.CreatedAt.Date >= now).ToList();
          break;
        case OrganizationFilterBy.RecentlyModifiedOrganizations:
          // Applies the same today-or-later rule to UpdatedAt.
          filteredOrganizations = organizations.Where(x => x.UpdatedAt.Date >= now).ToList();
          break;
        case OrganizationFilterBy.AllOrganizations:
          // Returns the same list instance that was passed in, not a copy.
          filteredOrganizations = organizations;
          break;
        // A null filter or any other enum value ends up here and returns the empty list.
        default:
          break;
      }
      return filteredOrganizations;
    }
  }
}
