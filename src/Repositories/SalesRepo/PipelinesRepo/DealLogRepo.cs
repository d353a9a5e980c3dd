/*
 * Writes and reads DealLog rows for a deal, and the writer saves at once, so each log line is
 * committed by its own SaveChangesAsync.
 */
using obnora.Configurations;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.PipelinesRepo;

// The log of a deal: lines written by the deal, activity and product code.
public class DealLogRepo(DatabaseContext context) : IDealLogRepo
{
    public async Task CreatDealLog(Guid authUserId, Guid dealId, string text)
    {
        context.DealLogs.Add(new DealLog { UserId = authUserId, DealId = dealId, Text = text });
        await context.SaveChangesAsync();
    }

    public async Task<ResponseType> GetLogs(Guid dealId)
    {
        // Rows come newest first, and UserName is empty when a log has no linked user. With no
        // rows the answer is 404, yet Data still holds the empty list. Exceptions are not caught
        // here and reach the caller.
        var logs = await context.DealLogs.AsNoTracking().Where(l => l.DealId == dealId).OrderByDescending(l => l.CreatedAt)
            .Select(l => new { l.Id, l.Text, UserName = l.User != null ? l.User.Name : "", l.CreatedAt }).ToListAsync();
        return new ResponseType { StatusCode = logs.Any() ? 200 : 404, Message = logs.Any() ? "Logs fetched successfully." : "logs not found.", Data = logs };
    }
}
