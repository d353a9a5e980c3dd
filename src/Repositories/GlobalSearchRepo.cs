/*
 * Runs a case-insensitive substring search over deals, organizations and contacts for the current
 * user and returns the matches as one mixed list inside a ResponseType. SearchAsync takes the
 * caller's id from the JWT, resolves their parent account, and for each category the filter
 * selects calls either a parent helper (rows owned by the parent id) or a child helper (rows
 * linked to the user directly or through their teams). All queries run one after another on the
 * shared DatabaseContext, which EF Core requires because a context cannot run overlapping
 * operations. The status is 200 with results, 404 with an empty list, or 500 with the exception
 * message.
 */
using obnora.Configurations;
using obnora.DTO.Sales.PipelineDto.GlobalSearch;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
namespace obnora.Repositories
{
    public class GlobalSearchRepo : IGlobalSearchRepo
    {
        private readonly DatabaseContext _dbContext;
        private readonly IJwtToken _jwt;
        public GlobalSearchRepo(IJwtToken jwt, DatabaseContext context)
        {
            _dbContext = context;
            _jwt = jwt;
        }
        /// <summary>
        /// Results are appended in a fixed order: deals, then organizations, then contacts. The
        /// list holds object because deals and the other categories use different DTO types. A
        /// filter value other than All, Deals, Organization or Contact matches no branch, so the
        /// result is a 404.
        /// </summary>
        public async Task<ResponseType> SearchAsync(string searchTerm, GlobalSearchFilter filter)
        {
            try
            {
                // Get current user and parent info
                Guid userId = _jwt.ExtractUserId();
                var helper = new ExtractParentId(_dbContext);
                // A user whose resolved parent id equals their own id is treated as the parent
                // account below.
                Guid parentId = await helper.GetParentIdAsync(userId);

                // Initialize results list
                var results = new List<object>();
                // A null or empty term leaves this as "", and that value is still passed to every
                // query.
                string normalizedSearchTerm = "";
                // Check if current user is parent
                bool isParent = parentId == userId;
                // Because the two checks are joined with ||, any non-empty string passes, so a
                // whitespace-only term is lowercased and searched as is.
                if (!string.IsNullOrEmpty(searchTerm) || !string.IsNullOrWhiteSpace(searchTerm))
                {
                    // Lowercasing here pairs with ToLower() on each column in the queries, so both
                    // sides are compared in lower case; for example, "AcMe" becomes "acme" and
                    // matches a deal named "ACME Corp".
                    normalizedSearchTerm = searchTerm.ToLower();
                }
                // Handle deals search based on role
                if (filter == GlobalSearchFilter.All || filter == GlobalSearchFilter.Deals)
                {
                    // Parents search by ownership (UserId equals the parent id), while other users
                    // only see rows they are assigned to.
                    if (isParent)
                    {
                        // For parent: fetch all deals belonging to parent
                        var deals = await FetchDealsForParent(parentId, normalizedSearchTerm);
                        results.AddRange(deals);
                    }
                    else
                    {
                        // For child: fetch deals assigned to child either directly or through team
                        var deals = await FetchDealsForChildUser(userId, normalizedSearchTerm);
                        results.AddRange(deals);
                    }
                }

                // Handle organizations search based on role
                if (filter == GlobalSearchFilter.All || filter == GlobalSearchFilter.Organization)
                {
                    if (isParent)
                    {
                        var organizations = await FetchOrganizationsForParent(parentId, normalizedSearchTerm);
                        results.AddRange(organizations);
                    }
                    else
                    {
                        var organizations = await FetchOrganizationsForChild(userId, normalizedSearchTerm);
                        results.AddRange(organizations);
                    }
                }

                // Handle contacts search based on role
                if (filter == GlobalSearchFilter.All || filter == GlobalSearchFilter.Contact)
                {
                    if (isParent)
                    {
                        var contacts = await FetchContactsForParent(parentId, normalizedSearchTerm);
                        results.AddRange(contacts);
                    }
                    else
                    {
                        var contacts = await FetchContactsForChild(userId, normalizedSearchTerm);
                        results.AddRange(contacts);
                    }
                }
                // Create final response
                if (results.Count == 0)
                {
                    // An empty match is reported as 404, but Data still carries the empty list so
                    // callers get the same shape as a hit.
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "search results not found",
                        Data = results,
                    };
                }
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "search results found",
                    Data = results,
                };
            }
            catch (Exception error)
            {
                // When present, the inner exception's message is preferred, since it usually
                // carries the database provider's detail.
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = error.InnerException?.Message ?? error.Message ?? ""
                };
            }
        }

        #region Helper Methods for Deals
        // Fetch all deals belonging to parent
        private async Task<List<GlobalSearchDealDto>> FetchDealsForParent(Guid parentId, string searchTerm)
        {
            // PipelineId is read through the Board navigation inside the projection, so EF Core
            // builds the join in SQL and the query needs no Include. AsNoTracking keeps the
            // context from tracking the read.
            var deals = await _dbContext.Deals
                .AsNoTracking()
                .Where(d => d.UserId == parentId && d.Name.ToLower().Contains(searchTerm))
                .Select(d => new GlobalSearchDealDto
                {
                    Id = d.Id,
                    PipelineId = d.Board.PipelineId,
                    Name = d.Name,
                    Type = "deals"
                })
                .ToListAsync();
            return deals;
        }
        // Fetch deals assigned to child either directly ( DealUser) or through team ( UserTeam )
        private async Task<List<GlobalSearchDealDto>> FetchDealsForChildUser(Guid childId, string searchTerm)
        {
            // Get teams the user belongs to
            var teamIds = await _dbContext.UserTeams
                .Where(x => x.UserId == childId)
                .Select(x => x.TeamId)
                .ToListAsync();

            // Fetch assigned deals
            var deals = await _dbContext.Deals
                .Include(d => d.DealTeams)
                .Where(d => (d.DealUsers.Any(u => u.UserId == childId) ||  d.DealTeams.Any(dt => teamIds.Contains(dt.TeamId))) && d.Name.ToLower().Contains(searchTerm))
                .Select(d => new GlobalSearchDealDto
                {
                    Id = d.Id,
                    PipelineId = d.Board.PipelineId,
                    Name = d.Name,
                    Type = "deals"
                })
                .ToListAsync();

            // Team ids are loaded first and then sent into the deals query as a list for Contains.
            // A deal matches if the user is in DealUsers or any of its DealTeams is one of the
            // user's teams; each deal is one row, so a deal reachable both ways appears once.
            return deals;
        }

        #endregion

        #region Helper Methods for Organizations
        // Fetch all organizations belonging to parent
        private async Task<List<GlobalSearchDto>> FetchOrganizationsForParent(Guid parentId, string searchTerm)
        {
            // Only organizations whose UserId is the parent id are returned; assignments to users
            // or teams are not consulted for the parent.
            var organizations = await _dbContext.Organizations
                .AsNoTracking()
                .Where(o => o.UserId == parentId && o.Name.ToLower().Contains(searchTerm))
                .Select(o => new GlobalSearchDto
                {
                    Id = o.Id,
                    Name = o.Name,
                    Type = "organizations"
                })
                .ToListAsync();
            return organizations;
        }
        // Fetch organizations assigned to child either directly in organization model or through team in organizaiton team model
        private async Task<List<GlobalSearchDto>> FetchOrganizationsForChild(Guid childId, string searchTerm)
        {
            // Each child helper loads the user's team ids again, so an All search for a child runs
            // this UserTeams query three times.
            var teamIds = await _dbContext.UserTeams
                .Where(x => x.UserId == childId)
                .Select(x => x.TeamId)
                .ToListAsync();

            // If the user belongs to no team, teamIds is empty, the team branch matches nothing,
            // and only direct OrganizationUsers links count.
            var organizations = await _dbContext.Organizations
                .AsNoTracking()
                .Where(o => (o.OrganizationUsers.Any(ou => ou.UserId == childId) || o.OrganizationTeams.Any(ot => teamIds.Contains(ot.TeamId))) && o.Name.ToLower().Contains(searchTerm))
                .Select(o => new GlobalSearchDto
                {
                    Id = o.Id,
                    Name = o.Name,
                    Type = "organizations"
                })
                .ToListAsync();
            return organizations;
        }
        #endregion

        #region Helper Methods for Contacts

        // Fetch all contacts belonging to  parent
        private async Task<List<GlobalSearchDto>> FetchContactsForParent(Guid parentId, string searchTerm)
        {
            // The term is matched against "FirstName LastName" joined with one space, so it can
            // span both parts; for example, "john s" matches John Smith. The returned Name is
            // built in the same form.
            var contacts = await _dbContext.Contacts
                .AsNoTracking()
                .Where(c => c.UserId == parentId && (c.FirstName + " " + c.LastName).ToLower().Contains(searchTerm))
                .Select(c => new GlobalSearchDto
                {
                    Id = c.Id,
                    Name = $"{c.FirstName}{" "}{c.LastName}",
                    Type = "contacts"
                })
                .ToListAsync();
            return contacts;

        }
        // Fetch contacts assigned to child either directly in contact model or through team in contact team model
        private async Task<List<GlobalSearchDto>> FetchContactsForChild(Guid childId, string searchTerm)
        {
            var teamIds = await _dbContext.UserTeams
                .Where(x => x.UserId == childId)
                .Select(x => x.TeamId)
                .ToListAsync();

            // Same access rule as organizations: a contact matches through ContactUsers for this
            // user or through ContactTeams for any of the user's teams, then must also contain the
            // term in its full name.
            var contacts = await _dbContext.Contacts
                .AsNoTracking()
                .Where(c => (c.ContactUsers.Any(cu => cu.UserId == childId) || c.ContactTeams.Any(ct => teamIds.Contains(ct.TeamId))) && (c.FirstName + " " + c.LastName).ToLower().Contains(searchTerm))
                .Select(c => new GlobalSearchDto
                {
                    Id = c.Id,
                    Name = $"{c.FirstName}{" "}{c.LastName}",
                    Type = "contacts"
                })
                .ToListAsync();
            return contacts;
        }
        #endregion        
    }
}
