/*
 * Returns one deal's activities as a paged, name-sorted list, shaped for display in the caller's
 * timezone and date format. GetActivities reads the timezone and format settings from the token
 * claims and loads every activity of the deal with its related records, without tracking. It then
 * converts the dates, projects each activity into a flat object, and filters by name and pages in
 * memory. Any exception is caught and returned as a 500 response instead of being thrown.
 */
using obnora.Configurations;
using obnora.DTO.Pagination;
using obnora.Models;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public class DealActivityRepo : IDealActivityRepo
    {
        private readonly DatabaseContext _context;
        private readonly IJwtToken _jwt;
        private readonly ITimezoneHelper _timezoneHelper;

        public DealActivityRepo(DatabaseContext _context, IJwtToken _jwt, ITimezoneHelper _timezoneHelper)
        {
            this._context = _context;
            this._jwt = _jwt;
            this._timezoneHelper = _timezoneHelper; 
        }

        //Get  All Activity 
        public async Task<ResponseType> GetActivities(Guid dealId, PaginationFilter paginationFilter, string search)
        {
            try
            {
                // Only the page number and page size are taken from the incoming filter to build
                // the one used for paging.
                var validFilter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);
                string userTimezone = _jwt.ExtractTimezone();
                string userDateFormat = _jwt.ExtractDateFormat();
                string userTimeFormat = _jwt.ExtractTimeFormat();
                string userCurrency = _jwt.ExtractCurrency();

                // The whole deal's activity list is read into memory, because search, sorting and
                // paging all run afterwards on the list.
                var _activity = await _context.Activities.AsNoTracking()
                .Include(a => a.Deal).ThenInclude(a => a.Board)
                .Include(a => a.User)
                .Include(a => a.ActivityUsers).ThenInclude(a => a.User)
                .Include(x => x.ActivityStatus)
                .Include(a => a.CreatedBy)
                .AsNoTracking()
                .Where(x => x.DealId == dealId).ToListAsync();

                _activity.ConvertDatesToLocalTime(_timezoneHelper,userTimezone, userDateFormat, userTimeFormat);
                // Date is converted here in its own step, apart from the ConvertDatesToLocalTime
                // call above, before it is formatted in the projection.
                _activity.ForEach(x => x.Date = _timezoneHelper.ConvertToLocalTime(x.Date, userTimezone));

                // A missing status becomes a "Without Status" placeholder, so the client always
                // gets an Id, Name and Color.
                var _response = _activity.Select(x => new
                {
                    Id = x?.Id ?? Guid.Empty,
                    Name = x?.Name ?? string.Empty,
                    Status = x?.ActivityStatus == null ? new { Id = Guid.Empty, Name = "Without Status", Color = "#949CAF" } : new { Id = x.ActivityStatus?.Id ?? Guid.Empty, Name = x.ActivityStatus?.Name ?? "Unknown", Color = x.ActivityStatus?.Color ?? "#949CAF" },
                    Description = x?.Description ?? string.Empty,
                    DueTime = x?.DueTime ?? string.Empty,
                    Date = x?.Date.ToString(userDateFormat) ?? string.Empty,
                    CreatedAt = x?.CreatedAt ?? DateTime.MinValue,
                    UpdatedAt = x?.UpdatedAt ?? DateTime.MinValue,
                    FormattedCreatedAt = x?.FormattedCreatedAt ?? string.Empty,
                    FormattedUpdatedAt = x?.FormattedUpdatedAt ?? string.Empty,
                }).OrderBy(a => a.Name).ToList();

                //Filter
                if (!string.IsNullOrEmpty(search))
                {
                    // Both sides are lower-cased, which makes the name search case-insensitive.
                    var searchName = search.ToLower();
                    _response = _response.Where(t => t.Name.ToLower().Contains(searchName)).ToList();
                }


                // A deal with no activities and a search that matches nothing both return 404, not
                // an empty page.
                if (!_response.Any())
                {
                    return new ResponseType { StatusCode = StatusCodes.Status404NotFound, Message = "No activities found." };
                }

                // With page 2 and size 10, the first 10 rows are skipped and rows 11 to 20 are
                // taken.
                var getActivities = _response.Skip((validFilter.PageNumber - 1) * validFilter.PageSize).Take(validFilter.PageSize);
                int totalRecords = _response.Count;
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Message = "Activities fetched successfully.",
                    Data = new
                    {
                        hasNextPage = validFilter.PageNumber * validFilter.PageSize < totalRecords,
                        hasPreviousPage = validFilter.PageNumber > 1,
                        validFilter.PageNumber,
                        validFilter.PageSize,
                        totalRecords,
                        totalPages = (int)Math.Ceiling(totalRecords / (double)validFilter.PageSize),
                        data = getActivities
                    }
                };
            }
            catch (Exception err)
            {
                // The inner exception's message is preferred, since it often carries the database
                // error.
                return new ResponseType { StatusCode = StatusCodes.Status500InternalServerError, Message = err?.InnerException?.Message ?? err?.Message };
            }
        }
    }
}
