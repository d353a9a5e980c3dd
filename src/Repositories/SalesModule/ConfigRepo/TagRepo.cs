/*
 * Manages the tags of one account: a searchable, sortable, paged listing, a plain id and name
 * list, and add, rename and delete. Each public method reads the caller's user id from the JWT and
 * resolves it to a parent id through ExtractParentId. Tags are filtered by, or stamped with, that
 * parent id, so every user under the same parent shares one tag set. IsTagExist enforces unique
 * names per parent before add and rename. No public method lets an exception escape: each returns
 * a ResponseType, and an exception becomes a 500 carrying the inner exception's message when there
 * is one.
 */
using obnora.Configurations;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.ConfigDto.TagDto;
using obnora.Models;
using obnora.Repositories.GlobalModulesRepo.SettingsRepo;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.ConfigRepo
{
    public class TagRepo : ITagRepo
    {
        private readonly DatabaseContext _dbContext;
        private readonly ILogger<RoleRepo> _logger;
        private readonly IJwtToken _jwt;
        private readonly ITimezoneHelper _timezoneHelper;

        public TagRepo(ILogger<RoleRepo> logger, DatabaseContext dbContext, IJwtToken jwtToken, ITimezoneHelper timezoneHelper)
        {
            _dbContext = dbContext;
            _logger = logger;
            _jwt = jwtToken;
            _timezoneHelper = timezoneHelper;
        }

        /// <summary>
        /// Loads every tag of the parent into memory, then searches, sorts and pages as LINQ to
        /// Objects. search is a case-insensitive substring match. order is "asc" or anything else
        /// for descending. An empty order or "none" keeps the name-ascending order from the query.
        /// sortBy picks name, date or taguses.
        /// </summary>
        public async Task<ResponseType> GetTags(PaginationFilter paginationFilter, string search, string order, string sortBy)
        {
            var response = new ResponseType();
            try
            {
                // The page arithmetic below reads this copy rather than the caller's object.
                var filter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);
                var authUserId = _jwt.ExtractUserId();
                var extractParentId = new ExtractParentId(_dbContext);
                var parentId = await extractParentId.GetParentIdAsync(authUserId);

                // DealTags is included because usage counts are read from it, and CreatedBy is
                // included for the creator's name in each row. The OrderBy gives the default
                // name-ascending order that stays when no re-sort applies.
                var tagsQuery = _dbContext.Tags
                    .Include(t => t.DealTags)
                    .Include(t => t.CreatedBy)
                    .AsNoTracking()
                    .OrderBy(x => x.Name)
                    .Where(x => x.UserId == parentId);

                var tags = await tagsQuery.ToListAsync();

                // Runs before the projections below, so the creation dates they read come from the
                // converted entities, using the caller's timezone, date format and time format.
                tags.ConvertDatesToLocalTime(_timezoneHelper, _jwt.ExtractTimezone(), _jwt.ExtractDateFormat(), _jwt.ExtractTimeFormat());
                
                
                // Computed from the full, unsearched set, so a search never changes it. Ties are
                // broken by name. If counts are B=5, A=3, C=3, D=1 and E=0, the result is B, A, C,
                // D. With fewer than four tags, every tag is returned.
                var mostUsedTags = tags.Select(t => new
                    {
                        TagName = t.Name,
                        UsageCount = t.DealTags.Count
                    })
                    .OrderByDescending(t => t.UsageCount)
                    .ThenBy(t => t.TagName)
                    .Take(4)  
                    .ToList();
        
                if(!string.IsNullOrEmpty(search))
                {
                    // Both sides are lowercased, so a search of "Hot" matches a tag named
                    // "hotlead".
                    tags = tags.Where(t => t.Name.ToLower().Contains(search.ToLower())).ToList();
                }

                // sortBy is only lowercased inside this branch, so it must be non-null whenever
                // order is set. A null sortBy throws and ends in the catch as a 500.
                if (!string.IsNullOrEmpty(order) && !string.Equals(order, "none", StringComparison.OrdinalIgnoreCase))
                {
                switch (sortBy.ToLower())
                {
                        case "name":
                            // Only "asc", ignoring case, sorts ascending. Any other order value
                            // sorts descending. An unknown sortBy falls to default and keeps the
                            // name order.
                            tags =  order.ToLower() == "asc" ? tags.OrderBy(t => t.Name).ToList() : tags.OrderByDescending(t => t.Name).ToList();
                            break;
                        case "date":
                            tags = order.ToLower() == "asc" ? tags.OrderBy(t => t.CreatedAt).ToList() : tags.OrderByDescending(t => t.CreatedAt).ToList();
                            break;
                        case "taguses":
                            tags = order.ToLower() == "asc" ? tags.OrderBy(t => t.DealTags.Count()).ToList() : tags.OrderByDescending(t => t.DealTags.Count()).ToList();
                            break;
                        default:
                            break;
                    }
                }

                // Returns 404 when the parent has no tags or the search matched nothing. A page
                // number past the end is not a 404: it returns an empty tags list.
                if (!tags.Any())
                {
                    response.StatusCode = 404;
                    response.Message = "Tags not found!";
                    return response;
                }

                // For example, page 2 with size 10 skips 10 and takes the next 10 filtered tags.
                var company = tags.Skip((filter.PageNumber - 1) * filter.PageSize)
                    .Take(filter.PageSize)
                    .Select(x => new
                    {
                        id = x.Id,
                        name = x.Name,
                        taguses = x.DealTags.Count,
                        createdat = x.FormattedCreatedAt,
                        createdby = x.CreatedBy.Name
                    }).ToList();

// Counts the filtered set, not just the page. With 23 tags and size 10, totalPages is 2.3 and
// rounds up to 3. On page 2, hasnext is true because 20 < 23. On page 3 it is false because 30 is
// not below 23.
var totalItems = tags.Count();
var hasNextPage = filter.PageNumber * filter.PageSize < totalItems;
var hasPreviousPage = filter.PageNumber > 1;
var totalPages = (double)totalItems / filter.PageSize;
var roundedTotalPages = Convert.ToInt32(Math.Ceiling(totalPages));

                response.StatusCode = 200;
                response.Message = "Tags fetched successfully.";
                // mostusedtags is sent with every page, and the paging fields describe the
                // filtered list.
                response.Data = new
                {
                    data = new
                    {
                        tags = company,
                        mostusedtags = mostUsedTags
                    },
                    page = filter.PageNumber,
                    size = filter.PageSize,
                    totaltags = totalItems,
                    totalpages = roundedTotalPages,
                    hasPrevious = hasPreviousPage,
                    hasnext = hasNextPage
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
        /// Runs synchronously against the database with an exact name comparison inside one parent.
        /// When tagid is given, that tag is excluded, so renaming a tag to its own current name is
        /// not a conflict. AddTag passes null because the new tag has no row yet.
        /// </summary>
        private bool IsTagExist(string tagName, Guid parentId, Guid? tagid)
        {
             if (tagid.HasValue)
            {
                return _dbContext.Tags.Any(tag => tag.Name == tagName && tag.UserId == parentId  && tag.Id != tagid);
            }
            else
            {
                return _dbContext.Tags.Any(tag => tag.Name == tagName && tag.UserId == parentId);
            }
        }

        /// <summary>
        /// Deletes a tag only if it belongs to the caller's parent and no deal uses it. A tag owned
        /// by another parent gets the same 404 as one that does not exist.
        /// </summary>
        public async Task<ResponseType> DeleteTag(Guid id)
        {
            var response = new ResponseType();
            try
            {
                var authUserId = _jwt.ExtractUserId();
                var extractParentId = new ExtractParentId(_dbContext);
                var parentId = await extractParentId.GetParentIdAsync(authUserId);

                // DealTags is loaded so the in-use check below can see whether any deal links to
                // the tag.
                var Tag = await _dbContext.Tags
                .Include(t => t.DealTags) 
                .FirstOrDefaultAsync(tag => tag.Id == id && tag.UserId == parentId);

                 // The null guard lets a missing tag fall through to the 404 below instead of
                 // failing here.
                 if (Tag != null && Tag.DealTags.Any())
                 {
                    response.StatusCode = 409; // Conflict status code
                    response.Message = "Cannot delete this tag, as it is already been using.";
                    return response;
                 }
                
                if (Tag == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No such Tag found!";
                    return response;
                }

                _dbContext.Tags.Remove(Tag);
                await _dbContext.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Tag deleted successfully!";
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
        /// Rejects a name already used under the parent with a 409. The new tag is owned by the
        /// parent but records the actual caller as its creator, which is the name shown in the
        /// listing's createdby field.
        /// </summary>
        public async Task<ResponseType> AddTag(TagDto tagDto)
        {
            var response = new ResponseType();
            try
            {
                var authUserId = _jwt.ExtractUserId();
                var extractParentId = new ExtractParentId(_dbContext);
                var parentId = await extractParentId.GetParentIdAsync(authUserId);
                bool tagExists = IsTagExist(tagDto.Name, parentId, null);

                if (tagExists)
                {
                    response.StatusCode = 409; // Conflict status code
                    response.Message = $"Tag with the name '{tagDto.Name}' already exists!";
                    return response;
                }

                var newTag = new Tag
                {
                    Name = tagDto.Name,
                    UserId = parentId,
                    CreatedById = authUserId
                };

                _dbContext.Tags.Add(newTag);
                await _dbContext.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Tag created successfully!";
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
        /// The tag is looked up within the caller's parent first, so a foreign or missing id gets a
        /// 404 before any name check. The tag's own id is then passed to IsTagExist so that only
        /// other tags count as duplicates. On success, the updated entity is returned in Data.
        /// </summary>
        public async Task<ResponseType> UpdateTag(UpdateTagDto updateTagDto)
        {
            var response = new ResponseType();
            try
            {
                var authUserId = _jwt.ExtractUserId();
                var extractParentId = new ExtractParentId(_dbContext);
                var parentId = await extractParentId.GetParentIdAsync(authUserId);

                var tag = await _dbContext.Tags.FirstOrDefaultAsync(t => t.Id == updateTagDto.Id && t.UserId == parentId);

                if (tag == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No such Tag found!";
                    return response;
                }

                bool tagExists = IsTagExist(updateTagDto.Name, tag.UserId, updateTagDto.Id);

                if (tagExists)
                {
                    response.StatusCode = 409; // Conflict status code
                    response.Message = $"Tag with the name '{updateTagDto.Name}' already exists!";
                    return response;
                }

                tag.Name = updateTagDto.Name;
                tag.UpdatedAt = DateTime.UtcNow;

                // The tag is already tracked from the query above, so Update marks the whole
                // entity as modified rather than only the two changed fields.
                _dbContext.Tags.Update(tag);
                await _dbContext.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Tag updated successfully!";
                response.Data = tag;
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
        /// Returns every tag of the parent as id and name pairs, without paging or explicit
        /// ordering. No tags still yields a 200, with a "not found" message and Data left unset.
        /// </summary>
        public async Task<ResponseType> GetAllTag()
        {
            var response = new ResponseType();
            try
            {
                var authUserId = _jwt.ExtractUserId();
                var extractParentId = new ExtractParentId(_dbContext);
                var parentId = await extractParentId.GetParentIdAsync(authUserId);
        
                var tags = _dbContext.Tags.Where(x => x.UserId == parentId).Select(x => new { Id = x.Id, Name = x.Name });
                // Any runs the query once synchronously, and ToListAsync below runs it again to
                // fetch the rows.
                if (!tags.Any())
                {
                    response.StatusCode = 200;
                    response.Message = "Tags not found!";
                    return response;
                }

                var tagsList = await tags.ToListAsync();

                response.StatusCode = 200;
                response.Message = "Tags fetched successfully.";
                response.Data = tagsList;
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
