/*
 * Declares writing a user's text log for a product, which returns no result, and reading a
 * product's logs.
 */
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.ProductsRepo
{
    public interface IProductLogsRepo
    {
        Task CreateProductLog(Guid authUserId, Guid productId, string text);
        Task<ResponseType> GetLogs(Guid productId);
    }
}
