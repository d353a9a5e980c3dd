/*
 * Manages custom fields per CustomFieldFor, returning typed DynamicResponseType results for get,
 * create, update and delete, and plain ResponseType for the unused-field listing and reindexing.
 */
using obnora.DTO.Pagination;
using obnora.DTO.Sales.ConfigDto.SaleCustomFieldDto;
using obnora.Utils.Enums;
using obnora.Utils.Extensions;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.ConfigRepo;

public interface ISaleCustomFieldRepo
{
    Task<DynamicResponseType<GetSaleCustomFieldResponseDtoMain>> GetAll(CustomFieldFor customFieldFor);

    /// <summary>
    /// Lists for the given CustomFieldFor, sorted by the order and sortBy strings.
    /// </summary>
    Task<ResponseType> unusedCustomField(CustomFieldFor customFieldFor, string  order, string  sortBy);
    Task<DynamicResponseType<GetSaleCustomFieldResponseDto>> GetById(Guid customFieldId);

    Task<DynamicResponseType<GetSaleCustomFieldResponseDto>> Create(
        SaleCustomFieldStoreDto saleCustomFieldStoreDto
    );

    Task<DynamicResponseType<GetSaleCustomFieldResponseDto>> Update(
        UpdateSaleCustomFieldRequest saleCustomFieldStoreDto,
        Guid customFieldId
    );

    /// <summary>
    /// Delete needs the CustomFieldFor alongside the id, which Update does not take.
    /// </summary>
    Task<DynamicResponseType<DeleteSaleCustomFieldResponse>> Delete(Guid customFieldId, CustomFieldFor customFieldType);
    Task<ResponseType> UpdateCustomFieldIndexing(
        UpdateCustomFieldIndexingDto dto
    );

}
