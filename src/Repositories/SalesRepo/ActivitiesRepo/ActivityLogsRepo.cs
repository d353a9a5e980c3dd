/*
 * Writes and reads activity log entries through the EF Core database context. CreateActivityLog
 * adds one row tied to a user and an activity and saves it immediately. GetLogs loads an
 * activity's rows with their users, newest first, and converts their timestamps to the caller's
 * local time and formats, read from the JWT. It then returns the projected rows wrapped in a
 * ResponseType with a status code.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using obnora.Configurations;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.Models;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo;

public class ActivityLogsRepo : IActivityLogsRepo
{
    private readonly DatabaseContext _context;
    private readonly ITimezoneHelper _timezoneHelper;
    private readonly IJwtToken _jwt;

    public ActivityLogsRepo(DatabaseContext _context, ITimezoneHelper _timezoneHelper, IJwtToken _jwt)
    {
        this._context = _context;
        this._timezoneHelper = _timezoneHelper;
        this._jwt = _jwt;
    }

    public async Task CreateActivityLog(Guid authUserId, Guid activityId, string text)
    {
        try
        {
            var data = new ActivityLog
            {
                UserId = authUserId,
                ActivityId = activityId,
                Text = text
            };
            _context.ActivityLogs.Add(data);

            // Each call commits its own row straight away, and any save error propagates to the
            // caller.
            await _context.SaveChangesAsync();
        }
        catch (Exception)
        {
            throw;
        }
    }

    public async Task<ResponseType> GetLogs(Guid activityId)
    {
        var response = new ResponseType();

        try
        {
            // These settings come from the current caller's token claims, so the same logs can be
            // formatted differently for different callers.
            string userTimezone = _jwt.ExtractTimezone();
            string userDateFormat = _jwt.ExtractDateFormat();
            string userTimeFormat = _jwt.ExtractTimeFormat();

            var logs = await _context.ActivityLogs
                .AsNoTracking()
                .Include(x => x.User)
                .AsNoTracking()
                .Where(x => x.ActivityId == activityId)
                .OrderByDescending(x => x.CreatedAt)
                .ToListAsync();

            // Convert dates after fetching
            logs.ConvertDatesToLocalTime(_timezoneHelper, userTimezone, userDateFormat, userTimeFormat);

            // UserName becomes an empty string when a log has no linked user.
            var result = logs
                .Select(log => new ViewContactLogs()
                {
                    Id = log.Id,
                    UserName = log.User != null ? log.User.Name : "",
                    Text = log.Text,
                    CreatedAt = log.CreatedAt,
                    UpdatedAt = log.UpdatedAt,
                    FormattedCreatedAt = log.FormattedCreatedAt,
                    FormattedUpdatedAt = log.FormattedUpdatedAt
                })
                .ToList();

            // An activity with no logs yields 404 rather than 200 with an empty list, so callers
            // must treat 404 as "no logs".
            if (!result.Any())
            {
                response.StatusCode = 404;
                response.Message = "logs not found.";
                return response;
            }

            response.StatusCode = 200;
            response.Message = "Logs fetched successfully.";
            response.Data = result;
            return response;
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            // The inner exception's message is used when present, otherwise the outer one;
            // failures reach callers only as this 500 response.
            response.Message = ex.InnerException?.Message ?? ex.Message;
            return response;
        }
    }
}
