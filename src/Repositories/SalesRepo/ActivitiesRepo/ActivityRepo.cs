using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using obnora.Configurations;
using obnora.DTO;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;
using obnora.Utils.Enums;
using obnora.DTO.Pagination;
using obnora.Utils.Extensions;
using obnora.Utils.Helper;
using obnora.Repositories.GlobalModulesRepo.ListRepo;
using obnora.Repositories.SalesRepo.PipelinesRepo;
using obnora.Utils.Helper.TimezoneHelpers;
using Microsoft.Extensions.Hosting;

namespace obnora.Repositories.SalesRepo.ActivitiesRepo
{
    public partial class ActivityRepo : IActivitiesRepo
    {
        private readonly DatabaseContext _dbContext;
        private readonly IJwtToken _jwt;
        private readonly IActivityLogsRepo _activityLogsRepo;
        private readonly IDealLogRepo _dealLogRepo;
        private readonly ITimezoneHelper _timezoneHelper;
        public ActivityRepo(DatabaseContext _dbContext, IJwtToken _jwt, IActivityLogsRepo _activityLogsRepo, IDealLogRepo _dealLogRepo, IContactRepo _contactRepo, IOrganizationRepo _organizationRepo, ITimezoneHelper _timezoneHelper)
        {
            this._dbContext = _dbContext;
            this._jwt = _jwt;
            this._activityLogsRepo = _activityLogsRepo;
            this._dealLogRepo = _dealLogRepo;
            this._timezoneHelper = _timezoneHelper;
        }

        public async Task<ResponseType> GetActivityById(Guid activityId)
        {
            var response = new ResponseType();
            try
            {
                var existingActivity = await _dbContext.Activities.Include(a => a.User).Include(a => a.ActivityStatus).Include(a => a.CreatedBy).Include(a => a.Deal).ThenInclude(d => d!.Board).AsNoTracking().FirstOrDefaultAsync(a => a.Id == activityId);
                if (existingActivity is null)
                {
                    response.StatusCode = 409;
                    response.Message = "Sorry, this activity does not exist! Please try again.";
                    return response;
                }

                var userTimezone = _jwt.ExtractTimezone();
                var dateFormat = _jwt.ExtractDateFormat();
                var timeFormat = _jwt.ExtractTimeFormat();
                
                existingActivity.Date = _timezoneHelper.ConvertToLocalTime(existingActivity.Date, userTimezone);
                existingActivity.CreatedAt = _timezoneHelper.ConvertToLocalTime(existingActivity.CreatedAt, userTimezone);
                existingActivity.UpdatedAt = _timezoneHelper.ConvertToLocalTime(existingActivity.UpdatedAt, userTimezone);

                response.StatusCode = 200;
                response.Message = $"{existingActivity.Name} Details!";
                response.Data = existingActivity;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                response.Message = ex.InnerException is not null ? ex.InnerException.Message : ex.Message;
                return response;
            }
        }

        private IQueryable<Activity> GetAllActivities(Guid parentId)
        {
            var userTimezone = _jwt.ExtractTimezone();
            var dateFormat = _jwt.ExtractDateFormat();
            var timeFormat = _jwt.ExtractTimeFormat();
            
            var activities2 = _dbContext.Activities.AsNoTracking().Include(a => a.User).Include(a => a.ActivityStatus).Include(a => a.CreatedBy).Include(a => a.ActivityUsers).ThenInclude(au => au.User).Include(a => a.Deal).ThenInclude(d => d!.Board).Where(a => a.UserId == parentId).AsSplitQuery().AsQueryable();
            activities2.ToList().ForEach(x =>
            {   
                // time conversion
                x.Date = _timezoneHelper.ConvertToLocalTime(x.Date, userTimezone);
                x.CreatedAt = _timezoneHelper.ConvertToLocalTime(x.CreatedAt, userTimezone);
                x.UpdatedAt = _timezoneHelper.ConvertToLocalTime(x.UpdatedAt, userTimezone);
            });
            return activities2;
        }

        private async Task<IQueryable<Activity>> GetActivitiesForTeamsOrSelf(Guid parentId, Guid authUserId, RoleEnums.VisibilityLevel visibility)
        {
            var userTimezone = _jwt.ExtractTimezone();
            var dateFormat = _jwt.ExtractDateFormat();
            var timeFormat = _jwt.ExtractTimeFormat();
            
            var activitiesQuery = _dbContext.Activities.Include(a => a.User).Include(a => a.ActivityStatus).Include(a => a.CreatedBy).Include(a => a.ActivityUsers).ThenInclude(au => au.User).Include(a => a.Deal).ThenInclude(d => d!.Board).Where(a => a.UserId == parentId).AsSplitQuery().AsNoTracking().AsQueryable();

            if (visibility == RoleEnums.VisibilityLevel.Team)
            {
                var userTeams = await _dbContext.UserTeams.Where(x => x.UserId == authUserId).Select(x => x.TeamId).ToListAsync();
                activitiesQuery = activitiesQuery.Where(a => a.ActivityUsers.Any(au => au.UserId == authUserId));
            }
            else
            {
                activitiesQuery = activitiesQuery.Where(a => a.ActivityUsers.Any(au => au.UserId == authUserId) || a.UserId == authUserId);
            }

            activitiesQuery.ToList().ForEach(x =>
            {   
                // time conversion
                x.Date = _timezoneHelper.ConvertToLocalTime(x.Date, userTimezone);
                x.CreatedAt = _timezoneHelper.ConvertToLocalTime(x.CreatedAt, userTimezone);
                x.UpdatedAt = _timezoneHelper.ConvertToLocalTime(x.UpdatedAt, userTimezone);
            });
            return activitiesQuery;
        }

        public async Task<DynamicResponseType<ActivityDisplayTypeResponse>> GetActivities(string search, int? sortBy, ActivityFilter? filterBy, PaginationFilter paginationFilter, string displayType)
        {
            var response = new DynamicResponseType<ActivityDisplayTypeResponse>();
            try
            {
                
                if (displayType != "grid" && displayType != "table")
                {
                    response.StatusCode = 409;
                    response.Message = "The provided display type is invalid! Please ensure that you are using either 'grid' or 'table' display type.";
                    return response;
                }
                var authUserId = Guid.Parse(_jwt.ExtractUserId()!.ToString()!);
                var extractParentId = new ExtractParentId(_dbContext);
                Guid? parentId = await extractParentId.GetParentIdAsync(authUserId);
                response.Data = displayType switch
                {
                    "grid" => await GenerateGridResponse(parentId.Value),
                    "table" => await GenerateTableResponse(search, sortBy, filterBy, paginationFilter),
                    _ => null
                };
                response.StatusCode = 200;
                response.Message = "Activities fetched successfully!";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                response.Message = ex.InnerException is not null ? ex.InnerException.Message : ex.Message;
                return response;
            }
        }

        public async Task<DynamicResponseType<PaginatedResult<ActivitiesStatusDto>>> GetActivitiesByStatus(PaginationFilter filter, Guid statusId, string search, int? sortBy, ActivityFilter? filterBy)
        {
            var response = new DynamicResponseType<PaginatedResult<ActivitiesStatusDto>>();
            try
            {
                if(!Guid.TryParse(_jwt.ExtractUserId().ToString(), out var authUserId)){
                    response.StatusCode = 401;
                    response.Message = "Unauthorized access! Please login and try again.";
                    return response;
                }

                
                var extractAuthUserWithAccess = new ExtractParentId(_dbContext);

                Guid parentId = await extractAuthUserWithAccess.GetParentIdAsync(authUserId);


                var visibility = await new GetVisibilityLevel(_dbContext).GetVisibilityAsync(authUserId, "Activities");

                var activitiesQuery = _dbContext.Activities
                        .Include(x => x.User)
                        .Include(x => x.Deal).ThenInclude(d => d!.Board)
                        .Include(x => x.Deal).ThenInclude(x => x!.Contact)
                        .Include(x => x.Deal).ThenInclude(x => x!.Organization)
                        .Include(x => x.ActivityUsers).ThenInclude(au => au.User)
                        .Include(x => x.CreatedBy)
                        .AsSplitQuery()
                        .AsNoTracking()
                        .Where(x => x.ActivityStatusId == (statusId != Guid.Empty ? statusId : null) && x.UserId == parentId)
                        .AsQueryable();

                activitiesQuery = (Enum.Parse<RoleEnums.VisibilityLevel>(visibility!.ToString()!) == RoleEnums.VisibilityLevel.Team) ? activitiesQuery!.Where(a => a.ActivityUsers.Any(au => au.UserId == authUserId) || parentId == authUserId) : activitiesQuery!.Where(a => a.ActivityUsers.Any(au => au.UserId == authUserId) || a.UserId == authUserId);

                var userTimezone = _jwt.ExtractTimezone();
                var dateFormat = _jwt.ExtractDateFormat();
                var timeFormat = _jwt.ExtractTimeFormat();
                activitiesQuery.ToList().ForEach(x =>
                {   
                    // time conversion
                    x.Date = _timezoneHelper.ConvertToLocalTime(x.Date, userTimezone);
                    x.CreatedAt = _timezoneHelper.ConvertToLocalTime(x.CreatedAt, userTimezone);
                    x.UpdatedAt = _timezoneHelper.ConvertToLocalTime(x.UpdatedAt, userTimezone);
                });
                activitiesQuery = ApplySearch(activitiesQuery, search);
                activitiesQuery = ApplySorting(activitiesQuery, sortBy);
                
                var totalCount = activitiesQuery.Count();
                var validPageNumber = filter.PageNumber < 1 ? 1 : filter.PageNumber;
                var validPageSize = filter.PageSize < 1 ? 10 : filter.PageSize;
                int maxPageSize = 10;
                validPageSize = validPageSize > maxPageSize ? maxPageSize : validPageSize;
                var pageList = await activitiesQuery.Skip((validPageNumber - 1) * validPageSize).Take(validPageSize).ToListAsync();
                var userDateFormat = dateFormat;
                var pagedReponse = new PaginatedResult<ActivitiesStatusDto>
                {
                    Data = pageList.Select(x => new ActivitiesStatusDto
                    {
                        Id = x.Id,
                        UserName = x.User?.Name,
                        Name = x.Name,
                        DueTime = x.DueTime,
                        Description = x.Description,
                        RelatedTo = x.Deal == null ? null : new RelatedToDto { PipelineId = x.Deal.Board.PipelineId, DealId = x.Deal.Id, DealName = x.Deal.Name, Stage = x.Deal.Board.Name },
                        ClosingDate = _timezoneHelper.ConvertToLocalTime(x.Date, userTimezone).ToString(userDateFormat),
                        ActivityDescription = x.Description,
                        CreatedAt = _timezoneHelper.ConvertToLocalTime(x.CreatedAt, userTimezone).ToString(userDateFormat + " - " + timeFormat),
                        UpdatedAt = _timezoneHelper.ConvertToLocalTime(x.UpdatedAt, userTimezone).ToString(userDateFormat + " - " + timeFormat),
                        AssignedTo = x.ActivityUsers!.Select(au => new ActivityUserTeamDto { Id = au.UserId, Name = au.User!.Name }).ToList(),
                        CreatedBy = x.CreatedBy?.Name
                    }).ToList(),
                    Count = totalCount,
                    Pagination = new PaginationDetails { CurrentPage = validPageNumber, TotalPages = (int)Math.Ceiling(totalCount / (double)validPageSize), TotalCount = totalCount, HasNext = validPageNumber * validPageSize < totalCount, HasPrevious = validPageNumber > 1 }
                };

                response.Message = "Activities Fetched Successfully!";
                response.StatusCode = 200;
                response.Data = pagedReponse;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
                response.Message = ex.InnerException is not null ? ex.InnerException.Message : ex.Message;
                return response;
            }
        }

        private async Task<ActivityDisplayTypeResponse> GenerateGridResponse(Guid parentId)
        {
            var allStatuses = await _dbContext.ActivityStatuses.Include(a => a.Activities).Where(a => a.UserId == parentId).AsNoTracking().ToListAsync();
            allStatuses.Add(new ActivityStatus
            {
                Id = Guid.Empty,
                Name = "Without Status",
                Color = "#949CAF",
                Activities = new List<Activity>()
            });
            var activitiesWithoutStatus = await _dbContext.Activities.Where(a => a.UserId == parentId && a.ActivityStatusId == null).ToListAsync();
            var gridResponse = allStatuses
                .Select(x => new
                {
                    Id = x.Id,
                    Name = x.Name,
                    Color = x.Color,
                    StatusType = x.StatusType,
                    Count = x.Id == Guid.Empty ? activitiesWithoutStatus.Count : x.Activities.Count
                })
                .OrderBy(a => a.Name == "Without Status" ? 0 : a.StatusType == ActivityStatusType.Queued ? 2 : 1)
                .ThenByDescending(a => a.StatusType != ActivityStatusType.Queued ? 1 : 0)
                .ThenBy(a => a.Name)
                .ToList();
            return new ActivityDisplayTypeResponse
            {
                ResponseGrid = gridResponse
            };
        }

        private async Task<ActivityDisplayTypeResponse> GenerateTableResponse(string search, int? sortBy, ActivityFilter? filterBy, PaginationFilter paginationFilter)
        {
            ArgumentNullException.ThrowIfNull(paginationFilter);
            var extractParentId = new ExtractParentId(_dbContext);
            var authUserId = Guid.Parse(_jwt.ExtractUserId()!.ToString()!);
            Guid parentId = await extractParentId.GetParentIdAsync(authUserId);
            var activitiesQuery = GetAllActivities(parentId);
            var feedbackResponse = await CreateTableResponse(activitiesQuery, search, sortBy, filterBy, paginationFilter);
            feedbackResponse.Pagination = paginationFilter;
            return new ActivityDisplayTypeResponse
            {
                ResponseTable = feedbackResponse
            };
        }

        private IQueryable<Activity> ApplySearch(IQueryable<Activity> activitiesQuery, string search)
        {
            if (string.IsNullOrWhiteSpace(search)) 
            {
                return activitiesQuery;
            }
            search = search.ToLower();
            var searchedActivitiesQuery = activitiesQuery.Where(a => (!string.IsNullOrEmpty(a.Name) && a.Name.ToLower().Contains(search)));
            return searchedActivitiesQuery;
        }

        private IQueryable<Activity> ApplySorting(IQueryable<Activity> activitiesQuery, int? sortBy)
        {
            if(!sortBy.HasValue)
            {
                return activitiesQuery;
            }
            IQueryable<Activity> sortedActivitiesQuery = sortBy switch 
            {
                1 => activitiesQuery.OrderBy(a => a.Name),
                2 => activitiesQuery.OrderByDescending(a => a.Name),
                _ => activitiesQuery
            };
            return sortedActivitiesQuery;
        }
    }
}
