/*
 * Manages note templates: creating, deleting, listing with paging and search, listing for a
 * dropdown, and updating them. A personal template is owned by the caller (UserId is the caller's
 * id), while a shared template is owned by the id returned from ExtractParentId and is linked to
 * teams through NoteTemplateTeam rows. Each method reads the caller's id from the JWT and resolves
 * that parent id first, then uses the pair to decide which templates the caller may see or change.
 * Add, delete and update commit their work in a database transaction and roll it back on any
 * exception, returning 500 with the innermost available message.
 */
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using obnora.Configurations;
using obnora.Models;
using obnora.DTO.Global.SettingDto.NoteSettings;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using obnora.Utils.Enums.RoleEnums;
using obnora.DTO.Pagination;
using obnora.Utils.Helper.TimezoneHelpers;
using System.Linq.Expressions;
using obnora.Utils.Helper;

namespace obnora.Repositories.GlobalModulesRepo.NoteSettings
{
/// <summary>
/// Every result is wrapped in a ResponseType whose StatusCode carries the outcome (200, 404, 409 or
/// 500) instead of throwing to the caller.
/// </summary>
public class NoteTemplateRepo :  INoteTemplateRepo
{

    private DatabaseContext _context;

    private readonly IJwtToken _jwt;

    private readonly ITimezoneHelper _timezoneHelper;


    public NoteTemplateRepo(
        DatabaseContext _context,
        IJwtToken _jwt,
        ITimezoneHelper _timezoneHelper
    )
    {
        this._context = _context;
        this._jwt = _jwt;
        this._timezoneHelper = _timezoneHelper;

    }


    /*====================================================
            ADD NOTE TEMPLATE
    ====================================================*/

    /// <summary>
    /// To save the notetemplate with the category
    /// </summary>
    /// <param name="dto"></param>
    /// <returns></returns>
    public async Task<ResponseType> AddNoteTemplate(AddOrUpdateNoteTemplate dto)
    {
        // The transaction covers the template insert and its team links, so a failure while adding
        // links also undoes the template row.
        var transaction = await _context.Database.BeginTransactionAsync();

        try
        {
            // A shared template must name at least one team; this is checked before any database
            // read.
            if(dto.AccessType == NoteTemplateAccessType.Shared)
            {
                if(dto.TeamIds == null || dto.TeamIds.Count == 0 )
                {
                    return new ResponseType
                    {
                        StatusCode = 409,
                        Message = "Please select atleast one team."
                    };

                }
            }

            var authUserId =  _jwt.ExtractUserId();

            var helper = new ExtractParentId(_context);

            // Shared templates are owned by this id rather than by the caller, which is why both
            // the duplicate check and the ownership below use it.
            var parentId = await helper.GetParentIdAsync(authUserId);

            // Names are compared case-insensitively by lowercasing both sides, and only against
            // templates the caller can manage: their own personal ones and shared ones under
            // parentId. For example, adding "Intake" when a personal "intake" exists returns 409,
            // but a template with the same name owned by an unrelated user does not conflict.
            var checkExistingNoteTemplate = await _context.NoteTemplates.AnyAsync(nt => nt.Name.ToLower() == dto.name.ToLower() &&
            ((nt.AccessType  == NoteTemplateAccessType.Personal && nt.UserId == authUserId)
            || (nt.AccessType ==  NoteTemplateAccessType.Shared && nt.UserId == parentId)));

            if (checkExistingNoteTemplate)
            {
                return new ResponseType
                {
                    StatusCode = 409,
                    Message = $"The name {dto.name} already exist, please choose another name."
                };
            }

            //To find the next available index

             var maxIndex =
            (
                await _context.NoteTemplates.OrderByDescending(x => x.Index).Select(x => x.Index).FirstOrDefaultAsync()
            ) ?? 0;


            // The new Index is one above the highest Index in the whole table, not just the
            // caller's templates; with no rows the null maximum becomes 0, so the first template
            // gets 1, and a table whose highest Index is 7 gives 8.
            var newNoteTemplate = new NoteTemplate
            {
                Name = dto.name,
                CategoryId = Guid.Parse(dto.categoryId),
                Note = dto.note,
                AccessType = dto.AccessType,
                CreatedById = authUserId,
                Index = (maxIndex +=1),
            };

            // It should add ParentId if the note template is saved in shared.

            if(dto.AccessType == NoteTemplateAccessType.Personal)
            {
                // A personal template belongs only to the caller.
                newNoteTemplate.UserId =  authUserId;
            }

            else
            {
                newNoteTemplate.UserId = parentId;
            }

            _context.NoteTemplates.Add(newNoteTemplate);

            // The template is saved before the team rows are built, because each team row takes
            // newNoteTemplate.Id as its foreign key.
            await _context.SaveChangesAsync();

            if((dto.AccessType == NoteTemplateAccessType.Shared) && (dto.TeamIds != null))
            {
                foreach(var teamId in dto.TeamIds)
                {
                    // Guid.Parse throws on a malformed team id; the catch then rolls back, which
                    // also removes the template saved above.
                    var newNoteTemplateTeam = new NoteTemplateTeam
                    {
                        NoteTemplateId =  newNoteTemplate.Id,
                        TeamId = Guid.Parse(teamId)
                    };

                    _context.NoteTemplateTeams.Add(newNoteTemplateTeam);

                }
            }

            await _context.SaveChangesAsync();

            await transaction.CommitAsync();

            return new ResponseType
            {
                StatusCode = 200,

                Message = "Note Template saved sucessfully!"

            };


        }

        catch (Exception ex)
        {
            // Rolling back discards both saves made in this method.
            await transaction.RollbackAsync();

            return new ResponseType
            {
                StatusCode = 500,

                Message = ex.InnerException?.Message ?? ex.Message

            };
        }

    }


    /*================================================
            DELETE NOTE TEMPLATE
    =================================================*/

    /// <summary>
    /// To delete the note templates
    /// </summary>
    /// <param name="Id"></param>
    /// <returns></returns>
    public async Task<ResponseType> DeleteNoteTemplate(Guid Id)
    {
        var transaction = await _context.Database.BeginTransactionAsync();

        try
        {
            var authUserId =  _jwt.ExtractUserId();

            var helper = new ExtractParentId(_context);

            var parentId = await helper.GetParentIdAsync(authUserId);

            // Only a template the caller may manage is loaded; an unknown id and another user's
            // template both produce the same 404. Team links and per-user settings are included so
            // they can be removed in the same save as the template.
            var findNoteTemplate = await _context.NoteTemplates
            .Include(et => et.NoteTemplateTeams)
            .Include(et => et.UserNoteTemplateSettings)
            .Where(et => et.Id == Id &&
            ((et.AccessType == NoteTemplateAccessType.Personal && et.UserId == authUserId)
            || (et.AccessType == NoteTemplateAccessType.Shared && et.UserId == parentId)))
            .FirstOrDefaultAsync();

            if(findNoteTemplate == null)
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Message = "Note Template not found!"
                };
            }

            var noteTemplateTeams = findNoteTemplate.NoteTemplateTeams;

            // The null and empty check skips RemoveRange when the template has no team links.
            if (noteTemplateTeams != null && noteTemplateTeams.Any())
            {
                _context.NoteTemplateTeams.RemoveRange(noteTemplateTeams);
            }

            _context.UserNoteTemplateSettings.RemoveRange(findNoteTemplate.UserNoteTemplateSettings!); // the users' own order of it

            // One SaveChanges removes the dependent rows and the template together.
            _context.NoteTemplates.Remove(findNoteTemplate);

            await _context.SaveChangesAsync();

            await transaction.CommitAsync();

            return new ResponseType
            {
                StatusCode = 200,

                Message = "Note Template deleted successfully"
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


    /*=======================================================
            GET NOTE TEMPLATES
    ========================================================*/

    /// <summary>
    /// To Retrieve all the note templates with filters
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="search"></param>
    /// <returns></returns>
    public async Task<ResponseType> GetNoteTemplates(PaginationFilter filter, string search)
    {
        try
        {
            // Timezone, date format and time format from the token are used only to format
            // CreatedAt and UpdatedAt in the projection below.
            var userTimezone =  _jwt.ExtractTimezone();

            var userDateFormat = _jwt.ExtractDateFormat();

            var userTimeFormat  = _jwt.ExtractTimeFormat();

            var authUserId = _jwt.ExtractUserId();

            var helper = new ExtractParentId(_context);

            var parentId = await helper.GetParentIdAsync(authUserId);

            var visbilityHelper = new GetVisibilityLevel(_context);

            // The visibility level for the "NoteTemplates" module selects which of the three
            // filters below is applied.
            var visibility = await visbilityHelper.GetVisibilityAsync(authUserId, "NoteTemplates");
  
            var userTeamIds = new List<Guid>();

            var mainQuery = _context.NoteTemplates.Include(nt => nt.User)
            .Include(et => et.CreatedBy)
            .Include(et => et.Category)
            .Include(et => et.NoteTemplateTeams)
            .ThenInclude(et => et.Team)
            .AsQueryable();

            // isSelf is true when the caller is their own parent, in which case they see their
            // personal templates plus the shared ones they own.
            var isSelf =  parentId == authUserId;

            // Union merges the caller's personal templates with the shared templates under
            // parentId.
            if(isSelf || visibility == VisibilityLevel.All )
            {
                mainQuery =    mainQuery.Where(x => x.UserId == authUserId && x.AccessType == NoteTemplateAccessType.Personal)
                .Union
                (
                    mainQuery.Where(x => x.UserId == parentId && x.AccessType == NoteTemplateAccessType.Shared)
                );
            }
            
            else if(visibility == VisibilityLevel.Team)
            {

                // In the team branch the caller sees templates linked to any team they belong to,
                // plus every template they own, whatever its access type.
                userTeamIds = await _context.UserTeams
                .Where(ut => ut.UserId == authUserId)
                .Select(ut => ut.TeamId)
                .ToListAsync();

                mainQuery = mainQuery.Where(x => x.NoteTemplateTeams
                .Any(ett => userTeamIds.Contains(ett.TeamId)) || x.UserId == authUserId);


            }
            
            else
            {
                
                // Without a wider visibility level only the caller's own personal templates are
                // returned.
                mainQuery =  mainQuery.Where(x => x.UserId == authUserId && x.AccessType == NoteTemplateAccessType.Personal);
            }

            // Index prefers the caller's own ordering from UserNoteTemplateSettings and falls back
            // to the template's Index; a template with Index 3 and a caller setting of 1 is listed
            // with 1.
            var query = mainQuery.Select(nt => new GetNoteTemplatesDto
            {
                Id = nt.Id,

                Name = nt.Name,

                Note = nt.Note,

                CategoryId = nt.CategoryId,

                Category = nt.Category.Name,

                CreatedBy = nt.CreatedBy.Name,

                AccessType = nt.AccessType.ToString(),

                CreatedAt = _timezoneHelper.ConvertToLocalTime((nt.CreatedAt), userTimezone)
                .ToString(userDateFormat + " " + userTimeFormat),


                UpdatedAt = _timezoneHelper.ConvertToLocalTime(nt.UpdatedAt, userTimezone)
                .ToString(userDateFormat + " " + userTimeFormat),

                Teams = nt.NoteTemplateTeams != null ? nt.NoteTemplateTeams.Select(team => new NTTeamInfo
                {
                    Id = team.TeamId,

                    Name = team.Team.Name


                }).ToList(): null,

                User = new NTUserInfo
                {
                    Id = nt.User.Id,

                    Name = nt.User.Name
                },

                Index = nt.UserNoteTemplateSettings
                .FirstOrDefault(ups => ups.UserId == authUserId && ups.NoteTemplateId == nt.Id)
                .Index ?? nt.Index

                
            });
            

            // All visible templates are loaded and sorted by that effective Index; search and
            // paging below run in memory on this list.
            var noteTemplates = await query.OrderBy(n => n.Index).ToListAsync();

            // The 404 is decided before the search filter, so a search that matches nothing
            // returns 200 with an empty page rather than 404.
            if(!noteTemplates.Any())
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Message = "No Note templates found!"
                };
            }


            // Search is a case-insensitive substring match on the name.
            if(!string.IsNullOrEmpty(search))
            {
                search = search.ToLower();

                noteTemplates =  noteTemplates.Where(et => et.Name.ToLower()
                .Contains(search))
                .ToList();
            }


            // PageNumber starts at 1: page 2 with PageSize 10 skips 10 items and takes the next
            // 10.
            var paginatedItem = noteTemplates.Skip((filter.PageNumber - 1) * filter.PageSize)
            .Take(filter.PageSize);

            // The total counts the items after the search filter, not all visible templates.
            var totalCount = noteTemplates.Count();

            // With page 2, size 10 and 25 items, 20 < 25, so there is a next page.
            var HasNextPage = (filter.PageNumber * filter.PageSize < totalCount);

            var HasPreviousPage = (filter.PageNumber > 1);

            // 25 items at 10 per page give 2.5, rounded up to 3 pages.
            double pageCount = (double)totalCount / filter.PageSize;

            int totalPages = Convert.ToInt32(Math.Ceiling(pageCount));

            return new ResponseType
            {
                StatusCode = 200,

                Message = "Note Templates fetched successfully",

                Data =

                    new
                    {
                        PaginatedData = paginatedItem,

                        CurrentPage = filter.PageNumber,

                        PageSize = filter.PageSize,

                        TotalCount = totalCount,

                        TotalPages = totalPages,

                        HasPreviousPage = HasPreviousPage,

                        HasNextPage = HasNextPage,
                    }


            };


        }

        catch (Exception ex)
        {
            // No transaction is needed here because this method only reads.
            return new ResponseType
            {
                StatusCode = 500,

                Message = ex.InnerException?.Message ?? ex.Message

            };
        }

    }


    /*========================================================
                    GET NOTE TEMPLATES DDL
    =======================================================*/

    /// <summary>
    /// To Retrieve all the note template in DDL
    /// </summary>
    /// <returns></returns>
    public async Task<ResponseType> GetNoteTemplatesDDL()
    {
        try
        {

            var authUserId =  _jwt.ExtractUserId();

            var helper =  new ExtractParentId(_context);

            var parentId = await helper.GetParentIdAsync(authUserId);

            // The dropdown ignores the visibility level and uses the same
            // personal-or-shared-under-parent rule as add and update, returning only id, name and
            // note, sorted by name.
            var query =  _context.NoteTemplates
            .Where(nt => (nt.AccessType == NoteTemplateAccessType.Personal && nt.UserId == authUserId)
            || (nt.AccessType == NoteTemplateAccessType.Shared && nt.UserId == parentId))
            .Select(nt => new { nt.Id, nt.Name, nt.Note });

        var noteTemplates =  await query.OrderBy(n => n.Name).ToArrayAsync();

        // An empty result is reported as 404 rather than an empty array.
        if(!noteTemplates.Any())
        {
            return new ResponseType
            {
                StatusCode = 404,

                Message = "No Note templates found!"
            };
        }

        return new ResponseType
        {
            StatusCode = 200,

            Message = "Note templates fetch sucessfully",

            Data = noteTemplates
        };


        }

        catch (Exception ex)
        {
            return new ResponseType
            {
                StatusCode = 500,

                Message = ex.InnerException?.Message ?? ex.Message
            };
        }
        
    }


    /*================================================
                UPDATE NOTE TEMPLATE
    ================================================*/

    /// <summary>
    /// To update the note templates
    /// </summary>
    /// <param name="Id"></param>
    /// <param name="dto"></param>
    /// <returns></returns>
    public async Task<ResponseType> UpdateNoteTemplate(Guid Id, AddOrUpdateNoteTemplate dto)
    {
        // Several SaveChanges calls happen below; the transaction makes them succeed or fail as
        // one.
        var transaction = await _context.Database.BeginTransactionAsync();

        try
        {

            // Same rule as on add: switching to shared requires at least one team.
            if(dto.AccessType == NoteTemplateAccessType.Shared)
            {
                if(dto.TeamIds == null || dto.TeamIds.Count == 0 )
                {
                    return new ResponseType
                    {
                        StatusCode = 409,
                        Message = "Please select atleast one team."
                    };

                }
            }

            var authUserId =  _jwt.ExtractUserId();

            var helper =  new ExtractParentId(_context);

            var parentId = await helper.GetParentIdAsync(authUserId);

            // Team links are loaded so they can be removed when the access type or team set
            // changes.
            var noteTemplate =  await _context.NoteTemplates
            .Include(nt => nt.NoteTemplateTeams)
            .Where(nt => nt.Id == Id &&
            ((nt.AccessType == NoteTemplateAccessType.Personal && nt.UserId == authUserId)
            || (nt.AccessType == NoteTemplateAccessType.Shared && nt.UserId == parentId)))
            .FirstOrDefaultAsync();

            if(noteTemplate == null)
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Message = "No such template exist with the provided Id."
                };
            }


            // The duplicate check excludes the template itself, so saving it under its current
            // name does not conflict.
            var checkExistingNoteTemplate =  await _context.NoteTemplates
            .AnyAsync(nt => nt.Name.ToLower() == dto.name.ToLower() &&
            nt.Id != Id &&
            ((nt.AccessType == NoteTemplateAccessType.Personal && nt.UserId == authUserId)
            || (nt.AccessType == NoteTemplateAccessType.Shared && nt.UserId == parentId)));


            if(checkExistingNoteTemplate == true)
            {
                return new ResponseType
                {
                    StatusCode = 409,

                    Message = $"The name {dto.name} already exist, please choose another name."
                };
            }

                noteTemplate.Name = dto.name;

                noteTemplate.CategoryId  = Guid.Parse(dto.categoryId);

                noteTemplate.Note = dto.note;

                noteTemplate.AccessType = dto.AccessType;

                // UpdatedAt is stored in UTC; GetNoteTemplates converts it to the caller's
                // timezone.
                noteTemplate.UpdatedAt = DateTime.UtcNow;

                // Switching to personal moves ownership to the caller and drops every team link,
                // since personal templates are not shared with teams.
                if(dto.AccessType == NoteTemplateAccessType.Personal)
                {
                    noteTemplate.UserId = authUserId;

                    bool HasTeams = noteTemplate.NoteTemplateTeams.Any();

                        if(HasTeams == true )
                        {
                            _context.NoteTemplateTeams.RemoveRange(noteTemplate.NoteTemplateTeams);

                            await _context.SaveChangesAsync();
                        }
                }
            

                else
                {
                    // A shared template is owned by parentId, so it leaves the caller's personal
                    // list.
                    noteTemplate.UserId = parentId;
                }


                _context.NoteTemplates.Update(noteTemplate);

                await _context.SaveChangesAsync();

                // The team set is replaced rather than merged: existing links {A, B} with
                // requested {B, C} become {B, C} by removing A and B and then adding B and C.
                if((dto.AccessType == NoteTemplateAccessType.Shared) && (dto.TeamIds != null))
                {
                    bool HasTeams = noteTemplate.NoteTemplateTeams.Any();

                    if(HasTeams == true )
                    {
                        _context.NoteTemplateTeams.RemoveRange(noteTemplate.NoteTemplateTeams);

                        await _context.SaveChangesAsync();
                    }

                    foreach(var teamId in dto.TeamIds)
                    {
                        var newNoteTemplateTeam = new NoteTemplateTeam
                        {
                            NoteTemplateId =  noteTemplate.Id,
                            TeamId = Guid.Parse(teamId)
                        };

                    _context.NoteTemplateTeams.Add(newNoteTemplateTeam);

                    }
                }

                // This save writes the new team links; the commit then makes all earlier saves
                // permanent.
                await _context.SaveChangesAsync();

                await transaction.CommitAsync();

                return new ResponseType
                {
                    StatusCode = 200,

                    Message = "Note Template updated sucessfully!"

                };



        }

        catch (Exception ex)
        {
            // Rolling back undoes every intermediate save above, including removed team links.
            await transaction.RollbackAsync();

            return new ResponseType
            {
                StatusCode = 500,

                Message = ex.InnerException?.Message ?? ex.Message

            };
        }

    }


}
}
