using obnora.Configurations;
using Microsoft.EntityFrameworkCore;

namespace obnora.Utils.Helper;

// The owner of the account that a user belongs to: the user's parent, or the user when it has none.
public class ExtractParentId(DatabaseContext dbContext) : IExtractParentId
{
    public async Task<Guid> GetParentIdAsync(Guid id)
    {
        var parentId = await dbContext.Users.Where(u => u.Id == id).Select(u => u.ParentId).FirstOrDefaultAsync();
        return parentId ?? id;
    }
}
