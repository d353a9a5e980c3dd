/*
 * Manages email templates for the user named in the JWT, working directly on the EF Core
 * `DatabaseContext`. Reads apply visibility rules built from the caller's id, the parent id from
 * `ExtractParentId` and, for listings, the visibility level for "Templates" and the caller's team
 * memberships. Personal templates are owned by the caller, while shared templates are owned by the
 * parent and linked to teams through `EmailTemplateTeam` rows. Add, update and delete open a
 * database transaction, stage their changes and commit after saving. Each method returns a
 * `ResponseType` carrying a status code, and exceptions raised inside its try block become a 500
 * response.
 */
using System.Linq.Expressions;
using obnora.Configurations;
using obnora.DTO.EmailTemplate;
using obnora.DTO.Pagination;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Emails
{
    /// <summary>
    /// Implements `IEmailTemplateRepo`. It keeps no per-call state between requests, and each
    /// method reads the caller's identity from the token itself.
    /// </summary>
    public class EmailTemplateRepo : IEmailTemplateRepo
    {
        /// <summary>
        /// Shared by every method and passed to the helpers created here (`ExtractParentId`,
        /// `GetVisibilityLevel`), so their queries run on the same context as this repository's
        /// tracked changes.
        /// </summary>
        private DatabaseContext _context;
        /// <summary>
        /// Only source of the caller's user id, timezone and date/time formats; no method takes the
        /// user's identity as a parameter.
        /// </summary>
        private IJwtToken _jwt;
        /// <summary>
        /// Used only in the list projection to turn the stored `CreatedAt` and `UpdatedAt` into the
        /// caller's local time.
        /// </summary>
        private ITimezoneHelper _timezoneHelper;

        public EmailTemplateRepo(DatabaseContext _context, IJwtToken _jwt, ITimezoneHelper _timezoneHelper)
        {
            this._context = _context;
            this._jwt = _jwt;
            this._timezoneHelper = _timezoneHelper;
        }

        /// <summary>
        /// Builds a visibility-filtered query, projects it to DTOs with each template's effective
        /// order and loads the whole visible set sorted by that order. Search, name sort, category
        /// filter and paging then run in memory on that list. It returns 404 when nothing is
        /// visible at all, and a different 404 when only the filters leave nothing. `PageNumber`
        /// counts from 1.
        /// </summary>
        public async Task<ResponseType> GetEmailTemplates(PaginationFilter filter, string search, int? sortBy, Guid? filterByCategoryId)
        {
            try
            {
                // Read once and reused for every row in the projection; the date and time formats
                // are joined with a space into one format string.
                var userTimezone = _jwt.ExtractTimezone();
                var userDateFormat = _jwt.ExtractDateFormat();
                var userTimeFormat = _jwt.ExtractTimeFormat();

                var authUserId = _jwt.ExtractUserId();
                // When the caller is itself the parent, this value equals `authUserId`, which is
                // the test used for `isParent` below.
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(authUserId);

                // ── Determine visibility level via helper ──
                var visibilityHelper = new obnora.Utils.Helper.GetVisibilityLevel(_context);
                // The visibility level is looked up for the "Templates" module and selects one of
                // the three filter branches below.
                var userLevel = await visibilityHelper.GetVisibilityAsync(authUserId, "Templates");

                var userTeamIds = new List<Guid>();

                var isParent = (parentId == authUserId) ? true : false;

                var templates = _context.EmailTemplates
                                    .Include(x => x.EmailTemplateCategory)
                                    .Include(et => et.CreatedBy)
                                    .Include(b => b.User)
                                    .Include(x => x.EmailTemplateTeams)
                                    .ThenInclude(et => et.Team)
                                    .AsQueryable();
                // Parents and "All"-level users get their own personal templates plus the parent's
                // shared ones. For a parent both halves use the same id, so it is every personal
                // and shared template the parent owns. Team links play no part in this branch.
                if (isParent || userLevel == Utils.Enums.RoleEnums.VisibilityLevel.All)
                {

                    templates = templates.Where(x => x.UserId == authUserId && x.AccessType == EmailAccessType.Personal)
                                .Union(templates.Where(x => x.UserId == parentId && x.AccessType == EmailAccessType.Shared));

                }
                else if (userLevel == Utils.Enums.RoleEnums.VisibilityLevel.Team)
                {
                    // The team ids are loaded into a list first so that `Contains` inside the next
                    // query can be translated into SQL.
                    userTeamIds = await _context.UserTeams
                        .Where(ut => ut.UserId == authUserId)
                        .Select(ut => ut.TeamId)
                        .ToListAsync();

                    // Team-level users see any template linked to one of their teams, whatever its
                    // access type, plus every template they own.
                    templates = templates.Where(x => x.EmailTemplateTeams.Any(ett => userTeamIds.Contains(ett.TeamId))
                                                || x.UserId == authUserId);
                }
                else
                {
                    // Individuals: see only their own personal templates
                    templates = templates.Where(x => x.UserId == authUserId
                                                && x.AccessType == EmailAccessType.Personal);
                }

                // `ConvertToLocalTime` and the string formatting are .NET calls, so EF Core
                // evaluates them in the final projection on the loaded rows. `Index` is the
                // caller's own saved position when a `UserEmailTemplateSettings` row exists for
                // this template; otherwise it is the template's global `Index`. For example, with
                // a global index of 7 and a saved setting of 2 the value is 2, and with no setting
                // it is 7.
                var templatesWithIndex = await templates
                                .Select(et => new EmailTemplateDto
                                {
                                    Id = et.Id,
                                    Name = et.Name,
                                    Subject = et.Subject,
                                    Body = et.Body,
                                    CategoryId = et.EmailTemplateCategoryId,
                                    Category = et.EmailTemplateCategory.Name,
                                    CreatedBy = et.CreatedBy.Name,
                                    AccessType = et.AccessType.ToString(),
                                    UserId = et.UserId,
                                    User = et.User.Name,

                                    CreatedAt = _timezoneHelper.ConvertToLocalTime(et.CreatedAt, userTimezone)
                                                                    .ToString(userDateFormat + " " + userTimeFormat),
                                    UpdatedAt = _timezoneHelper.ConvertToLocalTime(et.UpdatedAt, userTimezone)
                                                                    .ToString(userDateFormat + " " + userTimeFormat),

                                    Teams = et.EmailTemplateTeams != null
                                                    ? et.EmailTemplateTeams.Select(team => new ETTeamInfo
                                                    {
                                                        Id = team.TeamId,
                                                        Name = team.Team.Name
                                                    }).ToList()
                                                    : null,

                                    Index = et.UserEmailTemplateSettings
                                                .FirstOrDefault(ups => ups.UserId == authUserId && ups.EmailTemplateId == et.Id)!.Index
                                            ?? et.Index,

                                })
                                .OrderBy(e => e.Index)
                                .ToListAsync();

                // This check runs before search and filters, so it means the caller can see no
                // templates at all.
                if (!templatesWithIndex.Any())
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "No templates found!"
                    };
                }

                // Matching is a case-insensitive substring test on name or subject. For example,
                // "welcome" matches the subject "Welcome aboard".
                if (!string.IsNullOrEmpty(search))
                {
                    search = search.ToLower();
                    templatesWithIndex = templatesWithIndex.Where(et => et.Name.ToLower().Contains(search)
                                                                        || et.Subject.ToLower().Contains(search))
                                                            .ToList();
                }

                // A `sortBy` of 2 sorts by name descending, and any other non-null value sorts by
                // name ascending. Null keeps the index order. `Enumerable.OrderBy` is stable, so
                // templates with equal names stay in index order.
                if (sortBy is not null)
                {
                    if (sortBy == 2)
                    {
                        templatesWithIndex = templatesWithIndex.OrderByDescending(o => o.Name).ToList();
                    }
                    else
                    {
                        templatesWithIndex = templatesWithIndex.OrderBy(o => o.Name).ToList();
                    }
                }

                // The category filter runs after sorting, and `Where` keeps the order already set.
                if (filterByCategoryId.HasValue)
                {
                    templatesWithIndex = templatesWithIndex.Where(et => et.CategoryId == filterByCategoryId).ToList();
                }

                // At least one template is visible, but search or the category filter removed them
                // all.
                if (!templatesWithIndex.Any())
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "No templates found against this filter!"
                    };
                }

                // Skips the earlier pages. For example, `PageNumber` 3 with `PageSize` 10 skips 20
                // items and takes up to 10. The result is a lazy query over the in-memory list.
                var PagedData = templatesWithIndex
                                .Skip((filter.PageNumber - 1) * filter.PageSize)
                                .Take(filter.PageSize);

                // The total counts the filtered list, not the current page.
                var totalRecords = templatesWithIndex.Count;
                // For example, with 25 records, page 2 of size 10 gives 20 < 25, so there is more;
                // page 3 gives 30 < 25, so there is not.
                bool has_more = filter.PageNumber * filter.PageSize < totalRecords;
                bool has_previous = filter.PageNumber > 1;

                // The count is rounded up: 25 / 10 = 2.5 gives 3 pages. A `PageSize` of 0 makes
                // the quotient infinite, and `Convert.ToInt32` then throws an `OverflowException`,
                // which the catch returns as a 500.
                var totalPagesInDouble = totalRecords / (double)filter.PageSize;
                var totalPages = Convert.ToInt32(Math.Ceiling(totalPagesInDouble));

                // The page of items is placed under the property named `Date`, next to the paging
                // figures.
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Email Templates fetched successfully",
                    Data = new
                    {
                        Date = PagedData,
                        PageNumber = filter.PageNumber,
                        PageSize = filter.PageSize,
                        TotalRecords = totalRecords,
                        TotalPages = totalPages,
                        has_previous,
                        has_more
                    }
                };
            }
            catch (Exception ex)
            {
                // Reports the inner exception's message when there is one, since EF Core usually
                // wraps database errors.
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }

        /// <summary>
        /// Looks the template up by primary key with `FindAsync` and returns the entity as it is,
        /// with no related entities explicitly loaded and no filter on who owns it.
        /// </summary>
        public async Task<ResponseType> GetEmailTemplate(Guid Id)
        {
            try
            {
                var template = await _context.EmailTemplates.FindAsync(Id);
                if (template is null)
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "No such template found!"
                    };
                }

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Template fetched successfully!",
                    Data = template
                };
            }
            catch (System.Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }

        /// <summary>
        /// Validates team selection and name uniqueness, appends the template at the end of the
        /// global order, sets its owner by access type and then adds team links. Both saves run
        /// inside one transaction, so the template and its links are committed together or rolled
        /// back together.
        /// </summary>
        public async Task<ResponseType> AddEmailTemplate(AddOrUpdateEmailTemplateDto dto)
        {
            var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // A shared template must have at least one team; otherwise the method returns 409
                // before anything is written.
                if (dto.AccessType == EmailAccessType.Shared)
                {
                    if (dto.TeamIds == null || dto.TeamIds.Count == 0)
                    {
                        return new ResponseType
                        {
                            StatusCode = 409,
                            Message = "Please select atleast one team."
                        };
                    }
                }

                var userId = _jwt.ExtractUserId();
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(userId);

                // Names must be unique without regard to case among the caller's personal
                // templates and the parent's shared templates. For example, if the parent owns a
                // shared "Welcome", a new personal "welcome" is rejected.
                bool nameExist = await _context.EmailTemplates.AnyAsync(et => et.Name.ToLower() == dto.Name.ToLower()
                                            && ((et.AccessType == EmailAccessType.Personal && et.UserId == userId)
                                                || (et.AccessType == EmailAccessType.Shared && et.UserId == parentId)));
                if (nameExist)
                {
                    return new ResponseType
                    {
                        StatusCode = 409,
                        Message = "Template with this name already exist. Please choose another Name."
                    };
                }

                // Takes the highest `Index` in the whole table, not per user, and adds one. An
                // empty table yields the default 0, so the first template gets index 1.
                int templateIndex = await _context.EmailTemplates.OrderByDescending(x => x.Index).Select(x => x.Index).FirstOrDefaultAsync();
                var emailTemplate = new EmailTemplate
                {
                    Name = dto.Name,
                    Subject = dto.Subject,
                    Body = dto.Body,
                    AccessType = dto.AccessType,
                    EmailTemplateCategoryId = dto.TemplateCategoryId,
                    CreatedById = userId,
                    Index = ++templateIndex
                };

                // The owner decides where a template appears: personal templates belong to the
                // caller, while shared ones belong to the parent, which is where the listing and
                // dropdown queries look for shared templates.
                if (dto.AccessType == EmailAccessType.Personal)
                {
                    emailTemplate.UserId = userId;
                }
                else
                {
                    emailTemplate.UserId = parentId;
                }

                _context.EmailTemplates.Add(emailTemplate);
                // The link rows below take their `EmailTemplateId` from the template's `Id` as it
                // stands after this save.
                await _context.SaveChangesAsync();

                // Only shared templates get team links; for a personal template any `TeamIds` sent
                // in the DTO are ignored.
                if (dto.TeamIds != null && dto.AccessType == EmailAccessType.Shared && dto.TeamIds.Count > 0)
                {

                    foreach (var teamId in dto.TeamIds)
                    {
                        var emailTemplateTeam = new EmailTemplateTeam
                        {
                            EmailTemplateId = emailTemplate.Id,
                            TeamId = teamId
                        };

                        _context.EmailTemplateTeams.Add(emailTemplateTeam);
                    }
                }
                // Writes the staged link rows. For a personal template nothing is pending, and the
                // call only precedes the commit.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Template saved sucessfully!"
                };
            }
            catch (Exception ex)
            {
                // Undoes both saves when either fails or the commit throws.
                await transaction.RollbackAsync();
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }

        /// <summary>
        /// Loads the template with its team links, checks the new name against the caller's other
        /// templates, overwrites the editable fields and then moves the owner and links to match
        /// the new access type. Everything is written by one `SaveChangesAsync` inside a
        /// transaction.
        /// </summary>
        public async Task<ResponseType> UpdateEmailTemplate(Guid Id, AddOrUpdateEmailTemplateDto dto)
        {
            var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                var userId = _jwt.ExtractUserId();
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(userId);

                var existingTemplate = await _context.EmailTemplates
                                        .Include(e => e.EmailTemplateTeams)
                                        .Where(e => e.Id == Id)
                                        .FirstOrDefaultAsync();
                if (existingTemplate == null)
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "No such template exist with the provided Id."
                    };
                }

                // Uses the same scope as in add, but excludes the template itself, so saving it
                // under its current name passes.
                bool nameExist = await _context.EmailTemplates.AnyAsync(et => et.Name.ToLower() == dto.Name.ToLower()
                                            && et.Id != Id
                                            && ((et.AccessType == EmailAccessType.Personal && et.UserId == userId)
                                                || (et.AccessType == EmailAccessType.Shared && et.UserId == parentId)));

                if (nameExist)
                {
                    return new ResponseType
                    {
                        StatusCode = 409,
                        Message = "Template with this name already exist. Please choose another Name."
                    };
                }

                existingTemplate.Name = dto.Name;
                existingTemplate.Subject = dto.Subject;
                existingTemplate.Body = dto.Body;
                existingTemplate.AccessType = dto.AccessType;
                existingTemplate.EmailTemplateCategoryId = dto.TemplateCategoryId;
                // Stored in UTC; the listing converts it to the caller's timezone.
                existingTemplate.UpdatedAt = DateTime.UtcNow;

                // Marks the entity as modified. The second `Update` further down, after the owner
                // change, happens before any save, so one UPDATE statement results.
                _context.EmailTemplates.Update(existingTemplate);

                // Switching to personal moves ownership to the caller and removes every team link,
                // because a null list makes all existing links obsolete. This happens only when
                // the template currently has links; a template without links keeps its current
                // `UserId`.
                if (dto.AccessType == EmailAccessType.Personal)
                {
                    if (existingTemplate.EmailTemplateTeams?.Count > 0)
                    {
                        existingTemplate.UserId = userId;
                        await RemoveTemplateTeams(_context, existingTemplate.Id, null);
                    }
                }

                // A shared update with teams moves ownership to the parent and syncs the links to
                // `dto.TeamIds`. A shared update with no teams leaves the owner and links
                // unchanged, and unlike add it is not rejected.
                if (dto.AccessType == EmailAccessType.Shared)
                {
                    if (dto.TeamIds?.Count > 0)
                    {
                        existingTemplate.UserId = parentId;
                        await RemoveTemplateTeams(_context, existingTemplate.Id, dto.TeamIds);
                    }
                }

                _context.EmailTemplates.Update(existingTemplate);
                // Writes the field changes, the owner change and the link rows that
                // `RemoveTemplateTeams` staged.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Email Template updated sucessfully!"
                };
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }

        /// <summary>
        /// Loads the template together with its team links and per-user order rows, and removes all
        /// three in one save inside a transaction, so no dependent row is left pointing at a
        /// deleted template.
        /// </summary>
        public async Task<ResponseType> DeleteEmailTemplate(Guid Id)
        {
            var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                var template = await _context.EmailTemplates.Include(et => et.EmailTemplateTeams)
                                    .Include(et => et.UserEmailTemplateSettings)
                                    .FirstOrDefaultAsync(et => et.Id == Id);
                if (template is null)
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "Template not found!"
                    };
                }

                var teams = template.EmailTemplateTeams;
                if (teams != null && teams.Any())
                {
                    _context.EmailTemplateTeams.RemoveRange(teams);
                }

                _context.UserEmailTemplateSettings.RemoveRange(template.UserEmailTemplateSettings!); // the users' own order of it
                _context.EmailTemplates.Remove(template);
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Template deleted successfully"
                };
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }

        /// <summary>
        /// Syncs a template's team links to `teamIds` by taking set differences, and a null list
        /// means no teams. For example, existing links {A, B} and requested {B, C} remove A, add C
        /// and leave B untouched. It only stages these changes; the caller's `SaveChangesAsync`
        /// writes them.
        /// </summary>
        private async Task RemoveTemplateTeams(DatabaseContext dbContext, Guid templateId, List<Guid> teamIds)
        {
            teamIds ??= new List<Guid>();

            // The links are loaded as tracked entities so the obsolete ones can be passed straight
            // to `RemoveRange`.
            var previousTeams = await _context.EmailTemplateTeams
                                    .Where(x => x.EmailTemplateId == templateId)
                                    .ToListAsync();
            var previousTeamIds = previousTeams.Select(x => x.TeamId).ToArray();

            // `Except` has set semantics, so each obsolete team appears once even if it was linked
            // twice.
            var deleteTeamIds = previousTeamIds.Except(teamIds).ToArray();

            if (deleteTeamIds is not null && deleteTeamIds.Any())
            {
                var deleteTeams = previousTeams.Where(etq => deleteTeamIds.Contains(etq.TeamId));
                _context.EmailTemplateTeams.RemoveRange(deleteTeams);
            }

            // `Except` also removes duplicates from the request, so a team listed twice gets one
            // new link.
            var newTeamIds = teamIds.Except(previousTeamIds).ToList();

            if (newTeamIds is not null && newTeamIds.Any())
            {
                foreach (var teamId in newTeamIds)
                {
                    var newTeam = new EmailTemplateTeam
                    {
                        TeamId = teamId,
                        EmailTemplateId = templateId,
                    };
                    _context.EmailTemplateTeams.Add(newTeam);
                }
            }
        }


        /// <summary>
        /// Returns the templates the caller may pick from, grouped by category with categories and
        /// templates each sorted by name. A parent sees every template it owns. Anyone else sees
        /// their own personal templates plus shared templates linked to one of their teams.
        /// </summary>
        public async Task<ResponseType> EmailTemplateDDL()
        {
            var response = new ResponseType();

            try
            {
                var authUserId = Guid.Parse(_jwt.ExtractUserId().ToString());
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(authUserId);

                var isParent = (authUserId == parentId);
                var userTeamIds = new List<Guid>();

                // Team ids are needed only for non-parents; for a parent the list stays empty and
                // the filter's parent branch never reads it.
                if (authUserId != parentId)
                {
                    userTeamIds = await _context.UserTeams
                        .Where(x => x.UserId == authUserId)
                        .Select(x => x.TeamId)
                        .ToListAsync();
                }

                // The query is read-only, hence `AsNoTracking`. The conditional operator binds
                // more loosely than `||`, so for non-parents the else branch is the whole "own
                // personal OR team-shared" condition. Grouping uses both category id and name so
                // that the name can be returned with the group.
                var templatesGroupedByCategory = await _context.EmailTemplates
                                    .AsNoTracking()
                                    .Include(x => x.EmailTemplateCategory)
                                    .Include(x => x.EmailTemplateTeams)
                                    .Where(et => isParent
                                        ? et.UserId == parentId
                                        : (et.UserId == authUserId && et.AccessType == EmailAccessType.Personal)
                                            || (et.AccessType == EmailAccessType.Shared &&
                                                et.EmailTemplateTeams.Any(ett => userTeamIds.Contains(ett.TeamId))))
                                    .GroupBy(et => new { et.EmailTemplateCategoryId, et.EmailTemplateCategory.Name })
                                    .Select(g => new
                                    {
                                        Id = g.Key.EmailTemplateCategoryId,
                                        Name = g.Key.Name,
                                        Templates = g.Select(et => new
                                        {
                                            et.Id,
                                            et.Name,
                                            et.Subject,
                                            et.Body
                                        }).OrderBy(t => t.Name).ToList()
                                    })
                                    .OrderBy(x => x.Name)
                                    .ToListAsync();

                // An empty result, with no template visible in any category, is reported as 404,
                // not as an empty list.
                if (!templatesGroupedByCategory.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "No email templates found.";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "Email templates fetched successfully!";
                response.Data = templatesGroupedByCategory;

                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // Unlike the other methods, only the outer exception message is returned here.
                response.Message = ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Creates or updates the caller's personal position for one template. That value overrides
        /// the template's global `Index` only in this caller's listing. An unknown template id
        /// returns status 200 with a message and writes nothing.
        /// </summary>
        public async Task<ResponseType> UpdateEmailTemplateIndex(Guid templateId, int index)
        {
            ResponseType response = new ResponseType();

            try
            {
                var authUserId = Guid.Parse(_jwt.ExtractUserId().ToString());
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(authUserId);

                var template = await _context.EmailTemplates
                                    .Where(p => p.Id == templateId)
                                    .FirstOrDefaultAsync();

                if (template == null)
                {
                    response.StatusCode = 200;
                    response.Message = "Please provide a valid template id!";

                    return response;
                }

                // At most one row is expected per user and template; if there are more,
                // `FirstOrDefault` picks the first.
                var userSetting = await _context.UserEmailTemplateSettings
                                        .Where(ups => ups.EmailTemplateId == templateId
                                            && ups.UserId == authUserId)
                                        .FirstOrDefaultAsync();

                if (userSetting != null)
                {
                    // The index is stored as given, with no range check, and other templates'
                    // positions are not shifted, so two templates can end up with the same value.
                    userSetting.Index = index;
                    _context.UserEmailTemplateSettings.Update(userSetting);
                }
                else
                {
                    // A user's first reorder of a template creates their settings row for it.
                    var userPipelineSetting = new UserEmailTemplateSettings
                    {
                        UserId = authUserId,
                        EmailTemplateId = templateId,
                        Index = index
                    };
                    _context.UserEmailTemplateSettings.Add(userPipelineSetting);
                }

                // One `SaveChangesAsync` writes the single insert or update, so no explicit
                // transaction is opened here.
                await _context.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Email Template updated successfully.";

                return response;
            }
            catch (System.Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;

                return response;
            }
        }
    }
}
