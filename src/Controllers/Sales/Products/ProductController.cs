/*
 * Exposes product endpoints for signed-in users: listing, lookup, search, create, updates,
 * deletion, and the deals, tickets, logs and attachments tied to a product. Every action makes one
 * awaited call on the injected product repository, with no service layer between, and builds the
 * HTTP reply from the status code the result carries. Only CreateProduct checks the result's type
 * before choosing a status; the rest read StatusCode straight from a ResponseType.
 */
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.ProductDto;
using obnora.Filters;
using obnora.Repositories.SalesRepo.ProductsRepo;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace obnora.Controllers.Sales.Products;

[ApiController]
[Route("api/sales/products")]
[Authorize]
public class ProductController : ControllerBase
{
    private readonly IProductRepo _productRepo;

    public ProductController(IProductRepo repo)
    {
        _productRepo = repo;
    }

    /// <summary>
    /// Search, order and sortBy are optional query strings passed on as raw text, unlike
    /// GetDealsById, which takes sortBy as a number.
    /// </summary>
    [HttpGet]
    public async Task<object> GetProducts(
        [FromQuery] PaginationFilter paginationFilter,
        string? search,
        string? order,
        string? sortBy
    )
    {
        ResponseType response = await _productRepo.GetProducts(
            paginationFilter,
            search,
            order,
            sortBy
        );
        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// The guid constraint keeps a non-GUID segment from matching this route, so such a request
    /// gets a 404 rather than a binding error.
    /// </summary>
    [HttpGet("{productId:guid}")]
    public async Task<object> GetProduct(Guid productId)
    {
        ResponseType result = await _productRepo.GetProduct(productId);
        return StatusCode(result.StatusCode, result);
    }

    /// <summary>
    /// With no route constraint, a malformed productId is a model binding failure, which
    /// ApiController answers with a 400 before the action runs.
    /// </summary>
    [HttpGet("product-deals/{productId}")]
    public async Task<object> GetDealsById(
        Guid productId,
        [FromQuery] PaginationFilter paginationFilter,
        string? search,
        int? sortBy
    )
    {
        ResponseType result = await _productRepo.GetDealsById(productId, paginationFilter, search, sortBy);
        return StatusCode(result.StatusCode, result);
    }

    [HttpGet("get-tickets-for-product/{productId}")]
    public async Task<object> GetTicketsForEachProduct(
        Guid productId,
        [FromQuery] PaginationFilter paginationFilter,
        string? search
    )
    {
        ResponseType response = await _productRepo.GetTicketsForEachProduct(
            productId,
            paginationFilter,
            search
        );
        return StatusCode(response.StatusCode, response);
    }

    [HttpGet("product-logs/{productId}")]
    public async Task<object> GetProductLogs([FromRoute] Guid productId)
    {
        ResponseType result = await _productRepo.GetProductLogs(productId);
        return StatusCode(result.StatusCode, result);
    }

    [HttpGet("product-attachments/{productId}")]
    public async Task<object> GetAttachments(
        [FromRoute] Guid productId,
        [FromQuery] PaginationFilter paginationFilter,
        string? search,
        AttachmentSortBy? sortBy
    )
    {
        ResponseType response = await _productRepo.GetAttachments(
            productId,
            paginationFilter,
            search,
            sortBy
        );
        return StatusCode(response.StatusCode, response);
    }
    
    
    /// <summary>
    /// Form-bound, so the attachment arrives as form data rather than a JSON body.
    /// </summary>
    [HttpPost("add-product-attachment")]
    public async Task<object> AddAttachment([FromForm] AddProductAttachment dto)
    {
        ResponseType response = await _productRepo.AddAttachment(dto);
        return StatusCode(response.StatusCode, response);
    }
    
    [HttpPost]
    public async Task<object> CreateProduct(
        [FromBody] ProductCreateRequestDto productDto
    )
    {
        // The result is matched by type below because a validation failure carries its status in
        // Status rather than StatusCode.
        var response = await _productRepo.CreateProduct(productDto);

        // A result that is neither type, null included, falls to the discard arm and is answered
        // with 500.
        int statusCode = response switch
        {
            ResponseType resp => resp.StatusCode,

            // Handles ValidationErrorResponse
            ValidationErrorResponse valResp => valResp.Status,

            // Just in case something unexpected is returned
            _ => StatusCodes.Status500InternalServerError
        };

        if (statusCode == StatusCodes.Status400BadRequest)
        {
            return StatusCode(statusCode, response);
        }

        return StatusCode(statusCode, response);
    }

    /// <summary>
    /// productUpdateRequestDto has no binding attribute; as a complex type under ApiController it
    /// is read from the JSON body.
    /// </summary>
    [HttpPut("{productId:guid}")]
    public async Task<object> UpdateProduct(Guid productId, ProductUpdateRequestDto productUpdateRequestDto)
    {
        var result =await _productRepo.UpdateProduct(productId, productUpdateRequestDto);
        return StatusCode(result.StatusCode, result);

    }

    /// <summary>
    /// productName is a simple string, so it comes from the query string, not the body.
    /// </summary>
    [HttpPut("update-name/{productId:guid}")]
    public async Task<object> UpdateProductName(Guid productId, string productName)
    {
        ResponseType response = await _productRepo.UpdateProductName(
            productId,
            productName
        );
        return StatusCode(response.StatusCode, response);
    }

    [HttpPut("update-product-status/{productId:guid}")]
    public async Task<object> UpdateProductStatus(Guid productId, ProductStatus status)
    {
        ResponseType response = await _productRepo.UpdateProductStatus(productId, status);
        return StatusCode(response.StatusCode, response);
    }

    [HttpDelete("{productId:guid}")]
    public async Task<object> DeleteProduct(Guid productId)
    {
        ResponseType response = await _productRepo.DeleteProduct(productId);
        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// The list is read from the request body, so one request can carry display-field updates for
    /// many entries.
    /// </summary>
    [HttpPut("update-product-display-fields")]
    public async Task<object> UpdateProductDisplayFields(List<UpdateDisplayFields> dto)
    {
        ResponseType response = await _productRepo.UpdateProductDisplayFields(dto);
        return StatusCode(response.StatusCode, response);
    }

    /// <summary>
    /// Both ids come from the query string; boardId may be omitted and then reaches the repository
    /// as null.
    /// </summary>
    [HttpGet("get-tickets-for-pipeline")]
    public async Task<object> GetTcketsForPipeline(Guid pipelineId, Guid? boardId)
    {
        ResponseType result=await _productRepo.GetTcketsForPipeline(pipelineId, boardId);
        return StatusCode(result.StatusCode, result);
    }

    /// <summary>
    /// Both ids come from the query string, and ticketId may be omitted, reaching the repository as
    /// null.
    /// </summary>
    [HttpGet("attach-ticket-to-product")]
    public async Task<object> AttachTicketToProduct(Guid productId, Guid? ticketId)
    {
        ResponseType result=await _productRepo.AttachTicketToProduct(productId, ticketId);
        return StatusCode(result.StatusCode, result);
    }

    [HttpGet("search-product")]
    public async Task<object> SearchProduct(string? query = null)
    {
        // A missing query is replaced with an empty string, so the repository never receives null.
        ResponseType result=await _productRepo.SearchProduct(query ?? "");
        return StatusCode(result.StatusCode, result);
    }
}
