/*
 * Manages an account's activity statuses: creating them, listing them with search, sort and
 * paging, listing them for a dropdown, updating and deleting them. Every method reads the caller's
 * user id from the JWT and turns it into a parent id with ExtractParentId. All reads and writes
 * are then limited to rows whose UserId equals that parent id, so users under the same parent
 * share one set of statuses. Statuses of type Active or Closed act as defaults: their type cannot
 * change and they cannot be deleted. Each method catches all exceptions and returns a ResponseType
 * with an HTTP-style status code instead of throwing.
 */
using AutoMapper;
using obnora.Configurations;
using obnora.DTO.Sales.ConfigDto.ActivityCrudDto;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.ConfigRepo
{
    public class ActivityStatusRepo : IActivityStatusRepo
    {
        /// <summary>
        /// Scoped context shared by all methods; each write ends in its own SaveChangesAsync call.
        /// </summary>
        private readonly DatabaseContext _dbContext;
        /// <summary>
        /// Source of the caller's user id and of the timezone, date-format and time-format values
        /// used when listing.
        /// </summary>
        private readonly IJwtToken _jwt;
        private readonly ITimezoneHelper _timezoneHelper;

        public ActivityStatusRepo(DatabaseContext dbContext, IJwtToken jwt, ITimezoneHelper timezoneHelper)
        {
            _dbContext = dbContext;
            _jwt = jwt;
            _timezoneHelper = timezoneHelper;
        }

        /// <summary>
        /// Rejects a second Closed status and any duplicate name within the parent's statuses, then
        /// inserts and returns the new row's key fields.
        /// </summary>
        public async Task<ResponseType> AddActivityStatus(ActivityStastusDto dto)
        {
            ResponseType response = new ResponseType();
            try
            {
                var UserId = _jwt.ExtractUserId();
                var extractUser = new ExtractParentId(_dbContext);
                var parentId = await extractUser.GetParentIdAsync(UserId);

                // Only the Closed type is limited to one per parent; other types may appear any
                // number of times.
                if (dto.StatusType == ActivityStatusType.Closed)
                {
                    var isClosedStatus = await _dbContext.ActivityStatuses
                                                    .AnyAsync(x => x.StatusType == dto.StatusType && x.UserId == parentId);

                    if (isClosedStatus)
                    {
                        response.StatusCode = 409;
                        response.Message = "Cannot create more than one closed Status.";
                        return response;
                    }
                }


                // Name match is plain equality run as a query, scoped to the parent, so two
                // different parents can each use the same name.
                var exist = _dbContext.ActivityStatuses.Where(x => x.Name == dto.Name && x.UserId == parentId).Any();
                if (exist)
                {
                    response.StatusCode = 409;
                    response.Message = "Activity Status with same name already exist.";
                    return response;
                }

                var activityStatus = new Models.ActivityStatus
                {
                    Name = dto.Name,
                    Color = dto.Color,
                    UserId = parentId,
                    StatusType = dto.StatusType
                };
                _dbContext.ActivityStatuses.Add(activityStatus);
                // The response is built after saving, so it reports the entity as it was
                // persisted.
                await _dbContext.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Activity status created successfully";
                response.Data = new { Id = activityStatus.Id, Name = activityStatus.Name, Color = activityStatus.Color, Type = activityStatus.StatusType };

                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // The inner exception's message is preferred because EF Core wraps database errors
                // in an update exception whose own message is generic.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Loads all of the parent's statuses with their activities into memory, then computes
        /// usage, maps, searches, sorts and pages there rather than in the database.
        /// </summary>
        public async Task<ResponseType> GetActivityStatus(DTO.Pagination.PaginationFilter paginationFilter, string? search, string? order, string? sortBy)
        {
            ResponseType response = new ResponseType();
            try
            {
                // Paging below reads only this rebuilt filter, not the incoming argument.
                var filter = new DTO.Pagination.PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);
                var UserId = _jwt.ExtractUserId();
                var extractUser = new ExtractParentId(_dbContext);
                var parentId = await extractUser.GetParentIdAsync(UserId);
                // Activities are included so usage counts can be taken in memory; no-tracking
                // means the date conversion below is never saved back.
                var activityStatusLists = await _dbContext.ActivityStatuses
            .Include(a => a.Activities)
            .AsNoTracking()
            .Where(a => a.UserId == parentId)
            .OrderByDescending(x => x.CreatedAt)
            .ToListAsync();

                // Runs on the loaded entities before mapping, so the DTO fields copied below take
                // their values after the conversion.
                activityStatusLists.ConvertDatesToLocalTime(_timezoneHelper, _jwt.ExtractTimezone(), _jwt.ExtractDateFormat(), _jwt.ExtractTimeFormat());

                // The four most-used statuses, with ties broken by name ascending; for counts A=5,
                // B=5, C=2, D=1, E=0 this gives A, B, C, D. It is computed before search and
                // paging, so neither changes it.
                var usageCounts = activityStatusLists
                    .Select(a => new
                    {
                        ActivityName = a.Name,
                        UsageCount = a.Activities.Count()
                    })
                    .OrderByDescending(t => t.UsageCount)
                    .ThenBy(a => a.ActivityName)
                    .Take(4)
                    .ToList();

                #region ToDtoPropAndOrderBy
                // Default order is name ascending, replacing the query's CreatedAt order unless a
                // sort below overrides it.
                var activityStatusesDto = activityStatusLists.Where(a => a.UserId == parentId)
                    .Select(x => new ViewActivityStatusDto
                    {
                        Id = x.Id,
                        Name = x.Name,
                        Color = x.Color,
                        Date = x.FormattedCreatedAt,
                        Type = x.StatusType,
                        CreatedAt = x.CreatedAt,
                        UpdatedAt = x.UpdatedAt
                    }).OrderBy(a => a.Name).ToList();
                #endregion

                // Case-insensitive substring match: "op" matches "Open" and "On Hold Open".
                if (!string.IsNullOrEmpty(search))
                {
                    search = search.ToLower();
                    activityStatusesDto = activityStatusesDto
                                            .Where(t => t.Name.ToLower().Contains(search))
                                            .ToList();
                }

                // Sorting applies only when order is set and is not "none". Any order value other
                // than "asc" sorts descending, and an unknown sortBy keeps the name order.
                if (!string.IsNullOrEmpty(order) && !order.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    switch (sortBy?.ToLower())
                    {
                        case "name":
                            activityStatusesDto = order.ToLower() == "asc" ? activityStatusesDto.OrderBy(x => x.Name).ToList()
                                                            : activityStatusesDto.OrderByDescending(x => x.Name).ToList();
                            break;
                        case "createdat":
                            activityStatusesDto = order.ToLower() == "asc" ? activityStatusesDto.OrderBy(x => x.CreatedAt).ToList()
                                                : activityStatusesDto.OrderByDescending(x => x.CreatedAt).ToList();
                            break;
                    }
                }

                // An empty result after searching returns 404 rather than an empty page.
                if (!activityStatusesDto.Any())
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "No activity status found"
                    };
                }

                // With page 3 and size 10 this skips 20 items and takes the next 10. A page past
                // the end yields an empty list but still returns 200.
                var paginatedData = activityStatusesDto.Skip((filter.PageNumber - 1) * filter.PageSize)
                                        .Take(filter.PageSize);

                // For 25 filtered items with size 10, page 2 has a next page (20 < 25) and page 3
                // does not (30 < 25 is false); TotalPages is ceil(2.5) = 3.
                response = new ResponseType
                {
                    StatusCode = 200,
                    Message = "Data retrived successfully",
                    Data = new
                    {
                        HasNextPage = filter.PageNumber * filter.PageSize < activityStatusesDto.Count(),
                        HasPreviousPage = filter.PageNumber > 1,
                        CurrentPage = filter.PageNumber,
                        PageSize = filter.PageSize,
                        FilteredCount = activityStatusesDto.Count(),
                        TotalPages = (int)Math.Ceiling((double)activityStatusesDto.Count() / filter.PageSize),
                        Data = new
                        {
                            datas = paginatedData,
                            topFour = usageCounts
                        }
                    }
                };

                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Unpaged list of the parent's statuses, projected to Id, Name and Type in the query and
        /// ordered by name; returns 404 when the parent has none.
        /// </summary>
        public async Task<ResponseType> GetActivityStatusDDL()
        {
            ResponseType response = new ResponseType();
            try
            {
                var UserId = _jwt.ExtractUserId();
                var extractUser = new ExtractParentId(_dbContext);
                var parentId = await extractUser.GetParentIdAsync(UserId);

                var activityStatusLists = await _dbContext.ActivityStatuses
                                             .Where(a => a.UserId == parentId)
                                             .Select(a => new
                                             {
                                                 Id = a.Id,
                                                 Name = a.Name,
                                                 Type = a.StatusType
                                             })
                                             .OrderBy(x => x.Name)
                                             .ToArrayAsync();
                if (!activityStatusLists.Any())
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "No activity status found"
                    };
                }

                response = new ResponseType
                {
                    StatusCode = 200,
                    Message = "Data retrived successfully",
                    Data = activityStatusLists
                };

                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Updates name, colour and type of one of the parent's statuses after permission,
        /// default-type and name-uniqueness checks.
        /// </summary>
        public async Task<ResponseType> UpdateActivityStatus(Guid Id, ActivityStastusDto dto)
        {
            ResponseType response = new ResponseType();
            try
            {
                var UserId = _jwt.ExtractUserId();
                var extractUser = new ExtractParentId(_dbContext);
                var parentId = await extractUser.GetParentIdAsync(UserId);

                var activityStatus = await _dbContext.ActivityStatuses.FirstOrDefaultAsync(a => a.Id == Id && a.UserId == parentId);
                // Null covers both a missing id and a status owned by another parent; the two
                // cases are not told apart.
                if (activityStatus == null)
                {
                    response.StatusCode = 404;
                    response.Message = "Activity status not found or user does not have permission to update.";
                    return response;
                }

                // Default statuses keep their type; sending the same type passes, so their name
                // and colour can still change.
                if (activityStatus.StatusType == ActivityStatusType.Active || activityStatus.StatusType == ActivityStatusType.Closed)
                {
                    if (dto.StatusType != activityStatus.StatusType)
                    {
                        response.StatusCode = 409;
                        response.Message = "Cannot change status type for default activity statuses.";
                        return response;
                    }
                }

                // Excludes the status itself, so saving it again under its current name is not a
                // conflict.
                var exist = _dbContext.ActivityStatuses.Where(x => x.Name == dto.Name && x.UserId == parentId && x.Id != activityStatus.Id).Any();
                if (exist)
                {
                    response.StatusCode = 409;
                    response.Message = "Activity Status with same name already exist.";
                    return response;
                }


                activityStatus.Name = dto.Name;
                // UpdatedAt is set here in UTC; the listing later converts it with the caller's
                // timezone.
                activityStatus.UpdatedAt = DateTime.UtcNow;

                // The check uses the stored type before it is overwritten below. A Closed status
                // never takes a new colour, while a status changed to Closed in this call still
                // takes the sent colour.
                if (activityStatus.StatusType != ActivityStatusType.Closed)
                {
                    activityStatus.Color = dto.Color;
                }

                activityStatus.StatusType = dto.StatusType;

                // Update marks every property as modified, so the save writes the whole row.
                _dbContext.ActivityStatuses.Update(activityStatus);
                await _dbContext.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Activity status updated successfully";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }


        /// <summary>
        /// Deletes a status only if it belongs to the parent, is not a default type and has no
        /// activities.
        /// </summary>
        public async Task<ResponseType> DeleteActivityStatus(Guid id)
        {
            ResponseType response = new ResponseType();

            try
            {
                var UserId = _jwt.ExtractUserId();
                var extractUser = new ExtractParentId(_dbContext);
                var parentId = await extractUser.GetParentIdAsync(UserId);

                // Activities are loaded so the in-use check below can run without a separate
                // query.
                var activityStatus = await _dbContext.ActivityStatuses.Include(x => x.Activities).FirstOrDefaultAsync(a => a.Id == id && a.UserId == parentId);
                if (activityStatus == null)
                {
                    response.StatusCode = 404;
                    response.Message = "Activity status not found or user does not have permission to delete.";
                    return response;
                }

                if (activityStatus.StatusType == ActivityStatusType.Active || activityStatus.StatusType == ActivityStatusType.Closed)
                {
                    response.StatusCode = 409;
                    response.Message = "Cannot delete default activity statuses.";
                    return response;
                }

                // A status still linked to any activity is kept and reported as a conflict.
                if (activityStatus.Activities.Any())
                {
                    response.StatusCode = 409;
                    response.Message = "Unable to delete this activity status, as this is already been using.";
                    return response;
                }

                _dbContext.ActivityStatuses.Remove(activityStatus);
                await _dbContext.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Activity status deleted successfully";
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
