/*
 * Returns the sale custom field definitions for one of four record kinds (ticket, product,
 * organization, contact) belonging to the caller's parent account. It also counts how many of
 * those fields are in use. GetAll resolves the parent id from the token, picks the definition and
 * value tables by the enum, and wraps the outcome in a status-coded response rather than throwing.
 */
using obnora.Configurations;
using obnora.DTO.Sales.ConfigDto.SaleCustomFieldDto;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.ConfigRepo;

public partial class SaleCustomFieldRepo(DatabaseContext context, IJwtToken jwtToken) : ISaleCustomFieldRepo
{
    private readonly DatabaseContext _db = context;
    private readonly IJwtToken _jwtToken = jwtToken;

    /// <summary>
    /// Data is set only on the 200 path; the 400, 404 and 500 paths carry just a status code and
    /// message.
    /// </summary>
    public async Task<DynamicResponseType<GetSaleCustomFieldResponseDtoMain>> GetAll(CustomFieldFor customFieldFor)
    {
        var response = new DynamicResponseType<GetSaleCustomFieldResponseDtoMain>();

        // These lookups sit outside the try block, so a failure here propagates to the caller
        // instead of becoming a 500 response.
        var authUserId = _jwtToken.ExtractUserId();
        var authUser = await _db.Users.FindAsync(authUserId);
        var helper = new ExtractParentId(_db);
        // Every query below filters on this parent id, so users under the same parent share one
        // set of field definitions.
        var parentId = await helper.GetParentIdAsync(authUserId);

        try
        {
            var customFieldsMainObj = new GetSaleCustomFieldResponseDtoMain();

            switch (customFieldFor)
            {
                case CustomFieldFor.Ticket:
                    // The ordering is applied after projection but before ToListAsync, so the sort
                    // runs in the database on the projected FieldName.
                    customFieldsMainObj.salesCustomFieldsList = await _db.CustomFieldTickets
                        .Where(query => query.UserId == parentId)
                        .Select(customField => new GetSaleCustomFieldResponseDto
                        {
                            Id = customField.Id,
                            FieldName = customField.FieldName,
                            IsRequired = customField.IsRequired,
                        })
                        .OrderBy(c => c.FieldName)
                        .ToListAsync();

                    // Total is just the length of the fetched list, so it matches the number of
                    // definitions returned.
                    customFieldsMainObj.TotalCustomFields = customFieldsMainObj.salesCustomFieldsList.Count();

                    // The used count is the number of distinct field ids that appear in value rows
                    // on deals owned by the parent. For example, three deals holding values for
                    // field 5 and one for field 7 give 2, not 4.
                    var getUsedTicketFields = await _db.DealCustomFields.Where(dc => dc.Deal.UserId == parentId)
                        .Select(dc => dc.CustomFieldDealId).Distinct().CountAsync();

                    customFieldsMainObj.UsedCustomFields = getUsedTicketFields;
                    break;
                
                case CustomFieldFor.Product:
                    customFieldsMainObj.salesCustomFieldsList = await _db.CustomFieldProducts
                        .Where(query => query.UserId == parentId)
                        .Select(customField => new GetSaleCustomFieldResponseDto
                        {
                            Id = customField.Id,
                            FieldName = customField.FieldName,
                            IsRequired = customField.IsRequired,
                        })
                        .OrderBy(c => c.FieldName)
                        .ToListAsync();

                    customFieldsMainObj.TotalCustomFields = customFieldsMainObj.salesCustomFieldsList.Count();

                    // This follows the ticket branch's pattern, but the ownership check goes
                    // through the product linked to each value row.
                    var getUsedProductFields = await _db.ProductCustomFields.Where(dc => dc.Product.UserId == parentId)
                        .Select(dc => dc.CustomFieldProductId).Distinct().CountAsync();

                    customFieldsMainObj.UsedCustomFields = getUsedProductFields;
                    break;

                case CustomFieldFor.Organization:
                    customFieldsMainObj.salesCustomFieldsList = await _db.CustomFieldOrganizations
                        .Where(query => query.UserId == parentId)
                        .Select(customField => new GetSaleCustomFieldResponseDto
                        {
                            Id = customField.Id,
                            FieldName = customField.FieldName,
                            IsRequired = customField.IsRequired,
                        })
                        .OrderBy(c => c.FieldName)
                        .ToListAsync();

                    customFieldsMainObj.TotalCustomFields = customFieldsMainObj.salesCustomFieldsList.Count();

                    var getUsedOrgFields = await _db.OrganizationCustomFields.Where(dc => dc.Organization.UserId == parentId)
                        .Select(dc => dc.CustomFieldOrganizationId).Distinct().CountAsync();

                    customFieldsMainObj.UsedCustomFields = getUsedOrgFields;
                    break;

                case CustomFieldFor.Contact:
                    customFieldsMainObj.salesCustomFieldsList = await _db.CustomFieldContacts
                        .Where(query => query.UserId == parentId)
                        .Select(customField => new GetSaleCustomFieldResponseDto
                        {
                            Id = customField.Id,
                            FieldName = customField.FieldName,
                            IsRequired = customField.IsRequired,
                        })
                        .OrderBy(c => c.FieldName)
                        .ToListAsync();

                    customFieldsMainObj.TotalCustomFields = customFieldsMainObj.salesCustomFieldsList.Count();

                    var getUsedContactFields = await _db.ContactCustomFields.Where(dc => dc.Contact.UserId == parentId)
                        .Select(dc => dc.CustomFieldContactId).Distinct().CountAsync();

                    customFieldsMainObj.UsedCustomFields = getUsedContactFields;
                    break;
                // Reached only by enum values outside the four handled cases, such as an
                // out-of-range cast integer.
                default:
                    response.StatusCode = 400;
                    response.Message = "No custom field found.";
                    return response;
            }

            // The empty check runs after the counts are computed, so an empty definition list
            // discards them and returns 404 with no data.
            if (!customFieldsMainObj.salesCustomFieldsList.Any())
            {
                response.StatusCode = 404;
                response.Message = "Sorry! No custom fields found.";
                return response;
            }

            response.Data = customFieldsMainObj;
            response.StatusCode = 200;
            response.Message = "All custom fields fetched successfully!";

        }
        catch (Exception ex)
        {
            // The exception message is passed straight into the response text.
            response.StatusCode = 500;
            response.Message = ex.Message;
        }
        return response;
    }
}
