using System;
using System.Linq;
using System.Threading.Tasks;
using obnora.DTO;
using obnora.DTO.Pagination;
using obnora.Models;
using Microsoft.AspNetCore.Mvc;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Configurations;

namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{
    /// <summary>
    /// Repository class for handling organization-related database operations
    /// </summary>
    public partial class OrganizationRepo : IOrganizationRepo
    {
        /// <summary>
        /// Gets all Activities of all deals in an organization with optional search and sort filters wrapped in ResponseType with pagination details
        /// </summary>
        /// <param name="organizationId">The unique identifier of the organization whose activities are to be retrieved</param>
        /// <param name="paginationFilter">Pagination parameters including PageNumber and PageSize</param>
        /// <param name="search">Optional search term to filter activities by their name</param>
        /// <param name="sortBy">Optional sorting criteria for activities (2 = By name descending, any other value = By name ascending)</param>
        /// <returns>
        /// ResponseType containing either:
        /// - Success (200): Paginated list of activities with total count
        /// - Not Found (404): When no activities are found for the organization
        /// - Internal Server Error (500): When an unexpected error occurs during database operation
        /// </returns>
        /// <remarks>
        /// - Implements pagination to handle large datasets efficiently
        /// - Includes related entities (Users, ActivityUsers, ActivityStatuses) for complete activity information
        /// - Supports search functionality by activity name
        /// - Activities are ordered by name in ascending order by default unless sortBy is 2
        /// - Activities are converted to the local timezone of the user from JWT token before returning data
        /// </remarks>
        public async Task<ResponseType> GetActivities(
            Guid organizationId,
            [FromQuery] PaginationFilter paginationFilter,
            string search,
            int? sortBy)
        {
            ResponseType response = new();
            try
            {
                var filter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);

                // Extract Timezone, DateFormat, TimeFormat, and Currency from Header
                var userTimezone = _jwt.ExtractTimezone();
                var userDateFormat = _jwt.ExtractDateFormat();
                var userTimeFormat = _jwt.ExtractTimeFormat();
                var userCurrency = _jwt.ExtractCurrency();
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());

                var activityModels = await _context.Activities
                    .AsNoTracking()
                    .Include(x => x.Deal)
                    .ThenInclude(a => a.Board)
                    .Include(x => x.User)
                    .Include(x => x.ActivityUsers)
                    .ThenInclude(a => a.User)
                    .Include(x => x.ActivityStatus)
                    .Where(x => x.Deal.UserId == parentId && x.Deal.ContactDeals.Any(cd => cd.Contact.Organization.Id == organizationId))
                    .OrderBy(x => x.Name)
                    .ToListAsync();

                // Convert dates to user's timezone with formatting
                activityModels.ConvertDatesToLocalTime(_timezoneHelper, userTimezone, userDateFormat, userTimeFormat);

                activityModels.ForEach(x =>
                {
                    x.Date = _timezoneHelper.ConvertToLocalTime(x.Date, userTimezone);
                });

                var data = activityModels
                    .Select(a => new
                    {
                        a.Id,
                        CreatedBy = a.User.Name,
                        a.Name,
                        Time = a.DueTime,
                        a.Description,
                        Deal = a.Deal != null ? new RelatedToDto
                        {
                            PipelineId = a.Deal.Board.PipelineId,
                            DealId = a.Deal.Id,
                            DealName = a.Deal.Name,
                            ClosingDate = a.Deal.ClosingDate.HasValue ? _timezoneHelper.ConvertToLocalTime((DateTime)a.Deal.ClosingDate, userTimezone).ToString(userDateFormat) : null,
                            Amount = a.Deal.Amount.HasValue ? userCurrency[0] + " " + a.Deal.Amount.Value.ToString("N2") : null,
                            Stage = a.Deal.Board.Name,
                        } : null,
                        Date = a.Date.ToString(userDateFormat),
                        Comments = a.Description,
                        CreatedAt = a.CreatedAt.ToString($"{userDateFormat} - {userTimeFormat}"),
                        UpdatedAt = a.UpdatedAt.ToString($"{userDateFormat} - {userTimeFormat}"),
                        AssignTo = a.ActivityUsers.Select(au => new ActivityUserTeamDto
                        {
                            Id = au.UserId,
                            Name = au.User.Name
                        }).ToList(),
                        Status = a.ActivityStatus != null ? new StatusDto
                        {
                            Id = a.ActivityStatus.Id,
                            Name = a.ActivityStatus.Name,
                            Color = a.ActivityStatus.Color,
                            Type = a.ActivityStatus.StatusType.ToString(),
                        } : new StatusDto
                        {
                            Id = Guid.Empty,
                            Name = "Without Status",
                            Color = "#949CAF",
                            Type = "None",
                        }
                    }).ToList();

                // Check if activities exist
                if (!data.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Activities not found.";
                    return response;
                }

                // Apply search filter
                if (!string.IsNullOrEmpty(search))
                {
                    data = data.Where(a => a.Name.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                // Apply sorting based on sortBy parameter
                if (sortBy.HasValue)
                {
                    data = sortBy.Value switch
                    {
                        2 => data.OrderByDescending(x => x.Name).ToList(),
                        _ => data.OrderBy(x => x.Name).ToList()
                    };
                }

                if (!data.Any())
                {
                    response.StatusCode = 200;
                    response.Message = "No Activities found";
                    response.Data = data;
                    return response;
                }

                // Apply pagination
                var paginatedActivity = data
                    .Skip((filter.PageNumber - 1) * filter.PageSize)
                    .Take(filter.PageSize);

                var totalCount = data.Count;
                var totalPages = (int)Math.Ceiling(totalCount / (double)filter.PageSize);

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Activities fetched successfully.",
                    Data = new
                    {
                        HasNextPage = (filter.PageNumber * filter.PageSize < totalCount),
                        HasPrevPage = (filter.PageNumber > 1),
                        CurrentPage = filter.PageNumber,
                        PageSize = filter.PageSize,
                        TotalItems = totalCount,
                        TotalPages = totalPages,
                        Items = paginatedActivity
                    }
                };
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
