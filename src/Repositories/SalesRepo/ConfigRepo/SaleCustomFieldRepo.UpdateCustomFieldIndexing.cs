/*
 * Reorders and toggles the custom fields of one entity kind (organization, contact, ticket or
 * product) for the account that owns the caller. The user id from the token is resolved to a
 * parent id, and that parent's field rows of the chosen kind are loaded. The used list and then
 * the unused list are applied by id, and one save writes the batch. Database errors come back as a
 * 500 response instead of an exception.
 */
using Microsoft.EntityFrameworkCore;
using obnora.Models;
using obnora.Configurations;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using obnora.Utils.Enums;
using obnora.DTO.Sales.ConfigDto.SaleCustomFieldDto;
using obnora.Utils.Helper;

namespace obnora.Repositories.SalesRepo.ConfigRepo
{
    /// <summary>
    /// Repository implementation for sale custom field management operations.
    /// </summary>
    public partial class SaleCustomFieldRepo : ISaleCustomFieldRepo
    {
        /// <summary>
        /// Entries are matched by Id against the parent's own rows, so ids that belong to another
        /// parent or do not exist are skipped without error. Fields missing from both lists keep
        /// their old IsUsed and Index. If FieldFor matches none of the four branches, nothing is
        /// written and the 200 response is still returned.
        /// </summary>
        public async Task<ResponseType> UpdateCustomFieldIndexing(UpdateCustomFieldIndexingDto dto)
        {
            var response = new ResponseType();
            var userId = _jwtToken.ExtractUserId();
            var extractParentId = new ExtractParentId(_db);
            // These lookups sit before the try, so a failure while resolving the parent id
            // propagates to the caller rather than becoming a 500 response. Every query below
            // filters by this parent id, so users under the same parent share one set of fields.
            Guid parentId = await extractParentId.GetParentIdAsync(userId);

            try
            {
                // 1. Handle Organization Fields
                if (dto.FieldFor == CustomFieldFor.Organization)
                {
                    // Loading the whole set once lets each list entry be matched in memory instead
                    // of running one query per id.
                    var fields = await _db.CustomFieldOrganizations.Where(x => x.UserId == parentId).ToListAsync();

                    // Update Used Fields
                    foreach (var cf in dto.UsedCustomFields)
                    {
                        var field = fields.Find(x => x.Id == cf.Id);
                        if (field != null)
                        {
                            // A field listed here is switched on and given the index sent by the
                            // client.
                            field.IsUsed = true;
                            field.Index = cf.Index;
                            _db.CustomFieldOrganizations.Update(field);
                        }
                    }
                    // Update Unused Fields
                    foreach (var cf in dto.UnUsedCustomFields)
                    {
                        var field = fields.Find(x => x.Id == cf.Id);
                        if (field != null)
                        {
                            field.IsUsed = false;
                            field.Index = cf.Index;
                            _db.CustomFieldOrganizations.Update(field);
                        }
                    }
                    // Changes stay pending until this single save, which EF Core runs as one
                    // transaction, so a failure here writes none of the updates for this kind.
                    await _db.SaveChangesAsync();
                }

                // 2. Handle Contact Fields
                if (dto.FieldFor == CustomFieldFor.Contact)
                {
                    // The contact, ticket and product branches repeat the organization steps, each
                    // on its own table.
                    var fields = await _db.CustomFieldContacts.Where(x => x.UserId == parentId).ToListAsync();

                    // Update Used Fields
                    foreach (var cf in dto.UsedCustomFields)
                    {
                        var field = fields.Find(x => x.Id == cf.Id);
                        if (field != null)
                        {
                            field.IsUsed = true;
                            field.Index = cf.Index;
                            _db.CustomFieldContacts.Update(field);
                        }
                    }
                    // Update Unused Fields
                    foreach (var cf in dto.UnUsedCustomFields)
                    {
                        var field = fields.Find(x => x.Id == cf.Id);
                        if (field != null)
                        {
                            field.IsUsed = false;
                            field.Index = cf.Index;
                            _db.CustomFieldContacts.Update(field);
                        }
                    }
                    await _db.SaveChangesAsync();
                }

                // 3. Handle Ticket Fields
                if (dto.FieldFor == CustomFieldFor.Ticket)
                {
                    var fields = await _db.CustomFieldTickets.Where(x => x.UserId == parentId).ToListAsync();

                    // Update Used Fields
                    foreach (var cf in dto.UsedCustomFields)
                    {
                        var field = fields.Find(x => x.Id == cf.Id);
                        if (field != null)
                        {
                            field.IsUsed = true;
                            field.Index = cf.Index;
                            _db.CustomFieldTickets.Update(field);
                        }
                    }
                    // Update Unused Fields
                    foreach (var cf in dto.UnUsedCustomFields)
                    {
                        var field = fields.Find(x => x.Id == cf.Id);
                        if (field != null)
                        {
                            field.IsUsed = false;
                            field.Index = cf.Index;
                            _db.CustomFieldTickets.Update(field);
                        }
                    }
                    await _db.SaveChangesAsync();
                }

                // 4. Handle Product Fields
                if (dto.FieldFor == CustomFieldFor.Product)
                {
                    var fields = await _db.CustomFieldProducts.Where(x => x.UserId == parentId).ToListAsync();

                    // Update Used Fields
                    foreach (var cf in dto.UsedCustomFields)
                    {
                        var field = fields.Find(x => x.Id == cf.Id);
                        if (field != null)
                        {
                            field.IsUsed = true;
                            field.Index = cf.Index;
                            _db.CustomFieldProducts.Update(field);
                        }
                    }
                    // Update Unused Fields
                    foreach (var cf in dto.UnUsedCustomFields)
                    {
                        var field = fields.Find(x => x.Id == cf.Id);
                        if (field != null)
                        {
                            field.IsUsed = false;
                            field.Index = cf.Index;
                            _db.CustomFieldProducts.Update(field);
                        }
                    }
                    await _db.SaveChangesAsync();
                }

                response.StatusCode = 200;
                response.Message = "Custom fields updated successfully.";
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // The inner exception's message is preferred because EF Core wraps database
                // failures in an update exception that carries the database's own error as its
                // inner exception.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
    }
}
