/*
 * Serves listing, lookup, creation, renaming and deletion of email template categories, each
 * scoped to a parent account rather than to the calling user. Every public method reads the
 * caller's user id from the JWT, resolves its parent id through ExtractParentId, and filters or
 * stamps categories with UserId == parentId, so all users under one parent see the same
 * categories. Results are wrapped in ResponseType with an HTTP status code, and any exception
 * becomes a 500 response carrying the innermost available message. The paged listing projects
 * categories with their templates and teams, formats timestamps using the timezone and date/time
 * formats carried in the token, then searches, sorts and pages in memory. Deletion runs inside an
 * explicit transaction and refuses categories that still hold templates.
 */
using obnora.Configurations;
using obnora.DTO.EmailCategory;
using obnora.DTO.Pagination;
using obnora.Models;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.Emails
{
    /// <summary>
    /// Holds no state of its own beyond the injected services, so each call resolves the caller and
    /// parent again from the token and database.
    /// </summary>
    public class EmailCategoryRepo : IEmailCategoryRepo
    {
        /// <summary>
        /// Shared context used both for category queries and by ExtractParentId to resolve the
        /// parent account.
        /// </summary>
        private readonly DatabaseContext dbContext;
        /// <summary>
        /// Source of the caller's user id plus the timezone, date format and time format claims
        /// used when formatting timestamps.
        /// </summary>
        private readonly IJwtToken jwtToken;
        /// <summary>
        /// Converts stored timestamps into the caller's local time inside the listing projection.
        /// </summary>
        private readonly ITimezoneHelper timezoneHelper;
        public EmailCategoryRepo(DatabaseContext _dbContext, IJwtToken _jwtToken, ITimezoneHelper _timezoneHelper)
        {
            dbContext=_dbContext;
            jwtToken=_jwtToken;
            timezoneHelper=_timezoneHelper;
        }

        /// <summary>
        /// Loads all of the parent's categories in one query, then applies search, sort order and
        /// paging to the in-memory list, so totalRecords and page counts reflect the filtered set
        /// rather than the whole table.
        /// </summary>
        public async Task<ResponseType> GetEmailCategories(PaginationFilter filter, string search, int? sortBy)
        {
            try
            {
                // The raw user id is still needed after resolving the parent, because per-user
                // template ordering is looked up by it in the projection below.
                var userId = jwtToken.ExtractUserId();
                var extractParentId = new ExtractParentId(dbContext);
                Guid parentId = await extractParentId.GetParentIdAsync(userId);

                // These three claims are combined as "dateFormat timeFormat" to render every
                // CreatedAt string in the result.
                var userTimezone = jwtToken.ExtractTimezone();
                var userDateFormat = jwtToken.ExtractDateFormat();
                var userTimeFormat = jwtToken.ExtractTimeFormat();

                // ToListAsync is part of this expression, so categoriesQuery is already a running
                // task; it is awaited on the next statement and no further server-side filtering
                // can be appended.
                var categoriesQuery = dbContext.EmailTemplateCategories
                                                .Include(et => et.User)
                                                .Where(et => et.UserId == parentId)
                                                .Include(query => query.EmailTemplates)
                                                    .ThenInclude(query => query.EmailTemplateTeams)
                                                .AsNoTracking()
                                                .Select(et => new GetEmailCategoryDto
                                                {
                                                    Id = et.Id,
                                                    Name = et.Name,
                                                    UserId = et.UserId,
                                                    User = et.User.Name,
                                                    CreatedAt = timezoneHelper.ConvertToLocalTime(et.CreatedAt, userTimezone).ToString(userDateFormat + " " + userTimeFormat),
                                                    Templates = et.EmailTemplates.Select(query => new GetEmailCategoryTemplateDto
                                                    {
                                                        Id = query.Id,
                                                        Name = query.Name,
                                                        Body = query.Body,
                                                        Subject = query.Subject,
                                                        AccessType = (int)query.AccessType,
                                                        CategoryId = query.EmailTemplateCategoryId,
                                                        CreatedAt = timezoneHelper.ConvertToLocalTime(query.CreatedAt, userTimezone).ToString(userDateFormat + " " + userTimeFormat),
                                                        Teams = query.EmailTemplateTeams.Any() ? query.EmailTemplateTeams.Select(query => new GetEmailTemplateTeamDto
                                                        {
                                                            Id = query.Id,
                                                            Name = query.Team.Name
                                                        }).ToList() : null,
                                                        Index = query.UserEmailTemplateSettings.FirstOrDefault(ups=>ups.UserId == userId && ups.EmailTemplateId == query.Id).Index ?? query.Index   //user-specific or default
                                                    })
                                                    .OrderBy(x => x.Index)
                                                    .ToList()
                                                })
                                                .OrderBy(et => et.Name).ToListAsync();

                // Awaiting here executes the query and materialises every category of the parent
                // before any search term is applied.
                var categories = await categoriesQuery;

                // This 404 means the parent has no categories at all; it is checked before
                // searching so it can be told apart from the filter-specific 404 further down.
                if (!categories.Any())
                {
                    return new ResponseType()
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Message = "No categories found!"
                    };
                }

                // Search is a case-insensitive substring match on the category name only; template
                // names and bodies are not searched. For example, "mark" matches "Marketing".
                if (!string.IsNullOrEmpty(search))
                {
                    categories = categories
                                    .Where(et => et.Name.ToLower().Contains(search.ToLower()))
                                    .ToList();
                }

                // sortBy 2 gives descending name order; null or any other value falls back to
                // ascending, which re-sorts the list even though the query already ordered it.
                if (sortBy == 2)
                {
                    categories = categories.OrderByDescending(o=>o.Name).ToList();
                }
                else
                {
                    categories = categories.OrderBy(o=>o.Name).ToList();
                }

                // Reached when categories exist but none match the search term.
                if(!categories.Any())
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Message = "No categories found against this filter!",
                    };
                }

                // Skip uses a 1-based page number: PageNumber 2 with PageSize 10 skips 10 items
                // and takes the next 10.
                var pagedData = categories.Skip((filter.PageNumber - 1) * filter.PageSize).Take(filter.PageSize);
                var totalRecords = categories.Count;
                // With 25 records, PageNumber 2 and PageSize 10, 20 < 25 so nextNavigation is
                // true; on PageNumber 3, 30 < 25 is false.
                var nextNavigation = (filter.PageNumber * filter.PageSize) < totalRecords ? true : false;
                var previousNavigation = filter.PageNumber > 1 ? true : false;

                // Division is done in double so the ceiling rounds partial pages up: 25 / 10 = 2.5
                // becomes 3 total pages.
                var division = (double)totalRecords / filter.PageSize;
                var finalValue = Convert.ToInt32(Math.Ceiling(division));

                // Data is an anonymous object, so its property names (pagedData, totalPages and
                // the rest) are what callers receive.
                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Message = "Email Categories fetched successfully",
                    Data = new
                    {
                        pagedData,
                        pageNumber = filter.PageNumber,
                        pageSize = filter.PageSize,
                        totalRecords,
                        totalPages = finalValue,
                        previousNavigation,
                        nextNavigation
                    }
                };
            }
            catch (Exception ex)
            {
                // InnerException is preferred because database update errors usually carry the
                // useful detail there.
                var response = new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Message = ex.InnerException?.Message ?? ex.Message
                };

                return response;
            }
        }

        /// <summary>
        /// Returns the category entity itself, loaded without its templates, and only when it
        /// belongs to the caller's parent account.
        /// </summary>
        public async Task<ResponseType> GetEmailCategory(Guid Id)
        {
            try
            {
                var userId = jwtToken.ExtractUserId();
                var extractParentId = new ExtractParentId(dbContext);
                Guid parentId = await extractParentId.GetParentIdAsync(userId);

                // Matching on both Id and parentId makes a category owned by another account
                // indistinguishable from a missing one; both yield 404.
                var emailCategory = await dbContext.EmailTemplateCategories
                                                                            .FirstOrDefaultAsync(c => c.Id == Id && c.UserId == parentId);

                if (emailCategory == null)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Message = "No such category found!",
                    };
                }

                var response = new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Message = "Category fetched successfully!",
                    Data = emailCategory
                };

                return response;
            }
            catch (Exception ex)
            {
                var response = new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Message = ex.InnerException?.Message ?? ex.Message
                };

                return response;
            }
        }

        /// <summary>
        /// Creates a category owned by the parent account after rejecting names already used by
        /// that parent.
        /// </summary>
        public async Task<ResponseType> AddEmailCategory(AddOrUpdateEmailCategoryDto dto)
        {
            
            try
            {
                var userId = jwtToken.ExtractUserId();
                var extractParentId = new ExtractParentId(dbContext);
                Guid parentId = await extractParentId.GetParentIdAsync(userId);

                // The duplicate check lowercases both sides, so "Sales" and "sales" collide, but
                // only within the same parent; other accounts may reuse the name.
                bool CatExist = await dbContext.EmailTemplateCategories.AnyAsync(et => et.Name.ToLower() == dto.Name.ToLower() && et.UserId == parentId);

                if (CatExist)
                {
                    var response1 = new ResponseType
                    {
                        StatusCode = StatusCodes.Status409Conflict,
                        Message = "Category with this name already exist. Please choose another Name."
                    };
                    return response1;
                }

                // UserId is the parent id, not the caller's id, which is what lets the parent's
                // other users find this category.
                var emailCategory = new EmailTemplateCategory
                {
                    UserId = parentId,
                    Name = dto.Name,
                };

                dbContext.EmailTemplateCategories.Add(emailCategory);

                await dbContext.SaveChangesAsync();

                var response = new ResponseType { StatusCode = StatusCodes.Status200OK, Message = "Category saved sucessfully!" };
                return response;
            }
            catch (Exception ex)
            {
                var response = new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Message = ex.InnerException?.Message ?? ex.Message
                };

                return response;
            }

        }

        /// <summary>
        /// Renames a category belonging to the caller's parent, applying the same per-parent,
        /// case-insensitive name uniqueness as creation.
        /// </summary>
        public async Task<ResponseType> UpdateEmailCategory(Guid Id, AddOrUpdateEmailCategoryDto dto)
        {
            try
            {
                var userId = jwtToken.ExtractUserId();
                var extractParentId = new ExtractParentId(dbContext);
                Guid parentId = await extractParentId.GetParentIdAsync(userId);

                // Excluding the category's own Id lets a rename to the same name, or a case-only
                // change such as "sales" to "Sales", pass without a conflict.
                bool CatExist = await dbContext.EmailTemplateCategories.AnyAsync(et => et.Name.ToLower() == dto.Name.ToLower() && et.Id != Id && et.UserId == parentId);

                // The conflict check runs before the existence check, so an unknown Id paired with
                // a name already taken returns 409 rather than 404.
                if (CatExist)
                {
                    var response = new ResponseType
                    {
                        StatusCode = StatusCodes.Status409Conflict,
                        Message = "Category with this name already exist. Please choose another Name."
                    };
                    return response;
                }

                EmailTemplateCategory? ExistingEmailCategory = await dbContext.EmailTemplateCategories
                                                                                .Where(c => c.Id == Id && c.UserId == parentId)
                                                                                .FirstOrDefaultAsync();

                if (ExistingEmailCategory == null)
                {
                    var response1 = new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Message = "Category not found."
                    };
                    return response1;
                }

                // Only Name and UpdatedAt change; UpdatedAt is stored in UTC and converted to
                // local time only when read.
                ExistingEmailCategory.Name = dto.Name;
                ExistingEmailCategory.UpdatedAt = DateTime.UtcNow;

                // The entity is already tracked from the query above; Update marks it modified
                // before the save.
                dbContext.EmailTemplateCategories.Update(ExistingEmailCategory);

                await dbContext.SaveChangesAsync();

                var response2 = new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Message = "Category updated successfully!"
                };

                return response2;
            }
            catch (Exception ex)
            {
                var response = new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Message = ex.InnerException?.Message ?? ex.Message
                };

                return response;
            }

        }

        /// <summary>
        /// Deletes an empty category of the caller's parent; categories that still have templates
        /// are rejected rather than cascaded.
        /// </summary>
        public async Task<ResponseType> DeleteEmailCategory(Guid Id)
        {
            // The transaction is opened before any lookup so the removal and its save are
            // committed together, and rolled back in the catch block.
            var transaction = await dbContext.Database.BeginTransactionAsync();
            try
            {
                var userId = jwtToken.ExtractUserId();
                var extractParentId = new ExtractParentId(dbContext);
                Guid parentId = await extractParentId.GetParentIdAsync(userId);

                // Templates are included because the check below decides on whether the category
                // still has any.
                var emailCategory = await dbContext.EmailTemplateCategories
                                                    .Include(et => et.EmailTemplates)
                                                    .FirstOrDefaultAsync(x => x.Id == Id && x.UserId == parentId);

                if (emailCategory == null)
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Message = "Category not found!",
                    };
                }

                // Templates must be moved or removed first; the category is left untouched and 409
                // is returned.
                if(emailCategory.EmailTemplates.Any())
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status409Conflict,
                        Message = "Cannot delete this category, Category has email templates."
                    };                
                }

                dbContext.EmailTemplateCategories.Remove(emailCategory);

                await dbContext.SaveChangesAsync();

                // Commit follows a successful SaveChangesAsync so the delete only becomes
                // permanent after the save succeeds.
                await transaction.CommitAsync();

                return new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Message = "Category deleted successfully."
                };
            }
            catch (Exception ex)
            {
                // Rolls back the open transaction before reporting the failure as a 500.
                await transaction.RollbackAsync();

                var response = new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Message = ex.InnerException?.Message ?? ex.Message
                };

                return response;
            }
        }

        /// <summary>
        /// Returns only the Id and Name of each of the parent's categories, ordered by name,
        /// without templates, timestamps or paging.
        /// </summary>
        public async Task<ResponseType> GetCategoriesDDL()
        {
            try
            {
                var userId = jwtToken.ExtractUserId();
                var extractParentId = new ExtractParentId(dbContext);
                Guid parentId = await extractParentId.GetParentIdAsync(userId);

                // Projecting to an anonymous type keeps the query to two columns, and the array is
                // returned directly as Data.
                var categories = await dbContext.EmailTemplateCategories.Where(a => a.UserId == parentId)
                                                                        .Select(e => new
                                                                        {
                                                                            e.Id,
                                                                            e.Name,
                                                                        }).OrderBy(e => e.Name).ToArrayAsync();

                // An empty result is reported as 404, so callers must treat that status as "no
                // categories" rather than as an error.
                if (!categories.Any())
                {
                    return new ResponseType
                    {
                        StatusCode = StatusCodes.Status404NotFound,
                        Message = "No email categories found",
                    };
                }

                ResponseType response = new ResponseType
                {
                    StatusCode = StatusCodes.Status200OK,
                    Message = "Data retrived successfully",
                    Data = categories
                };

                return response;
            }
            catch (Exception ex)
            {
                var response = new ResponseType
                {
                    StatusCode = StatusCodes.Status500InternalServerError,
                    Message = ex.InnerException?.Message ?? ex.Message
                };

                return response;
            }
        }
    }
}
