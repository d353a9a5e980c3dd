/*
 * Serves the team settings screens: it lists, pages, creates, renames, re-staffs and deletes
 * teams, and supplies small id-and-name lists for dropdowns. Nearly every method first turns the
 * caller's token user id into a parent id through ExtractParentId, and uses it to scope the query
 * to the caller's account: Teams by UserId, Users by ParentId. Team membership lives in UserTeam
 * rows, and teams are linked to pipelines and deals through PipelineTeam and DealTeam rows.
 * Deleting a team moves all three kinds of link rows to a replacement team before removing the
 * team row. Writes go through the shared DatabaseContext, and CreateTeam, DeleteTeam, EditUserTeam
 * and UpdateTeam then record an audit entry.
 */
using obnora.Configurations;
using obnora.DTO.Global.SettingDto.TeamDtos;
using obnora.DTO.Pagination;
using obnora.DTO.TeamDtos;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;
using obnora;
using ILogger = Microsoft.Extensions.Logging.ILogger;
 
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Repositories.GlobalModulesRepo.SettingsRepo;
   
namespace obnora.Repositories.GlobalModulesRepo.SettingsRepo
{
    /// <summary>
    /// Each public method returns a ResponseType and does not rethrow: 200 with Data on success,
    /// 404 for an empty or out-of-scope result, and 500 with the exception text for anything thrown
    /// inside the try block.
    /// </summary>
    public class TeamRepo:ITeamRepo
    {
        private readonly DatabaseContext _dbContext;
        private readonly ILogger<TeamRepo> _logger;
        /// <summary>
        /// Supplies the caller's user id, and for the paged list also the timezone and the date and
        /// time formats.
        /// </summary>
        private readonly IJwtToken _jwt;
        private readonly ITimezoneHelper _timezoneHelper;
        /// <summary>
        /// Written to only after the related changes have been saved, so a failed save leaves no
        /// audit entry.
        /// </summary>
        private readonly IAuditLogRepo _auditLogRepo;

        public TeamRepo(DatabaseContext dbContext, ILogger<TeamRepo> logger, IJwtToken jwt, ITimezoneHelper timezoneHelper, IAuditLogRepo auditLogRepo)
        {
            _dbContext = dbContext;
            _logger = logger;
            _jwt = jwt;
            _timezoneHelper = timezoneHelper;
            _auditLogRepo = auditLogRepo;
        }

        /// <summary>
        /// Returns every team of the caller's account, ordered by Id, each with its member ids and
        /// names, and with no paging or filtering.
        /// </summary>
        public async Task<ResponseType> GetTeams()
        {
            var response = new ResponseType();
            try
            {
                // Extract parent ID based on authenticated user
                var userId = Guid.Parse(_jwt.ExtractUserId().ToString());
                var data_access_Service = new ExtractParentId(_dbContext);
                // The parent id scopes the query below to teams whose UserId matches it. The
                // nested Select is translated by EF Core, so members are loaded without tracking
                // whole entities.
                var parentId = await data_access_Service.GetParentIdAsync(userId);

                // Fetch data with projection using Select
                var teams = _dbContext.Teams
                                .Where(query => query.UserId == parentId)
                                .OrderBy(team => team.Id)
                                .Select(team => new
                                {
                                    TeamId = team.Id,
                                    TeamName = team.Name,
                                    Teams = team.UserTeams.Select(userTeam => new
                                    {
                                        UserId = userTeam.UserId,
                                        UserName = userTeam.User.Name
                                    }).ToList()
                                })
                                .ToList();

                // If no records are found
                if (!teams.Any())
                {
                    // An account with no teams gets 404 rather than 200 with an empty list.
                    response.StatusCode = 404;
                    response.Message = "No such Team found!";
                    return response;
                }
                // The count is taken after the query has been loaded into memory, so it equals the
                // length of Data.
                var totalCount = teams.Count;

                //Success Response
                response.StatusCode = 200;
                response.Message = "Team list fetched successfully!";
                response.Data = new
                {
                    Data = teams,
                    TotalCount = totalCount
                };
                return response;
            }
            catch (Exception ex)
            {
                // Error Response
                response.StatusCode = 500;
                // The inner exception's message is preferred because database errors usually
                // arrive wrapped, for example a DbUpdateException around the provider's error.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Paged and searchable team list. The whole account's team set is loaded, converted to
        /// local time and mapped to DTOs; only then are the name filter, the sort and the paging
        /// applied in memory, so the cost grows with the account's total team count.
        /// </summary>
        public async Task<ResponseType> GetTeams(PaginationFilter filter, string Name, string order, string sortBy)
        {
            var response = new ResponseType();
            try
            {
                 

                // Extract parent ID based on authenticated user
                var userId = Guid.Parse(_jwt.ExtractUserId().ToString());
                var data_access_Service = new ExtractParentId(_dbContext);
                // The query below loads every team of the account along with its memberships,
                // their users and the creator. AsNoTracking means changes made to these entities,
                // including the date conversion, are never saved back.
                var parentId = await data_access_Service.GetParentIdAsync(userId);

                // Fetch data with projection using Select
                var teams = await _dbContext.Teams
                                .AsNoTracking()
                                .Include(t => t.UserTeams) // Needed for condition
                                .ThenInclude(ut => ut.User)
                                .Include(team => team.CreatedBy)
                                .Where(query => query.UserId == parentId )
                                                 
                                .OrderBy(team => team.Name)
                                .ToListAsync();

                //Timezone
                teams.ConvertDatesToLocalTime(_timezoneHelper, _jwt.ExtractTimezone(),_jwt.ExtractDateFormat(), _jwt.ExtractTimeFormat());


                // This mapping must run after ConvertDatesToLocalTime, because it copies
                // CreatedAt, UpdatedAt and the Formatted values off the entities, so the DTOs
                // carry whatever that call set. Id and TeamId both hold the team's key, and
                // CreatedBy becomes null when no creator was loaded.
                var teamDtos = teams.Select(team => new ViewTeamListDto
                {
                    Id = team.Id,
                    TeamId = team.Id,
                    TeamName = team.Name,
                    UpdatedAt = team.UpdatedAt,
                    CreatedAt = team.CreatedAt,

                    //Formattted Dates
                    FormattedCreatedAt=team.FormattedCreatedAt,
                    FormattedUpdatedAt=team.FormattedUpdatedAt,
                    Teams = team?.UserTeams.Select(userTeam => new ViewUserTeamDTO
                    {
                        UserId = userTeam.UserId,
                        UserName = userTeam.User.Name
                    }).ToList(),
                    CreatedBy = team?.CreatedBy?.Name
                }).ToList();
 
                // Apply Name Filter (Case-Insensitive)
                if (!string.IsNullOrEmpty(Name))
                {
                    // The search text and the compared values are both lowered, which makes the
                    // match case-insensitive.
                    Name = Name.ToLower();
                    // A team is kept when either its name or any member's name contains the text.
                    // For example, "sal" keeps a team named "Resale", and also a team with a
                    // differently named title that has a member whose name contains "Sal".
                    teamDtos = teamDtos
                            .Where(t => t.TeamName.ToLower().Contains(Name) ||
                                        t.Teams.Any(ut => ut.UserName.ToLower().Contains(Name)))
                            .ToList();
                }

                // Apply Sorting
                if (!string.IsNullOrEmpty(order) && !string.Equals(order, "none", StringComparison.OrdinalIgnoreCase))
                {
                    // Any value other than "desc" sorts ascending. An empty value or "none" keeps
                    // the database order, which is already ascending by team name.
                    teamDtos = string.Equals(order, "desc", StringComparison.OrdinalIgnoreCase)
                        ? teamDtos.OrderByDescending(t => t.TeamName).ToList()
                        : teamDtos.OrderBy(t => t.TeamName).ToList();
                }

                // Apply pagination
                var paginatedData = teamDtos
 
                    .Skip((filter.PageNumber - 1) * filter.PageSize)  
                    .Take(filter.PageSize)                           
                    .ToList();

                // If no records are found
                if (!teamDtos.Any())
                {
                    // The check runs on the whole filtered list, not on the page. A page number
                    // past the last page therefore returns 200 with an empty Data list, and 404
                    // means the search matched nothing.
                    response.StatusCode = 404;
                    response.Message = "No such Team found!";
                    return response;
                }
                var totalCount = teamDtos.Count();
                // With PageNumber 3, PageSize 10 and 25 matches: the page skipped 20 rows and took
                // the last 5, 30 < 25 is false so there is no next page, and PageNumber > 1 gives
                // a previous page.
                var hasNextPage = (filter.PageNumber * filter.PageSize) < totalCount;
                var hasPreviousPage = filter.PageNumber > 1;
                // Calculate total pages
                var totalPages = (double) totalCount / filter.PageSize;
                // The division is done in double so a partial page counts: 25 / 10 = 2.5, rounded
                // up to 3 pages. A PageSize of 0 gives infinity or NaN here, and Convert.ToInt32
                // then throws, which the catch block reports as a 500.
                var roundedTotalPages = Convert.ToInt32(Math.Ceiling(totalPages));

                //Success Response
                response.StatusCode = 200;
                response.Message = "Team list fetched successfully!";
                // The property is spelled Pagesize, and clients read it under that exact name.
                response.Data = new
                {
                    Data = paginatedData,
                    PageNumber = filter.PageNumber,
                    Pagesize = filter.PageSize,
                    TotalCount = totalCount,
                    TotalPages = roundedTotalPages,
                    HasPreviousPage = hasPreviousPage,
                    HasNextPage = hasNextPage
                };
                return response;
            }
            catch (Exception ex)
            {
                // Error Response
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        //Get Team Pipelines Products Deals
        public async Task<ResponseType> GetTeam_pipelines_products_deals(Guid id)
        {
            ResponseType response = new ResponseType();
            try
            {
         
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
        /// Returns an id-and-name list of the account's teams for a dropdown, ordered by name.
        /// </summary>
        public async Task<ResponseType> GetGetTeamsDdl()
        {
            var response = new ResponseType();
            try
            {

                // Extract parent ID based on authenticated user
                var userId = _jwt.ExtractUserId();
                var data_access_Service = new ExtractParentId(_dbContext);
                var parentId = await data_access_Service.GetParentIdAsync(userId);

                // Fetch data with projection using Select
                var team_List = await _dbContext.Teams
                                .AsNoTracking()
                                .Where(team => team.UserId == parentId)
                                .OrderBy(team => team.Name)
                                .Select(team => new {
                                    Id = team.Id,
                                    Name = team.Name
                                }).ToListAsync();
  
                // If no records are found
                if (!team_List.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "No Teams  found!";
                    return response;
                }
               

                //Success Response
                response.StatusCode = 200;
                response.Message = "Team  fetched successfully.";
                // The list is already sorted by the database; this sorts again in memory and
                // stores a lazily sorted sequence over the loaded list, which is enumerated when
                // the response is serialized.
                response.Data = team_List.OrderBy(x=>x.Name);
                return response;
            }
            catch (Exception ex)
            {
                // Error Response
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

         

        //Getting users of team and assigned users of deal - TO SELECT ANY OF THEM AS OWNER OF THE ACTIVITY
        public async Task<ResponseType> GetTeamUsersForActivityDDL(Guid dealId)
        {
            // Lists the members of every team linked to the given deal, as the choices for an
            // activity owner. Only teams belonging to the caller's account count.
            var response = new ResponseType();
            try
            {
                // Extract parent ID based on authenticated user
                var userId = _jwt.ExtractUserId();
                var data_access_Service = new ExtractParentId(_dbContext);
                // The query below flattens each matching DealTeam into its team's UserTeam rows
                // and loads each row's User. A deal with no linked teams, or with teams from
                // another account only, yields an empty array.
                var parentId = await data_access_Service.GetParentIdAsync(userId);

                // Fetch data with projection using Select
                var team_List = await _dbContext.DealTeams
                               .Include(dt => dt.Team)
                               .ThenInclude(dt => dt.UserTeams)
                               .ThenInclude(ut => ut.User)
                               .Where(dt => dt.DealId == dealId && dt.Team.UserId == parentId)
                                .SelectMany(x => x.Team.UserTeams)
                                .Include(ut => ut.User)
                                .ToArrayAsync();

                // There is no Distinct here, so a user who belongs to two teams linked to the deal
                // appears twice in the result.
                var result = team_List
                .Select(t => new { Id = t.User.Id, Name = t.User.Name })
                .ToArray();

                // If no records are found
                if (!result.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "No users found!";
                    return response;
                }

                //Success Response
                response.StatusCode = 200;
                response.Message = "users fetched successfully.";
                response.Data = result;
                return response;
            }
            catch (Exception ex)
            {
                // Error Response
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Returns the account's users whose status is Active or Invited, as id-and-name pairs
        /// sorted by name; users with any other status are left out.
        /// </summary>
        public async Task<ResponseType> GetUsersDdl()
        {
            var response = new ResponseType();
            try
            {

                var userId = _jwt.ExtractUserId();
                var data_access_Service = new ExtractParentId(_dbContext);
                // Users are scoped by their own ParentId, unlike teams, which are scoped by
                // UserId.
                var parentId = await data_access_Service.GetParentIdAsync(userId);

                // Fetch data with projection using Select
                var userList = await _dbContext.Users
                             
               .Where(x => x.ParentId == parentId && (x.Status == Utils.Enums.UserStatus.Active || x.Status == Utils.Enums.UserStatus.Invited))
               .Select(role => new
                {
                    Id = role.Id,
                    Name = role.Name
                })
               .ToListAsync();

                // If no records are found
                if (!userList.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Users not found!";
                    return response;
                }

                //Success Response
                response.StatusCode = 200;
                response.Message = "Users fetched successfully.";
                // The sort runs in memory on the loaded list, not in the database query.
                response.Data = userList.OrderBy(x => x.Name);
                return response;
            }
            catch (Exception ex)
            {
                // Error Response
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Returns every row of the Licenses table, with no account filter and no projection, so
        /// the whole entities are serialized.
        /// </summary>
        public async Task<ResponseType> GetLicensesDdl()
        {
            var response = new ResponseType();
            try
            {

                // Fetch data with projection using Select
                var liceses_List =await _dbContext.Licenses.ToListAsync();


                // If no records are found
                if (!liceses_List.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "No licenses  found!";
                    return response;
                }


                //Success Response
                response.StatusCode = 200;
                response.Message = "licenses  fetched successfully.";
                response.Data = liceses_List  ;
                return response;
            }
            catch (Exception ex)
            {
                // Error Response
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
        public async Task<ResponseType> GetUserTeam()
        {
            ResponseType response = new ResponseType();
            try
            {
                

                //Success Response
                response.StatusCode = 200;
                response.Message = "User fetched successfully!";
                return response;
            }
            catch (Exception ex)
            {
                // Error Response
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }

        }
        /// <summary>
        /// Returns one team entity by key, but only when it belongs to the caller's account.
        /// </summary>
        public async Task<ResponseType> GetTeam(Guid id)
        {
            ResponseType response = new ResponseType();
            try
            {
                var userId = _jwt.ExtractUserId();
                var data_access_Service = new ExtractParentId(_dbContext);
                var parentId = await data_access_Service.GetParentIdAsync(userId);

                // FindAsync returns an instance the context already tracks when there is one, and
                // otherwise queries by primary key.
                Team? team = await _dbContext.Teams.FindAsync(id);
                // A team of another account gets the same 404 as a key that does not exist.
                if (team == null || team.UserId != parentId)
                {
                    response.StatusCode = 404;
                    response.Message = "No such Team found!";
                    return response;
                }
                //Success Response
                response.StatusCode = 200;
                response.Message = "Team fetched successfully!";
                response.Data = team;
                return response;
            }
            catch (Exception ex)
            {
                // Error Response
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }

        }
        /// <summary>
        /// Deletes team id after moving its pipeline, deal and membership links onto the team
        /// TeamId. It then removes any duplicate memberships this creates on TeamId and writes an
        /// audit entry.
        /// </summary>
        public async Task<ResponseType> DeleteTeam(Guid id, Guid TeamId)
        {
            ResponseType response = new ResponseType();
            try
            {
                var userId = _jwt.ExtractUserId();
                var data_access_Service = new ExtractParentId(_dbContext);
                var parentId = await data_access_Service.GetParentIdAsync(userId);

                // Only the deleted team is checked against the caller's account; TeamId is used as
                // given.
                Team? result = await _dbContext.Teams.FindAsync( id);

                if (result == null || result.UserId != parentId)
                {
                    response.StatusCode = 404;
                    response.Message = "No such Team found!";
                    return response;
                }
                // Links are moved, not deleted, so pipelines and deals that used the removed team
                // stay attached to the replacement.
                var PipelineTeams = await _dbContext.PipelineTeams
               .Where(t => t.TeamId == id)
               .ToListAsync();

                foreach (PipelineTeam pipelineTeam in PipelineTeams)
                {
                    // Only the foreign key changes. The entities are already tracked from the
                    // query above, so Update just marks them modified.
                    pipelineTeam.TeamId = TeamId;
                    _dbContext.PipelineTeams.Update(pipelineTeam);
                }

                var DealTeams = await _dbContext.DealTeams
               .Where(t => t.TeamId == id)
               .ToListAsync();
                foreach (DealTeam Team in DealTeams)
                {
                    Team.TeamId = TeamId;
                    _dbContext.DealTeams.Update(Team);
                }

                // Moving memberships can leave a user with two rows on TeamId, one already there
                // and one moved over; RemoveDuplicatedTeamUsers clears these after the save.
                var TeamUsers = await _dbContext.UserTeams.Where(x => x.TeamId == id).ToListAsync();
                foreach (UserTeam item in TeamUsers)
                {
                        item.TeamId = TeamId;
                        _dbContext.UserTeams.Update(item);
                }

                // The team row is removed only after its link rows point elsewhere, so the single
                // SaveChangesAsync below writes the moves and the delete together.
                _dbContext.Teams.Remove(result);
                // The deduplication must follow this save, because it reads UserTeams from the
                // database and would otherwise not see the moved rows on TeamId.
                await _dbContext.SaveChangesAsync();

              // Remove or merge duplicate UserIds for the new Team ID
                await RemoveDuplicatedTeamUsers(TeamId);
                // result.Name is still readable here, because the removed entity stays in memory
                // after the save.
                await _auditLogRepo.CreateAuditLog(_jwt.ExtractUserId(), "Delete", "Team", $"Deleted team: {result.Name}"
                , null, nameof(Team), id);

                //Success Response
                response.StatusCode = 200;
                response.Message = "Team deleted successfully!";
                return response;
            }
            catch (Exception ex)
            {
                // Error Response
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Keeps one UserTeam row per user on the given team and deletes the rest. For example,
        /// rows (u1, u1, u2) keep one u1 row and u2. Which of the u1 rows survives depends on the
        /// order the query returns them in, since no order is set.
        /// </summary>
        private async Task RemoveDuplicatedTeamUsers(Guid teamId)
        {
            var TeamUsers = await _dbContext.UserTeams
                    .Where(x => x.TeamId == teamId).ToListAsync();
            var duplicateUsers = TeamUsers
                    .GroupBy(x => x.UserId)
                    .SelectMany(g => g.Skip(1)) // Keep the first occurrence, remove others
                    .ToList();

            // When there are no duplicates, RemoveRange gets an empty list and the save writes
            // nothing.
            _dbContext.UserTeams.RemoveRange(duplicateUsers);
            await _dbContext.SaveChangesAsync();
        }

        /// <summary>
        /// Performs the same reassignment of pipeline, deal and membership links from id to TeamId
        /// as DeleteTeam, then removes team id. Unlike DeleteTeam, it neither merges duplicate
        /// memberships nor writes an audit entry.
        /// </summary>
        public async Task<ResponseType> DeleteUserTeam(Guid id, Guid TeamId)
        {
            ResponseType response = new ResponseType();
            try
            {
                Team result = await _dbContext.Teams.FindAsync(id);
                 
                // The parent id is resolved after the lookup, and a team outside the caller's
                // account is answered with 404.
                var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(_jwt.ExtractUserId());
                if (result == null || result.UserId != parentId)
                {
                    response.StatusCode = 404;
                    response.Message = "No such Team found!";
                    return response;
                }

                var PipelineTeams = await _dbContext.PipelineTeams.Where(t => t.TeamId == id).ToListAsync();
                foreach (PipelineTeam team in PipelineTeams)
                {
                    team.TeamId = TeamId;
                    _dbContext.PipelineTeams.Update(team);
                }

                var DealTeams = await _dbContext.DealTeams.Where(t => t.TeamId == id).ToListAsync();
                foreach (DealTeam team in DealTeams)
                {
                    team.TeamId = TeamId;
                    _dbContext.DealTeams.Update(team);
                }

                var TeamUser= await _dbContext.UserTeams.Where(x => x.TeamId == id).ToListAsync();
                foreach (UserTeam team in TeamUser)
                {
                    team.TeamId = TeamId;
                    _dbContext.UserTeams.Update(team);
                }

                // Nothing is written until SaveChangesAsync below, so every earlier return leaves
                // the database unchanged.
                _dbContext.Teams.Remove(result);
               
                if (TeamUser == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No such UserTeam found!";
                    return response;
                }
               
                // One save commits the link moves and the team removal together.
                await _dbContext.SaveChangesAsync();
                //Success Response
                response.StatusCode = 200;
                response.Message = "Team deleted successfully!";
                return response;
            }
            catch (Exception ex)
            {
                // Error Response
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
 
        /// <summary>
        /// Creates a team owned by the caller's account, records the caller as its creator, adds a
        /// membership row for each given user id, and logs the creation.
        /// </summary>
        public async Task<ResponseType> CreateTeam(TeamDto teamDto)
        {
            var response = new ResponseType();

            try
            {
              
                // authUserId is kept separately because it becomes CreatedById and the audit
                // actor, while parentId becomes the team owner.
                var authUserId = Guid.Parse(_jwt.ExtractUserId().ToString());
                var data_access_Service = new ExtractParentId(_dbContext);
                var parentId = await data_access_Service.GetParentIdAsync(authUserId);

                // Check if a team with the same name already exists
                var teamExists = _dbContext.Teams.Where(team => team.Name == teamDto.Name && team.UserId == parentId).Any();

                // Names are compared with ==, which EF Core translates to SQL, so case sensitivity
                // follows the database collation. A duplicate name within the account returns
                // before anything is added.
                if (teamExists)
                {
                    response.StatusCode = 404;
                    response.Message = $"Team with the name '{teamDto.Name}' already exists!";
                    return response;
                }

                // Name, UserId and CreatedById are the only values set here; the key and
                // timestamps are left to the entity or the database.
                var newteam = new Team()
                {
                    Name = teamDto.Name,
                    UserId = parentId,
                    CreatedById = authUserId,
                };

                // The membership rows below read newteam.Id right after the add, and all rows are
                // written by the single save further down.
                await _dbContext.Teams.AddAsync(newteam);

                // Handle team members
                if (teamDto.UserIds.Any())
                {
                    // Each user id becomes one UserTeam row on the new team; an empty list skips
                    // this and creates a team with no members.
                    var userTeams = teamDto.UserIds
                        .Select(userId => new UserTeam
                        {
                            UserId = userId,
                            TeamId = newteam.Id
                        }).ToList();

                    _dbContext.UserTeams.AddRange(userTeams);
                }

                // Team and memberships are saved in one SaveChangesAsync call, so a failure leaves
                // neither.
                await _dbContext.SaveChangesAsync();
                
                // The audit entry is written only after the save, so its id refers to a stored
                // team.
                await _auditLogRepo.CreateAuditLog(authUserId, "Create", "Team", $"Created team: {teamDto.Name}"
                , null, nameof(Team), newteam.Id);

                response.StatusCode = 200;
                response.Message = "Team created successfully!";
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
        /// Renames a team and replaces its member set with dto.UserIds, inside one database
        /// transaction so the rename and the membership changes commit or roll back together.
        /// </summary>
        public async Task<ResponseType> EditUserTeam(Guid id, EditUserTeam dto)
        {
            var response = new ResponseType();

            // Begin transaction
            await using var transaction = await _dbContext.Database.BeginTransactionAsync();

            // The transaction is opened before the try block so the catch can roll it back; the
            // await using disposes it either way.
            try
            {
                var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(_jwt.ExtractUserId());
                // UserTeams are loaded with the team because they are needed for the diff below.
                // The filter on parentId keeps other accounts' teams out.
                var team = await _dbContext.Teams.Include(t => t.UserTeams).FirstOrDefaultAsync(x => x.Id == id && x.UserId == parentId);

                // When no team of the account has this id, the block is skipped and execution
                // continues to the commit and the audit entry.
                if (team != null)
                {
                    team.Name = dto.Name;
                    team.UpdatedAt = DateTime.UtcNow;
                    _dbContext.Teams.Update(team);
                    // This first save writes only the name and UpdatedAt; it stays uncommitted
                    // until the transaction commits.
                    await _dbContext.SaveChangesAsync();

                    // Reload team to get updated UserTeams (if needed)
                    team = await _dbContext.Teams.Include(t => t.UserTeams).FirstOrDefaultAsync(x => x.Id == id);

                    // The new member set is worked out as a difference. With existing {A, B} and
                    // incoming {B, C}, A is removed, C is added and B is left untouched.
                    var existingTeamUsersIds = team.UserTeams.Select(x => x.UserId).ToList();

                    var teamUsersIds = dto.UserIds;

                    // Identify users to remove: those who are in DB but not in incoming list
                    var teamUsersToRemoveIds = existingTeamUsersIds.Except(teamUsersIds).ToList();

                    // Identify users to add: those who are in incoming list but not already in DB
                    var userTeamIdsToAdd = teamUsersIds.Where(userId => !existingTeamUsersIds.Contains(userId)).ToList();

                    // Only the ids being added get new rows; rows for users who stay are kept as
                    // they are.
                    List<UserTeam> newTeamUsers = userTeamIdsToAdd.Select(userId => new UserTeam
                    {
                        UserId = userId,
                        TeamId = team.Id,
                        UpdatedAt = DateTime.UtcNow,
                    }).ToList();

                    // Rows to remove are taken from the loaded collection, so RemoveRange acts on
                    // tracked entities.
                    List<UserTeam> teamUsersToRemove = team.UserTeams
                        .Where(userTeam => teamUsersToRemoveIds.Contains(userTeam.UserId))
                        .ToList();
                        
                    _dbContext.UserTeams.AddRange(newTeamUsers);
                    _dbContext.UserTeams.RemoveRange(teamUsersToRemove);
                    // The adds and removes are saved together in the same transaction as the
                    // rename.
                    await _dbContext.SaveChangesAsync();
                }

                // Commit transaction
                await transaction.CommitAsync();

                // The audit entry is written after the commit, so it is not part of the
                // transaction.
                await _auditLogRepo.CreateAuditLog(_jwt.ExtractUserId(), "Update", "Team", $"Updated team members: {dto.Name}"
                , null, nameof(Team), id);

                response.StatusCode = 200;
                response.Message = "Team User edited successfully!";
                return response;
            }
            catch (Exception ex)
            {
                // On error, rollback transaction
                await transaction.RollbackAsync();

                // This is reached after the rollback, so the 500 reports a failure that left no
                // changes from this call behind.
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Renames a team of the caller's account, stamps UpdatedAt in UTC and returns the tracked
        /// entity; memberships and links are not touched.
        /// </summary>
        public async Task<ResponseType> UpdateTeam(UpdateTeamDto updateTeamDto)
        {

            ResponseType response = new ResponseType();
            try
            {  
                var userId = _jwt.ExtractUserId();
                var data_access_Service = new ExtractParentId(_dbContext);
                var parentId = await data_access_Service.GetParentIdAsync(userId);

                // FindAsync looks the team up by key; the ownership check follows, as in GetTeam.
                Team? result = await _dbContext.Teams.FindAsync(updateTeamDto.Id);

                if (result == null || result.UserId != parentId)
                {
                    response.StatusCode = 404;
                    response.Message = "No such Team found!";
                    return response;
                }

                // The new name is not checked against the other team names of the account.
                result.Name = updateTeamDto.Name;
                result.UpdatedAt = DateTime.UtcNow; 
                _dbContext.Teams.Update(result);
                await _dbContext.SaveChangesAsync();
   
                await _auditLogRepo.CreateAuditLog(_jwt.ExtractUserId(), "Update", "Team", $"Updated team: {updateTeamDto.Name}"
                , null, nameof(Team), updateTeamDto.Id);

                //Success Response
                response.StatusCode = 200;
                response.Message = "Team updated successfully!";
                // The entity returned is the one just saved, so Data holds the new name and
                // timestamp.
                response.Data = result;
                return response;
            }
            catch (Exception ex)
            {
                // Error Response
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Runs the same deal-team member query as GetTeamUsersForActivityDDL and returns the same
        /// id-and-name pairs, including repeats for users in more than one linked team.
        /// </summary>
        public async Task<ResponseType> GetUsersTeamsForActivityDDL(Guid dealId)
        {
            var response = new ResponseType();
            try
            {
                // Extract parent ID based on authenticated user
                var userId = _jwt.ExtractUserId();
                var data_access_Service = new ExtractParentId(_dbContext);
                var parentId = await data_access_Service.GetParentIdAsync(userId);

                // Fetch data with projection using Select
                 var team_List = await _dbContext.DealTeams
                               .Include(dt => dt.Team)
                               .ThenInclude(dt => dt.UserTeams)
                               .ThenInclude(ut => ut.User)
                               .Where(dt => dt.DealId == dealId && dt.Team.UserId == parentId)
                                .SelectMany(x => x.Team.UserTeams)
                                .Include(ut => ut.User)
                                .ToArrayAsync();

                // The projection keeps one entry per loaded membership row, so result and
                // team_List always have the same length.
                var result = team_List
                .Select(t => new { Id = t.User.Id, Name = t.User.Name })
                .ToArray();

                // If no records are found
                if (!result.Any() || !team_List.Any())
                {
                    // The two emptiness checks below always agree, since both lists have the same
                    // length; an empty deal gives 404.
                    response.StatusCode = 404;
                    response.Message = "No users and teams found!";
                    return response;
                }

                //Success Response
                response.StatusCode = 200;
                response.Message = "users fetched successfully.";
                response.Data = result;
                return response;
            }
            catch (Exception ex)
            {
                // Error Response
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Lists all users of the caller's account with their designation and 2FA flag, whatever
        /// their status.
        /// </summary>
        public async Task<ResponseType> GetUsersList()
        {
            var response = new ResponseType();
            try
            {
                // Extract parent ID based on authenticated user
                var userId = _jwt.ExtractUserId();
                var data_access_Service = new ExtractParentId(_dbContext);
                var parentId = await data_access_Service.GetParentIdAsync(userId);

                // Designation is coalesced to an empty string in the projection, so clients never
                // receive null for it.
                var users = await _dbContext.Users
                    .Where(u => u.ParentId == parentId)
                    .Select(u => new UserListSimpleResponse
                    {
                        Id = u.Id,
                        Name = u.Name,
                        Designation = u.Designation ?? "",
                        Is2FaEnabled=u.Is2FaEnabled,

                    })
                    .ToListAsync();

                //Success Response
                response.StatusCode = 200;
                response.Message = "Users list fetched successfully!";
                // There is no 404 branch here: an account with no users gets 200 and an empty
                // list.
                response.Data = users;
                return response;
            }
            catch (Exception ex)
            {
                // Error Response
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

    }
}
