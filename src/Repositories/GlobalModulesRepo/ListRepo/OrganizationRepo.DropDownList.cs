/*
 * Builds organization lists scoped to the signed-in user, using the user id, timezone and formats
 * read from the JWT. The dropdown method maps the caller to a parent id through ExtractParentId
 * and returns that parent's organization entities, with the creator loaded. The private helper
 * chooses organizations by visibility level, converts their dates to the caller's local time, and
 * replaces stored logo values with the result of the storage service. It then projects each
 * organization into a ViewOrganizationListDto. Both methods read the same database context, and
 * the helper also uses the shared timezone helper and storage service.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using obnora.Models;
using obnora.Utils.Mails;
using System;
using obnora.Configurations;
using obnora.Utils.TokenClaims;
using obnora.DTO;
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.Services.Global;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.DTO.Pagination;
namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{

    public partial class OrganizationRepo : IOrganizationRepo
    {
        private readonly DatabaseContext _context;
        private readonly ILogger<AuthRepo> _logger;
        private readonly IJwtToken _jwt;
        private readonly IMailSender _mail;
        private readonly IConfiguration _configuration;
        private readonly IGoogleCloudStorageService _storageService;
        private readonly EmailService _emailService;
        private readonly ITimezoneHelper _timezoneHelper;
        private readonly IAuditLogRepo _auditLogRepo;

        /// <summary>
        /// Only stores the injected services and does no null checks, so a missing dependency fails
        /// only when a method first uses it.
        /// </summary>
        public OrganizationRepo(DatabaseContext dbContext, IJwtToken jwt, ILogger<AuthRepo> logger, IMailSender mail, IConfiguration configuration, IGoogleCloudStorageService storageService, EmailService emailService, ITimezoneHelper timezoneHelper,IAuditLogRepo auditLogRepo)
        {
            _context = dbContext;
            _jwt = jwt;
            _logger = logger;
            _mail = mail;
            _configuration = configuration;
            _storageService = storageService;
            _emailService = emailService;
            _timezoneHelper = timezoneHelper;
            _auditLogRepo = auditLogRepo;
        }

        public async Task<ResponseType> GetOrganizationsDropDownlist()
            {
                var response = new ResponseType();
                try
                {
                    // The extracted id is turned into a string and parsed again. A value that is
                    // not a GUID throws FormatException, which the catch below turns into a 500
                    // response.
                    var authUserId = Guid.Parse(_jwt.ExtractUserId().ToString());
                    var extractParentId =
                        new ExtractParentId(_context);

                    // The query below filters on the id returned here, not on the caller's own id.
                    var parentId = await extractParentId.GetParentIdAsync(authUserId);

                    // Whole Organization entities are returned, not DTOs, and their dates are not
                    // converted. AsNoTracking keeps the read out of the change tracker. Include
                    // attaches CreatedBy so the creator goes out with each row.
                    var result = await _context.Organizations.Where(o => o.UserId == parentId)
                            .AsNoTracking()
                            .Include(query => query.CreatedBy)
                            .ToArrayAsync();

                    response.Data = result;
                    response.StatusCode = 200;
                    return response;
                }
                catch (Exception ex)
                {
                    response.StatusCode = 500;
                    // The inner exception's message is preferred, because Entity Framework wraps
                    // database errors in an outer exception whose message is less specific.
                    response.Message = ex.InnerException?.Message ?? ex.Message;
                    return response;
                }
            }

        /// <summary>
        /// Only VisibilityLevel.Team takes the wider team-based branch. Any other value falls
        /// through to the default branch, which matches only the caller's own links.
        /// </summary>
        private async Task<List<ViewOrganizationListDto>> GetAllOrganizationsForTeamsorSelf(Guid authUserId, RoleEnums.VisibilityLevel visibility)
        {
            var orgList = new List<Organization>();

            switch (visibility)
            {
                case RoleEnums.VisibilityLevel.Team:
                    // Team ids are loaded into a list first, so the Contains in the next query can
                    // be sent to the database as an IN list. A user with no teams gets an empty
                    // list, and only the other two conditions can then match.
                    var TeamIds = await _context.UserTeams.Where(x => x.UserId == authUserId).Select(x => x.TeamId).ToListAsync();
                    // An organization matches if any of its teams is one of the caller's teams, if
                    // the caller is one of its users, or if the caller created it. Results are
                    // sorted by name. AsSplitQuery loads each included collection in its own
                    // query, so the several one-to-many Includes do not multiply rows.
                    orgList = await _context.Organizations.AsNoTracking()
                        .Where(o => o.OrganizationTeams.Any(ot => TeamIds.Contains(ot.TeamId))
                                    || o.OrganizationUsers.Any(ou => ou.UserId == authUserId) || o.CreatedById == authUserId)
                        .OrderBy(c => c.Name)
                        .AsNoTracking()
                        .Include(x => x.Contacts)
                        .Include(x => x.OrganizationTeams)
                        .Include(x => x.OrganizationUsers)
                        .Include(x => x.CreatedBy)
                        .Include(x => x.OrganizationCustomFields).ThenInclude(ocf => ocf.CustomFieldOrganization)
                        .AsSplitQuery()
                        .ToListAsync();
                    break;

                default:
                    // Same includes as the Team branch but without the team condition, and the
                    // newest organizations come first instead of sorting by name.
                    orgList = await _context.Organizations.AsNoTracking()
                        .Where(o => o.OrganizationUsers.Any(ou => ou.UserId == authUserId) || o.CreatedById == authUserId)
                        .OrderByDescending(c => c.CreatedAt)
                        .AsNoTracking()
                        .Include(x => x.Contacts)
                        .Include(x => x.OrganizationTeams)
                        .Include(x => x.OrganizationUsers)
                        .Include(x => x.CreatedBy)
                        .Include(x => x.OrganizationCustomFields).ThenInclude(ocf => ocf.CustomFieldOrganization)
                        .AsSplitQuery()
                        .ToListAsync();
                    break;
            }

            // Convert all dates to user's timezone
            orgList.ConvertDatesToLocalTime(_timezoneHelper, _jwt.ExtractTimezone(), _jwt.ExtractDateFormat(), _jwt.ExtractTimeFormat());

            // Storage is called once per organization that has a logo, awaited one at a time.
            // Organizations whose Logo is null keep null. The entities are untracked, so
            // overwriting Logo changes only the returned data.
            foreach (var org in orgList)
            {
                if (org.Logo != null)
                {
                    org.Logo = await _storageService.GetAsync(org.Logo, 30);

                }
            }

            // Contacts are reduced to first names only. teamIds and userIds stay null when their
            // collection is null. A null custom field type or subtype becomes an empty string.
            var add = orgList.Select(o => new ViewOrganizationListDto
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
                teamIds = o.OrganizationTeams != null ? o.OrganizationTeams.Select(x => x.TeamId).ToList() : null,
                userIds = o.OrganizationUsers != null ? o.OrganizationUsers.Select(x => x.UserId).ToList() : null,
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
                    IsRequired = ocf.CustomFieldOrganization.IsRequired
                }).ToList()
            }).ToList();

            return add;
        }
    }
}
