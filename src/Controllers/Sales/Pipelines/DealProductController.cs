/*
 * Routes authenticated deal-product requests straight to the deal product repository and returns
 * each repository result with its StatusCode as the HTTP status. Parameters without binding
 * attributes are inferred by [ApiController]: DTO parameters come from the JSON body, and Guid and
 * string values that are not in the route come from the query string.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.ProductDto;
using obnora.Repositories.SalesRepo.PipelinesRepo;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Sales.Pipelines
{
    [Route("api/deal/product")]
    [ApiController]
    [Authorize] // Require JWT authentication to access these endpoints

    public class DealProductController : ControllerBase
    {
        private readonly IDealProductRepo _dealProductRepository;
        public DealProductController(IDealProductRepo _dealProductRepo)
        {

            _dealProductRepository = _dealProductRepo;

        }

        /// <summary>
        /// pipelineId and search are both read from the query string, because the route template
        /// holds no placeholders.
        /// </summary>
        [HttpGet("get-products-list")]
        public async Task<object> GetProductsList(Guid pipelineId, string? search)
        {
            var result = await _dealProductRepository.GetProductsList(pipelineId, search);

            return StatusCode(result.StatusCode, result);

        }

        [HttpPost("create-product-in-deal")]
        public async Task<object> CreateProductInDeal(CreateProductInDealDto dto)
        {
            var result = await _dealProductRepository.CreateDealProduct(dto);
            return StatusCode(result.StatusCode, result);

        }

        [HttpPost("add-product-in-deal")]
        public async Task<object> AddProductInDeal(AddProductInDealDto dto)
        {

            var result = await _dealProductRepository.AddProductInDeal(dto);
            return StatusCode(result.StatusCode, result);

        }

        /// <summary>
        /// The :guid constraint means a non-Guid Id matches no route and gets a 404.
        /// DeleteProductInDeal's unconstrained {Id} still reaches model binding and fails there
        /// with a 400.
        /// </summary>
        [HttpPut("update-product-in-deal/{Id:guid}")]
        public async Task<object> UpdateProductInDeal(Guid Id, UpdateProductInDealDto dto)
        {

            var result = await _dealProductRepository.UpdateDealProduct(Id, dto);
            return StatusCode(result.StatusCode, result);

        }


        [HttpDelete("delete-product-in-deal/{Id}")]
        public async Task<object> DeleteProductInDeal(Guid Id)
        {

            var result = await _dealProductRepository.DeleteProduct(Id);
            return StatusCode(result.StatusCode, result);

        }

        /// <summary>
        /// With no template, this GET answers at the bare api/deal/product path, so dealId comes
        /// from the query string alongside the paging, search and sortBy values.
        /// </summary>
        [HttpGet]
        public async Task<object> GetProducts(Guid dealId, [FromQuery] PaginationFilter paginationFilter, string? search, int? sortBy)
        {
            var result = await _dealProductRepository.GetProducts(dealId, paginationFilter, search, sortBy);

            return StatusCode(result.StatusCode, result);

        }

    }
}
