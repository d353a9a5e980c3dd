/*
 * Collects four id–name lists for the signed-in user's account in one response: users, teams, tags
 * and pipelines. The account is found by turning the JWT user into a parent id, and each list is
 * then filtered by that id and sorted by name. The queries are awaited one after another because
 * EF Core does not allow one DbContext to run operations concurrently. Any exception becomes a 500
 * response that carries the inner message when there is one.
 */
using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;

namespace obnora.Repositories.SalesRepo
{
    // The lists that the sales forms choose from, for the signed-in user's account in one call.
    public class DropDownRepo : IDropDownRepo
    {
        private readonly DatabaseContext _dbContext;
        private readonly IJwtToken _jwt;

        public DropDownRepo(DatabaseContext dbContext, IJwtToken jwt)
        {
            _dbContext = dbContext;
            _jwt = jwt;
        }

        public async Task<ResponseType> GetDropdownData()
        {
            var response = new ResponseType();
            try
            {
                var parentId = await new ExtractParentId(_dbContext).GetParentIdAsync(_jwt.ExtractUserId());
                // Users are the row whose Id is parentId plus the rows whose ParentId is parentId,
                // and only those with Active status.
                var users = await _dbContext.Users
                    .Where(u => (u.Id == parentId || u.ParentId == parentId) && u.Status == UserStatus.Active)
                    .OrderBy(u => u.Name).Select(u => new { u.Id, u.Name }).ToListAsync();
                var teams = await _dbContext.Teams.Where(t => t.UserId == parentId)
                    .OrderBy(t => t.Name).Select(t => new { t.Id, t.Name }).ToListAsync();
                var tags = await _dbContext.Tags.Where(t => t.UserId == parentId)
                    .OrderBy(t => t.Name).Select(t => new { t.Id, t.Name }).ToListAsync();
                var pipelines = await _dbContext.Pipelines.Where(p => p.UserId == parentId)
                    .OrderBy(p => p.Name).Select(p => new { p.Id, p.Name }).ToListAsync();

                response.StatusCode = 200;
                response.Message = "Dropdown data fetched successfully.";
                // Empty lists still give 200, and the client receives four arrays of { Id, Name }
                // under these property names.
                response.Data = new { Users = users, Teams = teams, Tags = tags, Pipelines = pipelines };
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
    }
}
