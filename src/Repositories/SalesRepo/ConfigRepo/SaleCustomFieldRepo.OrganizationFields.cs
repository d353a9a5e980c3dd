/*
 * Manages organization-scoped custom fields for sales modules and their option lists. Each method
 * first gets the current user from `_httpHelpers.GetUser`, and each lookup of a field row filters
 * by that user's `OrganizationId`. Reads project `TblSalesCustomField` rows straight into
 * `GetSaleCustomFieldResponseDto`, with options pulled in by a nested subquery on `FieldId` and
 * ordered by `SortOrder`. Add and update write field and option rows linked through `FieldId`.
 * Delete is soft: it flags the field, then bulk-flags its options.
 */
using AutoMapper;
using obnora.Database;
using obnora.DTO.Sales.ConfigDto.SaleCustomFieldDto;
using obnora.Helpers;
using obnora.Interfaces.SalesInterfaces.ConfigInterfaces;
using obnora.Models;
using obnora.Models.SaleConfig;
using obnora.Utils.Constants;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using static obnora.Utils.Constants.CommonConstants;

namespace obnora.Repositories.SalesRepo.ConfigRepo
{
    public partial class SaleCustomFieldRepo : ISaleCustomFieldRepo
    {

        /// <summary>
        /// Returns `TotalRecords` = 1 even when nothing matches; `Data` is then null. No match
        /// happens when the field is inactive, deleted, belongs to another organization or has a
        /// module outside `SalesModules`. The nested options are not filtered by `IsActive` or
        /// `IsDeleted`, so inactive options appear here with their flag.
        /// </summary>
        public async Task<DynamicResponseType<GetSaleCustomFieldResponseDto>> GetSaleCustomFieldAsync(Guid customFieldId)
        {
            Models.User user = await _httpHelpers.GetUser().ConfigureAwait(false);
            GetSaleCustomFieldResponseDto? customField = await _context.SalesCustomFields.AsNoTracking()
                .Where(a => a.Id == customFieldId && a.OrganizationId == user.OrganizationId && a.IsActive == true && !a.IsDeleted && CommonConstants.SalesModules.Contains(a.Module))
                .Select(a => new GetSaleCustomFieldResponseDto(a.Id, a.DisplayName, a.FieldDataType, a.TableColumn, a.Module, a.FixedField, a.Required, a.SortPosition, a.Searchable, a.ShowListing,
                Options: _context.SalesCustomFieldOptions.AsNoTracking().Where(b => b.FieldId == a.Id).Select(b => new GetSalesCustomFieldOptionResDto(b.SortOrder, b.Value, b.IsActive)).OrderBy(b => b.SortOrder).ToList()
                )).FirstOrDefaultAsync().ConfigureAwait(false);
            return new DynamicResponseType<GetSaleCustomFieldResponseDto>
            {
                TotalRecords = 1,
                Data = customField
            };
        }
        

        /// <summary>
        /// The date filter applies only when both `startDate` and `endDate` are given, and both
        /// bounds are inclusive. With one bound missing, no date filter is used. Paging example:
        /// count 25, `pageNumber` 2 and `pageSize` 10 skip 10 and take 10. That gives `TotalPages`
        /// = ceil(2.5) = 3, `FromRecord` 11 and `ToRecord` 20.
        /// </summary>
        public async Task<DynamicResponseType<PaginatedResponse<GetSaleCustomFieldResponseDto>>> GetSaleCustomFieldsListAsync(int pageNumber, int pageSize, string? searchTerm, DateTime? startDate, DateTime? endDate, Guid? userId, bool? isLibrary)
        {
            Models.User user = await _httpHelpers.GetUser().ConfigureAwait(false);
            IQueryable<GetSaleCustomFieldResponseDto> schools = _context.SalesCustomFields.AsNoTracking().Where(a => a.OrganizationId == user.OrganizationId && a.IsActive == true && !a.IsDeleted
            
            && (!startDate.HasValue || !endDate.HasValue || (a.CreatedOn >= startDate && a.CreatedOn <= endDate))
            && CommonConstants.SalesModules.Contains(a.Module)).Select(a => new GetSaleCustomFieldResponseDto(a.Id, a.DisplayName, a.FieldDataType, a.TableColumn, a.Module, a.FixedField, a.Required, a.SortPosition, a.Searchable, a.ShowListing,
                Options: _context.SalesCustomFieldOptions.AsNoTracking().Where(b => b.FieldId == a.Id).Select(b => new GetSalesCustomFieldOptionResDto(b.SortOrder, b.Value, b.IsActive)).OrderBy(b => b.SortOrder).ToList()
                ));
            // Counts the whole filtered set before paging, so `TotalItems` and `TotalPages`
            // reflect all matching fields, not just this page.
            int count = await schools.CountAsync();
            // Nothing is materialized here. `Items` holds the deferred query, which hits the
            // database only when it is enumerated.
            IQueryable<GetSaleCustomFieldResponseDto>? paginatedPost = schools.Skip((pageNumber - 1) * pageSize)
                                                  .Take(pageSize);
            return new DynamicResponseType<PaginatedResponse<GetSaleCustomFieldResponseDto>>
            {
                TotalRecords = 1,
                Data = new PaginatedResponse<GetSaleCustomFieldResponseDto>
                {
                    TotalItems = count,
                    TotalPages = (int)Math.Ceiling(count / (double)pageSize),
                    CurrentPage = pageNumber,
                    Items = paginatedPost,
                    FromRecord = ((pageNumber - 1) * pageSize) + 1,
                    ToRecord = pageNumber * pageSize
                }
            };
        }
        /// <summary>
        /// Saves the field first, then adds and saves each option with its own `SaveChangesAsync`
        /// call. There is no enclosing transaction, so an error on a later option leaves the field
        /// and earlier options stored.
        /// </summary>
        public async Task<PostSalesCustomFieldResDto> AddSaleCustomFieldAsync(AddSalesCustomField request)
        {
            Models.User? user = await _httpHelpers.GetUser().ConfigureAwait(false);

            // This one value becomes the field's `Id`, every option's `FieldId` and the returned
            // `Id`.
            Guid originalId = Guid.NewGuid();

            TblSalesCustomField customField = new TblSalesCustomField
            {
                Id = originalId,
                DisplayName = request.DisplayName,
                FieldDataType = request.FieldDataType,
                TableColumn = request.TableColumn,
                Module = request.Module,
                FixedField = request.FixedField,
                Required = request.Required,
                SortPosition = request.SortPosition,
                Searchable = request.Searchable,
                ShowListing = request.ShowListing,
                IsActive = true,
                OrganizationId = user.OrganizationId!,
                CreatedOn = CommonHelper.GetCurrentDateTime(),
                CreatedBy = user.Id,
                UpdatedOn = null,
                UpdatedBy = null,
                IsDeleted = false,
                DeletedBy = null,
                DeletedOn = null,
            };


            await _context.AddAsync(customField);
            await _context.SaveChangesAsync();

            // Each request option becomes a new active row. An empty list stores the field with no
            // options.
            foreach (AddSalesCustomFieldOptionsReq? i in request.AddCustomFieldOptions)
            {
                TblSalesCustomFieldOption customFieldOption = new TblSalesCustomFieldOption
                {
                    Id = Guid.NewGuid(),
                    FieldId = originalId,  // Use the originalId stored
                    FieldTableName = CommonConstants.DBFieldName.SalesCustomField,
                    SortOrder = i.SortOrder,
                    Value = i.Value,
                    IsActive = true,
                    OrganizationId = user.OrganizationId!,
                    CreatedOn = CommonHelper.GetCurrentDateTime(),
                    CreatedBy = user.Id,
                    UpdatedOn = null,
                    UpdatedBy = null,
                    IsDeleted = false,
                    DeletedBy = null,
                    DeletedOn = null,
                };

                await _context.AddAsync(customFieldOption);
                await _context.SaveChangesAsync();
            }

            // Return the Guid
            return new PostSalesCustomFieldResDto { Id = originalId };
        }
        /// <summary>
        /// Works on a tracked entity, so the property assignments below are written by the single
        /// `SaveChangesAsync` further down. A field that is missing, inactive, deleted, in another
        /// organization or outside `SalesModules` causes an `Exception` with the message
        /// "Alert.CustomFieldNotFound".
        /// </summary>
        public async Task<GetSaleCustomFieldResponseDto> UpdateSaleCustomFieldAsync(UpdateSaleCustomField model)
        {
            Models.User user = await _httpHelpers.GetUser().ConfigureAwait(false);
            TblSalesCustomField customField = await _context.SalesCustomFields.Where(a => a.Id == model.Id && a.OrganizationId == user.OrganizationId && a.IsActive == true && !a.IsDeleted && CommonConstants.SalesModules.Contains(a.Module)).FirstOrDefaultAsync() ?? throw new Exception("Alert.CustomFieldNotFound");
            customField.DisplayName = model.DisplayName;
            customField.FieldDataType = model.FieldDataType;
            customField.TableColumn = model.TableColumn;
            customField.Module = model.Module;
            customField.FixedField = model.FixedField;
            customField.Required = model.Required;
            customField.SortPosition = model.SortPosition;
            customField.Searchable = model.Searchable;
            customField.ShowListing = model.ShowListing;

            // Loads every option of this field once, whatever its state. Request options are then
            // matched in memory by `Id`, and the loaded rows are tracked so edits to them are
            // saved.
            var existingOptions = await _context.SalesCustomFieldOptions
           .Where(a => a.FieldId == model.Id)
           .ToListAsync();

            // A null option list is treated as empty, so only the field's own properties change.
            // Stored options missing from the request are left as they are, not removed.
            foreach (var option in model.UpdateCustomFieldOptions ?? Enumerable.Empty<UpdateSalesCustomFieldOptionsReq>())
            {
                // An option without an `Id` is added as a new active row.
                if (option.Id == null)
                {
                    var newRecord = new TblSalesCustomFieldOption
                    {
                        Id = Guid.NewGuid(),
                        FieldId = model.Id,
                        FieldTableName = CommonConstants.DBFieldName.SalesCustomField,
                        SortOrder = option.SortOrder,
                        Value = option.Value,
                        OrganizationId = user.OrganizationId!,
                        IsActive = true,
                        CreatedOn = CommonHelper.GetCurrentDateTime(),
                        CreatedBy = user.Id,
                        UpdatedOn = null,
                        UpdatedBy = null,
                        IsDeleted = false,
                        DeletedBy = null,
                        DeletedOn = null
                    };
                    await _context.SalesCustomFieldOptions.AddAsync(newRecord);
                }
                else
                {
                    // An `Id` that matches none of this field's loaded options is skipped
                    // silently.
                    var existingRecord = existingOptions.FirstOrDefault(x => x.Id == option.Id);
                    if (existingRecord != null)
                    {
                        existingRecord.SortOrder = option.SortOrder;
                        existingRecord.Value = option.Value;
                        // A null `IsActive` in the request deactivates the option rather than
                        // keeping its current state.
                        existingRecord.IsActive = option.IsActive ?? false;
                        existingRecord.UpdatedOn = CommonHelper.GetCurrentDateTime();
                        existingRecord.UpdatedBy = user.Id;
                        _context.SalesCustomFieldOptions.Update(existingRecord);
                    }
                }
            }


            // Field edits, new options and option updates are all committed together in this one
            // call.
            await _context.SaveChangesAsync();
            // Reads the result back untracked. Unlike `GetSaleCustomFieldAsync`, it keeps only
            // active, non-deleted options and does not check `SalesModules`. A field moved to
            // another module is therefore still returned.
            GetSaleCustomFieldResponseDto? customFieldsList = await _context.SalesCustomFields.AsNoTracking()
           .Where(x => x.Id == model.Id && x.IsActive == true && x.IsDeleted == false && x.OrganizationId == user.OrganizationId)
           .Select(a => new GetSaleCustomFieldResponseDto(a.Id, a.DisplayName, a.FieldDataType, a.TableColumn, a.Module, a.FixedField, a.Required, a.SortPosition, a.Searchable, a.ShowListing,
            Options:  _context.SalesCustomFieldOptions.AsNoTracking().Where(b => b.FieldId == a.Id)
            .Where(a => a.IsDeleted == false && a.IsActive == true).Select(b => new GetSalesCustomFieldOptionResDto(b.SortOrder, b.Value, b.IsActive)).OrderBy(b => b.SortOrder).ToList()
            )).FirstOrDefaultAsync().ConfigureAwait(false);
            return customFieldsList!;
        }
        /// <summary>
        /// Returns true on success and throws "Alert.CustomFieldNotFound" under the same conditions
        /// as the update. The field is saved first; its options are updated by a separate statement
        /// afterwards.
        /// </summary>
        public async Task<bool> DeleteSaleCustomFieldAsync(Guid customFieldId)
        {
            Models.User user = await _httpHelpers.GetUser().ConfigureAwait(false);

            TblSalesCustomField customField = await _context.SalesCustomFields
               .Where(a => a.Id == customFieldId && a.OrganizationId == user.OrganizationId
               && a.IsActive == true && !a.IsDeleted
               && CommonConstants.SalesModules.Contains(a.Module)).FirstOrDefaultAsync() ?? throw new Exception("Alert.CustomFieldNotFound");
            customField.IsActive = false;
            customField.IsDeleted = true;
            customField.DeletedBy = user.Id;
            customField.DeletedOn = CommonHelper.GetCurrentDateTime();
            await _context.SaveChangesAsync().ConfigureAwait(false);
            // `ExecuteUpdateAsync` runs directly in the database, bypassing the change tracker. It
            // marks every option with this `FieldId` as inactive and deleted, whatever its current
            // state. `GetCurrentDateTime` is called again here, so `DeletedOn` may differ slightly
            // from the field's own value.
            await _context.SalesCustomFieldOptions.Where(a => a.FieldId == customFieldId).ExecuteUpdateAsync(b => b.SetProperty(b => b.IsActive, false)
               .SetProperty(b => b.IsDeleted, true)
               .SetProperty(b => b.DeletedBy, user.Id)
               .SetProperty(b => b.DeletedOn, CommonHelper.GetCurrentDateTime()));
            return true;
        }
    }
}
