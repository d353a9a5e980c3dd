/*
 * Writes and reads activity logs; CreateActivityLog returns a bare Task with no ResponseType.
 */
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo;

public interface IActivityLogsRepo
{
    Task CreateActivityLog(Guid authUserId, Guid activityId, string text);
    Task<ResponseType> GetLogs(Guid activityId);
}
