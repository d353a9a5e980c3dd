/*
 * Reads an organization's notes, activity log and deals for the caller's account, and adds entries
 * to that log. Each read resolves an owner id through ExtractParentId from the token's user id,
 * loads matching rows from DatabaseContext without change tracking, converts timestamps to the
 * user's timezone and date and time formats taken from the token, then maps the rows to view DTOs.
 * For notes and deals, search, sorting and paging run in memory over the full loaded list. The
 * three readers return any exception as a ResponseType with status 500 instead of throwing, while
 * CreatOrganizationtLog lets its exceptions reach the caller.
 */
using obnora.Configurations;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.DTO.Pagination;
using obnora.Migrations;
using obnora.Models;
using obnora.Repositories.GlobalModulesRepo.ListRepo;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;
using static obnora.DTO.SortBy.SortBy;
using static obnora.DTO.Pagination.PaginationFilter;

namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{
    public partial class OrganizationRepo : IOrganizationRepo
    {
        /// <summary>
        /// Returns one page of an organization's notes. They are newest first unless sortBy asks
        /// otherwise, and can be filtered by a case-insensitive substring of the note text. The
        /// page is cut in memory from the whole filtered list, not in the database query.
        /// </summary>
        public async Task<ResponseType> GetNotes(Guid organizationId, PaginationFilter paginationFilter, string search, int? sortBy)
        {
            ResponseType response = new ResponseType();
            try
            {
                // Paging below uses this new PaginationFilter, built from the caller's page number
                // and size, rather than the incoming object.
                var filter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);
                var userTimezone = _jwt.ExtractTimezone();
                var userDateFormat = _jwt.ExtractDateFormat();
                var userTimeFormat = _jwt.ExtractTimeFormat();

                // The organization must belong to the id GetParentIdAsync returns for the caller,
                // not to the caller's own id. The subquery on Organizations ignores global query
                // filters, so an organization hidden by such a filter still passes this ownership
                // check.
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());
                // The ownership test is a correlated subquery inside the Where. A note of an
                // organization outside the caller's account therefore gives an empty list, not an
                // error, and ends in the 404 below.
                var notesQuery = await _context.Notes
                                              .AsNoTracking()
                                               .Include(x => x.User)
                                               .AsNoTracking()
                                               .Where(x => x.OrganizationId == organizationId && _context.Organizations.IgnoreQueryFilters().Any(o => o.Id == organizationId && o.UserId == parentId))
                                               .OrderByDescending(x => x.CreatedAt)
                                               .ToListAsync();

                var notes = notesQuery;

                // Process the dates AFTER the query is executed
                notes.ConvertDatesToLocalTime(_timezoneHelper, userTimezone, userDateFormat, userTimeFormat);

                // A note whose User did not load maps to an empty UserName. CreatedAt and
                // UpdatedAt are copied after the time conversion above.
                var notesDto = notes
                    .Select(note => new ViewContactNotesDto
                    {
                        Id = note.Id,
                        UserName = note.User != null ? note.User.Name : "",
                        Note = note.Notes,
                        CreatedAt = note.CreatedAt,
                        UpdatedAt = note.UpdatedAt,
                        FormattedCreatedAt = note.FormattedCreatedAt,
                        FormattedUpdatedAt = note.FormattedUpdatedAt,
                    }).ToList();

                // The 404 is decided before search is applied. An organization that has notes but
                // none matching the search still gets 200, with TotalRecords 0 and an empty page.
                if (!notesDto.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Notes not found.";
                    return response;
                }
                if (!string.IsNullOrEmpty(search))
                {
                    notesDto = notesDto
                        .Where(a => a.Note.Contains(search, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                }

                // Any sortBy value other than SortByActivity.Descending sorts oldest first. With
                // no sortBy, the newest-first order from the query stays.
                if (sortBy.HasValue)
                {
                    notesDto = sortBy == (int)SortByActivity.Descending
                                ? notesDto.OrderByDescending(x => x.CreatedAt).ToList()
                                : notesDto.OrderBy(x => x.CreatedAt).ToList();
                }

                // Example: PageNumber 2 with PageSize 10 skips 10 items and takes up to the next
                // 10. This is a deferred LINQ sequence over notesDto, enumerated when the response
                // is serialized.
                var pagedData = notesDto
                .Skip((filter.PageNumber - 1) * filter.PageSize)
                .Take(filter.PageSize);

                // TotalRecords counts the list after search, so the paging flags describe the
                // filtered set. Example: 25 matches, page 2, size 10 gives 20 < 25, so HasNextPage
                // is true, and TotalPages is ceil(2.5) = 3.
                var totalRecords = notesDto.Count;

                response.StatusCode = 200;
                response.Message = "Notes fetched successfully.";
                response.Data = new
                {
                    HasNextPage = (filter.PageNumber * filter.PageSize) < totalRecords,
                    HasPreviousPage = filter.PageNumber > 1,
                    PageNumber = filter.PageNumber,
                    PageSize = filter.PageSize,
                    TotalRecords = totalRecords,
                    TotalPages = (int)Math.Ceiling((double)totalRecords / filter.PageSize),
                    Data = pagedData
                };

                return response;
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when there is one, so an error
                // wrapped by EF Core reports its underlying text.
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
        /// <summary>
        /// Adds one OrganizationLog row for the given user and organization and saves at once.
        /// SaveChangesAsync also commits any other pending changes tracked by the same context.
        /// </summary>
        public async Task CreatOrganizationtLog(Guid authUserId, Guid organizationId, string text)
        {
            try
            {
                OrganizationLog Logs = new OrganizationLog
                {
                    UserId = authUserId,
                    OrganizationId = organizationId,
                    Text = text,
                };

                _context.OrganizationsLogs.Add(Logs);
                await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
                // The exception is rethrown unchanged, so callers must handle save failures
                // themselves.
                throw;
            }
        }
        /// <summary>
        /// Returns every log entry of an organization, newest first, with the same ownership check
        /// as GetNotes. There is no search, sorting or paging.
        /// </summary>
        public async Task<ResponseType> GetLogs(Guid organizationId)
        {
            ResponseType response = new ResponseType();
            try
            {
                var userTimezone = _jwt.ExtractTimezone();
                var userDateFormat = _jwt.ExtractDateFormat();
                var userTimeFormat = _jwt.ExtractTimeFormat();

                var parentId = await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());
                var logsQuery = await _context.OrganizationsLogs
                                              .AsNoTracking()
                                              .Include(o => o.User)
                                              .AsNoTracking()
                                              .Where(x => x.OrganizationId == organizationId && _context.Organizations.IgnoreQueryFilters().Any(o => o.Id == organizationId && o.UserId == parentId))
                                              .OrderByDescending(x => x.CreatedAt)
                                              .ToListAsync();

                var logs = logsQuery;

                // Process the dates AFTER the query is executed
                logs.ConvertDatesToLocalTime(_timezoneHelper, userTimezone, userDateFormat, userTimeFormat);

                var logsDto = logs.Select(log => new ViewContactLogs
                {
                    Id = log.Id,
                    UserName = log.User != null ? log.User.Name : "",
                    Text = log.Text,
                    CreatedAt = log.CreatedAt,
                    UpdatedAt = log.UpdatedAt,
                    FormattedCreatedAt = log.FormattedCreatedAt,
                    FormattedUpdatedAt = log.FormattedUpdatedAt,
                }).ToList();

                // An empty result gives 404. This includes an organization that is not in the
                // caller's account.
                if (!logsDto.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "logs not found.";
                    return response;
                }


                response.StatusCode = 200;
                response.Message = "Logs fetched successfully.";
                response.Data = logsDto;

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
        /// Returns one page of the deals linked to an organization and owned by the resolved owner
        /// id, ordered by deal name. Name search and name sort are optional.
        /// </summary>
        public async Task<ResponseType> GetDeals(Guid organizationId, PaginationFilter paginationFilter, string search, int? sortBy)
        {
            ResponseType response = new ResponseType();
            List<Deal> deals;
            List<ViewDealsInOrganizationDeo> viewDealsDto;
            try
            {
                var userTimezone = _jwt.ExtractTimezone();
                var userDateFormat = _jwt.ExtractDateFormat();
                var userTimeFormat = _jwt.ExtractTimeFormat();
                var userCurrency = _jwt.ExtractCurrency();

                var filter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);

                var parentId = await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());
                // Unlike notes and logs, ownership is checked on the deal's own UserId, not
                // through the organization row. Board and its Pipeline are included because the
                // DTO reads both.
                var dealQuery = await _context.Deals
                                              .AsNoTracking()
                                              .Include(x => x.Board)
                                              .ThenInclude(x => x.Pipeline)
                                              .Where(x => x.UserId == parentId && x.OrganizationId == organizationId)
                                              .OrderBy(x => x.Name)
                                              .ToListAsync();

                deals = dealQuery;
                deals.ConvertDatesToLocalTime(_timezoneHelper, userTimezone, userDateFormat, userTimeFormat);
                // ClosingDate is converted to the user's timezone separately here, and a null
                // ClosingDate stays null. The DTO then formats it with the user's date format.
                deals.ForEach(x => x.ClosingDate = x.ClosingDate.HasValue ? _timezoneHelper.ConvertToLocalTime(x.ClosingDate.Value, userTimezone) : null);

                // Amount is shown as the first element of the user's currency value, a space, then
                // the number. It is an empty string when the deal has no amount.
                viewDealsDto = deals.Select(x => new ViewDealsInOrganizationDeo
                {
                    Id = x.Id,
                    PipelineId = x.Board.PipelineId,
                    PipelineName = x.Board.Pipeline.Name,
                    Name = x.Name,
                    ClosingDate = x.ClosingDate.HasValue ? x.ClosingDate.Value.ToString(userDateFormat) : null,
                    Amount = x.Amount.HasValue ? $"{userCurrency[0]} {x.Amount}" : "",
                    CreatedAt = x.CreatedAt,
                    UpdatedAt = x.UpdatedAt,
                    FormattedCreatedAt = x.FormattedCreatedAt,
                    FormattedUpdatedAt = x.FormattedUpdatedAt,
                }).ToList();

                // This 404 fires only when the organization has no deals at all, before search.
                // The second check below covers a search that removes every deal, and it also
                // returns the empty list as Data.
                if (!viewDealsDto.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Tickets not found.";
                    return response;
                }
                if (!string.IsNullOrEmpty(search))
                {
                    // Both the name and the search term are lowercased, so the match ignores case.
                    viewDealsDto = viewDealsDto
                                 .Where(d => d.Name.ToLower().Contains(search.ToLower()))
                                 .ToList();
                }

                // Descending sorts names Z to A. Any other value sorts A to Z, which is the same
                // order the query already produced.
                if (sortBy.HasValue)
                {
                    viewDealsDto = sortBy == (int)SortByActivity.Descending
                        ? viewDealsDto.OrderByDescending(x => x.Name).ToList()
                        : viewDealsDto.OrderBy(x => x.Name).ToList();
                }

                if (!viewDealsDto.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "No deals found related to filter";
                    response.Data = viewDealsDto;
                    return response;
                }
                var pagedData = viewDealsDto
                .Skip((filter.PageNumber - 1) * filter.PageSize)
                .Take(filter.PageSize);

                var totalRecords = viewDealsDto.Count;

                response.StatusCode = 200;
                response.Message = "Tickets fetched successfully.";
                response.Data = new
                {
                    HasNextPage = (filter.PageNumber * filter.PageSize) < totalRecords,
                    HasPreviousPage = filter.PageNumber > 1,
                    PageNumber = filter.PageNumber,
                    PageSize = filter.PageSize,
                    TotalRecords = totalRecords,
                    TotalPages = (int)Math.Ceiling((double)totalRecords / filter.PageSize),
                    Data = pagedData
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
    }

}
