/*
 * Reads and changes activity records that belong to the caller's parent account, and builds the
 * pipeline-and-deal dropdown data. Every public method first resolves the caller from the JWT and
 * then maps them to a parent id through ExtractParentId. Rows are looked up by that parent id, so
 * a child user works on the parent's data. The open and close paths share
 * GetOrCreateDefaultActivityStatusesAsync, which makes sure the "Open" and "Closed" status rows
 * exist before an activity is compared with them. Each public method wraps its work in a try block
 * and reports the outcome as a ResponseType status code instead of throwing.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using obnora.Configurations;
using obnora.DTO.Sales.PipelineDto;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using FluentValidation;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Azure;
using Azure.Core;
using System.Data;
using Microsoft.Extensions.Options;
namespace obnora.Repositories.SalesRepo.ActivitiesRepo;
public partial class ActivityRepo : IActivitiesRepo
{

    #region Fetch Filter DDL (with permission filtering)
    /// <summary>
    /// Builds the pipeline and deal dropdown for the caller. The parent account gets every pipeline
    /// it owns, nested by parent pipeline, and a child user is routed to a user-scoped query.
    /// </summary>
    public async Task<ResponseType> GetPipelineDealsDDL()
    {
        try
        {
            Guid userId = _jwt.ExtractUserId();
            var ep = new ExtractParentId(_dbContext);
            Guid parentId = await ep.GetParentIdAsync(userId);
            // A user counts as the parent when GetParentIdAsync hands back their own id. For
            // example, a parent whose id is U gets U back, while a child gets their parent's id.
            bool isParent = parentId == userId;

            var pipelinesWithTickets = new List<PipelineDealsDto>();

            if (isParent)
            {
                pipelinesWithTickets = await FetchPipelinesForParent(parentId);
            }
            else
            {
                pipelinesWithTickets = await FetchPipelinesForChildUser(userId);
            }

            // If no pipelines found
            if (!pipelinesWithTickets.Any())
            {
                // An empty list is reported as 404 instead of a 200 with no data, so callers must
                // treat 404 here as "nothing to show".
                return new ResponseType
                {
                    StatusCode = 404,
                    Message = "No pipeline and tickets found."
                };
            }

            return new ResponseType
            {
                StatusCode = 200,
                Message = "Pipeline and tickets fetch successfully.",
                Data = pipelinesWithTickets
            };
        }
        catch (Exception ex)
        {
            // Any exception becomes a 500 whose message is the innermost available message, which
            // is the same pattern as the other methods in this class.
            return new ResponseType
            {
                StatusCode = 500,
                Message = ex.InnerException?.Message ?? ex.Message
            };
        }
    }
    /// <summary>
    /// Child users are passed straight to GetPipelineAndDealsByUserIdAsync with their own id, not
    /// the parent id.
    /// </summary>
    private Task<List<PipelineDealsDto>> FetchPipelinesForChildUser(Guid userId) => GetPipelineAndDealsByUserIdAsync(userId);

    // The account's top pipelines with their deals and their child pipelines.
    private async Task<List<PipelineDealsDto>> FetchPipelinesForParent(Guid parentId)
    {
        // One query loads every non-deleted pipeline of the parent. Deals are flattened across all
        // of a pipeline's boards, soft-deleted deals are dropped, and the list is sorted by name
        // before the nesting below runs in memory.
        var pipelines = await _dbContext.Pipelines.AsNoTracking().Where(p => p.UserId == parentId && !p.IsDeleted)
            .Select(p => new { p.Id, p.Name, p.ParentId, Deals = p.Boards!.SelectMany(b => b.Deals!).Where(d => !d.IsDeleted).Select(d => new DealInPipelineDto { Id = d.Id, Label = d.Name }).ToList() })
            .OrderBy(p => p.Name).ToListAsync();
        // Only pipelines with no ParentId become top-level entries, and each one gets its direct
        // children as ChildPipelines. For example, A (no parent) and B (parent A) give one entry A
        // with child B. A pipeline whose parent is itself a child appears nowhere in the result,
        // and the name order from the query is kept at both levels.
        return pipelines.Where(p => p.ParentId == null).Select(p => new PipelineDealsDto
        {
            Id = p.Id, Label = p.Name!, Deals = p.Deals,
            ChildPipelines = pipelines.Where(c => c.ParentId == p.Id).Select(c => new ChildPipelineDto { Id = c.Id, Label = c.Name!, Deals = c.Deals }).ToList()
        }).ToList();
    }
    #endregion

    #region Update Activity Status
    /// <summary>
    /// Sets an activity's status to any status id, or clears it, and then writes an activity log
    /// entry.
    /// </summary>
    public async Task<ResponseType> UpdateStatus(Guid Id, Guid statusId)
    {
        try
        {

            Guid authUserId = _jwt.ExtractUserId();

            var ep = new ExtractParentId(_dbContext);
            Guid parentId = await ep.GetParentIdAsync(authUserId);

            // The activity must be owned by the parent account, so an id from another account
            // gives the same 404 as a missing one.
            var activity = await _dbContext.Activities.FirstOrDefaultAsync(a => a.Id == Id && a.UserId == parentId);
            if (activity is null)
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Message = "No activity found"
                };
            }

            // Guid.Empty is the signal to clear the status, so the activity is stored with no
            // status instead of pointing at an empty id.
            activity.ActivityStatusId = statusId != Guid.Empty ? statusId : null;

            _dbContext.Activities.Update(activity);
            // The change is saved before the log entry is written. If CreateActivityLog throws,
            // the status change stays saved but the caller still gets a 500.
            await _dbContext.SaveChangesAsync();

            // Create Activity Log
            await _activityLogsRepo.CreateActivityLog(authUserId, activity.Id, $"<div><div>Activity status updated</div>" + $"<div style='font-weight: 600;'>{System.Net.WebUtility.HtmlEncode(activity.Name)}</div></div>");

            return new ResponseType
            {
                StatusCode = 200,
                Message = $"Status has been changed successfully"
            };
        }
        catch (Exception ex)
        {
            return new ResponseType
            {
                StatusCode = 500,
                Message = ex.InnerException?.Message ?? ex.Message
            };
        }
    }
    #endregion

    #region Close Activity
    /// <summary>
    /// Moves an activity to the parent account's "Closed" status, or returns a conflict if it is
    /// already there.
    /// </summary>
    public async Task<ResponseType> CloseActivity(Guid activityId)
    {
        try
        {
            Guid authUserId = _jwt.ExtractUserId();

            var ep = new ExtractParentId(_dbContext);
            Guid parentId = await ep.GetParentIdAsync(authUserId);

            // ActivityStatus is included only so that the previous status name can be shown in the
            // log message.
            var activity = await _dbContext.Activities
                .Include(a => a.ActivityStatus)
                .FirstOrDefaultAsync(a => a.Id == activityId && a.UserId == parentId);

            if (activity is null)
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Message = "No activity found"
                };
            }

            // Get or create default statuses for this user
            var (openStatus, closedStatus) = await GetOrCreateDefaultActivityStatusesAsync(parentId);

            // Check if activity is already closed
            if (activity.ActivityStatusId == closedStatus.Id)
            {
                // Closing an activity that is already closed returns 409, while opening one that
                // is already open returns 200.
                return new ResponseType
                {
                    StatusCode = 409,
                    Message = "Activity is already closed"
                };
            }

            // An activity with no status is logged as coming from "Open".
            string previousStatusName = activity.ActivityStatus?.Name ?? "Open";
            // The closed status row may have been created moments earlier by
            // GetOrCreateDefaultActivityStatusesAsync, which saves it before this assignment.
            activity.ActivityStatusId = closedStatus.Id;

            _dbContext.Activities.Update(activity);
            await _dbContext.SaveChangesAsync();

            // Create Activity Log
            await _activityLogsRepo.CreateActivityLog(authUserId, activity.Id, $"<div><div>Activity status updated from {previousStatusName} to {closedStatus.Name}</div>" + $"<div style='font-weight: 600;'>{System.Net.WebUtility.HtmlEncode(activity.Name)}</div></div>");

            return new ResponseType
            {
                StatusCode = 200,
                Message = "Activity has been closed successfully"
            };
        }
        catch (Exception ex)
        {
            return new ResponseType
            {
                StatusCode = 500,
                Message = ex.InnerException?.Message ?? ex.Message
            };
        }
    }
    #endregion

    #region Open Activity
    /// <summary>
    /// Moves an activity to the parent account's "Open" status. It mirrors CloseActivity, except
    /// that a no-op counts as success.
    /// </summary>
    public async Task<ResponseType> OpenActivity(Guid activityId)
    {
        try
        {
            Guid authUserId = _jwt.ExtractUserId();

            var ep = new ExtractParentId(_dbContext);
            Guid parentId = await ep.GetParentIdAsync(authUserId);

            var activity = await _dbContext.Activities
                .Include(a => a.ActivityStatus)
                .FirstOrDefaultAsync(a => a.Id == activityId && a.UserId == parentId);

            if (activity is null)
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Message = "No activity found"
                };
            }

            // Get or create default statuses for this user
            var (openStatus, closedStatus) = await GetOrCreateDefaultActivityStatusesAsync(parentId);

            // Check if activity is already open
            if (activity.ActivityStatusId == openStatus.Id)
            {
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Activity is already open"
                };
            }

            // An activity with no status is logged as coming from "Closed", the opposite of the
            // fallback in CloseActivity.
            string previousStatusName = activity.ActivityStatus?.Name ?? "Closed";
            activity.ActivityStatusId = openStatus.Id;

            _dbContext.Activities.Update(activity);
            await _dbContext.SaveChangesAsync();

            // Create Activity Log
            await _activityLogsRepo.CreateActivityLog(authUserId, activity.Id, $"<div><div>Activity status updated from {previousStatusName} to {openStatus.Name}</div>" + $"<div style='font-weight: 600;'>{System.Net.WebUtility.HtmlEncode(activity.Name)}</div></div>");

            return new ResponseType
            {
                StatusCode = 200,
                Message = "Activity has been opened successfully"
            };
        }
        catch (Exception ex)
        {
            return new ResponseType
            {
                StatusCode = 500,
                Message = ex.InnerException?.Message ?? ex.Message
            };
        }
    }
    #endregion

    #region Delete Activity
    /// <summary>
    /// Removes an activity owned by the parent account together with its notes, attachments,
    /// assigned users, logs and tasks.
    /// </summary>
    public async Task<ResponseType> DeleteActivity(Guid Id)
    {
        try
        {

            Guid authUserId = _jwt.ExtractUserId();
            var ep = new ExtractParentId(_dbContext);
            Guid parentId = await ep.GetParentIdAsync(authUserId);

            var activity = await _dbContext.Activities
                .Include(x => x.ActivityUsers)
                .Where(a => a.Id == Id && a.UserId == parentId)
                .FirstOrDefaultAsync();
            if (activity is null)
            {
                return new ResponseType
                {
                    StatusCode = 404,
                    Message = "No activity found"
                };
            }

            // The dependent rows are removed before the activity row itself. Each group is saved
            // on its own, so an exception partway through leaves the earlier removals saved and
            // returns a 500.
            var notes = await _dbContext.Notes.Where(a => a.ActivityId == activity.Id).ToListAsync();
            if (notes.Any())
            {
                _dbContext.Notes.RemoveRange(notes);
                await _dbContext.SaveChangesAsync();
            }

            var attachments = await _dbContext.Attachments.Where(a => a.ActivityId == activity.Id).ToListAsync();
            if (attachments.Any())
            {
                _dbContext.Attachments.RemoveRange(attachments);
                await _dbContext.SaveChangesAsync();
            }

            // The included ActivityUsers collection only gates this step. The rows to remove come
            // from a fresh query by activity id.
            if (activity.ActivityUsers != null)
            {
                var users = await _dbContext.ActivityUsers.Where(a => a.ActivityId == activity.Id).ToListAsync();
                _dbContext.ActivityUsers.RemoveRange(users);
                await _dbContext.SaveChangesAsync();
            }

            var logs = await _dbContext.ActivityLogs.Where(a => a.ActivityId == activity.Id).ToListAsync();
            if (logs.Any())
            {
                _dbContext.ActivityLogs.RemoveRange(logs);
                await _dbContext.SaveChangesAsync();
            }

            var activityTask = await _dbContext.ActivityTasks.Where(a => a.ActivityId == activity.Id).ToListAsync();
            if (activityTask.Any())
            {
                _dbContext.ActivityTasks.RemoveRange(activityTask);
                await _dbContext.SaveChangesAsync();
            }

            // The activity row is removed last, once all the dependent rows above are gone.
            _dbContext.Activities.Remove(activity);
            await _dbContext.SaveChangesAsync();

            return new ResponseType
            {
                StatusCode = 200,
                Message = $"Activity deleted successfully"
            };
        }
        catch (Exception ex)
        {
            return new ResponseType
            {
                StatusCode = 500,
                Message = ex.InnerException?.Message ?? ex.Message
            };
        }
    }
    #endregion

    #region Delete Activity Status
    /// <summary>
    /// Removes a custom activity status. Any activities still using it are moved to statusId first,
    /// and a null statusId leaves them with no status.
    /// </summary>
    public async Task<ResponseType> DeleteActivityStatus(Guid Id, Guid? statusId)
    {
        try
        {
            Guid authUserId = _jwt.ExtractUserId();
            var ep = new ExtractParentId(_dbContext);
            Guid parentId = await ep.GetParentIdAsync(authUserId);

            var activityStatus = await _dbContext.ActivityStatuses
                .Include(a => a.Activities)
                .Where(a => a.Id == Id && a.UserId == parentId)
                .FirstOrDefaultAsync();

            if (activityStatus is null)
            {
                // A missing status, or one owned by another account, is reported with status code
                // 200 rather than 404.
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "No Activity Status found"
                };
            }

            // Statuses of type Active or Closed are the defaults created by
            // GetOrCreateDefaultActivityStatusesAsync, and they are refused with 409.
            if (activityStatus.StatusType == ActivityStatusType.Active || activityStatus.StatusType == ActivityStatusType.Closed)
            {
                return new ResponseType
                {
                    StatusCode = 409,
                    Message = "Cannot delete default activity statuses."
                };
            }

            // The included Activities are re-pointed and saved before the status row is removed,
            // so no activity still refers to it when it is deleted.
            if (activityStatus.Activities.Any())
            {
                foreach (var activity in activityStatus.Activities)
                {
                    activity.ActivityStatusId = statusId;
                }

                _dbContext.Activities.UpdateRange(activityStatus.Activities);
                await _dbContext.SaveChangesAsync();
            }

            _dbContext.ActivityStatuses.Remove(activityStatus);
            await _dbContext.SaveChangesAsync();

            return new ResponseType
            {
                StatusCode = 200,
                Message = "Activity Status deleted successfully"
            };
        }
        catch (Exception ex)
        {
            return new ResponseType
            {
                StatusCode = 500,
                Message = ex.InnerException?.Message ?? ex.Message
            };
        }
    }
    #endregion

    #region Private Methods for Default Activity Statuses
    /// <summary>
    /// Looks up the parent account's "Open" and "Closed" statuses by name, ignoring case, and adds
    /// any that are missing. It returns both as tracked entities with ids.
    /// </summary>
    private async Task<(ActivityStatus openStatus, ActivityStatus closedStatus)> GetOrCreateDefaultActivityStatusesAsync(Guid parentUserId)
    {
        // Names are compared in lowercase, so rows named "OPEN" or "closed" count as the defaults.
        // When several rows match the same name, the first one returned is used.
        var existingStatuses = await _dbContext.ActivityStatuses
            .Where(s => s.UserId == parentUserId && (s.Name.ToLower() == "open" || s.Name.ToLower() == "closed"))
            .ToListAsync();

        var openStatus = existingStatuses.FirstOrDefault(s => s.Name.ToLower() == "open");
        var closedStatus = existingStatuses.FirstOrDefault(s => s.Name.ToLower() == "closed");

        if (openStatus == null)
        {
            // A new "Open" row gets StatusType Active. That type is what DeleteActivityStatus
            // checks to refuse deleting it.
            openStatus = new ActivityStatus
            {
                Id = Guid.NewGuid(),
                Name = "Open",
                Color = "#28a745", // Green
                StatusType = ActivityStatusType.Active,
                UserId = parentUserId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            _dbContext.ActivityStatuses.Add(openStatus);
        }

        if (closedStatus == null)
        {
            closedStatus = new ActivityStatus
            {
                Id = Guid.NewGuid(),
                Name = "Closed",
                Color = "#6c757d", // Gray
                StatusType = ActivityStatusType.Closed,
                UserId = parentUserId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            _dbContext.ActivityStatuses.Add(closedStatus);
        }

        // The save runs whenever the context has pending changes. That covers newly added defaults
        // and also any other tracked change made before this call.
        if (openStatus == null || closedStatus == null || _dbContext.ChangeTracker.HasChanges())
        {
            await _dbContext.SaveChangesAsync();
        }

        return (openStatus, closedStatus);
    }
    #endregion
}
