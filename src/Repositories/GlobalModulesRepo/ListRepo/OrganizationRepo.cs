/*
 * Loads one organization owned by the caller's parent account, together with its contacts, team
 * and user ids, custom fields and a count of its deals per pipeline, and returns it inside a
 * ResponseType. The caller's id, timezone and date and time formats come from the JWT, and the
 * parent id from ExtractParentId. The organization is projected into a GetOrganizationDto, and two
 * further queries then collect the deals linked to it either directly or through its contacts.
 * These deals are merged without duplicates and grouped by pipeline. Any exception becomes a 500
 * response carrying the inner message when there is one.
 */
using obnora.Configurations;
using obnora.DTO;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{
    public partial class OrganizationRepo : IOrganizationRepo
    {
        /// <summary>
        /// Returns 404 with null Data when no organization matches both the id and the parent
        /// owner, so an organization owned by another account looks the same as one that does not
        /// exist.
        /// </summary>
        public async Task<ResponseType> GetOrganizationById(Guid organizationId)
        {
            var response = new ResponseType();
            try
            {
                // Retrieve the user ID from the JWT token
                var userId = _jwt.ExtractUserId();

                // Get the admin's parent ID if the user is an agent
                var getParentId = new ExtractParentId(_context);
                // The parent id is the ownership filter in the query below: only organizations
                // whose UserId equals it can be returned.
                var parentId = await getParentId.GetParentIdAsync(userId);

                // The timezone is applied in the projection; the two format strings are joined
                // later to format the converted timestamps.
                string userTimezone = _jwt.ExtractTimezone();
                string userDateFormat = _jwt.ExtractDateFormat();
                string userTimeFormat = _jwt.ExtractTimeFormat();

                // The query ends in a Select into a DTO, so the related contacts, teams, users and
                // custom fields reach the result through the projection itself. A null
                // CustomFieldType or SubType becomes an empty string rather than null.
                var organization = await _context.Organizations.AsNoTracking()
                                 .Include(o => o.Contacts)
                                 .Include(o => o.OrganizationCustomFields)
                                 .ThenInclude(o => o.CustomFieldOrganization)
                                 .Include(o => o.OrganizationTeams)
                                 .ThenInclude(o => o.Team)
                                 .Include(o => o.OrganizationUsers)
                                 .ThenInclude(o => o.User)
                                 .Include(o => o.CreatedBy)
                                   .Where(o => o.UserId == parentId && o.Id == organizationId)
                                   .Select(o => new GetOrganizationDto
                                   {
                                       Id = o.Id,
                                       UserId = o.UserId,
                                       CreatedById = o.CreatedById,
                                       CreatedByName = o.CreatedBy.Name,
                                       Name = o.Name,
                                       Email = o.Email,
                                       Website = o.Website,
                                       PhoneNo = o.PhoneNumber,
                                       CountryCode = o.CountryCode,
                                       Address = o.Address,
                                       Description = o.Description,
                                       CreatedAt = _timezoneHelper.ConvertToLocalTime(o.CreatedAt, userTimezone),
                                       UpdatedAt = _timezoneHelper.ConvertToLocalTime(o.UpdatedAt, userTimezone),
                                       Contacts = o.Contacts
                                                  .Select(x => new OrgContact
                                                  {
                                                      Id = x.Id,
                                                      Name = x.FirstName + " " + x.LastName,
                                                      Email = x.Email,
                                                      PhoneNo = x.Phone
                                                  }).ToList(),
                                       teamIds = o.OrganizationTeams != null ? o.OrganizationTeams
                                                  .Select(x => x.TeamId)
                                                  .ToList()
                                                 : null,
                                       userIds = o.OrganizationUsers != null ? o.OrganizationUsers
                                                 .Select(x => x.UserId)
                                                 .ToList()
                                                : null,
                                       CustomFields = o.OrganizationCustomFields.Select(ocf => new CustomFieldOrganizationDto
                                       {
                                           fieldId = ocf.CustomFieldOrganization.Id,
                                           id = ocf.Id,
                                           FieldName = ocf.CustomFieldOrganization.FieldName,
                                           FieldValue = ocf.FieldValue,
                                           CustomFieldType = ocf.CustomFieldOrganization.CustomFieldType != null
                                                              ? ocf.CustomFieldOrganization.CustomFieldType.ToString()
                                                              : "",
                                           SubType = ocf.CustomFieldOrganization.SubType != null
                                                      ? ocf.CustomFieldOrganization.SubType.ToString()
                                                      : "",
                                           IsEncrypted = ocf.CustomFieldOrganization.IsEncrypted,
                                           PhoneCharacterLength = ocf.CustomFieldOrganization.PhoneCharacterLength,
                                           FieldMultiValue = ocf.CustomFieldOrganization.FieldMultiValue,
                                           DefaultValue = ocf.CustomFieldOrganization.DefaultValue,
                                           IsRequired = ocf.CustomFieldOrganization.IsRequired
                                       }).ToList(),
                                   })
                                   .FirstOrDefaultAsync();
                GetOrganizationDto? org = organization;

                // org and organization are the same reference, so Data is null in this response.
                if (organization == null)
                {
                    response.Data = org;
                    response.StatusCode = 404;
                    response.Message = "Organization not found.";
                    return response;
                }

                // The format is the date format, a space, then the time format; for example
                // "dd/MM/yyyy" and "HH:mm" give "dd/MM/yyyy HH:mm". CreatedAt and UpdatedAt are
                // already in the user's timezone at this point.
                org.FormattedCreatedAt = org.CreatedAt.ToString(userDateFormat + " " + userTimeFormat);
                org.FormattedUpdatedAt = org.UpdatedAt.ToString(userDateFormat + " " + userTimeFormat);

                // organization
                var organizationDeals = await _context.Deals
                    .Where(x => x.OrganizationId == org.Id)
                    .Include(d => d.Board).ThenInclude(b => b.Pipeline)
                    .ToListAsync();

                // contacts
                var contactDeals = await _context.ContactDeals
                    .Include(x => x.Deal).ThenInclude(x => x.Board).ThenInclude(x => x.Pipeline)
                    .Where(x => x.Contact.OrganizationId == organizationId)
                    .Select(x => x.Deal)
                    .ToListAsync();

                var dealDetails = contactDeals;
                // A deal linked directly and also through one or more contacts appears more than
                // once in the concatenation. Grouping by Id keeps one copy, taken from the direct
                // list first, so each deal is counted once.
                var combined = organizationDeals.Concat(dealDetails).GroupBy(d => d.Id).Select(g => g.First()).ToList();

                // Board and Pipeline were loaded by the Includes on both deal queries. These
                // queries are tracked, so the context returns a single Pipeline instance for each
                // row, and grouping by the object gathers all deals of that pipeline. For example,
                // deals A and B on pipeline P1 and deal C on P2 give P1 with 2 and P2 with 1.
                var dealCount = combined.GroupBy(d => d.Board.Pipeline)
                           .Select(g => new PipeLineDto
                           {
                               pipeLineName = g.Key.Name,
                               dealsCount = g.Count() // Count the deals in the group
                           })
                           .ToList();

                if (org != null)
                {
                    // With no linked deals this is an empty list, not null.
                    org.pipelines = dealCount;

                }
                response.Data = org;
                response.StatusCode = 200;
                response.Message = "Organization details retrieved successfully!";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // When a database error is wrapped by Entity Framework, the inner message is the
                // more specific one, so it is preferred over the outer message.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
    }
}
