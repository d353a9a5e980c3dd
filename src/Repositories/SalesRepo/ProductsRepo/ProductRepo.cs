/*
 * Fetches one product for the signed-in user's tenant and shapes it, with its custom field values,
 * into a response object. The request token supplies the user id and display settings. The user
 * row is loaded to find the tenant owner, and the product query is filtered by that owner.
 * Outcomes are carried in ResponseType status codes rather than thrown: 403 when the user row is
 * missing, 404 when no matching undeleted product exists, 200 with data, or 500 with the caught
 * exception's message.
 */
using obnora.Configurations;
using obnora.Models;
using obnora.Utils.TokenClaims;
using obnora.Utils.Enums.CustomFields;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace obnora.Repositories.SalesRepo.ProductsRepo
{
    public partial class ProductRepo : IProductRepo
    {
        /// <summary>
        /// These read-only properties give the injected context, accessor and timezone helper
        /// underscore-prefixed names. Each read returns the current member value.
        /// </summary>
        private DatabaseContext _dbContext => context;
        private IJwtToken _httpContextUser => httpContextAccessor;
        private ITimezoneHelper _timezoneHelper => timezoneHelper;

        public async Task<ResponseType> GetProductByIdWithCustomField(Guid productId)
        {
            ResponseType response = new();
            try
            {
                // Claims come from the current request's token. Only the timezone and date format
                // feed the projection below.
                var userTimezone = _httpContextUser.ExtractTimezone();
                var userDatetimeFormat = _httpContextUser.ExtractDateFormat();
                var timeformat = _httpContextUser.ExtractTimeFormat();
                var currency = _httpContextUser.ExtractCurrency();
                var userid = _httpContextUser.ExtractUserId();

                 var authUser = await _dbContext.Users
                    .Include(usr => usr.Parent)
                    .Where(usr => usr.Id == userid)
                    .FirstOrDefaultAsync();

                // A token whose user id matches no user row is refused with 403.
                if (authUser == null)
                {
                    response.StatusCode = 403;
                    response.Message = "Unauthenticated user! Please make sure you have valid permissions to access.";
                    return response;
                }

                // Sub-users resolve to their parent's id and owners to their own. A user with
                // ParentId P sees products whose UserId is P.
                var tenantsUserId = authUser?.ParentId ?? authUser.Id;

                // Filtering on tenant, id and IsDeleted together means another tenant's product or
                // a soft-deleted one yields null, which is reported as 404 rather than 403.
                var products = await _dbContext.Products
                    .Include(p => p.CreatedBy)
                    .Include(p => p.ProductCustomFields)
                    .ThenInclude(p => p.CustomFieldProduct)
                    .Where(p =>  p.UserId == tenantsUserId && p.Id == productId && p.IsDeleted == false) 
                    .Select(p => new
                    {
                        p.Id,
                        p.Code,
                        p.Name,
                        p.Description,
                        Status = p.Status.ToString(),
                        CreatedAt = _timezoneHelper.ConvertToLocalTime(p.CreatedAt, userTimezone).ToString(userDatetimeFormat),
                        UpdatedAt = _timezoneHelper.ConvertToLocalTime(p.UpdatedAt, userTimezone).ToString(userDatetimeFormat),
                        CreatedBy = new
                        {
                            p.CreatedBy.Id,
                            p.CreatedBy.Name
                        },
                        CustomField = p.ProductCustomFields.Select(pcf => new
                        {
                            fieldId = pcf.CustomFieldProduct.Id,
                            id = pcf.Id,
                            FieldName = pcf.CustomFieldProduct.FieldName,
                            FieldValue = pcf.FieldValue,
                            CustomFieldType = (pcf.CustomFieldProduct.CustomFieldType != null ? pcf.CustomFieldProduct.CustomFieldType.ToString() : ""),
                            SubType = (pcf.CustomFieldProduct.SubType != null ? pcf.CustomFieldProduct.SubType.ToString() : ""),
                            IsEncrypted = pcf.CustomFieldProduct.IsEncrypted,
                            PhoneCharacterLength = pcf.CustomFieldProduct.PhoneCharacterLength,
                            FieldMultiValue = pcf.CustomFieldProduct.FieldMultiValue,
                            DefaultValue = pcf.CustomFieldProduct.DefaultValue,
                            IsRequired = pcf.CustomFieldProduct.IsRequired,
                        }).ToList(),
                    }).FirstOrDefaultAsync();

                if (products == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No product found!";
                    return response;
                }

                response.StatusCode = StatusCodes.Status200OK;
                response.Data = products;
                response.Message = "Product fetched successfully!";
            }
            catch (Exception ex)
            {
                // Any failure, including database errors, is returned as 500 with the raw
                // exception message.
                response.StatusCode = 500;
                response.Message = ex.Message;
            }
            return response;
        }
    }
}
