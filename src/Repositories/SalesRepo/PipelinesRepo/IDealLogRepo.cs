/*
 * Writes and reads deal logs; writing returns a bare Task.
 */
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.PipelinesRepo;

public interface IDealLogRepo
{
    Task CreatDealLog(Guid authUserId, Guid dealId, string text);
    Task<ResponseType> GetLogs(Guid dealId);
}
