using obnora.DTO;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.ProductDto;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using System.Net;

namespace obnora.Repositories.SalesRepo.ProductsRepo
{
    // The product jobs that the controller calls and the two pieces above do not hold.
    public partial class ProductRepo
    {
        /// <summary>
        /// The name argument becomes GetAll's search term; note that the parameter order differs
        /// between the two methods.
        /// </summary>
        public Task<ResponseType> GetProducts(PaginationFilter paginationFilter, string name, string order, string sortBy) =>
            GetAll(name, sortBy, order, paginationFilter);

        public Task<ResponseType> GetProduct(Guid productId) => GetProductByIdWithCustomField(productId);

        public Task<ResponseType> GetProductLogs(Guid productId) => productLogsRepo.GetLogs(productId);

        /// <summary>
        /// Resolves the caller and the account owner again on every call.
        /// </summary>
        private async Task<(Guid userId, Guid parentId)> Account()
        {
            var userId = httpContextAccessor.ExtractUserId();
            return (userId, await new ExtractParentId(context).GetParentIdAsync(userId));
        }

        /// <summary>
        /// A product is found only when it belongs to the caller's account and is not soft-deleted.
        /// Anything else comes back null, and callers answer 404.
        /// </summary>
        private async Task<Product?> FindProduct(Guid productId)
        {
            var (_, parentId) = await Account();
            return await context.Products.FirstOrDefaultAsync(p => p.Id == productId && p.UserId == parentId && !p.IsDeleted);
        }

        /// <summary>
        /// The user name and text are HTML-encoded before they go into the markup. A missing user
        /// gives an empty name.
        /// </summary>
        private async Task Log(Guid productId, string text)
        {
            var (userId, _) = await Account();
            var user = await context.Users.FindAsync(userId);
            await productLogsRepo.CreateProductLog(userId, productId, $"<div><div>{WebUtility.HtmlEncode(user?.Name)} {WebUtility.HtmlEncode(text)}</div></div>");
        }

        // The account's custom product fields: required ones must have a value.
        private async Task<ValidationErrorResponse?> SaveCustomFields(Product product, ProductCreateRequestDto dto, Guid parentId)
        {
            // Only fields marked IsUsed are checked. A required field fails when no value for it
            // has non-whitespace text. Errors are keyed by FieldName, so two missing required
            // fields with the same name make ToDictionary throw.
            var fields = await context.CustomFieldProducts.Where(f => f.UserId == parentId && f.IsUsed).ToListAsync();
            var values = dto.CustomFields ?? new();
            var errors = fields.Where(f => f.IsRequired && !values.Any(v => v.fieldId == f.Id && !string.IsNullOrWhiteSpace(v.FieldValue)))
                .ToDictionary(f => f.FieldName, f => new List<string> { $"{f.FieldName} is required." });
            // This returns before any custom-field row is added or changed.
            if (errors.Any())
                return new ValidationErrorResponse { Status = 400, customFieldErrors = true, title = "One or more validation errors occurred.", Errors = errors };
            var existing = await context.ProductCustomFields.Where(c => c.ProductId == product.Id).ToListAsync();
            // Values for unknown or unused fields are ignored. Existing rows are updated, new ones
            // added, and rows for fields the request omits stay as they are. Nothing is saved
            // here; the caller's SaveChangesAsync writes it.
            foreach (var value in values.Where(v => fields.Any(f => f.Id == v.fieldId)))
            {
                var row = existing.FirstOrDefault(c => c.CustomFieldProductId == value.fieldId);
                if (row == null) context.ProductCustomFields.Add(new ProductCustomField { ProductId = product.Id, CustomFieldProductId = value.fieldId, FieldValue = value.FieldValue });
                else row.FieldValue = value.FieldValue;
            }
            return null;
        }

        /// <summary>
        /// Copies every editable field, nulls included, so an update replaces the values rather
        /// than patching them.
        /// </summary>
        private void Apply(Product product, ProductCreateRequestDto dto)
        {
            product.Name = dto.Name;
            product.Code = dto.Code;
            product.Description = dto.Description;
            product.Price = dto.Price;
            product.Stock = dto.Stock;
            product.UnitPrice = dto.UnitPrice;
            product.EstimateId = dto.EstimateId;
            product.Status = dto.Status;
            product.UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// A null code never conflicts, and deleted products are not counted. exceptId keeps the
        /// product being updated from matching itself.
        /// </summary>
        private Task<bool> CodeTaken(Guid parentId, string? code, Guid? exceptId) =>
            context.Products.AnyAsync(p => p.UserId == parentId && !p.IsDeleted && code != null && p.Code == code && p.Id != exceptId);

        /// <summary>
        /// UserId holds the account owner and CreatedById the caller; GetAll filters non-owners by
        /// CreatedById. The dynamic return type lets a ValidationErrorResponse come back as is.
        /// </summary>
        public async Task<dynamic> CreateProduct(ProductCreateRequestDto productCreateRequestDto)
        {
            try
            {
                var (userId, parentId) = await Account();
                if (await CodeTaken(parentId, productCreateRequestDto.Code, null))
                    return new ResponseType { StatusCode = 409, Message = $"A product with the code '{productCreateRequestDto.Code}' already exists." };
                var product = new Product { UserId = parentId, CreatedById = userId };
                Apply(product, productCreateRequestDto);
                // The product is added before the custom fields, because the new rows take
                // product.Id as their ProductId.
                context.Products.Add(product);
                var invalid = await SaveCustomFields(product, productCreateRequestDto, parentId);
                // On a validation failure SaveChangesAsync is never reached, so neither the
                // product nor any field row is stored.
                if (invalid != null) return invalid;
                await context.SaveChangesAsync();
                await Log(product.Id, $"created the product {product.Name}");
                return new ResponseType { StatusCode = 200, Message = "Product created successfully!", Data = new { product.Id } };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        public async Task<dynamic> UpdateProduct(Guid productId, ProductUpdateRequestDto productUpdateRequestDto)
        {
            try
            {
                var product = await FindProduct(productId);
                if (product == null) return new ResponseType { StatusCode = 404, Message = "No product found!" };
                // FindProduct matched UserId against the parent id, so the value is never null
                // here.
                if (await CodeTaken(product.UserId!.Value, productUpdateRequestDto.Code, productId))
                    return new ResponseType { StatusCode = 409, Message = $"A product with the code '{productUpdateRequestDto.Code}' already exists." };
                Apply(product, productUpdateRequestDto);
                var invalid = await SaveCustomFields(product, productUpdateRequestDto, product.UserId!.Value);
                // Unlike CreateProduct, the validation errors are wrapped in a ResponseType with
                // status 400.
                if (invalid != null) return new ResponseType { StatusCode = 400, Message = invalid.title!, Data = invalid.Errors };
                await context.SaveChangesAsync();
                await Log(product.Id, $"updated the product {product.Name}");
                return new ResponseType { StatusCode = 200, Message = "Product updated successfully!" };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        /// <summary>
        /// Shared find, change, save and log path. The log entry is written only after a successful
        /// save.
        /// </summary>
        private async Task<ResponseType> Change(Guid productId, Action<Product> change, string text, string message)
        {
            try
            {
                var product = await FindProduct(productId);
                if (product == null) return new ResponseType { StatusCode = 404, Message = "No product found!" };
                change(product);
                product.UpdatedAt = DateTime.UtcNow;
                await context.SaveChangesAsync();
                await Log(product.Id, text);
                return new ResponseType { StatusCode = 200, Message = message };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        public Task<ResponseType> UpdateProductName(Guid productId, string productName) =>
            Change(productId, p => p.Name = productName, $"renamed the product to {productName}", "Product name updated successfully!");

        public Task<ResponseType> UpdateProductStatus(Guid productId, ProductStatus status) =>
            Change(productId, p => p.Status = status, $"changed the product status to {status}", "Product status updated successfully!");

        /// <summary>
        /// Deletion is soft: it sets IsDeleted, which FindProduct and the list queries then
        /// exclude.
        /// </summary>
        public Task<ResponseType> DeleteProduct(Guid productId) =>
            Change(productId, p => p.IsDeleted = true, "deleted the product", "Product deleted successfully!");

        /// <summary>
        /// Only the account's fields whose ids were sent are changed, and unknown ids are ignored.
        /// It returns 404 only when none match, and if an id repeats, its first entry wins.
        /// </summary>
        public async Task<ResponseType> UpdateProductDisplayFields(List<UpdateDisplayFields> dto)
        {
            try
            {
                var (_, parentId) = await Account();
                var ids = dto.Select(d => d.FieldId).ToList();
                var fields = await context.ProductDisplayFields.Where(f => f.UserId == parentId && ids.Contains(f.Id)).ToListAsync();
                if (!fields.Any()) return new ResponseType { StatusCode = 404, Message = "No display fields found!" };
                foreach (var field in fields)
                {
                    var update = dto.First(d => d.FieldId == field.Id);
                    field.IsDisplayed = update.IsDisplayed;
                    field.Index = update.Index;
                }
                await context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Display fields updated successfully!" };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        /// <summary>
        /// Same paging arithmetic as GetAll. For example, 23 items with size 10 on page 3 skip 20
        /// and return 3, with nextPage false and totalPages 3.
        /// </summary>
        private static object Page<T>(List<T> items, PaginationFilter paginationFilter)
        {
            var filter = new PaginationFilter(paginationFilter.PageNumber, paginationFilter.PageSize);
            return new
            {
                nextPage = filter.PageNumber * filter.PageSize < items.Count,
                prevPage = filter.PageNumber > 1,
                currentPage = filter.PageNumber,
                limit = filter.PageSize,
                totalRecords = items.Count,
                totalPages = (int)Math.Ceiling(items.Count / (double)filter.PageSize),
                data = items.Skip((filter.PageNumber - 1) * filter.PageSize).Take(filter.PageSize).ToList()
            };
        }

        /// <summary>
        /// Returns the account's non-deleted deals for the product, newest first. The optional
        /// search is a case-insensitive match on the name or TicketId, run in memory.
        /// </summary>
        private async Task<List<Deal>> DealsOfProduct(Guid productId, string? search)
        {
            var (_, parentId) = await Account();
            var deals = await context.Deals.AsNoTracking().Include(d => d.Board).ThenInclude(b => b.Pipeline)
                .Where(d => d.ProductId == productId && d.UserId == parentId && !d.IsDeleted).OrderByDescending(d => d.CreatedAt).ToListAsync();
            return string.IsNullOrWhiteSpace(search) ? deals
                : deals.Where(d => d.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || (d.TicketId ?? "").Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// sortBy 1 sorts by name ascending and 2 descending. Any other value keeps the
        /// newest-first order. Amount is shown with the currency prefix and two decimals, for
        /// example 1234.5 becomes "{currency} 1,234.50" under a culture that groups with commas.
        /// </summary>
        public async Task<ResponseType> GetDealsById(Guid productId, PaginationFilter paginationFilter, string? search, int? sortBy)
        {
            try
            {
                var deals = await DealsOfProduct(productId, search);
                if (sortBy == 1) deals = deals.OrderBy(d => d.Name).ToList();
                if (sortBy == 2) deals = deals.OrderByDescending(d => d.Name).ToList();
                var currency = httpContextAccessor.ExtractCurrency();
                var result = deals.Select(d => new
                {
                    d.Id, d.Name, Amount = d.Amount == null ? null : $"{currency} {d.Amount:N2}", Stage = d.Board?.Name,
                    PipelineId = d.Board?.PipelineId, Pipeline = d.Board?.Pipeline?.Name,
                    ClosingDate = d.ClosingDate == null ? null : timezoneHelper.ConvertToLocalTime(d.ClosingDate.Value, httpContextAccessor.ExtractTimezone()).ToString(httpContextAccessor.ExtractDateFormat())
                }).ToList();
                if (!result.Any()) return new ResponseType { StatusCode = 404, Message = "No deals found!" };
                return new ResponseType { StatusCode = 200, Message = "Deals fetched successfully!", Data = Page(result, paginationFilter) };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        /// <summary>
        /// CreatedAt uses TicketCreatedAt when present and falls back to the deal's CreatedAt.
        /// </summary>
        public async Task<ResponseType> GetTicketsForEachProduct(Guid productId, PaginationFilter paginationFilter, string? search)
        {
            try
            {
                var tickets = (await DealsOfProduct(productId, search)).Select(d => new
                {
                    d.Id, d.TicketId, d.Name, Priority = d.TicketPriority.ToString(), BoardId = d.BoardId, Board = d.Board?.Name,
                    PipelineId = d.Board?.PipelineId, Pipeline = d.Board?.Pipeline?.Name,
                    CreatedAt = timezoneHelper.ConvertToLocalTime(d.TicketCreatedAt ?? d.CreatedAt, httpContextAccessor.ExtractTimezone()).ToString(httpContextAccessor.ExtractDateFormat())
                }).ToList();
                if (!tickets.Any()) return new ResponseType { StatusCode = 404, Message = "No tickets found!" };
                return new ResponseType { StatusCode = 200, Message = "Tickets fetched successfully!", Data = Page(tickets, paginationFilter) };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        /// <summary>
        /// A null boardId takes every board in the pipeline. The result is not paged.
        /// </summary>
        public async Task<ResponseType> GetTcketsForPipeline(Guid pipelineId, Guid? boardId)
        {
            try
            {
                var (_, parentId) = await Account();
                var tickets = await context.Deals.AsNoTracking()
                    .Where(d => d.Board.PipelineId == pipelineId && (boardId == null || d.BoardId == boardId) && d.UserId == parentId && !d.IsDeleted)
                    .OrderBy(d => d.Name).Select(d => new { d.Id, d.Name, d.TicketId, d.BoardId, d.ProductId }).ToListAsync();
                if (!tickets.Any()) return new ResponseType { StatusCode = 404, Message = "No tickets found!" };
                return new ResponseType { StatusCode = 200, Message = "Tickets fetched successfully!", Data = tickets };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        /// <summary>
        /// The ticket must be a non-deleted deal of the same account; a null ticketId matches
        /// nothing and gives 404. Any earlier ProductId on the ticket is overwritten.
        /// </summary>
        public async Task<ResponseType> AttachTicketToProduct(Guid productId, Guid? ticketId)
        {
            try
            {
                var product = await FindProduct(productId);
                if (product == null) return new ResponseType { StatusCode = 404, Message = "No product found!" };
                var ticket = await context.Deals.FirstOrDefaultAsync(d => d.Id == ticketId && d.UserId == product.UserId && !d.IsDeleted);
                if (ticket == null) return new ResponseType { StatusCode = 404, Message = "No ticket found!" };
                ticket.ProductId = productId;
                await context.SaveChangesAsync();
                await Log(productId, $"attached the ticket {ticket.Name}");
                return new ResponseType { StatusCode = 200, Message = "Ticket attached to product successfully!" };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        /// <summary>
        /// Case-insensitive match on name or code. An empty result still returns 200, and a null
        /// query throws and is reported as 500.
        /// </summary>
        public async Task<ResponseType> SearchProduct(string query)
        {
            try
            {
                var (_, parentId) = await Account();
                var q = query.ToLower();
                var products = await context.Products.AsNoTracking()
                    .Where(p => p.UserId == parentId && !p.IsDeleted && ((p.Name ?? "").ToLower().Contains(q) || (p.Code ?? "").ToLower().Contains(q)))
                    .OrderBy(p => p.Name).Select(p => new { p.Id, p.Name, p.Code, p.Price, Status = p.Status.ToString() }).ToListAsync();
                return new ResponseType { StatusCode = 200, Message = "Products fetched successfully!", Data = products };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        public async Task<ResponseType> AddAttachment(AddProductAttachment dto)
        {
            try
            {
                var product = await FindProduct(Guid.Parse(dto.ProductId!));
                if (product == null) return new ResponseType { StatusCode = 404, Message = "No product found!" };
                var (userId, _) = await Account();
                // Path.GetFileName drops any directory part of the client's file name. The Guid
                // prefix keeps uploads with the same name apart.
                string filePath = configuration["FilePaths:ProductAttachments"] + "/" + product.Id + "/" + Guid.NewGuid() + "_" + Path.GetFileName(dto.File!.FileName);
                dynamic result = await storageService.UploadAsync(dto.File, filePath);
                // The upload happens before the database row is added. A failed upload returns 409
                // and writes no attachment row.
                if (result.StatusCode != 200) return new ResponseType { StatusCode = 409, Message = "Unable to upload file, please try again later." };
                context.Attachments.Add(new Attachment
                {
                    FilePath = filePath, Description = dto.Description, FileName = dto.File.FileName, FileSize = dto.File.Length,
                    ProductId = product.Id, Extension = Path.GetExtension(dto.File.FileName).ToLower(), UserId = userId
                });
                await context.SaveChangesAsync();
                await Log(product.Id, $"uploaded the attachment {dto.File.FileName}");
                return new ResponseType { StatusCode = 200, Message = "Attachment uploaded successfully." };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }

        public async Task<ResponseType> GetAttachments(Guid productId, PaginationFilter paginationFilter, string search, AttachmentSortBy? sortBy)
        {
            try
            {
                // Attachments are listed only for a product the caller's account can see.
                if (await FindProduct(productId) == null) return new ResponseType { StatusCode = 404, Message = "No product found!" };
                var data = await context.Attachments.Include(x => x.User).Where(x => x.ProductId == productId).AsNoTracking().ToListAsync();
                data.ConvertDatesToLocalTime(timezoneHelper, httpContextAccessor.ExtractTimezone(), httpContextAccessor.ExtractDateFormat(), httpContextAccessor.ExtractTimeFormat());
                var result = data.Where(c => string.IsNullOrEmpty(search) || (c.FileName ?? "").Contains(search, StringComparison.OrdinalIgnoreCase) || (c.Description ?? "").Contains(search, StringComparison.OrdinalIgnoreCase))
                    .Select(c => new ViewAttachmentsDto
                    {
                        Id = c.Id, UserName = c.User?.Name ?? "", FileName = c.FileName, FilePath = c.FilePath, FileExtension = c.Extension,
                        FileSize = c.FileSize, Description = c.Description, CreatedAt = c.CreatedAt, UpdatedAt = c.UpdatedAt,
                        FormattedCreatedAt = c.FormattedCreatedAt, FormattedUpdatedAt = c.FormattedUpdatedAt
                    }).ToList();
                // Min sorts by size ascending and Max descending. Otherwise the database order is
                // kept.
                if (sortBy == AttachmentSortBy.Min) result = result.OrderBy(x => x.FileSize).ToList();
                if (sortBy == AttachmentSortBy.Max) result = result.OrderByDescending(x => x.FileSize).ToList();
                if (!result.Any()) return new ResponseType { StatusCode = 404, Message = "Attachments not found." };
                foreach (var x in result) x.FilePath = await storageService.GetAsync(x.FilePath!, 30);
                return new ResponseType { StatusCode = 200, Message = "Attachments fetched successfully.", Data = Page(result, paginationFilter) };
            }
            catch (Exception ex)
            {
                return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };
            }
        }
    }
}
