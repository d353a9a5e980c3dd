/*
 * Repository for activity types, scoped to a shared parent account. Each method reads the user id
 * from the JWT and resolves it to a parent id through ExtractParentId. All reads and writes filter
 * on that parent id, so users under the same parent share one set of activity types. Every method
 * returns a ResponseType carrying an HTTP-style status code. Any exception is caught and turned
 * into a 500 whose message is the inner exception's message when there is one.
 */
using System.Threading.Tasks;
using obnora.Configurations;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.ConfigDto.ActivityCrudDto;
using obnora.Models;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.ConfigRepo;

public class ActivityTypeRepo : IActivityTypeRepo
{
    /// <summary>
    /// The context is shared by all methods and is the only store they read from and write to.
    /// </summary>
    private readonly DatabaseContext _dbContext;
    /// <summary>
    /// Supplies the caller's user id, plus the timezone, date format and time format used when
    /// listing.
    /// </summary>
    private readonly IJwtToken _jwt;
    /// <summary>
    /// Passed to the date conversion in GetActivityType.
    /// </summary>
    private readonly ITimezoneHelper _timezoneHelper;

    public ActivityTypeRepo(DatabaseContext dbContext, IJwtToken jwt, ITimezoneHelper timezoneHelper)
    {
        _dbContext = dbContext;
        _jwt = jwt;
        _timezoneHelper = timezoneHelper;
    }

    /// <summary>
    /// Creates an activity type under the caller's parent account, or returns 409 if that account
    /// already has one with the exact same name.
    /// </summary>
    public async Task<ResponseType> AddActivityType(ActivityTypeAddDto activityTypeDto)
    {
        ResponseType response = new ResponseType();
        try
        {
            Guid tokenUserId = _jwt.ExtractUserId();
            var extractParentId = new ExtractParentId(_dbContext);
            var parentId = await extractParentId.GetParentIdAsync(tokenUserId);

            // The duplicate check is scoped to the parent id, so two different parent accounts may
            // each hold the same name.
            var activityTypeExist = _dbContext.ActivityTypes
                .Where(x => x.Name == activityTypeDto.Name && x.UserId == parentId).Any();

            if (activityTypeExist)
            {
                response.StatusCode = 409;
                response.Message = "Activity type with same name already exist.";
                return response;
            }


            var activityType = new ActivityType()
            {
                Name = activityTypeDto.Name,
                UserId = parentId,
            };

            // Only Name and UserId are set here; any other columns keep their entity or database
            // defaults.
            _dbContext.ActivityTypes.Add(activityType);
            await _dbContext.SaveChangesAsync();

            //Reponse
            response.StatusCode = 200;
            response.Message = "Activity type created successfully";
            return response;
        }
        catch (Exception e)
        {
            response.StatusCode = 500;
            // Inner exception text is preferred because EF Core wraps database errors in an outer
            // exception.
            response.Message = e.InnerException?.Message ?? e.Message;
            return response;
        }
    }

    /// <summary>
    /// Lists the parent account's activity types with search, sorting and paging done in memory. It
    /// also returns the four most-used types, alongside the page, under the name averageTimeSpent.
    /// </summary>
    public async Task<ResponseType> GetActivityType(PaginationFilter paginationFilter, string search, string order,
        string sortBy)
    {
        ResponseType response = new ResponseType();

        try
        {
            // Rebuilt through the constructor rather than used directly, so any defaults or limits
            // that the constructor applies take effect.
            var filter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);
            var tokenUserId = _jwt.ExtractUserId();
            var extractParentId = new ExtractParentId(_dbContext);
            var parentId = await extractParentId.GetParentIdAsync(tokenUserId);

            // Activities are included so the usage counts below can be read from the loaded
            // collections.
            var activity = await _dbContext.ActivityTypes
                .Include(a => a.Activities)
                .Where(a => a.UserId == parentId)
                .OrderByDescending(x => x.CreatedAt)
                .ToListAsync();

            // Runs before the projection at 101 so that FormattedCreatedAt is read after the
            // conversion, using the token's timezone and formats.
            activity.ConvertDatesToLocalTime(_timezoneHelper, _jwt.ExtractTimezone(), _jwt.ExtractDateFormat(),
                _jwt.ExtractTimeFormat());
            
            // Ranks by number of linked activities, breaking ties by name, and keeps at most four.
            // For example, counts A=5, B=5, C=2, D=1 and E=0 give A, B, C, D. This list is built
            // before the search filter, so searching does not change it.
            var averageTimeSpent = activity.Select(a =>
            {
                return new
                {
                    ActivityName = a.Name,
                    UsageCount = a.Activities.Count
                };
            }).OrderByDescending(t=>t.UsageCount).ThenBy(a=>a.ActivityName).Take(4).ToList();


            // Name ascending is the default order when no sort is requested.
            var data = activity.Select(x => new
            {
                x.Id,
                name = x.Name,
                formattedCreatedAt = x.FormattedCreatedAt,
                createdAt = x.CreatedAt
            }).OrderBy(x => x.name).ToList();

            if (!string.IsNullOrEmpty(search))
            {
                // Case-insensitive substring match on the name only.
                data = data.Where(t => t.name.ToLower().Contains(search.ToLower())).ToList();
            }

            //Sorting
            if (!string.IsNullOrEmpty(order) && !string.Equals(order, "none", StringComparison.OrdinalIgnoreCase))
            {
                // Only "name" and "createdat" are recognised, matched case-insensitively. Any
                // other value keeps the default name order.
                switch (sortBy.ToLower())
                {
                    //Name
                    case "name":
                        // Any order value other than "asc", compared case-insensitively, sorts
                        // descending.
                        data = order.ToLower() == "asc"
                            ? data.OrderBy(x => x.name).ToList()
                            : data.OrderByDescending(x => x.name).ToList();
                        break;
                    case "createdat":
                        data = order.ToLower() == "asc"
                            ? data.OrderBy(x => x.createdAt).ToList()
                            : data.OrderByDescending(x => x.createdAt).ToList();
                        break;
                }
            }

            // The 404 is checked after the search, so a search with no match returns 404 rather
            // than an empty page.
            if (!data.Any())
            {
                response.StatusCode = 404;
                response.Message = "No activity type found";
                return response;
            }

            // Pages are 1-based. For example, page 3 with size 10 skips 20 rows and takes rows 21
            // to 30.
            var skip = (filter.PageNumber - 1) * filter.PageSize;
            var take = filter.PageSize;

            // Paging metadata below uses the count after search. With 25 rows and size 10, page 2
            // gives HasNext true (20 < 25) and TotalPages 3 (ceiling of 2.5).
            var requestResponse = data.Skip(skip).Take(take);

            //Reponse
            response = new ResponseType()
            {
                StatusCode = 200,
                Message = "Data retrieved successfully",
                Data = new
                {
                    HasNext = filter.PageNumber * filter.PageSize < data.Count(),
                    HasPrevious = filter.PageNumber > 1,
                    CurrentPage = filter.PageNumber,
                    PageSize = filter.PageSize,
                    totalData = data.Count(),
                    TotalPages = (int)Math.Ceiling(data.Count() / (double)filter.PageSize),
                    Data = new
                    {
                        requestResponse,
                        averageTimeSpent
                    }
                }
            };
            return response;
        }
        catch (Exception e)
        {
            response.StatusCode = 500;
            response.Message = e.InnerException?.Message ?? e.Message;
            return response;
        }
    }

    /// <summary>
    /// Returns id and name pairs for a dropdown, ordered by name. The query is projected on the
    /// database side, and the result is 404 when the parent account has no activity types.
    /// </summary>
    public async Task<ResponseType> GetActivityTypeDDL()
    {
        ResponseType response = new ResponseType();

        try
        {
            Guid tokenUserId = _jwt.ExtractUserId();
            var extractParentId = new ExtractParentId(_dbContext);
            var parentId = await extractParentId.GetParentIdAsync(tokenUserId);
            //Select
            var dataDDL = await _dbContext.ActivityTypes
                .Where(a => a.UserId == parentId)
                .Select(a => new
                {
                    id = a.Id,
                    name = a.Name
                }).OrderBy(x => x.name).ToListAsync();

            if (!dataDDL.Any())
            {
                response.StatusCode = 404;
                response.Message = "No activity type found";
                return response;
            }

            //Reponse
            response = new ResponseType()
            {
                StatusCode = 200,
                Message = "Data retrieved successfully",
                Data = dataDDL
            };
            return response;
        }
        catch (Exception e)
        {
            response.StatusCode = 500;
            response.Message = e.InnerException?.Message ?? e.Message;
            return response;
        }
    }

    /// <summary>
    /// Renames an activity type. The caller can only reach a record whose UserId is their parent
    /// id; anything else returns 404.
    /// </summary>
    public async Task<ResponseType> UpdateActivityType(Guid Id, ActivityTypeUpdateDto updateActivityTypeDto)
    {
        ResponseType response = new ResponseType();
        try
        {
            Guid tokenUserId = _jwt.ExtractUserId();
            var extractParentId = new ExtractParentId(_dbContext);
            var parentId = await extractParentId.GetParentIdAsync(tokenUserId);
            var activityTypeToUpdate = await _dbContext.ActivityTypes
                .Where(a => a.Id == Id && a.UserId == parentId).FirstOrDefaultAsync();

            if (activityTypeToUpdate == null)
            {
                response.StatusCode = 404;
                response.Message = "Activity type not found or user does not have permission to update.";
                return response;
            }

            // Looks for any record under the same parent with the new name, and returns 409 if one
            // exists.
            var activityTypeExist = _dbContext.ActivityTypes
                .Where(x => x.Name == updateActivityTypeDto.Name && x.UserId == parentId).Any();

            if (activityTypeExist)
            {
                response.StatusCode = 409;
                response.Message = "Activity type with same name already exist.";
                return response;
            }

            activityTypeToUpdate.Name = updateActivityTypeDto.Name;
            // UpdatedAt is set in UTC, while GetActivityType converts CreatedAt to the token's
            // timezone only at read time.
            activityTypeToUpdate.UpdatedAt = DateTime.UtcNow;

            _dbContext.ActivityTypes.Update(activityTypeToUpdate);
            await _dbContext.SaveChangesAsync();

            //Response
            response.StatusCode = 200;
            response.Message = "Activity type updated successfully";
            return response;
        }
        catch (Exception e)
        {
            response.StatusCode = 500;
            response.Message = e.InnerException?.Message ?? e.Message;
            return response;
        }
    }

    /// <summary>
    /// Deletes an activity type only if it belongs to the caller's parent account and no activity
    /// uses it.
    /// </summary>
    public async Task<ResponseType> DeleteActivityType(Guid id)
    {
        ResponseType response = new ResponseType();
        try
        {
            Guid tokenUserId = _jwt.ExtractUserId();
            var extractParentId = new ExtractParentId(_dbContext);
            var parentId = await extractParentId.GetParentIdAsync(tokenUserId);
            // The Include loads the linked activities so the in-use check at 282 runs against
            // them.
            var activityType = await _dbContext.ActivityTypes.Include(x => x.Activities)
                .Where(a => a.Id == id && a.UserId == parentId).FirstOrDefaultAsync();

            if (activityType == null)
            {
                response.StatusCode = 404;
                response.Message = "Activity type not found";
                return response;
            }

            // A type with any linked activity gets 409 and is not removed, which keeps existing
            // activities from losing their type.
            if (activityType.Activities.Any())
            {
                response.StatusCode = 409;
                response.Message = "Unable to delete this activity type, as this is already been using.";
                return response;
            }

            _dbContext.ActivityTypes.Remove(activityType);
            await _dbContext.SaveChangesAsync();

            response.StatusCode = 200;
            response.Message = "Activity type deleted successfully";
            return response;
        }
        catch (Exception e)
        {
            response.StatusCode = 500;
            response.Message = e.InnerException?.Message ?? e.Message;
            return response;
        }
    }
}
