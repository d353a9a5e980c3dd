/*
 * Manages deal types for an account, covering create, rename, delete, a filtered and paged
 * listing, and a dropdown list. Each method reads the caller's user id from the JWT and resolves
 * it through ExtractParentId to a parent id. Every query and insert is scoped by UserId equal to
 * that parent id, so users under the same parent share one set of deal types. Results come back as
 * ResponseType values carrying HTTP-style status codes. An exception inside a try block becomes a
 * 500 carrying the inner exception's message when there is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using obnora.Configurations;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto.DealType;
using obnora.Models;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    /// <summary>
    /// Each public method returns a ResponseType, with 404 for missing data and 409 for name
    /// clashes or blocked deletes.
    /// </summary>
    public class DealTypeRepo : IDealTypeRepo
    {
        /// <summary>
        /// Used for the deal type queries and also handed to each new ExtractParentId for the
        /// parent lookup.
        /// </summary>
        private readonly DatabaseContext _dbContext;
        /// <summary>
        /// Supplies the caller's user id and, in GetAll, the timezone, date format and time format
        /// used to format dates.
        /// </summary>
        private readonly IJwtToken _jwt;
        /// <summary>
        /// Passed to ConvertDatesToLocalTime in GetAll to turn stored dates into the caller's local
        /// time.
        /// </summary>
        private readonly ITimezoneHelper _timezoneHelper;

        /// <summary>
        /// Receives all three collaborators by injection and keeps them for the repository's
        /// lifetime.
        /// </summary>
        public DealTypeRepo(
            DatabaseContext _dbContext,
            IJwtToken _jwt,
            ITimezoneHelper _timezoneHelper
        )
        {
            this._dbContext = _dbContext;
            this._jwt = _jwt;
            this._timezoneHelper = _timezoneHelper;
        }

        /// <summary>
        /// Creates a deal type after checking that its name is unique within the parent's scope.
        /// </summary>
        public async Task<ResponseType> Add(AddOrUpdateDealTypeDto dto)
        {
            try
            {
                Guid userId = this._jwt.ExtractUserId();
                ExtractParentId extractParentId = new ExtractParentId(this._dbContext);
                // Deal types belong to the parent account rather than to the calling user, so the
                // parent id is what gets checked and stored.
                Guid parentId = await extractParentId.GetParentIdAsync(userId);
                // The name comparison ignores case, so "Retail" and "retail" count as the same
                // name under one parent. The same name is still allowed under a different parent.
                if (
                    await this
                        ._dbContext
                        .DealTypes
                        .AnyAsync(et => et.Name.ToLower() == dto.Name.ToLower() && et.UserId == parentId)
                )
                {
                    return new ResponseType
                    {
                        StatusCode = 409,
                        Message =
                            "Ticket Type with this name already exist. Please choose another Name."
                    };
                }
                // UserId records the owning parent, while CreatedById records the user who
                // actually made the request; GetAll later shows that user's name.
                DealType DealType =
                    new DealType
                    {
                        UserId = parentId,
                        Name = dto.Name,
                        CreatedById = userId
                    };
                this._dbContext.DealTypes.Add(DealType);
                await this._dbContext.SaveChangesAsync();

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Ticket Type saved successfully!"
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

        /// <summary>
        /// Renames a deal type owned by the caller's parent and stamps UpdatedAt with the current
        /// UTC time.
        /// </summary>
        public async Task<ResponseType> Update(Guid Id, AddOrUpdateDealTypeDto dto)
        {
            try
            {
                Guid userId = this._jwt.ExtractUserId();
                ExtractParentId extractParentId = new ExtractParentId(this._dbContext);
                Guid parentId = await extractParentId.GetParentIdAsync(userId);
                // The check skips the record being edited, so saving it with its current name or
                // only a change of case passes. The check runs before the existence lookup, so an
                // unknown Id whose name clashes gets 409 instead of 404.
                if (
                    await this
                        ._dbContext
                        .DealTypes
                        .AnyAsync(et => et.Name.ToLower() == dto.Name.ToLower() && et.Id != Id && et.UserId == parentId)
                )
                {
                    return new ResponseType
                    {
                        StatusCode = 409,
                        Message = "Ticket Type with this name already exist. Please choose another Name."
                    };
                }

                // The lookup also requires the parent id, so an Id belonging to another parent is
                // reported as not found.
                var dealType = await this._dbContext.DealTypes.Where(c => c.Id == Id && c.UserId == parentId).FirstOrDefaultAsync();
                if (dealType == null)
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "Ticket Type not found."
                    };
                }
                dealType.Name = dto.Name;
                dealType.UpdatedAt = DateTime.UtcNow;
                this._dbContext.DealTypes.Update(dealType);
                await this._dbContext.SaveChangesAsync();

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Ticket Type updated successfully!"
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

        /// <summary>
        /// Deletes a deal type only when it belongs to the caller's parent and no deals reference
        /// it.
        /// </summary>
        public async Task<ResponseType> Delete(Guid Id)
        {
            // The transaction is opened before the try so that the catch block can roll it back.
            var transaction = await this._dbContext.Database.BeginTransactionAsync();
            try
            {
                Guid userId = this._jwt.ExtractUserId();
                ExtractParentId extractParentId = new ExtractParentId(this._dbContext);
                Guid parentId = await extractParentId.GetParentIdAsync(userId);
                // Loading Deals with the type makes the in-memory Any check below possible without
                // a second query.
                DealType? dealType = await this._dbContext.DealTypes.Include(d => d.Deals)
                .FirstOrDefaultAsync(x => x.Id == Id && x.UserId == parentId);
                if (dealType == null)
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "Ticket type not found!"
                    };
                }
                // A type still referenced by any deal is kept and 409 is returned, so existing
                // deals never point at a removed type.
                if (dealType.Deals.Any())
                {
                    return new ResponseType
                    {
                        StatusCode = 409,
                        Message = "Cannot delete this ticket type, it is associated with some ticket."
                    };
                }
                this._dbContext.DealTypes.Remove(dealType);
                await this._dbContext.SaveChangesAsync();

                await transaction.CommitAsync();
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Ticket Type deleted successfully."
                };
            }
            catch (Exception ex)
            {
                // Any failure after the transaction began, including a failed SaveChangesAsync, is
                // rolled back before the 500 is returned.
                await transaction.RollbackAsync();
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }

        /// <summary>
        /// Loads all of the parent's deal types into memory, then formats, searches, sorts and
        /// pages them there.
        /// </summary>
        public async Task<ResponseType> GetAll(PaginationFilter paginationFilter, string search, string order, string sortBy)
        {
            try
            {
                // Only PageNumber and PageSize are copied from the incoming filter into a new
                // PaginationFilter, and all paging below uses this copy.
                var filter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);

                Guid userId = this._jwt.ExtractUserId();
                ExtractParentId extractParentId = new ExtractParentId(this._dbContext);
                Guid parentId = await extractParentId.GetParentIdAsync(userId);

                var userTimezone = this._jwt.ExtractTimezone();
                var userDateFormat = this._jwt.ExtractDateFormat();
                var userTimeFormat = this._jwt.ExtractTimeFormat();

                // CreatedBy is included because the projection below reads its Name.
                var dealTypeList = await this._dbContext.DealTypes.AsNoTracking().Include(x => x.CreatedBy).AsNoTracking().Where(et => et.UserId == parentId).ToListAsync();
                // Formats CreatedAt and UpdatedAt into the caller's timezone, date format and time
                // format, filling FormattedCreatedAt and FormattedUpdatedAt.
                dealTypeList.ConvertDatesToLocalTime(this._timezoneHelper, userTimezone, userDateFormat, userTimeFormat);

                var dealTypeResponse = dealTypeList.Select(et => new
                {
                    Id = et.Id,
                    Name = et.Name,
                    CreatedDate = et.CreatedAt,
                    UpdatedDate = et.UpdatedAt,
                    CreatedBy = et.CreatedBy.Name,
                    FormattedCreatedAt = et.FormattedCreatedAt,
                    FormattedUpdatedAt = et.FormattedUpdatedAt
                }).ToList();
                // This emptiness check runs before the search filter. An account with no types
                // gets 404, while a search with no hits gets 200 with an empty page.
                if (!dealTypeResponse.Any())
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "No ticket types found!"
                    };
                }

                // Search is a case-insensitive substring match on Name. A null or empty search
                // keeps every row.
                if (!string.IsNullOrEmpty(search))
                {
                    dealTypeResponse = dealTypeResponse.Where(et => et.Name.ToLower().Contains(search.ToLower())).ToList();
                }

                // Sorting is skipped when order is null, empty or "none" in any case. Any order
                // value other than "asc" sorts descending.
                if (!string.IsNullOrEmpty(order) && !string.Equals(order, "none", StringComparison.OrdinalIgnoreCase))
                {
                    // Only "name" and "createddate" are recognized, in any case. Any other sortBy
                    // leaves the rows in the order they were loaded.
                    switch (sortBy.ToLower())
                    {
                        case "name":
                            dealTypeResponse = order.ToLower() == "asc" ? dealTypeResponse.OrderBy(dt => dt.Name).ToList() : dealTypeResponse.OrderByDescending(dt => dt.Name).ToList();
                            break;
                        case "createddate":
                            dealTypeResponse = order.ToLower() == "asc" ? dealTypeResponse.OrderBy(dt => dt.CreatedDate).ToList() : dealTypeResponse.OrderByDescending(dt => dt.CreatedDate).ToList();
                            break;
                    }
                }

                // Pages are 1-based. With PageNumber 3 and PageSize 10 this skips 20 rows and
                // takes up to 10. The paged sequence is deferred and is enumerated when the
                // response data is read.
                var pagedData = dealTypeResponse.Skip((filter.PageNumber - 1) * filter.PageSize).Take(filter.PageSize);

                // The count is taken after the search filter, so totals describe the matching rows
                // and not every deal type.
                var totalRecords = dealTypeResponse.Count;
                // For example, 23 records at page 3 with size 10 gives 30 < 23, which is false, so
                // there is no next page.
                var hasNextPage = filter.PageNumber * filter.PageSize < totalRecords;
                var hasPreviousPage = filter.PageNumber > 1;

                // The division is done as a double so that Math.Ceiling can round up. For example,
                // 23 / 10 is 2.3, which becomes 3 pages.
                var totalPages = (double)totalRecords / filter.PageSize;
                int roundedTotalPages = Convert.ToInt32(Math.Ceiling(totalPages));

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Ticket Types fetched successfully",
                    Data = new
                    {
                        Data = pagedData,
                        CurrentPage = filter.PageNumber,
                        PageSize = filter.PageSize,
                        TotalCount = totalRecords,
                        TotalPages = roundedTotalPages,
                        HasPreviousPage = hasPreviousPage,
                        HasNextPage = hasNextPage,
                    }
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

        /// <summary>
        /// Returns the parent's deal types as Id/Label pairs for dropdowns, with 404 when the
        /// parent has none.
        /// </summary>
        public async Task<ResponseType> GetDDL()
        {
            try
            {
                Guid userId = this._jwt.ExtractUserId();
                ExtractParentId extractParentId = new ExtractParentId(this._dbContext);
                Guid parentId = await extractParentId.GetParentIdAsync(userId);

                // The projection runs in the database, so only Id and Name are read, and no date
                // formatting or paging is applied.
                var result = await this._dbContext.DealTypes
                .Where(a => a.UserId == parentId)
                .Select(a => new
                {
                    Id = a.Id,
                    Label = a.Name
                })
                .ToArrayAsync();
                if (!result.Any())
                {
                    return new ResponseType
                    {
                        StatusCode = 404,
                        Message = "No Ticket types found"
                    };
                }
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Data retrieved successfully",
                    Data = result
                };
            }
            catch (Exception ex)
            {
                // As in every method here, the inner exception's message is preferred because it
                // usually holds the database error.
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };
            }
        }
    }
}
