/*
 * Builds the user and team lists for a dropdown, scoped to the caller identified by the JWT. The
 * caller's id is compared with the parent id looked up from the database, and that choice picks
 * the branch. If they match, the lists are built from parent ownership. If not, they come from the
 * caller's team memberships. Both lists hold anonymous Id/Name pairs sorted by name and are
 * returned together in one ResponseType.
 */
using obnora.Models;
using obnora.Utils.TokenClaims;
using obnora.Utils.ResponseTypes;
using obnora.Utils.Helper;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo
{
    public partial class ActivityRepo : IActivitiesRepo
    {
        /// <summary>
        /// Returns the same result as GetJuniorUsersTeamNameOnly.
        /// </summary>
        public Task<ResponseType> GetUsersTeamsDDL() => GetJuniorUsersTeamNameOnly();

        public async Task<ResponseType> GetJuniorUsersTeamNameOnly()
        {
            ResponseType response = new ResponseType();
            try
            {
                Guid userId = _jwt.ExtractUserId();
                ExtractParentId extractParentId =
                    new ExtractParentId(_context);
                Guid parentId = await extractParentId.GetParentIdAsync(userId);
                List<object> users = new List<object>();
                List<object> teams = new List<object>();
                // This branch runs only when the parent lookup returns the caller's own id.
                if (userId == parentId)
                {
                    // Only active users are kept; teams below are not filtered by any status.
                    users = await _context.Users.Where(u => u.ParentId == parentId && u.Status == Utils.Enums.UserStatus.Active)
                        .Select(u => new {
                            Id = u.Id,        
                            Name = u.Name  
                        }).OrderBy(u => u.Name)
                        .ToListAsync<object>();
                    teams = await _context.Teams.Where(x => x.UserId == parentId)
                        .Select(u => new
                        {
                            Id = u.Id,
                            Name = u.Name 
                        }).OrderBy(u => u.Name)
                        .ToListAsync<object>();
                }
                else
                {
                    // The team ids are loaded first so that Contains on the list becomes an IN
                    // filter in the next query.
                    List<Guid> teamIds = await _context.UserTeams.Where(x => x.UserId == userId).Select(x => x.TeamId).ToListAsync();
                    // Lists active members of every team the caller belongs to, the caller
                    // included. A member sharing two teams with the caller yields two UserTeams
                    // rows, which Distinct merges into one Id/Name pair.
                    users = await _context.UserTeams.Include(x => x.User)
                        .Where(x => teamIds.Contains(x.TeamId) && x.User.Status == Utils.Enums.UserStatus.Active)
                        .Select(u => new
                        {
                            Id = u.UserId,
                            Name = u.User.Name
                        }).Distinct().OrderBy(u => u.Name)
                        .ToListAsync<object>();

                    teams = await _context.UserTeams.Include(x => x.Team).Where(x => x.UserId == userId)
                        .Select(u => new
                        {
                            Id = u.TeamId,
                            Name = u.Team.Name
                        }).OrderBy(u => u.Name)
                        .ToListAsync<object>();
                }

                // A 404 is returned only when both lists are empty; one empty list still gives
                // 200.
                if (!users.Any() && !teams.Any())
                {
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Message = "No users or teams found!";
                    return response;
                }

                response.StatusCode = StatusCodes.Status200OK;
                response.Message = "Users and teams fetched successfully.";
                response.Data = new
                {
                    users,
                    teams
                };
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = StatusCodes.Status500InternalServerError;
                // The inner exception's message is used when there is one, otherwise the outer
                // message.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
    }
}
