/*
 * Manages reasons and their remarks for the calling user's account: adding, listing with search,
 * sort and paging, a dropdown list, renaming, editing remarks and deleting. Every method takes the
 * caller's id from the token and passes it to GetParentIdAsync. Reasons are stored and looked up
 * under the returned parent id, so all users who map to the same parent share the same reasons.
 * Remarks are reached only through a reason owned by that parent. Each method catches any
 * exception and returns it as status 500. Not-found cases return 404 and duplicate or in-use cases
 * return 409.
 */
using obnora.DTO.Sales.ConfigDto;
using obnora.Configurations;
using obnora.DTO.Pagination;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.ConfigRepo
{
    /// <summary>
    /// The three injected services are kept in readonly fields. The timezone helper is used only
    /// when listing reasons.
    /// </summary>
    public class ReasonRepo(DatabaseContext dbContext, IJwtToken jwt, ITimezoneHelper timezoneHelper) : IReasonRepo
    {
        /// <summary>
        /// Shared by every method and also handed to each new ExtractParentId, so the parent lookup
        /// and the reason queries run on the same context.
        /// </summary>
        private readonly DatabaseContext _dbContext = dbContext;

        /// <summary>
        /// Supplies the caller's user id and, for listings, the caller's timezone name.
        /// </summary>
        private readonly IJwtToken _jwt = jwt;

        private readonly ITimezoneHelper _timezoneHelper = timezoneHelper;

        /// <summary>
        /// Creates a reason owned by the parent id and records the caller as its creator.
        /// </summary>
        public async Task<ResponseType> AddReason(AddReasonDto dto)
        {
            ResponseType response = new();
            try
            {
                Guid authUserId = _jwt.ExtractUserId();
                ExtractParentId parentIdExtraction = new(_dbContext);
                Guid parentId = await parentIdExtraction.GetParentIdAsync(authUserId);
                // Both titles are lowercased before comparing, so "Price" and "price" clash. The
                // same title is still allowed under a different ReasonType.
                bool reasonExist = _dbContext.Reasons.Where(x => x.Title.ToLower() == dto.Title.ToLower() && x.UserId == parentId && x.ReasonType == dto.ReasonType).Any();

                if (reasonExist)
                {
                    response.StatusCode = 409;
                    response.Message = "Reason with same title already exist.";
                    return response;
                }

                var reason = new Reason
                {
                    Title = dto.Title,
                    ReasonType = dto.ReasonType,
                    UserId = parentId,
                    CreatedById = authUserId
                };

                _dbContext.Reasons.Add(reason);
                await _dbContext.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Reason added successfully!";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // Database errors from SaveChangesAsync are wrapped, with the provider's message
                // held in the inner exception, so that message is preferred and the outer one is
                // the fallback.
                response.Message = ex.InnerException?.Message ?? ex.Message; 
                return response;
            }
        }

        public async Task<ResponseType> AddRemark(AddRemarkDto dto)
        {
            ResponseType response = new();

            try
            {
                Guid authUserId = _jwt.ExtractUserId();
                ExtractParentId parentIdExtraction = new(_dbContext);
                Guid parentId = await parentIdExtraction.GetParentIdAsync(authUserId);

                // A remark may be attached only to a reason owned by the caller's parent. Any
                // other id, including one owned by a different parent, gives 404.
                bool reasonOwned = await _dbContext.Reasons.AnyAsync(r => r.Id == dto.ReasonId && r.UserId == parentId);

                if (!reasonOwned)
                {
                    response.StatusCode = 404;
                    response.Message = "Reason not found";
                    return response;
                }

                // The remark records the caller, not the parent, as its user. Both timestamps are
                // set in UTC.
                ReasonRemark remark = new()
                {
                    UserId = authUserId,
                    Remarks = dto.Remark,
                    ReasonId = dto.ReasonId,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                _dbContext.ReasonRemarks.Add(remark);
                await _dbContext.SaveChangesAsync();
                   
                response.StatusCode = 200;
                response.Message = "Remark added successfully!";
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
        /// Loads the parent's reasons of one type, newest first, and applies the optional search
        /// and sort in memory before paging. A sortBy of 2 sorts titles descending, any other value
        /// sorts ascending, and null keeps the newest-first order.
        /// </summary>
        public async Task<ResponseType> GetReasons(PaginationFilter paginationFilter, ReasonType reasonType, String search, int? sortBy)
        {
            ResponseType response = new();
            try
            {
                String userTimezone = _jwt.ExtractTimezone();

                // A fresh filter is built from the incoming page number and size, and its values
                // drive the paging below.
                PaginationFilter filter = new(paginationFilter.PageNumber, paginationFilter.PageSize);

                Guid authUserId = _jwt.ExtractUserId();
                ExtractParentId parentIdExtraction = new(_dbContext);
                Guid parentId = await parentIdExtraction.GetParentIdAsync(authUserId);

                // AsNoTracking leaves these entities untracked, so the remark timestamps converted
                // further down change only the response and are never saved. All matching rows,
                // with creator and remarks, are loaded before search and paging.
                var reasons = await _dbContext.Reasons.AsNoTracking().Include(x => x.CreatedBy).AsNoTracking().Include(x => x.ReasonRemarks).Where(r => r.UserId == parentId && r.ReasonType == reasonType).OrderByDescending(r => r.CreatedAt).ToListAsync();

                if(!String.IsNullOrEmpty(search))
                {
                    search = search.ToLower();
                    // The search is a case-insensitive substring match on the title, run over the
                    // already loaded list.
                    reasons = reasons.Where(t => (t.Title.ToLower().Contains(search))).ToList();
                }

                if (sortBy.HasValue)
                {
                    if (sortBy == 2)
                    {
                        reasons = reasons.OrderByDescending(t => t.Title).ToList();
                    }
                    else
                    {
                        // OrderBy is a stable sort, so reasons with equal titles keep their
                        // newest-first order.
                        reasons = reasons.OrderBy(t => t.Title).ToList();
                    }
                }

                // Returns 404 when nothing matches the type or the search. A page number past the
                // end still returns 200 with an empty page.
                if (!reasons.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "No reasons found for the user.";
                    return response;
                }

                // Example: page 2 with size 10 over 25 reasons skips 10 and takes reasons 11 to
                // 20. This is a deferred sequence over the list, so each later enumeration re-runs
                // Skip and Take on the same reason objects.
                var paginatedReasons = reasons.Skip((filter.PageNumber - 1) * filter.PageSize).Take(filter.PageSize);

                if (paginatedReasons.Any())
                {
                    // Only the remarks of reasons on the returned page are converted from UTC to
                    // the caller's timezone. The reasons' own timestamps are left as stored.
                    foreach (var reason in paginatedReasons)
                    {
                        foreach (var remark in reason.ReasonRemarks)
                        {
                            remark.CreatedAt = _timezoneHelper.ConvertToLocalTime(remark.CreatedAt, userTimezone);
                            remark.UpdatedAt = _timezoneHelper.ConvertToLocalTime(remark.UpdatedAt, userTimezone);
                        }
                    }
                }

                // Example with 25 reasons, page 2 and size 10: nextPage is true because 20 < 25,
                // previousPage is true, and totalPages is the ceiling of 2.5, which is 3.
                return new ResponseType
                {
                    StatusCode = 200,
                    Data = new 
                    {
                        nextPage = filter.PageNumber * filter.PageSize < reasons.Count(),
                        previousPage = filter.PageNumber > 1,
                        pageNumber = filter.PageNumber,
                        pageSize = filter.PageSize,
                        totalRecords = reasons.Count(),
                        totalPages = (int)Math.Ceiling((double)reasons.Count() / filter.PageSize),
                        data = paginatedReasons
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

        /// <summary>
        /// Renames a reason owned by the parent. The new title must not match another reason of the
        /// same type under that parent, ignoring case.
        /// </summary>
        public async Task<ResponseType> UpdateReason(string reason, Guid reasonId)
        {
            ResponseType response = new();
            try
            {
                Guid authUserId = _jwt.ExtractUserId();
                ExtractParentId parentIdExtraction = new(_dbContext);
                Guid parentId = await parentIdExtraction.GetParentIdAsync(authUserId);

                Reason? existingReason = await _dbContext.Reasons.Where(w => w.Id == reasonId && w.UserId == parentId).FirstOrDefaultAsync();

                if (existingReason == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No such reason found with the provided id.";
                    return response;
                }

                var existingReasonType = existingReason.ReasonType;
                // The type comes from the stored reason, not from the caller. The check x.Id !=
                // reasonId excludes the reason itself, so changing only the letter case of its own
                // title passes.
                bool reasonExist = _dbContext.Reasons.Where(x => x.Title.ToLower() == reason.ToLower() && x.UserId == parentId && x.ReasonType == existingReasonType && x.Id != reasonId).Any();

                if (reasonExist)
                {
                    response.StatusCode = 409;
                    response.Message = "Reason with same title already exist.";
                    return response;
                }

                // Only Title and UpdatedAt change, and the ReasonType is kept.
                existingReason.Title = reason;
                existingReason.UpdatedAt = DateTime.UtcNow;

                _dbContext.Reasons.Update(existingReason);
                await _dbContext.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Reason updated successfully";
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
        /// Edits a remark's text. The remark is found only if its reason belongs to the caller's
        /// parent.
        /// </summary>
        public async Task<ResponseType> UpdateRemark(string remark, Guid reamrkId)
        {
            ResponseType response = new();
            try
            {
                Guid authUserId = _jwt.ExtractUserId();
                ExtractParentId parentIdExtraction = new(_dbContext);
                Guid parentId = await parentIdExtraction.GetParentIdAsync(authUserId);

                // Ownership is checked through the remark's reason in a subquery, not through the
                // remark's UserId. Any user under the same parent can therefore edit a remark
                // written by another.
                ReasonRemark? existingRemark = await _dbContext.ReasonRemarks.Where(query => query.Id == reamrkId && _dbContext.Reasons.Any(r => r.Id == query.ReasonId && r.UserId == parentId)).FirstOrDefaultAsync();

                if (existingRemark == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No such reason remark found with the provided id.";
                    return response;
                }

                existingRemark.Remarks = remark;
                existingRemark.UpdatedAt = DateTime.UtcNow;

                _dbContext.ReasonRemarks.Update(existingRemark);
                await _dbContext.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Reason Remark updated successfully";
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
        /// Deletes a reason together with its remarks, unless the reason is linked to any deal.
        /// </summary>
        public async Task<ResponseType> DeleteReason(Guid id)
        {
            ResponseType response = new();
            try
            {
                Guid authUserId = _jwt.ExtractUserId();
                ExtractParentId parentIdExtraction = new(_dbContext);
                Guid parentId = await parentIdExtraction.GetParentIdAsync(authUserId);

                // Deal links and remarks are loaded with the reason so that both checks below run
                // on the in-memory collections.
                var reason = await _dbContext.Reasons.Include(x => x.DealReasons).Include(x => x.ReasonRemarks).FirstOrDefaultAsync(x => x.Id == id && x.UserId == parentId);

                if (reason == null)
                {
                    response.StatusCode = 404;
                    response.Message = "Reason not found";
                    return response;
                }
                // A reason still referenced by a deal is kept and reported with 409, and nothing
                // is removed.
                if (reason.DealReasons.Any())
                {
                    response.StatusCode = 409;
                    response.Message = "This reason cannot be deleted, as this is assigned to deal.";
                    return response;
                }

                // Remarks are removed and saved before the reason is removed, so no remark row
                // still points at the reason when it is deleted. The two saves are separate calls.
                if (reason.ReasonRemarks.Any())
                {
                    _dbContext.ReasonRemarks.RemoveRange(reason.ReasonRemarks);
                    await _dbContext.SaveChangesAsync();
                }
                    

                _dbContext.Reasons.Remove(reason);
                await _dbContext.SaveChangesAsync();
                response.StatusCode = 200;
                response.Message = "Reason deleted successfully";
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
        /// Deletes a single remark, found only when its reason belongs to the caller's parent.
        /// Otherwise it returns 404.
        /// </summary>
        public async Task<ResponseType> DeleteRemark(Guid remarkId)
        {
            ResponseType response = new();
            try
            {
                Guid authUserId = _jwt.ExtractUserId();
                ExtractParentId parentIdExtraction = new(_dbContext);
                Guid parentId = await parentIdExtraction.GetParentIdAsync(authUserId);

                var remark = await _dbContext.ReasonRemarks.FirstOrDefaultAsync(x => x.Id == remarkId && _dbContext.Reasons.Any(r => r.Id == x.ReasonId && r.UserId == parentId));

                if(remark == null)
                {
                    response.StatusCode = 404;
                    response.Message = "Remark not found";
                    return response;
                }

                _dbContext.ReasonRemarks.Remove(remark);
                await _dbContext.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Remark deleted successfully";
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
        /// Returns only id and title pairs for the parent's reasons of one type, in no applied
        /// order.
        /// </summary>
        public async Task<ResponseType> GetReasonsDDL(ReasonType reasonType)
        {
            ResponseType response = new();

            try
            {
                Guid authUserId = _jwt.ExtractUserId();
                ExtractParentId parentIdExtraction = new(_dbContext);
                Guid parentId = await parentIdExtraction.GetParentIdAsync(authUserId);

                // The projection runs in the query, so only the two columns are read. The
                // lowercase property names set the shape of the returned data.
                var reasons = await _dbContext.Reasons.Where(r => (r.UserId == parentId && r.ReasonType == reasonType)).Select(r => new { id = r.Id, title = r.Title }).ToListAsync();

                // An empty result is reported as 404 rather than as 200 with no items.
                if (!reasons.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Reasons not found.";
                    return response;
                }

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Reasons fetched successfully.",
                    Data = reasons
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
