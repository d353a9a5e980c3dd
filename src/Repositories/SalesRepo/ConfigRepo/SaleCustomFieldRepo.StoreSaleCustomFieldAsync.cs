/*
 * Creates a custom field for one of four record kinds (ticket, product, organization or contact)
 * and registers it in that kind's display-field list. The caller's user id comes from the HTTP
 * context and is mapped to a parent id, which owns every row written here. A branch chosen by
 * fieldFor rejects a clashing name with 409. Otherwise it saves the field, then appends a hidden
 * display entry after the highest existing index for that parent. Errors inside the branches
 * become a 500 response carrying the exception message, while errors raised while resolving the
 * ids propagate to the caller.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using obnora.DTO.Sales.ConfigDto.SaleCustomFieldDto;
using obnora.Interfaces.ISalesInterface.IConfigInterface;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.SalesRepo.ConfigRepo;
public partial class SaleCustomFieldRepo : ISaleCustomFieldRepo
{
    /// <summary>
    /// Every duplicate check, index lookup and save in the method goes through this one context.
    /// </summary>
    private readonly AppDbContext _dbContext;
    /// <summary>
    /// Read only to extract the calling user's id at the start of the method.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IMapper _mapper;

    /// <summary>
    /// Stores the injected services; no work is done until a method is called.
    /// </summary>
    public SaleCustomFieldRepo(AppDbContext dbContext, IHttpContextAccessor httpContextAccessor, IMapper mapper)
    {
        _dbContext = dbContext;
        _httpContextAccessor = httpContextAccessor;
        _mapper = mapper;
    }
    /// <summary>
    /// Returns a response whose StatusCode is 409 on a name clash, 500 on a failure inside a
    /// branch, and 200 otherwise; the payload itself is never filled in.
    /// </summary>
    public async Task<DynamicResponseType<GetSaleCustomFieldResponseDto>> StoreSaleCustomFieldAsync(SaleCustomFieldStoreDto saleCustomFieldStoreDto)
    {
        var response = new DynamicResponseType<GetSaleCustomFieldResponseDto>();
        try
        {
            // The ids must be resolved before any branch runs, because each duplicate check, new
            // field and display row is scoped by parentId rather than by the caller's own id, so
            // users under the same parent share one set of custom fields.
            var userId = _httpContextAccessor.ExtractUserId();
            var extractParentId = new ExtractParentId(_dbContext);
            var parentId = await extractParentId.GetParentIdAsync(userId);

            try
            {
                // Ticket fields clash on name alone, compared after lowercasing both sides, so
                // "Budget" and "budget" conflict even when their field types differ.
                if (saleCustomFieldStoreDto.fieldFor == CustomFieldFor.Ticket)
                {
                    // This check runs synchronously with Any, unlike the product branch, which
                    // uses AnyAsync.
                    var existing = _dbContext.CustomFieldTickets.Any(query =>
                    query.FieldName.ToLower() == saleCustomFieldStoreDto.fieldName.ToLower()
                    && query.UserId == parentId);
                    if (existing)
                    {
                        response.StatusCode = 409;
                        response.Message = "Custom field with same name already exist!";
                        return response;
                    }

                    var customFieldTicket = new CustomFieldTicket
                    {
                        FieldName = saleCustomFieldStoreDto.fieldName,
                        CustomFieldType = saleCustomFieldStoreDto.fieldType,
                        SubType = saleCustomFieldStoreDto.subType,
                        IsRequired = saleCustomFieldStoreDto.isRequired,
                        IsEncrypted = saleCustomFieldStoreDto.isEncrypted,
                        PhoneCharacterLength = saleCustomFieldStoreDto.phoneCharacterLength,
                        FieldMultiValue = saleCustomFieldStoreDto.fieldMultiValue,
                        DefaultValue = saleCustomFieldStoreDto.defaultValue,
                        UserId = parentId
                    };
                    _dbContext.CustomFieldTickets.Add(customFieldTicket);
                    // The field is committed before the display index is read, so if the
                    // display-row save fails the field stays stored without a display entry and
                    // the caller receives 500.
                    await _dbContext.SaveChangesAsync();

                    //Add this customField to Display field
                    var index = await _dbContext.DealDisplayFields.Where(x => x.UserId == parentId).OrderByDescending(x => x.Index).Select(x => x.Index).FirstOrDefaultAsync();
                    // The index is one past the current maximum for this parent. If the parent
                    // already has indexes 1, 2 and 5, the lookup returns 5 and the new row gets 6.
                    // If the parent has no rows, FirstOrDefaultAsync yields the type's default,
                    // which is 1 after the increment for an integer index.
                    index++;
                    // IsDisplayed is false, so the new field stays hidden until it is switched on,
                    // and IsCustomField marks the row as coming from a custom field rather than a
                    // built-in one.
                    var displayField = new DealDisplayField
                    {
                        Name = saleCustomFieldStoreDto.fieldName,
                        UserId = parentId,
                        IsDisplayed = false,
                        Index = index,
                        IsCustomField = true
                    };
                    _dbContext.DealDisplayFields.Add(displayField);
                    await _dbContext.SaveChangesAsync();
                }

                // Each fieldFor value selects exactly one branch, since the four checks test
                // different enum members.
                if (saleCustomFieldStoreDto.fieldFor == CustomFieldFor.Product)
                {
                    // Unlike the other kinds, product fields clash only when the field type also
                    // matches, so "Size" as text and "Size" as a number can coexist for one
                    // parent.
                    var existing = await _dbContext.CustomFieldProducts.AnyAsync(x =>
                    x.UserId == parentId
                    &&
                    x.CustomFieldType == saleCustomFieldStoreDto.fieldType
                    &&
                    x.FieldName.ToLower() == saleCustomFieldStoreDto.fieldName.ToLower()
                    );
                    if (existing)
                    {
                        response.StatusCode = 409;
                        response.Message = "Custom field with same name already exist!";
                        return response;
                    }

                    var customFieldProduct = new CustomFieldProduct
                    {
                        FieldName = saleCustomFieldStoreDto.fieldName,
                        CustomFieldType = saleCustomFieldStoreDto.fieldType,
                        SubType = saleCustomFieldStoreDto.subType,
                        IsRequired = saleCustomFieldStoreDto.isRequired,
                        IsEncrypted = saleCustomFieldStoreDto.isEncrypted,
                        PhoneCharacterLength = saleCustomFieldStoreDto.phoneCharacterLength,
                        FieldMultiValue = saleCustomFieldStoreDto.fieldMultiValue,
                        DefaultValue = saleCustomFieldStoreDto.defaultValue,
                        UserId = parentId
                    };
                    // The same two-step save applies here: the product field is written first,
                    // then its display entry in a second SaveChangesAsync.
                    _dbContext.CustomFieldProducts.Add(customFieldProduct);
                    await _dbContext.SaveChangesAsync();

                    //Add this customField to Product Display field
                    var index = await _dbContext.ProductDisplayFields.Where(x => x.UserId == parentId).OrderByDescending(x => x.Index).Select(x => x.Index).FirstOrDefaultAsync();
                    // ProductDisplayFields keeps its own numbering, separate from the deal,
                    // organization and contact display lists, so each list grows independently per
                    // parent.
                    index++;
                    var displayField = new ProductDisplayField
                    {
                        Name = saleCustomFieldStoreDto.fieldName,
                        UserId = parentId,
                        IsDisplayed = false,
                        Index = index,
                        IsCustomField = true
                    };
                    _dbContext.ProductDisplayFields.Add(displayField);
                    await _dbContext.SaveChangesAsync();
                }

                // Organization fields use the same name-only, case-insensitive clash rule as
                // tickets.
                if (saleCustomFieldStoreDto.fieldFor == CustomFieldFor.Organization)
                {
                    var existing = _dbContext.CustomFieldOrganizations.Any(query =>
                    query.FieldName.ToLower() == saleCustomFieldStoreDto.fieldName.ToLower()
                    && query.UserId == parentId);
                    if (existing)
                    {
                        response.StatusCode = 409;
                        response.Message = "Custom field with same name already exist!";
                        return response;
                    }

                    // The local variable is named like the entity type, but it only holds the new
                    // instance for the Add call below.
                    var CustomFieldOrganization = new CustomFieldOrganization
                    {
                        FieldName = saleCustomFieldStoreDto.fieldName,
                        CustomFieldType = saleCustomFieldStoreDto.fieldType,
                        SubType = saleCustomFieldStoreDto.subType,
                        IsRequired = saleCustomFieldStoreDto.isRequired,
                        IsEncrypted = saleCustomFieldStoreDto.isEncrypted,
                        PhoneCharacterLength = saleCustomFieldStoreDto.phoneCharacterLength,
                        FieldMultiValue = saleCustomFieldStoreDto.fieldMultiValue,
                        DefaultValue = saleCustomFieldStoreDto.defaultValue,
                        UserId = parentId
                    };
                    _dbContext.CustomFieldOrganizations.Add(CustomFieldOrganization);
                    await _dbContext.SaveChangesAsync();

                    //Add this customField to Display field
                    var index = await _dbContext.OrganizationDisplayFields.Where(x => x.UserId == parentId).OrderByDescending(x => x.Index).Select(x => x.Index).FirstOrDefaultAsync();
                    index++;
                    var displayField = new OrganizationDisplayField
                    {
                        Name = saleCustomFieldStoreDto.fieldName,
                        UserId = parentId,
                        IsDisplayed = false,
                        Index = index,
                        IsCustomField = true
                    };
                    _dbContext.OrganizationDisplayFields.Add(displayField);
                    await _dbContext.SaveChangesAsync();
                }

                // Contact fields also clash on name alone, ignoring field type.
                if (saleCustomFieldStoreDto.fieldFor == CustomFieldFor.Contact)
                {
                    var existing = _dbContext.CustomFieldContacts.Any(query =>
                    query.FieldName.ToLower() == saleCustomFieldStoreDto.fieldName.ToLower()
                    && query.UserId == parentId);
                    if (existing)
                    {
                        response.StatusCode = 409;
                        response.Message = "Custom field with same name already exist!";
                        return response;
                    }

                    var customFieldContact = new CustomFieldContact
                    {
                        FieldName = saleCustomFieldStoreDto.fieldName,
                        CustomFieldType = saleCustomFieldStoreDto.fieldType,
                        SubType = saleCustomFieldStoreDto.subType,
                        IsRequired = saleCustomFieldStoreDto.isRequired,
                        IsEncrypted = saleCustomFieldStoreDto.isEncrypted,
                        PhoneCharacterLength = saleCustomFieldStoreDto.phoneCharacterLength,
                        FieldMultiValue = saleCustomFieldStoreDto.fieldMultiValue,
                        DefaultValue = saleCustomFieldStoreDto.defaultValue,
                        UserId = parentId
                    };
                    _dbContext.CustomFieldContacts.Add(customFieldContact);
                    await _dbContext.SaveChangesAsync();

                    //Add this customField to Display field
                    var index = await _dbContext.ContactDisplayFields.Where(x => x.UserId == parentId).OrderByDescending(x => x.Index).Select(x => x.Index).FirstOrDefaultAsync();
                    index++;
                    var displayField = new ContactDisplayField
                    {
                        Name = saleCustomFieldStoreDto.fieldName,
                        UserId = parentId,
                        IsDisplayed = false,
                        Index = index,
                        IsCustomField = true
                    };
                    _dbContext.ContactDisplayFields.Add(displayField);
                    await _dbContext.SaveChangesAsync();
                }
                // This point is reached only when no clash return fired and every save in the
                // chosen branch succeeded.
                response.StatusCode = 200;
                response.Message = "Custom field created successfully!";
                return response;

            }
            catch (Exception ex)
            {
                // Any exception from the checks or saves, including database errors, is turned
                // into a 500 response whose Message is the raw exception text. Rows saved before
                // the failure are not undone.
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }

        }
        catch (Exception)
        {
            // A bare throw rethrows with the original stack trace intact, so failures from
            // ExtractUserId or GetParentIdAsync reach the caller instead of becoming a response.
            throw;
        }
    }

}
