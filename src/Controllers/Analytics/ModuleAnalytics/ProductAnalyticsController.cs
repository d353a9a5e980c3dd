/*
 * Offers product analytics as four POST actions under api/module-analytics/product. Each action
 * sends the body's ModuleAnalyticsFilter to one IProductAnalyticsRepo method and returns its
 * ResponseType, with the HTTP status taken from that object's StatusCode.
 */
using obnora.DTO.Analytics.ModuleAnalytics;
using obnora.Repositories.Analytics.ModuleAnalytics;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace obnora.Controllers.Analytics.ModuleAnalytics
{
    [ApiController]
    [Route("api/module-analytics/product")]
    [Authorize]
    public class ProductAnalyticsController : ControllerBase
    {
        private readonly IProductAnalyticsRepo _productAnalyticsRepo;
        /// <summary>
        /// The constructor parameter has the same name as the field, so this. selects the field.
        /// Dropping it would leave _productAnalyticsRepo null, and every action would throw on
        /// first use.
        /// </summary>
        public ProductAnalyticsController(IProductAnalyticsRepo _productAnalyticsRepo)
        {
            this._productAnalyticsRepo = _productAnalyticsRepo;
        }

        [HttpPost]
        [Route("products-count")]
        public async Task<object> GetProductsCount([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._productAnalyticsRepo.GetProductsCount(filter);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// ASP.NET Core route matching ignores case, so active-inactive-count in any casing reaches
        /// this action.
        /// </summary>
        [HttpPost]
        [Route("active-Inactive-count")]
        public async Task<object> GetActiveInActiveCount([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._productAnalyticsRepo.GetActiveInActiveCount(filter);
            return StatusCode(response.StatusCode, response);
        }

        /// <summary>
        /// The route is named most-products-by-users, but the repo method is GetTopUsersProduct.
        /// How users are ranked is decided entirely in the repo.
        /// </summary>
        [HttpPost]
        [Route("most-products-by-users")]
        public async Task<object> GetTopUsersProduct([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._productAnalyticsRepo.GetTopUsersProduct(filter);
            return StatusCode(response.StatusCode, response);
        }

        [HttpPost]
        [Route("recent-products")]
        public async Task<object> GetRecentProducts([FromBody] ModuleAnalyticsFilter filter)
        {
            ResponseType response = await this._productAnalyticsRepo.GetRecentProducts(filter);
            return StatusCode(response.StatusCode, response);
        }
    }
}
