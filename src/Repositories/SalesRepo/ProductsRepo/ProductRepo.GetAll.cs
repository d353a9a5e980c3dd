/*
 * Returns one page of products for the signed-in user, along with the account's product display
 * field settings. It resolves the account's parent id and loads either every live product under
 * that parent or only those the user created. It converts their dates to the user's local settings
 * and maps them to view DTOs. It then searches, sorts and pages the list in memory rather than in
 * the database, and any exception becomes a 500 response carrying the error message.
 */
using obnora.Configurations;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.ProductDto;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using obnora.Services.Global;
using Microsoft.EntityFrameworkCore;



namespace obnora.Repositories.SalesRepo.ProductsRepo
{
    public partial class ProductRepo(
        DatabaseContext context,
        IJwtToken httpContextAccessor,
        ITimezoneHelper timezoneHelper,
        IProductLogsRepo productLogsRepo,
        IGoogleCloudStorageService storageService,
        IConfiguration configuration
    ) : IProductRepo
    {
        /// <summary>
        /// Search, sort and paging all act on the full in-memory list, so their cost grows with the
        /// account's whole product count, not with the page size.
        /// </summary>
        public async Task<ResponseType> GetAll(string search, string sortBy, string order, PaginationFilter paginationFilter)
        {
            var response = new ResponseType();
            try
            {
                var authUserId = httpContextAccessor.ExtractUserId();
                var extractParentId = new ExtractParentId(context);
                var parentId = await extractParentId.GetParentIdAsync(authUserId);
                // Copies only the page number and size into a fresh filter, which drives both the
                // skip/take and the page flags in the response.
                var queryParams = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);

                List<Models.Product> products = [];
                // A user whose parent id equals their own id sees every non-deleted product owned
                // by that id; any other user sees only the non-deleted products they created
                // themselves.
                if (parentId == authUserId)
                {
                    products = await context.Products.AsNoTracking()
                    .Include(p => p.CreatedBy).AsNoTracking()
                    .Include(p => p.ProductCustomFields)
                    .ThenInclude(ocf => ocf.CustomFieldProduct)
                    .Where(p => p.UserId == parentId && p.IsDeleted == false)
                    .ToListAsync();
                }
                else
                {
                    products = await context.Products.AsNoTracking()
                    .Include(p => p.CreatedBy).AsNoTracking()
                    .Include(p => p.ProductCustomFields)
                    .ThenInclude(ocf => ocf.CustomFieldProduct)
                    .Where(p => p.CreatedById == authUserId && p.IsDeleted == false)
                    .ToListAsync();
                }

                var userCurrency = httpContextAccessor.ExtractCurrency();
                // Runs before the projection below, which copies CreatedAt and FormattedCreatedAt
                // from the entities, so whatever this call changes on them carries into the DTOs.
                products.ConvertDatesToLocalTime(timezoneHelper, httpContextAccessor.ExtractTimezone()!, httpContextAccessor.ExtractDateFormat(), httpContextAccessor.ExtractTimeFormat());

                // Status is turned into its enum name, and CreatedBy holds the creator's name, or
                // null when no creator was loaded.
                var result = products.Select(p => new ViewProductDTO
                {
                    Id = p.Id,
                    CreatedById = p.CreatedById,
                    CreatedAt = p.CreatedAt,
                    FormattedCreatedAt = p.FormattedCreatedAt,
                    Code = p.Code,
                    Name = p.Name,
                    Description = p.Description,
                    Image = p.Image,
                    Price = p.Price,
                    Stock = p.Stock,
                    UnitPrice = p.UnitPrice,
                    EstimateId = p.EstimateId,
                    Status = p.Status.ToString(),
                    CreatedBy = p.CreatedBy?.Name
                }).ToList();

                // Fetch ProductDisplayFields with custom fields
                var productFields = await context.ProductDisplayFields
                    .Where(x => x.UserId == parentId)
                    .Select(x => new
                    {
                        x.IsCustomField,
                        x.Id,
                        Name = x.Name == "Created Date" ? "Created At" : x.Name,
                        x.IsDisplayed,
                        x.Index
                    })
                    .ToListAsync();

                // Search filter
                if (!string.IsNullOrEmpty(search))
                {
                    // Each field is matched as a case-insensitive substring, and numbers and dates
                    // are compared through their ToString text. For example, a price of 12.5
                    // matches the search "12".
                    result = result.Where(l =>
                       l.Name!.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                       (l.Description ?? "").Contains(search, StringComparison.OrdinalIgnoreCase) ||
                       l.Price.ToString().Contains(search, StringComparison.OrdinalIgnoreCase) ||
                       l.Stock.ToString().Contains(search, StringComparison.OrdinalIgnoreCase) ||
                       l.UnitPrice.ToString().Contains(search, StringComparison.OrdinalIgnoreCase) ||
                       l.Status!.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                       l.CreatedAt.ToString().Contains(search, StringComparison.OrdinalIgnoreCase) ||
                       l.CreatedBy!.Contains(search, StringComparison.OrdinalIgnoreCase)
                    ).ToList();
                }

                // Sorting is skipped when order is empty or "none". Any order value other than
                // "asc" sorts descending, and a sortBy outside the listed cases leaves the list in
                // its loaded order.
                if (!string.IsNullOrEmpty(order) && !order.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    switch (sortBy.ToLower())
                    {
                        case "code":
                            result = order.ToLower() == "asc" ? result.OrderBy(p => p.Code).ToList() : result.OrderByDescending(p => p.Code).ToList();
                            break;
                        case "name":
                            result = order.ToLower() == "asc" ? result.OrderBy(p => p.Name).ToList() : result.OrderByDescending(p => p.Name).ToList();
                            break;
                        case "createdby":
                            result = order.ToLower() == "asc" ? result.OrderBy(p => p.CreatedBy).ToList() : result.OrderByDescending(p => p.CreatedBy).ToList();
                            break;
                        case "formattedcreatedat":
                            result = order.ToLower() == "asc" ? result.OrderBy(p => p.FormattedCreatedAt).ToList() : result.OrderByDescending(p => p.FormattedCreatedAt).ToList();
                            break;
                        case "price":
                            result = order.ToLower() == "asc" ? result.OrderBy(p => p.Price).ToList() : result.OrderByDescending(p => p.Price).ToList();
                            break;
                        case "status":
                            result = order.ToLower() == "asc" ? result.OrderBy(p => p.Status).ToList() : result.OrderByDescending(p => p.Status).ToList();
                            break;
                    }
                }

                // Check if the filtered result is empty
                if (!result.Any())
                {
                    // Also reached when products exist but the search removed all of them, so an
                    // unmatched search answers 404 rather than an empty page.
                    response.StatusCode = 404;
                    response.Message = "No products found!";
                    return response;
                }

                // Pagination
                var validFilters = result.Skip((queryParams.PageNumber - 1) * queryParams.PageSize).Take(queryParams.PageSize);
                // The count is taken from the filtered list before paging, so the flags describe
                // the search result. With 25 matches, page 2 and size 10, the page holds items 11
                // to 20, nextPage is true because 20 < 25, prevPage is true, and totalPages is
                // ceil(2.5) = 3.
                var totalRecords = result.Count();

                response.StatusCode = 200;
                // productFields are ordered by their Index, and any field stored as "Created Date"
                // is renamed "Created At" by the query above.
                response.Data = new
                {
                    nextPage = (queryParams.PageNumber * queryParams.PageSize < totalRecords),
                    prevPage = (queryParams.PageNumber > 1),
                    currentPage = queryParams.PageNumber,
                    limit = queryParams.PageSize,
                    totalRecords = totalRecords,
                    totalPages = (int)Math.Ceiling((double)totalRecords / (double)queryParams.PageSize),
                    productFields = productFields.OrderBy(x => x.Index),
                    data = validFilters
                };
                response.Message = "Products fetched successfully!";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // The inner exception's message is preferred when one exists, since it usually
                // holds the underlying database error; otherwise the outer message is used.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
    }
}
