/*
 * Writes ProductLog rows and lists a product's log for display. GetLogs loads the rows newest
 * first and fills their formatted dates from the token's timezone and formats. It then looks up
 * the writers' names in one query and maps each row to ViewContactLogs. Results leave through the
 * single return at the end, except the empty case, which returns early.
 */
using obnora.Configurations;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.Models;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.ProductsRepo;

// The log of a product, kept as the activity log is.
public class ProductLogsRepo(DatabaseContext context, ITimezoneHelper timezoneHelper, IJwtToken jwt) : IProductLogsRepo
{
    public async Task CreateProductLog(Guid authUserId, Guid productId, string text)
    {
        context.ProductLogs.Add(new ProductLog { UserId = authUserId, ProductId = productId, Text = text });
        // Saved at once, so each log line is its own SaveChangesAsync.
        await context.SaveChangesAsync();
    }

    public async Task<ResponseType> GetLogs(Guid productId)
    {
        var response = new ResponseType();
        try
        {
            var logs = await context.ProductLogs.AsNoTracking().Where(x => x.ProductId == productId).OrderByDescending(x => x.CreatedAt).ToListAsync();
            // The dates are converted before the projection so the Formatted values copied below
            // are already filled.
            logs.ConvertDatesToLocalTime(timezoneHelper, jwt.ExtractTimezone(), jwt.ExtractDateFormat(), jwt.ExtractTimeFormat());
            var userIds = logs.Select(l => l.UserId).Distinct().ToList();
            // One query fetches all distinct writers instead of one query per row, and a writer
            // with no user row gets an empty name.
            var names = await context.Users.Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.Name);
            var result = logs.Select(log => new ViewContactLogs
            {
                Id = log.Id,
                UserName = names.GetValueOrDefault(log.UserId, ""),
                Text = log.Text,
                CreatedAt = log.CreatedAt,
                UpdatedAt = log.UpdatedAt,
                FormattedCreatedAt = log.FormattedCreatedAt,
                FormattedUpdatedAt = log.FormattedUpdatedAt
            }).ToList();
            // An empty list gives 404 with Data left unset.
            if (!result.Any())
            {
                response.StatusCode = 404;
                response.Message = "logs not found.";
                return response;
            }
            response.StatusCode = 200;
            response.Message = "Logs fetched successfully.";
            response.Data = result;
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.Message = ex.InnerException?.Message ?? ex.Message;
        }
        return response;
    }
}
