/*
 * Manages the single product attached to a deal for the signed-in user's parent account. It lists
 * and creates catalog products, attaches one to a deal, detaches it, and pages the attached
 * product. Every query is scoped by the id from ParentId. Each attach path (add, create, update)
 * first resolves a Product, then hands it to Attach, which sets Deal.ProductId, recomputes
 * Deal.Amount and writes a deal log. Each public method catches its own exceptions and turns them
 * into a 500 ResponseType through Error.
 */
using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.ProductDto;
using obnora.Models;
using obnora.Utils.Extensions;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    // The product of a deal: the model holds one product per deal (Deal.ProductId); the deal's amount becomes
    // price x quantity - discount of the request. Products come from the account's product list.
    public class DealProductRepo(DatabaseContext context, IJwtToken jwt, IDealLogRepo dealLogRepo) : IDealProductRepo
    {
        /// <summary>
        /// Resolves the parent account id from the user id in the JWT. The id is looked up again on
        /// each call, so each public method awaits it before querying, and Attach calls it again on
        /// its own.
        /// </summary>
        private async Task<Guid> ParentId() => await new ExtractParentId(context).GetParentIdAsync(jwt.ExtractUserId());
        /// <summary>
        /// Builds a 500 response, taking the inner exception's message when there is one, so the
        /// underlying cause is returned instead of the wrapper's.
        /// </summary>
        private static ResponseType Error(Exception ex) => new() { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };

        /// <summary>
        /// Shared tail of the add, create and update paths. The callers have already checked that
        /// the product belongs to the parent account, so only the deal is checked here. The what
        /// argument is the verb used in both the log text and the response message.
        /// </summary>
        private async Task<ResponseType> Attach(Guid dealId, Product product, decimal price, int quantity, decimal discount, string what)
        {
            var parentId = await ParentId();
            // Only a live deal of the same parent account qualifies. A soft-deleted deal or one
            // belonging to another account gives 404, and the deal is left untouched.
            var deal = await context.Deals.FirstOrDefaultAsync(d => d.Id == dealId && d.UserId == parentId && !d.IsDeleted);
            if (deal == null) return new ResponseType { StatusCode = 404, Message = "Deal not found." };
            deal.ProductId = product.Id;
            // A quantity below 1 counts as 1. For example, price 50, quantity 0 and discount 5
            // give 50 x 1 - 5 = 45, while quantity 3 gives 150 - 5 = 145. The decimal result is
            // stored as a double.
            deal.Amount = (double)(price * Math.Max(quantity, 1) - discount);
            await context.SaveChangesAsync();
            // The log is written after the save. The product name is HTML-encoded because it is
            // embedded in the stored HTML markup.
            await dealLogRepo.CreatDealLog(jwt.ExtractUserId(), deal.Id, $"<div>{what} product {System.Net.WebUtility.HtmlEncode(product.Name)}</div>");
            return new ResponseType { StatusCode = 200, Message = $"Product {what} successfully!", Data = new { dealId = deal.Id, productId = product.Id, amount = deal.Amount } };
        }

        /// <summary>
        /// Lists the parent account's live products sorted by name. It matches searchQuery
        /// case-insensitively by lowering both sides, and a null or empty query returns them all.
        /// </summary>
        public async Task<ResponseType> GetProductsList(Guid pipelineId, string searchQuery)
        {
            try
            {
                var parentId = await ParentId();
                var data = await context.Products.Where(p => p.UserId == parentId && !p.IsDeleted && (string.IsNullOrEmpty(searchQuery) || p.Name!.ToLower().Contains(searchQuery.ToLower())))
                    .OrderBy(p => p.Name).Select(p => new { p.Id, p.Name, p.Code, p.Price }).ToListAsync();
                return new ResponseType { StatusCode = 200, Message = "Products fetched successfully!", Data = data };
            }
            catch (Exception ex) { return Error(ex); }
        }

        public async Task<ResponseType> AddProductInDeal(AddProductInDealDto dto)
        {
            try
            {
                var parentId = await ParentId();
                // The product must be live and owned by the parent account; otherwise 404 is
                // returned before the deal is looked at.
                var product = await context.Products.FirstOrDefaultAsync(p => p.Id == dto.id && p.UserId == parentId && !p.IsDeleted);
                if (product == null) return new ResponseType { StatusCode = 404, Message = "Product not found." };
                return await Attach(dto.dealId, product, dto.price, dto.quantity, dto.Discount, "added");
            }
            catch (Exception ex) { return Error(ex); }
        }

        public async Task<ResponseType> CreateDealProduct(CreateProductInDealDto dto)
        {
            try
            {
                var parentId = await ParentId();
                // Product codes are unique among the parent's live products, so a clash returns
                // 409 before anything is written.
                if (await context.Products.AnyAsync(p => p.UserId == parentId && p.Code == dto.productCode && !p.IsDeleted))
                    return new ResponseType { StatusCode = 409, Message = "A product with this code already exists." };
                var product = new Product { Name = dto.name, Code = dto.productCode, Price = (double)dto.price, UserId = parentId, CreatedById = jwt.ExtractUserId() };
                context.Products.Add(product);
                // The new product is saved before Attach runs. If the deal is then not found, the
                // 404 comes back with the new product already stored.
                await context.SaveChangesAsync();
                return await Attach(dto.dealId, product, dto.price, dto.quantity, dto.Discount, "created");
            }
            catch (Exception ex) { return Error(ex); }
        }

        // Id: the deal whose product changes (dto.dealId when given).
        public async Task<ResponseType> UpdateDealProduct(Guid Id, UpdateProductInDealDto dto)
        {
            try
            {
                var parentId = await ParentId();
                // A parsable dto.dealId takes precedence over the route Id; an empty or malformed
                // string falls back to Id.
                var dealId = Guid.TryParse(dto.dealId, out var d) ? d : Id;
                // An unparsable productId skips the query and yields null, so it ends in the same
                // 404 as an unknown product.
                var product = Guid.TryParse(dto.productId, out var p) ? await context.Products.FirstOrDefaultAsync(x => x.Id == p && x.UserId == parentId && !x.IsDeleted) : null;
                if (product == null) return new ResponseType { StatusCode = 404, Message = "Product not found." };
                return await Attach(dealId, product, dto.price, dto.quantity, dto.Discount, "updated");
            }
            catch (Exception ex) { return Error(ex); }
        }

        // Takes the product off the deal (productId: the deal's id or the product's id).
        public async Task<ResponseType> DeleteProduct(Guid productId)
        {
            try
            {
                var parentId = await ParentId();
                // Matches deals whose own id equals productId or whose ProductId equals it,
                // limited to products of the parent account. Every match has its product cleared,
                // so passing a product id detaches it from all deals using it, while each deal's
                // Amount stays as it was.
                var deals = await context.Deals.Where(x => x.Id == productId || x.ProductId == productId).Where(x => x.ProductId != null && x.Product!.UserId == parentId).ToListAsync();
                if (!deals.Any()) return new ResponseType { StatusCode = 404, Message = "Product not found in a deal." };
                foreach (var deal in deals) deal.ProductId = null;
                await context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Product removed from the deal!" };
            }
            catch (Exception ex) { return Error(ex); }
        }

        public async Task<ResponseType> GetProducts(Guid dealId, PaginationFilter paginationFilter, string search, int? sortBy)
        {
            try
            {
                var parentId = await ParentId();
                // A deal carries one product, so this filter yields at most one row. That row
                // pairs the product's catalog Price with the deal's Amount and is still paged
                // through ToPageAsync with the filter's size and number.
                var page = await context.Deals.Where(x => x.Id == dealId && x.ProductId != null && x.Product!.UserId == parentId && (string.IsNullOrEmpty(search) || x.Product!.Name!.ToLower().Contains(search.ToLower())))
                    .Select(x => new { x.Product!.Id, x.Product.Name, x.Product.Code, x.Product.Price, dealAmount = x.Amount })
                    .ToPageAsync(paginationFilter.PageSize, paginationFilter.PageNumber);
                return new ResponseType { StatusCode = 200, Message = "Products fetched successfully!", Data = page };
            }
            catch (Exception ex) { return Error(ex); }
        }
    }
}
