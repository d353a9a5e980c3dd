/*
 * Resolves the VisibilityLevel a user holds for the module named by visibilityFor. It uses one
 * untracked query that loads the user's role, its permissions and their modules.
 */
using obnora.Configurations;
using obnora.Utils.Enums;
using Microsoft.EntityFrameworkCore;

namespace obnora.Utils.Helper
{
    public class GetVisibilityLevel
    {
        private readonly DatabaseContext _dbContext;

        public GetVisibilityLevel(DatabaseContext dbContext)
        {
            _dbContext = dbContext;
        }

       public async Task<RoleEnums.VisibilityLevel> GetVisibilityAsync(Guid userId, string visibilityFor)
        {
            var user = await _dbContext.Users
                .Include(x => x.Role)
                    .ThenInclude(r => r.Permissions)
                        .ThenInclude(p => p.AppModule)
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == userId);

            if (user?.Role == null)
            {
                return RoleEnums.VisibilityLevel.Self; // Default
            }

            // A user with no ParentId gets All before any permission is checked, whatever the role
            // grants.
            if (user.ParentId == null)
            {
                return RoleEnums.VisibilityLevel.All;
            }

            // Module names must match exactly. With no matching permission the level falls back to
            // Self, as it does for a missing user or role.
            var permission = user.Role.Permissions
                .Where(per => per.AppModule.Name == visibilityFor)
                .FirstOrDefault();

            return permission?.VisibilityLevel ?? RoleEnums.VisibilityLevel.Self;
        }

    }
}
