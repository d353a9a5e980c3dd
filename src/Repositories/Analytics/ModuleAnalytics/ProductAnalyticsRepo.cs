/*
 * Serves product analytics: each public method turns a ModuleAnalyticsFilter into a local date
 * range and passes it to a private helper, using either a preset from IAnalyticsSharedRepo or a
 * custom day span. Each helper reads the caller's timezone and user id from the JWT and resolves
 * the parent account and visibility level. It then converts the range with ITimezoneHelper and
 * queries non-deleted Products in one of three scopes: the parent account, the caller's teams, or
 * the caller alone. A product matches when its CreatedAt or UpdatedAt falls inside the range.
 * Results and exceptions are wrapped in a ResponseType with status 200 or 500.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using obnora.Configurations;
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.DTO.Analytics.ModuleAnalytics.Contact;
using obnora.DTO.Analytics.ModuleAnalytics.Product;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Enums.Analytics;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using obnora.Utils.Enums.RoleEnums;

namespace obnora.Repositories.Analytics.ModuleAnalytics
{
    /// <summary>
    /// Every helper repeats the same scope rule. The caller sees the whole account when it is its
    /// own parent or has All visibility. With Team visibility it sees products made by its team
    /// members. Otherwise it sees only its own products, and some self-scoped queries also require
    /// Active status.
    /// </summary>
    public class ProductAnalyticsRepo : IProductAnalyticsRepo
    {
        /// <summary>
        /// Used for every query, and also handed to the ExtractParentId and GetVisibilityLevel
        /// helpers that each call creates. EF Core allows one operation at a time on a context, so
        /// the queries here must stay awaited one after another.
        /// </summary>
        private readonly DatabaseContext _dbContext;
        /// <summary>
        /// Per-request source of the caller's user id, timezone and currency, so every result
        /// depends on the token of the current request.
        /// </summary>
        private readonly IJwtToken _jwtToken;
        /// <summary>
        /// Passes the local day bounds through ConvertToUtc with the token's timezone before they
        /// are compared with CreatedAt and UpdatedAt.
        /// </summary>
        private readonly ITimezoneHelper _timezoneHelper;
        /// <summary>
        /// Supplies preset date ranges, the previous period of a custom range, and the percentage
        /// change between two values.
        /// </summary>
        private readonly IAnalyticsSharedRepo _analyticsSharedRepo;

        /// <summary>
        /// Constructor to initialize the Product analytics repository.
        /// </summary>
        /// <param name="_dbContext">Database context instance.</param>
        /// <param name="_jwtToken">JWT token utility instance.</param>
        /// <param name="_timezoneHelper">Timezone helper instance.</param>
        /// <param name="_analyticsSharedRepo">Analytics shared repository instance.</param>
        public ProductAnalyticsRepo(DatabaseContext _dbContext, IJwtToken _jwtToken, ITimezoneHelper _timezoneHelper, IAnalyticsSharedRepo _analyticsSharedRepo)
        {
            this._dbContext = _dbContext;
            this._jwtToken = _jwtToken;
            this._timezoneHelper = _timezoneHelper;
            this._analyticsSharedRepo = _analyticsSharedRepo;
        }

        /// <summary>
        /// Get Products Count and Analytics
        /// </summary>
        /// <returns></returns>
        public async Task<ResponseType> GetProductsCount(ModuleAnalyticsFilter dto)
        {
            // Any exception from token extraction, the helpers or the queries ends in the catch
            // below and becomes a 500 response instead of propagating.
            try
            {
                // Only the first character of this value is put in front of the money figures
                // below. An empty string would make that indexing throw, which the catch reports
                // as a 500.
                string userCurrency = _jwtToken.ExtractCurrency();
                // get start date and end date , based on filterBy options
                var startDate = DateTime.MinValue;
                // All four bounds stay at DateTime.MinValue when neither a preset nor both custom
                // days are given. The helper then widens each range to the single day starting at
                // DateTime.MinValue.
                var endDate = DateTime.MinValue;
                var previousStartDate = DateTime.MinValue;
                var previousEndDate = DateTime.MinValue;

                // getting datetime values based on provided filter
                if (dto.FilterBy.HasValue)
                {
                    (startDate, endDate, previousStartDate, previousEndDate) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                }

                // Custom days override a preset only when both are present; a lone StartDate or
                // EndDate is ignored. The previous period is then derived from the custom span
                // instead of taken from the preset.
                if (dto.StartDate.HasValue && dto.EndDate.HasValue)
                {
                    DateTime now = DateTime.Now;
                    // Combine the custom startDate date with midnight
                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day,
                                                      0, 0, 0);
                    // Set endDate to the last moment of the custom end day
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                    //calculate Previous start date and previous end date
                    (previousStartDate, previousEndDate) = _analyticsSharedRepo.GetPreviousPeriod(startDate, endDate);
                }
                // Current and previous counts are fetched one after the other. Each call repeats
                // the token, parent and visibility lookups, so one request performs them twice.
                var currentProductCount = await ProductsCount(startDate, endDate);
                var previousProductCount = await ProductsCount(previousStartDate, previousEndDate);


                // Percentages receive integer-cast values, so fractions are cut off first: totals
                // of 10.9 and 10.1 both become 10. The average goes through Math.Round, which by
                // default rounds half to even, so 12.5 shows as "12.00" and 13.5 as "14.00", each
                // after the first currency character.
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Data fetched successfully.",
                    Data = new
                    {
                        TotalProducts = new { Current = currentProductCount.TotalProducts, Previous = previousProductCount.TotalProducts, Percentage = _analyticsSharedRepo.CalculateProgressPercentage(currentProductCount.TotalProducts, previousProductCount.TotalProducts) },
                        TotalPrice = new { Current = $"{userCurrency[0]} {currentProductCount.TotalPrice:N2}", Previous = $"{userCurrency[0]} {previousProductCount.TotalPrice:N2}", Percentage = _analyticsSharedRepo.CalculateProgressPercentage((int)currentProductCount.TotalPrice, (int)previousProductCount.TotalPrice) },
                        AveragePrice = new { Current = $"{userCurrency[0]} {Math.Round(currentProductCount.AvgPrice):N2}", Previous = $"{userCurrency[0]} {Math.Round(previousProductCount.AvgPrice):N2}", Percentage = _analyticsSharedRepo.CalculateProgressPercentage((int)currentProductCount.AvgPrice, (int)previousProductCount.AvgPrice) }
                    }
                };
            }
            catch (Exception ex)
            {
                // When an exception wraps another, the inner message is returned in place of the
                // outer one; only that one level is unwrapped.
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message,
                };
            }
        }

        /// <summary>
        /// Counts in-range products visible to the caller. On a match it sets TotalProducts in the
        /// returned ProductCountDto; when nothing matches it sets all four figures to zero.
        /// </summary>
        private async Task<ProductCountDto> ProductsCount(DateTime startDate, DateTime endDate)
        {
            // The token is read again here instead of being passed in, so the helper works out
            // scope on its own for whatever range it is given.
            var userTimezone = _jwtToken.ExtractTimezone();
            var authUserId = _jwtToken.ExtractUserId();

            // parentId is compared with the caller's id below. Equality grants full account scope
            // regardless of the visibility level.
            var extractParentId = new ExtractParentId(_dbContext);
            var parentId = await extractParentId.GetParentIdAsync(authUserId);

            // The level is looked up for the "Module Based Analytics" feature, so changing that
            // key changes which scope branch is taken.
            var getVisibilityLevel = new GetVisibilityLevel(_dbContext);
            var visibilityAccess = await getVisibilityLevel.GetVisibilityAsync(authUserId, "Module Based Analytics");

            // Time of day is dropped from the start, and the end is pushed to its day's last tick,
            // so a range ending at 14:30 still covers that whole day. Both bounds then go through
            // ConvertToUtc with the caller's timezone.
            startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
            endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

            // Scope tiers below match the account by owner UserId, team members by CreatedById, or
            // the caller by its own CreatedById. Each tier also needs IsDeleted false and
            // CreatedAt or UpdatedAt inside the range, so an old product edited within the range
            // is counted too.
            List<Models.Product> allProducts = new List<Models.Product>();

            // Check visibility level and filter products accordingly
            if (parentId == authUserId || visibilityAccess == VisibilityLevel.All)
            {
                // Superadmin: Access all Products created by subordinates/admin
                allProducts = await _dbContext.Products
                .Where(p => (p.UserId == parentId && p.IsDeleted == false) && ((p.CreatedAt >= startDate && p.CreatedAt <= endDate) || (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)))
                .ToListAsync();
            }
            else
            {
                // The UserTeams self-join returns every member of each team the caller belongs to,
                // the caller included. A user sharing several teams appears more than once, which
                // does not change the Contains test. A caller in no team gets an empty list and so
                // no products.
                if (visibilityAccess == VisibilityLevel.Team)
                {
                    // to get the list of users created under the team
                    var userIdsFromTeam = await _dbContext.UserTeams
                        .Where(ut => _dbContext.UserTeams.Any(mine => mine.UserId == authUserId && mine.TeamId == ut.TeamId))
                        .Select(ut => ut.UserId)
                        .ToListAsync();

                    // Products created by users in the same team (including the user themselves)
                    allProducts = await _dbContext.Products
                        .Where(p => (userIdsFromTeam.Contains(p.CreatedById.Value) && p.IsDeleted == false) && ((p.CreatedAt >= startDate && p.CreatedAt <= endDate) || (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)))
                        .ToListAsync();
                }
                else
                {
                    // Logged-in role: Access only the Products created by the user themselves
                    allProducts = await _dbContext.Products
                        .Where(p => (p.CreatedById == authUserId && p.IsDeleted == false) && ((p.CreatedAt >= startDate && p.CreatedAt <= endDate) || (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)))
                        .ToListAsync();
                }
            }

            // Early return with zeros when no product matched the scope and range.
            if (!allProducts.Any()) return new ProductCountDto { TotalProducts = 0, TotalPrice = 0, AvgPrice = 0, MaxDiscount = 0 };


            // Every loaded row already has IsDeleted false, so this condition holds for all of
            // them and the count equals allProducts.Count.
            return new ProductCountDto
            {
                TotalProducts = allProducts.Where(x => (x.Status==ProductStatus.Active || !x.IsDeleted)).Count()
            };
        }

        /// <summary>
        /// Get Active InActive Count
        /// </summary>
        /// <returns></returns>
        public async Task<ResponseType> GetActiveInActiveCount(ModuleAnalyticsFilter dto)
        {
            try
            {
                // get start date and end date , based on filterBy options
                var startDate = DateTime.MinValue;
                // Without any filter both bounds stay at DateTime.MinValue. The preset's
                // previous-period bounds are discarded here because only the current split is
                // reported.
                var endDate = DateTime.MinValue;

                // getting datetime values based on provided filter
                if (dto.FilterBy.HasValue)
                {
                    (startDate, endDate, _ , _) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                }

                // Both custom days are needed to override the preset. Unlike GetProductsCount, no
                // previous period is computed.
                if (dto.StartDate.HasValue && dto.EndDate.HasValue)
                {
                    DateTime now = DateTime.Now;
                    // Combine the custom startDate date with midnight
                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day,
                                                      0, 0, 0);
                    // Set endDate to the last moment of the custom end day
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                }
                // The tuple is deconstructed into locals whose names the anonymous object below
                // reuses as its property names.
                var (ActiveProducts, InActiveProducts) = await ActiveInActiveProducts(startDate, endDate);

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Data fetched successfully.",
                    Data = new
                    {
                        ActiveProducts,
                        InActiveProducts,
                    }
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message,
                };
            }
        }

        /// <summary>
        /// Counts active and inactive products in the database with CountAsync instead of loading
        /// rows, running two counts per scope tier with the same scope and date filters. A product
        /// whose Status is neither Active nor InActive falls in neither count, so the two need not
        /// add up to the total from ProductsCount.
        /// </summary>
        private async Task<(int ActiveProducts, int InActiveProducts)> ActiveInActiveProducts(DateTime startDate, DateTime endDate)
        {
            var userTimezone = _jwtToken.ExtractTimezone();
            var authUserId = _jwtToken.ExtractUserId();

            var extractParentId = new ExtractParentId(_dbContext);
            var parentId = await extractParentId.GetParentIdAsync(authUserId);

            var getVisibilityLevel = new GetVisibilityLevel(_dbContext);
            var visibilityAccess = await getVisibilityLevel.GetVisibilityAsync(authUserId, "Module Based Analytics");

            // Same day widening and conversion as in ProductsCount; these bounds are captured by
            // every count query below.
            startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
            endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

            // Active and inactive products count based on visibility
            var activeProducts = 0;
            // Both counters start at zero, and every branch assigns both.
            var inActiveProducts = 0;

            // Check visibility level and filter products accordingly
            if (parentId == authUserId || visibilityAccess == VisibilityLevel.All)
            {
                // Superadmin: Access all Products created by subordinates/admin
                activeProducts = await _dbContext.Products
                .Where(p => (p.UserId == parentId && p.Status == ProductStatus.Active && p.IsDeleted == false) && ((p.CreatedAt >= startDate && p.CreatedAt <= endDate) || (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)))
                .CountAsync();

                // Identical to the active query except for the InActive status test.
                var inactive = await _dbContext.Products
                .Where(p =>(p.UserId == parentId && p.Status == ProductStatus.InActive && p.IsDeleted == false) && ((p.CreatedAt >= startDate && p.CreatedAt <= endDate) || (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)))
                .CountAsync();
                inActiveProducts = inactive;
            }
            else
            {
                // Team scope matches on the creator, CreatedById, not on the owning UserId used by
                // the account scope above.
                if (visibilityAccess == VisibilityLevel.Team)
                {
                    // to get the list of users created under the team
                    var userIdsFromTeam = await _dbContext.UserTeams
                        .Where(ut => _dbContext.UserTeams.Any(mine => mine.UserId == authUserId && mine.TeamId == ut.TeamId))
                        .Select(ut => ut.UserId)
                        .ToListAsync();

                    // Products created by users in the same team (including the user themselves)
                    activeProducts = await _dbContext.Products
                        .Where(p => (userIdsFromTeam.Contains(p.CreatedById.Value) && p.Status == ProductStatus.Active && p.IsDeleted == false) && ((p.CreatedAt >= startDate && p.CreatedAt <= endDate) || (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)))
                        .CountAsync();

                    var inactive = await _dbContext.Products
                        .Where(p => (userIdsFromTeam.Contains(p.CreatedById.Value) && p.Status == ProductStatus.InActive && p.IsDeleted == false) && ((p.CreatedAt >= startDate && p.CreatedAt <= endDate) || (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)))
                        .CountAsync();

                    inActiveProducts = inactive;
                }
                else
                {
                    // Logged-in role: Access only the Products created by the user themselves
                    activeProducts = await _dbContext.Products
                        .Where(p => (p.CreatedById == authUserId && p.Status == ProductStatus.Active && p.IsDeleted == false) && ((p.CreatedAt >= startDate && p.CreatedAt <= endDate) || (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)))
                        .CountAsync();

                    // Self scope counts only products the caller created, split by status like the
                    // other tiers.
                    var inActive = await _dbContext.Products
                        .Where(p => (p.CreatedById == authUserId && p.Status == ProductStatus.InActive && p.IsDeleted == false) && ((p.CreatedAt >= startDate && p.CreatedAt <= endDate) || (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)))
                        .CountAsync();

                    inActiveProducts = inActive;
                }
            }

            // Named elements let GetActiveInActiveCount deconstruct the pair by position into
            // matching locals.
            return (ActiveProducts: activeProducts, InActiveProducts: inActiveProducts);

        }

        /// <summary>
        /// Get Employees wise Product count
        /// </summary>
        /// <returns></returns>
        public async Task<ResponseType> GetTopUsersProduct(ModuleAnalyticsFilter dto)
        {
            try
            {
                // get start date and end date , based on filterBy options
                var startDate = DateTime.MinValue;
                // Only the current range is used for the ranking, so the preset's previous bounds
                // are dropped.
                var endDate = DateTime.MinValue;

                // getting datetime values based on provided filter
                if (dto.FilterBy.HasValue)
                {
                    (startDate, endDate, _ , _ ) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                }

                if (dto.StartDate.HasValue && dto.EndDate.HasValue)
                {
                    DateTime now = DateTime.Now;
                    // Combine the custom startDate date with midnight
                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day,
                                                      0, 0, 0);
                    // Set endDate to the last moment of the custom end day
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                }
                // usernames and productCounts come back as parallel lists, where position i of
                // each refers to the same creator name.
                var (usernames, productCounts) = await TopUsersProduct(startDate, endDate);

                // Property names come from the local variables, so the JSON keys are usernames and
                // productCounts.
                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Data fetched successfully.",
                    Data = new
                    {
                        usernames, // List<string>
                        productCounts,   // List<int>
                    }
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message,
                };
            }
        }
        /// <summary>
        /// Ranks creators by how many in-range products they made. Products are loaded with their
        /// CreatedBy user so names can be grouped in memory. Unlike the other tiers, the self scope
        /// here also requires Active status.
        /// </summary>
        private async Task<(List<string> Usernames, List<int> ProductCounts)> TopUsersProduct(DateTime startDate, DateTime endDate)
        {
            var userTimezone = _jwtToken.ExtractTimezone();
            var authUserId = _jwtToken.ExtractUserId();

            var extractParentId = new ExtractParentId(_dbContext);
            var parentId = await extractParentId.GetParentIdAsync(authUserId);

            var getVisibilityLevel = new GetVisibilityLevel(_dbContext);
            var visibilityAccess = await getVisibilityLevel.GetVisibilityAsync(authUserId, "Module Based Analytics");

            startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
            endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

            // The account scope does not test CreatedById, so a product loaded there with a null
            // CreatedBy would make the grouping below throw, and GetTopUsersProduct would return a
            // 500.
            List<Models.Product> allProducts = new List<Models.Product>();

            // Check visibility level and filter products accordingly
            if (parentId == authUserId || visibilityAccess == VisibilityLevel.All)
            {
                // Superadmin: Access all Products created by subordinates/admin
                allProducts = await _dbContext.Products.Include(p => p.CreatedBy)
                .Where(p => (p.UserId == parentId && p.IsDeleted == false) && ((p.CreatedAt >= startDate && p.CreatedAt <= endDate) || (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)))
                .ToListAsync();
            }
            else
            {
                // Same team self-join as in ProductsCount; duplicate ids in the list do not
                // duplicate products.
                if (visibilityAccess == VisibilityLevel.Team)
                {
                    // to get the list of users created under the team
                    var userIdsFromTeam = await _dbContext.UserTeams
                        .Where(ut => _dbContext.UserTeams.Any(mine => mine.UserId == authUserId && mine.TeamId == ut.TeamId))
                        .Select(ut => ut.UserId)
                        .ToListAsync();

                    // Products created by users in the same team (including the user themselves)
                    allProducts = await _dbContext.Products.Include(p => p.CreatedBy)
                        .Where(p => (userIdsFromTeam.Contains(p.CreatedById.Value) && p.IsDeleted == false) && ((p.CreatedAt >= startDate && p.CreatedAt <= endDate) || (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)))
                        .ToListAsync();
                }
                else
                {
                    // Logged-in role: Access only the Products created by the user themselves
                    allProducts = await _dbContext.Products.Include(p => p.CreatedBy)
                        .Where(p => (p.CreatedById == authUserId && p.Status == ProductStatus.Active && p.IsDeleted == false) && ((p.CreatedAt >= startDate && p.CreatedAt <= endDate) || (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)))
                        .ToListAsync();
                }
            }


            // Get up to 10 users with their product counts
            var userWiseProduct = allProducts
                .GroupBy(p => p.CreatedBy.Name)
                .Select(group => new
                {
                    Username = group.Key,
                    TotalProducts = group.Count()
                })
                .Take(10) // Take the first 10 results
                .ToList();
            // The grouping above merges creators sharing a Name into one entry and keeps groups in
            // order of first appearance. Take(10) therefore returns the first ten names met, not
            // the ten largest counts. These two projections keep that order so the lists stay
            // aligned.
            var usernames = userWiseProduct.Select(x => x.Username).ToList();
            var productCounts = userWiseProduct.Select(x => x.TotalProducts).ToList();

            return (Usernames: usernames, ProductCounts: productCounts);
        }

        /// <summary>
        /// Get Recent Products
        /// </summary>
        /// <returns></returns>
        public async Task<ResponseType> GetRecentProducts(ModuleAnalyticsFilter dto)
        {
            try
            {
                // get start date and end date , based on filterBy options
                var startDate = DateTime.MinValue;
                // Without a preset or both custom days, the range stays at DateTime.MinValue, so
                // the helper looks only at the single day starting there.
                var endDate = DateTime.MinValue;

                // getting datetime values based on provided filter
                if (dto.FilterBy.HasValue)
                {
                    (startDate, endDate, _ , _ ) = _analyticsSharedRepo.GetFilteredDates(dto.FilterBy.Value);
                }

                if (dto.StartDate.HasValue && dto.EndDate.HasValue)
                {
                    DateTime now = DateTime.Now;
                    // Combine the custom startDate date with midnight
                    startDate = new DateTime(dto.StartDate.Value.Year, dto.StartDate.Value.Month, dto.StartDate.Value.Day,
                                                      0, 0, 0);
                    // Set endDate to the last moment of the custom end day
                    endDate = dto.EndDate.Value.Date.AddDays(1).AddTicks(-1);

                }
                // The helper's list becomes the response data unchanged; an empty list still
                // yields a 200.
                var responseData = await RecentProducts(startDate, endDate);

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Data fetched successfully.",
                    Data = responseData
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message,
                };
            }
        }
        /// <summary>
        /// Lists in-range visible products as RecentProductsDto items carrying only the Name,
        /// newest CreatedAt first. Every match is returned, with no cap on the count. As in
        /// TopUsersProduct, the self scope also requires Active status.
        /// </summary>
        private async Task<List<RecentProductsDto>> RecentProducts(DateTime startDate, DateTime endDate)
        {
            var userTimezone = _jwtToken.ExtractTimezone();
            var currency = _jwtToken.ExtractCurrency();
            var authUserId = _jwtToken.ExtractUserId();

            var extractParentId = new ExtractParentId(_dbContext);
            var parentId = await extractParentId.GetParentIdAsync(authUserId);

            var getVisibilityLevel = new GetVisibilityLevel(_dbContext);
            var visibilityAccess = await getVisibilityLevel.GetVisibilityAsync(authUserId, "Module Based Analytics");

            // The UTC bounds only decide which rows are fetched; ordering happens afterwards in
            // memory.
            startDate = _timezoneHelper.ConvertToUtc(startDate.Date, userTimezone);
            endDate = _timezoneHelper.ConvertToUtc(endDate.Date.AddDays(1).AddTicks(-1), userTimezone);

            List<Models.Product> allProducts = new List<Models.Product>();

            // Check visibility level and filter Products accordingly
            if (parentId == authUserId || visibilityAccess == VisibilityLevel.All)
            {
                // Superadmin: Access all Products created by subordinates/admin
                allProducts = await _dbContext.Products
                    .Where(p => (p.UserId == parentId && p.IsDeleted == false) && ((p.CreatedAt >= startDate && p.CreatedAt <= endDate) || (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)))
                    .ToListAsync();
            }
            else
            {
                // Team members are resolved by the same self-join on UserTeams as in the other
                // helpers.
                if (visibilityAccess == VisibilityLevel.Team)
                {
                    // to get the list of users created under the team
                    var userIdsFromTeam = await _dbContext.UserTeams
                        .Where(ut => _dbContext.UserTeams.Any(mine => mine.UserId == authUserId && mine.TeamId == ut.TeamId))
                        .Select(ut => ut.UserId)
                        .ToListAsync();

                    // Products created by users in the same team (including the user themselves)
                    allProducts = await _dbContext.Products
                        .Where(p => (userIdsFromTeam.Contains(p.CreatedById.Value) && p.IsDeleted == false) && ((p.CreatedAt >= startDate && p.CreatedAt <= endDate) || (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)))
                        .ToListAsync();
                }
                else
                {
                    // Logged-in role: Access only the Products created by the user themselves
                    allProducts = await _dbContext.Products
                        .Where(p => (p.CreatedById == authUserId && p.Status == ProductStatus.Active && p.IsDeleted == false) && ((p.CreatedAt >= startDate && p.CreatedAt <= endDate) || (p.UpdatedAt >= startDate && p.UpdatedAt <= endDate)))
                        .ToListAsync();
                }
            }

            // Get products, most recent first
            var recentProducts = allProducts
            .OrderByDescending(p => p.CreatedAt) // Sorts by createdAt in descending order
            .Select(p => new RecentProductsDto
            {
                Name = p.Name,
            })
            .ToList();

            // Products that match only through UpdatedAt are still ordered by CreatedAt, so a
            // recently edited old product can appear near the end of the list.
            return recentProducts;
        }
    }
}
