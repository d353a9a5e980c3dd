using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.Models;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.PipelinesRepo;

// The deal's log that the mail code writes to (group D's class; this is the least that the Outlook service needs).
public class DealLogRepo(DatabaseContext context) : IDealLogRepo
{
    public async Task CreatDealLog(Guid authUserId, Guid dealId, string text)
    {
        context.DealLogs.Add(new DealLog { DealId = dealId, UserId = authUserId, Text = text });
        await context.SaveChangesAsync();
    }

    public async Task<ResponseType> GetLogs(Guid dealId) =>
        new() { StatusCode = 200, Message = "Logs fetched successfully!", Data = await context.DealLogs.Where(l => l.DealId == dealId).ToListAsync() };
}
