/*
 * Reads, creates, updates and deletes user-defined custom fields for four record kinds (ticket,
 * product, organization and contact), each kept in its own table. Every public method takes the
 * user id from the token, resolves it through ExtractParentId, and filters every lookup by that
 * parent id, so fields are shared by all users who resolve to the same parent. Create and Update
 * keep a per-kind display-field row named after the custom field in step, and save both with one
 * SaveChangesAsync. Delete first asks IsCustomFieldUsed whether any stored value points at the
 * field, and refuses with 409 if one does. Results are reported through the status code and
 * message of a DynamicResponseType; an exception inside a try becomes a 500 carrying its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Cryptography;
using obnora.Configurations;
using obnora.DTO.Sales.ConfigDto.SaleCustomFieldDto;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;
using obnora.Utils.Enums.CustomFields;

namespace obnora.Repositories.SalesRepo.ConfigRepo
{
    public partial class SaleCustomFieldRepo : ISaleCustomFieldRepo
    {
        // The pieces read the context and the token service as _db and _jwtToken.

        public async Task<DynamicResponseType<GetSaleCustomFieldResponseDto>> GetById(Guid customFieldId)
        {
            // GetById is not told which kind the field is, so it probes the four tables in a fixed
            // order: ticket, product, organization, contact. It returns the first row whose id
            // matches and whose owner is the resolved parent. Each hit is copied into the same
            // response shape, with fieldFor set from the table it was found in rather than read
            // from the row. The 404 further down is reached only after all four lookups miss.
            DynamicResponseType<GetSaleCustomFieldResponseDto> response = new();

            // The user id comes from the token held by _jwtToken, not from any argument of this
            // method.
            Guid authUserId = _jwtToken.ExtractUserId();

            // ExtractParentId is built per call over the same context, and the id it returns is
            // the owner id that every query below filters on. These statements sit outside the
            // try, so an exception thrown while resolving the parent reaches the caller as an
            // exception, not as a 500 response.
            ExtractParentId extractParentId = new ExtractParentId(_db);
            Guid parentId = await extractParentId.GetParentIdAsync(authUserId);

            try
            {
                // The query matches on both Id and UserId. A field id that exists under another
                // parent is therefore treated like one that does not exist, and ends in the 404
                // below.
                CustomFieldTicket? customFieldEntityTicket = await _db.CustomFieldTickets.FirstOrDefaultAsync(query => query.Id == customFieldId && query.UserId == parentId);
                if (customFieldEntityTicket is not null)
                {
                    response.StatusCode = 200;
                    // Data is filled only on the success paths. A 200 with Data set is the only
                    // result that hands the field back to the caller.
                    response.Data = new GetSaleCustomFieldResponseDto
                    {
                        customFieldId = customFieldEntityTicket.Id,
                        fieldName = customFieldEntityTicket.FieldName,
                        fieldFor = CustomFieldFor.Ticket,
                        fieldType = customFieldEntityTicket.CustomFieldType,
                        subType = customFieldEntityTicket.SubType,
                        isRequired = customFieldEntityTicket.IsRequired,
                        fieldMultiValue = customFieldEntityTicket.FieldMultiValue,
                        isEncrypted = customFieldEntityTicket.IsEncrypted,
                        phoneCharacterLength = customFieldEntityTicket.PhoneCharacterLength,
                        defaultValue = customFieldEntityTicket.DefaultValue
                    };
                    return response;

                }
                else
                {
                    // Reached only when no ticket field matched. It applies the same id-plus-owner
                    // filter to the product table.
                    CustomFieldProduct? customFieldEntityProduct = await _db.CustomFieldProducts.FirstOrDefaultAsync(query => query.Id == customFieldId && query.UserId == parentId);
                    if (customFieldEntityProduct is not null)
                    {
                        response.StatusCode = 200;
                        response.Data = new GetSaleCustomFieldResponseDto
                        {
                            customFieldId = customFieldEntityProduct.Id,
                            fieldName = customFieldEntityProduct.FieldName,
                            fieldFor = CustomFieldFor.Product,
                            fieldType = customFieldEntityProduct.CustomFieldType,
                            subType = customFieldEntityProduct.SubType,
                            isRequired = customFieldEntityProduct.IsRequired,
                            fieldMultiValue = customFieldEntityProduct.FieldMultiValue,
                            isEncrypted = customFieldEntityProduct.IsEncrypted,
                            phoneCharacterLength = customFieldEntityProduct.PhoneCharacterLength,
                            defaultValue = customFieldEntityProduct.DefaultValue
                        };
                        return response;
                    }
                    else
                    {
                        // Third probe, against the organization table. It runs only after the
                        // ticket and product lookups both missed.
                        CustomFieldOrganization? customFieldEntityOrganization = await _db.CustomFieldOrganizations.FirstOrDefaultAsync(query => query.Id == customFieldId && query.UserId == parentId);
                        if (customFieldEntityOrganization is not null)
                        {
                            response.StatusCode = 200;
                            response.Data = new GetSaleCustomFieldResponseDto
                            {
                                customFieldId = customFieldEntityOrganization.Id,
                                fieldName = customFieldEntityOrganization.FieldName,
                                fieldFor = CustomFieldFor.Organization,
                                fieldType = customFieldEntityOrganization.CustomFieldType,
                                subType = customFieldEntityOrganization.SubType,
                                isRequired = customFieldEntityOrganization.IsRequired,
                                fieldMultiValue = customFieldEntityOrganization.FieldMultiValue,
                                isEncrypted = customFieldEntityOrganization.IsEncrypted,
                                phoneCharacterLength = customFieldEntityOrganization.PhoneCharacterLength,
                                defaultValue = customFieldEntityOrganization.DefaultValue
                            };
                            return response;
                        }
                        else
                        {
                            // Last probe, against the contact table. If it also misses, control
                            // drops out of the nested blocks and reaches the shared 404 below.
                            CustomFieldContact? customFieldEntityContact = await _db.CustomFieldContacts.FirstOrDefaultAsync(query => query.Id == customFieldId && query.UserId == parentId);
                            if (customFieldEntityContact is not null)
                            {
                                response.StatusCode = 200;
                                response.Data = new GetSaleCustomFieldResponseDto
                                {
                                    customFieldId = customFieldEntityContact.Id,
                                    fieldName = customFieldEntityContact.FieldName,
                                    fieldFor = CustomFieldFor.Contact,
                                    fieldType = customFieldEntityContact.CustomFieldType,
                                    subType = customFieldEntityContact.SubType,
                                    isRequired = customFieldEntityContact.IsRequired,
                                    fieldMultiValue = customFieldEntityContact.FieldMultiValue,
                                    isEncrypted = customFieldEntityContact.IsEncrypted,
                                    phoneCharacterLength = customFieldEntityContact.PhoneCharacterLength,
                                    defaultValue = customFieldEntityContact.DefaultValue
                                };
                                return response;
                            }
                        }
                    }

                    // Shared not-found result for the case where all four lookups miss. Data keeps
                    // its default value.
                    response.StatusCode = 404;
                    response.Message = "No such custom field found with the provided custom field id!";
                    return response;
                }
            }
            catch (Exception err)
            {
                // Any exception raised while querying or mapping becomes a 500. The message is the
                // exception's own text.
                response.StatusCode = 500;
                response.Message = err.Message;
                return response;
            }
        }

        public async Task<DynamicResponseType<GetSaleCustomFieldResponseDto>> Create(SaleCustomFieldStoreDto saleCustomFieldStoreDto)
        {
            // Create branches on fieldFor into four near-identical blocks, one per kind. Each
            // block rejects a name the same parent already uses in that kind's table, comparing
            // lower-cased names, so an existing "Region" blocks a new "REGION" with 409. It then
            // adds the custom field, adds a hidden display-field row of the same name if none
            // exists yet, and commits both with one SaveChangesAsync. The 201 result carries only
            // a message; the new field's id is not put in Data.
            DynamicResponseType<GetSaleCustomFieldResponseDto> response = new();

            Guid authUserId = _jwtToken.ExtractUserId();
            User? authenticatedSaleUser = await _db.Users.FindAsync(authUserId);

            // Parent resolution works as in GetById and is also outside the try.
            ExtractParentId extractParentId = new ExtractParentId(_db);
            Guid parentId = await extractParentId.GetParentIdAsync(authUserId);

            try
            {
                if (saleCustomFieldStoreDto.fieldFor == CustomFieldFor.Ticket)
                {
                    // Uniqueness is per parent and per kind. The same name may exist once as a
                    // ticket field and once as a product field, because each block checks only its
                    // own table. Lower-casing both sides makes the check ignore letter case.
                    bool isPresent = await _db.CustomFieldTickets.AnyAsync(query => query.FieldName.ToLower() == saleCustomFieldStoreDto.fieldName.ToLower() && query.UserId == parentId);
                    if (isPresent)
                    {
                        response.StatusCode = 409;
                        response.Message = "Custom field with same name already exist!";
                        return response;
                    }

                    // The entity is filled straight from the request. FieldFor is stored as given,
                    // UpdatedStatus starts false and CreatedAt is UTC. The owner is set through
                    // the User navigation, loaded with a synchronous FirstOrDefault on parentId,
                    // which gives null if no user row has that id.
                    CustomFieldTicket customFieldTicketEntity = new CustomFieldTicket
                    {
                        FieldName = saleCustomFieldStoreDto.fieldName,
                        CustomFieldType = saleCustomFieldStoreDto.fieldType,
                        SubType = saleCustomFieldStoreDto.subType,
                        IsRequired = saleCustomFieldStoreDto.isRequired,
                        IsEncrypted = saleCustomFieldStoreDto.isEncrypted,
                        PhoneCharacterLength = saleCustomFieldStoreDto.phoneCharacterLength,
                        FieldMultiValue = saleCustomFieldStoreDto.fieldMultiValue,
                        DefaultValue = saleCustomFieldStoreDto.defaultValue,
                        FieldFor = saleCustomFieldStoreDto.fieldFor,
                        User = _db.Users.FirstOrDefault(query => query.Id == parentId),
                        UpdatedStatus = false,
                        CreatedAt = DateTime.UtcNow,
                    };

                    // Add only starts tracking the entity. Nothing is written until
                    // SaveChangesAsync below, so a failure before then stores neither the field
                    // nor its display row.
                    _db.CustomFieldTickets.Add(customFieldTicketEntity);

                    // Ticket fields are paired with the deal display-field table. This lookup
                    // compares the name with plain equality, without the lower-casing used in the
                    // duplicate check above.
                    DealDisplayField? possibleExistingDealDisplayField = await _db.DealDisplayFields.FirstOrDefaultAsync(x => x.Name == saleCustomFieldStoreDto.fieldName && x.UserId == parentId);
                    if (possibleExistingDealDisplayField is null)
                    {
                        // A new display row starts hidden and inactive: every flag is false and
                        // Sort is 100. All four kinds use the same defaults.
                        DealDisplayField additionalFieldDisplayEntity = new DealDisplayField()
                        {
                            User = _db.Users.FirstOrDefault(query => query.Id == parentId),
                            Name = saleCustomFieldStoreDto.fieldName,
                            Sort = 100,
                            IsDefault = false,
                            IsShow = false,
                            IsTableView = false,
                            IsMandatory = false,
                            Status = false,
                            IsOwnerVisible = false,
                            IsColumnDefault = false,
                            CreatedAt = DateTime.UtcNow
                        };
                        _db.DealDisplayFields.Add(additionalFieldDisplayEntity);
                    }

                    // One save commits the custom field together with its display row, when a
                    // display row was added.
                    await _db.SaveChangesAsync();

                    // On success only the status and message are set; Data is left unset.
                    response.StatusCode = 201;
                    response.Message = "Custom field created successfully!";
                    return response;
                }

                // Product block. It follows the ticket steps, using the product field table and
                // the product display-field table.
                if (saleCustomFieldStoreDto.fieldFor == CustomFieldFor.Product)
                {
                    bool isPresent = await _db.CustomFieldProducts.AnyAsync(query => query.FieldName.ToLower() == saleCustomFieldStoreDto.fieldName.ToLower() && query.UserId == parentId);
                    if (isPresent)
                    {
                        response.StatusCode = 409;
                        response.Message = "Custom field with same name already exist!";
                        return response;
                    }

                    CustomFieldProduct customFieldProductEntity = new CustomFieldProduct
                    {
                        FieldName = saleCustomFieldStoreDto.fieldName,
                        CustomFieldType = saleCustomFieldStoreDto.fieldType,
                        SubType = saleCustomFieldStoreDto.subType,
                        IsRequired = saleCustomFieldStoreDto.isRequired,
                        IsEncrypted = saleCustomFieldStoreDto.isEncrypted,
                        PhoneCharacterLength = saleCustomFieldStoreDto.phoneCharacterLength,
                        FieldMultiValue = saleCustomFieldStoreDto.fieldMultiValue,
                        DefaultValue = saleCustomFieldStoreDto.defaultValue,
                        FieldFor = saleCustomFieldStoreDto.fieldFor,
                        User = _db.Users.FirstOrDefault(query => query.Id == parentId),
                        UpdatedStatus = false,
                        CreatedAt = DateTime.UtcNow,
                    };

                    _db.CustomFieldProducts.Add(customFieldProductEntity);

                    // Looks up the product display row by parent and plain name equality. A new
                    // row is added only when this finds nothing.
                    ProductDisplayField? possibleExistingDisplayField = await _db.ProductDisplayFields.FirstOrDefaultAsync(x => x.Name == saleCustomFieldStoreDto.fieldName && x.UserId == parentId);
                    if (possibleExistingDisplayField is null)
                    {
                        ProductDisplayField additionalFieldDisplayEntity = new ProductDisplayField()
                        {
                            User = _db.Users.FirstOrDefault(query => query.Id == parentId),
                            Name = saleCustomFieldStoreDto.fieldName,
                            Sort = 100,
                            IsDefault = false,
                            IsShow = false,
                            IsTableView = false,
                            IsMandatory = false,
                            Status = false,
                            IsOwnerVisible = false,
                            IsColumnDefault = false,
                            CreatedAt = DateTime.UtcNow
                        };
                        _db.ProductDisplayFields.Add(additionalFieldDisplayEntity);
                    }

                    // Commits the product field and any new display row in one save.
                    await _db.SaveChangesAsync();

                    response.StatusCode = 201;
                    response.Message = "Custom field created successfully!";
                    return response;
                }

                // Organization block. It follows the same steps, using the organization field and
                // display-field tables.
                if (saleCustomFieldStoreDto.fieldFor == CustomFieldFor.Organization)
                {
                    bool isPresent = await _db.CustomFieldOrganizations.AnyAsync(query => query.FieldName.ToLower() == saleCustomFieldStoreDto.fieldName.ToLower() && query.UserId == parentId);
                    if (isPresent)
                    {
                        response.StatusCode = 409;
                        response.Message = "Custom field with same name already exist!";
                        return response;
                    }

                    CustomFieldOrganization customFieldOrganizationEntity = new CustomFieldOrganization
                    {
                        FieldName = saleCustomFieldStoreDto.fieldName,
                        CustomFieldType = saleCustomFieldStoreDto.fieldType,
                        SubType = saleCustomFieldStoreDto.subType,
                        IsRequired = saleCustomFieldStoreDto.isRequired,
                        IsEncrypted = saleCustomFieldStoreDto.isEncrypted,
                        PhoneCharacterLength = saleCustomFieldStoreDto.phoneCharacterLength,
                        FieldMultiValue = saleCustomFieldStoreDto.fieldMultiValue,
                        DefaultValue = saleCustomFieldStoreDto.defaultValue,
                        FieldFor = saleCustomFieldStoreDto.fieldFor,
                        User = _db.Users.FirstOrDefault(query => query.Id == parentId),
                        UpdatedStatus = false,
                        CreatedAt = DateTime.UtcNow,
                    };

                    _db.CustomFieldOrganizations.Add(customFieldOrganizationEntity);

                    // Looks up the organization display row by parent and plain name equality, as
                    // in the ticket and product blocks.
                    OrganizationDisplayField? possibleExistingDisplayField = await _db.OrganizationDisplayFields.FirstOrDefaultAsync(x => x.Name == saleCustomFieldStoreDto.fieldName && x.UserId == parentId);
                    if (possibleExistingDisplayField is null)
                    {
                        OrganizationDisplayField additionalFieldDisplayEntity = new OrganizationDisplayField()
                        {
                            User = _db.Users.FirstOrDefault(query => query.Id == parentId),
                            Name = saleCustomFieldStoreDto.fieldName,
                            Sort = 100,
                            IsDefault = false,
                            IsShow = false,
                            IsTableView = false,
                            IsMandatory = false,
                            Status = false,
                            IsOwnerVisible = false,
                            IsColumnDefault = false,
                            CreatedAt = DateTime.UtcNow
                        };
                        _db.OrganizationDisplayFields.Add(additionalFieldDisplayEntity);
                    }

                    await _db.SaveChangesAsync();

                    response.StatusCode = 201;
                    response.Message = "Custom field created successfully!";
                    return response;
                }

                // Contact block. It follows the same steps, using the contact field and
                // display-field tables.
                if (saleCustomFieldStoreDto.fieldFor == CustomFieldFor.Contact)
                {
                    bool isPresent = await _db.CustomFieldContacts.AnyAsync(query => query.FieldName.ToLower() == saleCustomFieldStoreDto.fieldName.ToLower() && query.UserId == parentId);
                    if (isPresent)
                    {
                        response.StatusCode = 409;
                        response.Message = "Custom field with same name already exist!";
                        return response;
                    }

                    CustomFieldContact customFieldContactEntity = new CustomFieldContact
                    {
                        FieldName = saleCustomFieldStoreDto.fieldName,
                        CustomFieldType = saleCustomFieldStoreDto.fieldType,
                        SubType = saleCustomFieldStoreDto.subType,
                        IsRequired = saleCustomFieldStoreDto.isRequired,
                        IsEncrypted = saleCustomFieldStoreDto.isEncrypted,
                        PhoneCharacterLength = saleCustomFieldStoreDto.phoneCharacterLength,
                        FieldMultiValue = saleCustomFieldStoreDto.fieldMultiValue,
                        DefaultValue = saleCustomFieldStoreDto.defaultValue,
                        FieldFor = saleCustomFieldStoreDto.fieldFor,
                        User = _db.Users.FirstOrDefault(query => query.Id == parentId),
                        UpdatedStatus = false,
                        CreatedAt = DateTime.UtcNow,
                    };

                    _db.CustomFieldContacts.Add(customFieldContactEntity);

                    // This is the only display lookup in Create that lower-cases both names, which
                    // makes it compare the same way as the duplicate check. The ticket, product
                    // and organization lookups use plain equality.
                    ContactDisplayField? possibleExistingDisplayField = await _db.ContactDisplayFields.FirstOrDefaultAsync(x => x.Name.ToLower() == saleCustomFieldStoreDto.fieldName.ToLower() && x.UserId == parentId);
                    if (possibleExistingDisplayField is null)
                    {
                        ContactDisplayField additionalFieldDisplayEntity = new ContactDisplayField()
                        {
                            User = _db.Users.FirstOrDefault(query => query.Id == parentId),
                            Name = saleCustomFieldStoreDto.fieldName,
                            Sort = 100,
                            IsDefault = false,
                            IsShow = false,
                            IsTableView = false,
                            IsMandatory = false,
                            Status = false,
                            IsOwnerVisible = false,
                            IsColumnDefault = false,
                            CreatedAt = DateTime.UtcNow
                        };
                        _db.ContactDisplayFields.Add(additionalFieldDisplayEntity);
                    }

                    await _db.SaveChangesAsync();

                    response.StatusCode = 201;
                    response.Message = "Custom field created successfully!";
                    return response;
                }

                // Reached only when fieldFor matches none of the four kinds, because every
                // matching block returns before this point.
                response.StatusCode = 400;
                response.Message = "Unable to specify the custom field's type!";
                return response;
            }
            catch (Exception err)
            {
                // Exceptions from the queries or from the save become a 500 carrying the exception
                // text. Tracked changes that were not saved are not written here.
                response.StatusCode = 500;
                response.Message = err.Message;
                return response;
            }
        }

        public async Task<DynamicResponseType<GetSaleCustomFieldResponseDto>> Update(UpdateSaleCustomFieldRequest updateSaleCustomFieldRequest, Guid customFieldId)
        {
            // Update uses the request's fieldFor to pick the table, then looks up the field by id
            // and parent in that table only, so a valid id sent with the wrong kind gets 404. It
            // checks the new name against the parent's other fields of that kind, ignoring case.
            // It overwrites every editable property, renames the matching display row, and saves
            // both together. The four kinds are handled by separate if statements, but a single
            // fieldFor value can match only one of them.
            DynamicResponseType<GetSaleCustomFieldResponseDto> response = new();

            Guid authUserId = _jwtToken.ExtractUserId();

            ExtractParentId extractParentId = new ExtractParentId(_db);
            // Resolved outside the try, as in the other methods.
            Guid parentId = await extractParentId.GetParentIdAsync(authUserId);

            try
            {
                if (updateSaleCustomFieldRequest.fieldFor == CustomFieldFor.Ticket)
                {
                    // Ticket lookup, filtered by id and owner. This is the record that the rest of
                    // this block edits.
                    CustomFieldTicket? customField = await _db.CustomFieldTickets.FirstOrDefaultAsync(query => query.Id == customFieldId && query.UserId == parentId);

                    if (customField is null)
                    {
                        response.StatusCode = 404;
                        response.Message = "No such custom field found with the provided custom field id!";
                        return response;
                    }

                    // Excluding customField.Id lets a field keep its own name or change only its
                    // case. For example, renaming "Region" to "region" passes, while taking the
                    // name of another ticket field gives 409.
                    bool isPresent = _db.CustomFieldTickets.Any(query => query.FieldName.ToLower() == updateSaleCustomFieldRequest.fieldName.ToLower() && query.UserId == parentId && query.Id != customField.Id);
                    if (isPresent)
                    {
                        response.StatusCode = 409;
                        response.Message = "Custom field with same name already exist!";
                        return response;
                    }

                    // The display row is found by the field's current name, before FieldName is
                    // overwritten below. Moving this lookup after the assignment would search for
                    // the new name and leave the old display row unrenamed. For example, renaming
                    // "Budget" to "Budget Code" finds the row "Budget" here and renames it further
                    // down.
                    DealDisplayField? dealDisplayField = await _db.DealDisplayFields.Where(x => x.Name == customField.FieldName && x.UserId == parentId).FirstOrDefaultAsync();

                    // Every editable property is replaced with the value the request object holds.
                    // FieldFor and the owner are never assigned here, so a field stays in its kind
                    // and under its parent.
                    customField.FieldName = updateSaleCustomFieldRequest.fieldName;
                    customField.CustomFieldType = updateSaleCustomFieldRequest.fieldType;
                    customField.SubType = updateSaleCustomFieldRequest.subType;
                    customField.IsRequired = updateSaleCustomFieldRequest.isRequired;
                    customField.IsEncrypted = updateSaleCustomFieldRequest.isEncrypted;
                    customField.PhoneCharacterLength = updateSaleCustomFieldRequest.phoneCharacterLength;
                    customField.FieldMultiValue = updateSaleCustomFieldRequest.fieldMultiValue;
                    customField.DefaultValue = updateSaleCustomFieldRequest.defaultValue;
                    // Only UpdatedAt is stamped; CreatedAt keeps its stored value.
                    customField.UpdatedAt = DateTime.UtcNow;

                    // The entity was loaded by this context and is already tracked. Update marks
                    // it as modified.
                    _db.CustomFieldTickets.Update(customField);

                    // If no display row carried the old name, the field is still renamed and no
                    // display row is created.
                    if (dealDisplayField is not null)
                    {
                        dealDisplayField.Name = updateSaleCustomFieldRequest.fieldName;
                        dealDisplayField.UpdatedAt = DateTime.UtcNow;
                        _db.DealDisplayFields.Update(dealDisplayField);
                    }

                    // One save commits the field edit and the display-row rename together.
                    await _db.SaveChangesAsync();
                }


                // Product block. It follows the ticket steps, using the product field and
                // display-field tables.
                if (updateSaleCustomFieldRequest.fieldFor == CustomFieldFor.Product)
                {
                    CustomFieldProduct? customField = await _db.CustomFieldProducts.FirstOrDefaultAsync(query => query.Id == customFieldId && query.UserId == parentId);

                    if (customField is null)
                    {
                        response.StatusCode = 404;
                        response.Message = "No such custom field found with the provided custom field id!";
                        return response;
                    }

                    bool isPresent = _db.CustomFieldProducts.Any(query => query.FieldName.ToLower() == updateSaleCustomFieldRequest.fieldName.ToLower() && query.UserId == parentId && query.Id != customField.Id);
                    if (isPresent)
                    {
                        response.StatusCode = 409;
                        response.Message = "Custom field with same name already exist!";
                        return response;
                    }

                    // Finds the product display row under the old name, before the field is
                    // renamed below.
                    ProductDisplayField? productDisplayField = await _db.ProductDisplayFields.Where(x => x.Name == customField.FieldName && x.UserId == parentId).FirstOrDefaultAsync();

                    customField.FieldName = updateSaleCustomFieldRequest.fieldName;
                    customField.CustomFieldType = updateSaleCustomFieldRequest.fieldType;
                    customField.SubType = updateSaleCustomFieldRequest.subType;
                    customField.IsRequired = updateSaleCustomFieldRequest.isRequired;
                    customField.IsEncrypted = updateSaleCustomFieldRequest.isEncrypted;
                    customField.PhoneCharacterLength = updateSaleCustomFieldRequest.phoneCharacterLength;
                    customField.FieldMultiValue = updateSaleCustomFieldRequest.fieldMultiValue;
                    customField.DefaultValue = updateSaleCustomFieldRequest.defaultValue;
                    customField.UpdatedAt = DateTime.UtcNow;

                    _db.CustomFieldProducts.Update(customField);

                    if (productDisplayField is not null)
                    {
                        productDisplayField.Name = updateSaleCustomFieldRequest.fieldName;
                        productDisplayField.UpdatedAt = DateTime.UtcNow;
                        _db.ProductDisplayFields.Update(productDisplayField);
                    }

                    await _db.SaveChangesAsync();
                }

                // Organization block. It follows the same steps, using the organization tables.
                if (updateSaleCustomFieldRequest.fieldFor == CustomFieldFor.Organization)
                {
                    CustomFieldOrganization? customField = await _db.CustomFieldOrganizations.FirstOrDefaultAsync(query => query.Id == customFieldId && query.UserId == parentId);

                    if (customField is null)
                    {
                        response.StatusCode = 404;
                        response.Message = "No such custom field found with the provided custom field id!";
                        return response;
                    }

                    bool isPresent = _db.CustomFieldOrganizations.Any(query => query.FieldName.ToLower() == updateSaleCustomFieldRequest.fieldName.ToLower() && query.UserId == parentId && query.Id != customField.Id);
                    if (isPresent)
                    {
                        response.StatusCode = 409;
                        response.Message = "Custom field with same name already exist!";
                        return response;
                    }

                    // Finds the organization display row under the old name, before the rename.
                    OrganizationDisplayField? organizationDisplayField = await _db.OrganizationDisplayFields.Where(x => x.Name == customField.FieldName && x.UserId == parentId).FirstOrDefaultAsync();

                    customField.FieldName = updateSaleCustomFieldRequest.fieldName;
                    customField.CustomFieldType = updateSaleCustomFieldRequest.fieldType;
                    customField.SubType = updateSaleCustomFieldRequest.subType;
                    customField.IsRequired = updateSaleCustomFieldRequest.isRequired;
                    customField.IsEncrypted = updateSaleCustomFieldRequest.isEncrypted;
                    customField.PhoneCharacterLength = updateSaleCustomFieldRequest.phoneCharacterLength;
                    customField.FieldMultiValue = updateSaleCustomFieldRequest.fieldMultiValue;
                    customField.DefaultValue = updateSaleCustomFieldRequest.defaultValue;
                    customField.UpdatedAt = DateTime.UtcNow;

                    _db.CustomFieldOrganizations.Update(customField);

                    if (organizationDisplayField is not null)
                    {
                        organizationDisplayField.Name = updateSaleCustomFieldRequest.fieldName;
                        organizationDisplayField.UpdatedAt = DateTime.UtcNow;
                        _db.OrganizationDisplayFields.Update(organizationDisplayField);
                    }

                    await _db.SaveChangesAsync();
                }

                // Contact block. It follows the same steps, using the contact tables.
                if (updateSaleCustomFieldRequest.fieldFor == CustomFieldFor.Contact)
                {
                    CustomFieldContact? customField = await _db.CustomFieldContacts.FirstOrDefaultAsync(query => query.Id == customFieldId && query.UserId == parentId);
                    if (customField is null)
                    {
                        response.StatusCode = 404;
                        response.Message = "No such custom field found with the provided custom field id!";
                        return response;
                    }

                    bool isPresent = _db.CustomFieldContacts.Any(query => query.FieldName.ToLower() == updateSaleCustomFieldRequest.fieldName.ToLower() && query.UserId == parentId && query.Id != customField.Id);
                    if (isPresent)
                    {
                        response.StatusCode = 409;
                        response.Message = "Custom field with same name already exist!";
                        return response;
                    }

                    // The contact display lookup lower-cases both names, so a display row named
                    // "Region" is found for a field stored as "REGION". The other kinds compare
                    // names exactly.
                    ContactDisplayField? contactDisplayField = await _db.ContactDisplayFields.Where(x => x.Name.ToLower() == customField.FieldName.ToLower() && x.UserId == parentId).FirstOrDefaultAsync();

                    customField.FieldName = updateSaleCustomFieldRequest.fieldName;
                    customField.CustomFieldType = updateSaleCustomFieldRequest.fieldType;
                    customField.SubType = updateSaleCustomFieldRequest.subType;
                    customField.IsRequired = updateSaleCustomFieldRequest.isRequired;
                    customField.IsEncrypted = updateSaleCustomFieldRequest.isEncrypted;
                    customField.PhoneCharacterLength = updateSaleCustomFieldRequest.phoneCharacterLength;
                    customField.FieldMultiValue = updateSaleCustomFieldRequest.fieldMultiValue;
                    customField.DefaultValue = updateSaleCustomFieldRequest.defaultValue;
                    customField.UpdatedAt = DateTime.UtcNow;

                    _db.CustomFieldContacts.Update(customField);

                    if (contactDisplayField is not null)
                    {
                        contactDisplayField.Name = updateSaleCustomFieldRequest.fieldName;
                        contactDisplayField.UpdatedAt = DateTime.UtcNow;
                        _db.ContactDisplayFields.Update(contactDisplayField);
                    }

                    await _db.SaveChangesAsync();
                }

                // Reached after whichever block ran. The result carries a message only, not the
                // updated field.
                response.StatusCode = 200;
                response.Message = "Custom field updated successfully!";
                return response;
            }
            catch (Exception err)
            {
                // Exceptions from a lookup or from the save become a 500 carrying the exception
                // text.
                response.StatusCode = 500;
                response.Message = err.Message;
                return response;
            }
        }

        public async Task<DynamicResponseType<DeleteSaleCustomFieldResponse>> Delete(Guid customFieldId, CustomFieldFor customFieldType)
        {
            // Delete first runs IsCustomFieldUsed, which blocks removal of any field that already
            // has stored values. It then removes the field from the table chosen by
            // customFieldType, scoped to the parent. Only the contact case also removes the
            // display row that shares the field's name; for the other kinds that row is left in
            // place. A single SaveChangesAsync after the switch commits the removal.
            DynamicResponseType<DeleteSaleCustomFieldResponse> response = new();

            Guid authUserId = _jwtToken.ExtractUserId();
            User? authenticatedSaleUser = await _db.Users.FindAsync(authUserId);

            ExtractParentId extractParentId = new ExtractParentId(_db);
            // Parent resolution is outside the try, as in the other methods.
            Guid parentId = await extractParentId.GetParentIdAsync(authUserId);

            try
            {
                // The usage check runs before the ownership lookup and filters only on the field
                // id. A field with stored values therefore gets 409 before the 404 check is
                // reached. For example, Delete(id, Product) while a product value row references
                // id returns 409 and removes nothing.
                var isCustomFieldUsed = await IsCustomFieldUsed(customFieldId, customFieldType);
                // Any status other than 200 from the helper is passed through with its message.
                // The helper only ever returns 409 or 200.
                if (isCustomFieldUsed.StatusCode != 200)
                {
                    response.StatusCode = isCustomFieldUsed.StatusCode;
                    response.Message = isCustomFieldUsed.Message;
                    return response;
                }

                switch (customFieldType)
                {
                    case CustomFieldFor.Ticket:
                        // Finds the ticket field by id and owner. A miss returns 404 before
                        // anything is marked for removal.
                        CustomFieldTicket? customField = await _db.CustomFieldTickets.FirstOrDefaultAsync(query => query.Id == customFieldId && query.UserId == parentId);
                        if (customField is not null)
                        {
                            // Remove only marks the entity as deleted. The row is removed by the
                            // save after the switch.
                            _db.CustomFieldTickets.Remove(customField);
                        }
                        else
                        {
                            response.StatusCode = 404;
                            response.Message = "No such custom field found with the provided custom field id!";
                            return response;
                        }
                        break;

                    case CustomFieldFor.Product:
                        // Product case, using the same id-plus-owner lookup. No product display
                        // row is touched.
                        CustomFieldProduct? customProductField = await _db.CustomFieldProducts.FirstOrDefaultAsync(query => query.Id == customFieldId && query.UserId == parentId);
                        if (customProductField is not null)
                        {
                            _db.CustomFieldProducts.Remove(customProductField);
                        }
                        else
                        {
                            response.StatusCode = 404;
                            response.Message = "No such custom field found with the provided custom field id!";
                            return response;
                        }
                        break;

                    case CustomFieldFor.Organization:
                        // Organization case, using the same id-plus-owner lookup. No organization
                        // display row is touched.
                        CustomFieldOrganization? customOrganizationField = await _db.CustomFieldOrganizations.FirstOrDefaultAsync(query => query.Id == customFieldId && query.UserId == parentId);
                        if (customOrganizationField is not null)
                        {
                            _db.CustomFieldOrganizations.Remove(customOrganizationField);
                        }
                        else
                        {
                            response.StatusCode = 404;
                            response.Message = "No such custom field found with the provided custom field id!";
                            return response;
                        }
                        break;

                    case CustomFieldFor.Contact:
                        // Contact case. If the field exists, its display row is removed along with
                        // it.
                        CustomFieldContact? customContactField = await _db.CustomFieldContacts.FirstOrDefaultAsync(query => query.Id == customFieldId && query.UserId == parentId);
                        if (customContactField is not null)
                        {
                            _db.CustomFieldContacts.Remove(customContactField);

                            // This query runs after Remove, which only marks the field as deleted,
                            // so customContactField.FieldName can still be read. The display row
                            // is matched by parent and plain name equality, without the
                            // lower-casing used in Create and Update.
                            ContactDisplayField? contactDisplayField = await _db.ContactDisplayFields.Where(x => x.UserId == parentId && x.Name == customContactField.FieldName).FirstOrDefaultAsync();
                            if (contactDisplayField is not null)
                            {
                                _db.ContactDisplayFields.Remove(contactDisplayField);
                            }
                        }
                        else
                        {
                            response.StatusCode = 404;
                            response.Message = "No such custom field found with the provided custom field id!";
                            return response;
                        }
                        break;

                    default:
                        // Reached for kinds outside the four, which IsCustomFieldUsed has already
                        // treated as unused.
                        response.StatusCode = 400;
                        response.Message = "Unable to specify the custom field's type!";
                        return response;
                }

                // One save commits the field removal and, for contacts, the display-row removal as
                // well.
                await _db.SaveChangesAsync();
                response.StatusCode = 200;
                response.Message = "Custom field removed successfully!";
                return response;
            }
            catch (Exception err)
            {
                // Exceptions from the usage check, a lookup or the save all become a 500 carrying
                // the exception text.
                response.StatusCode = 500;
                response.Message = err.Message;
                return response;
            }
        }

        private async Task<DynamicResponseType<DeleteSaleCustomFieldResponse>> IsCustomFieldUsed(Guid customFieldid, CustomFieldFor customField)
        {
            // Reports whether any value row references the field, using the value table paired
            // with each kind: ticket fields are checked in DealCustomFields through
            // CustomFieldDealId, and products, organizations and contacts in their own value
            // tables. It returns 409 with a message when the field is used and 200 otherwise,
            // leaving Data unset in both cases. It has no try, so a query failure propagates to
            // Delete's catch and becomes a 500 there.
            DynamicResponseType<DeleteSaleCustomFieldResponse> response = new();

            bool isUsed = false;

            switch (customField)
            {
                case CustomFieldFor.Ticket:
                    // The check filters only on the field id, not on the parent. A value row that
                    // references this field anywhere counts as a use.
                    isUsed = await _db.DealCustomFields.AnyAsync(x => x.CustomFieldDealId == customFieldid);
                    break;

                case CustomFieldFor.Product:
                    isUsed = await _db.ProductCustomFields.AnyAsync(x => x.CustomFieldProductId == customFieldid);
                    break;

                case CustomFieldFor.Organization:
                    isUsed = await _db.OrganizationCustomFields.AnyAsync(x => x.CustomFieldOrganizationId == customFieldid);
                    break;

                case CustomFieldFor.Contact:
                    isUsed = await _db.ContactCustomFields.AnyAsync(x => x.CustomFieldContactId == customFieldid);
                    break;

                default:
                    // Unknown kinds count as unused, which lets Delete reach its own default case
                    // and answer 400.
                    isUsed = false;
                    break;
            }

            // A single referencing row is enough to block deletion; the rows are not counted.
            if (isUsed)
            {
                response.StatusCode = 409;
                response.Message = "Can't delete this field; it has already been used.";
                return response;
            }
            response.StatusCode = 200;
            return response;
        }

    }
}
