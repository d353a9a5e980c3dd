/*
 * Looks up one custom field by id across four custom-field tables: ticket, product, organization
 * and contact, searched in that order. Each lookup is limited to rows owned by the parent id of
 * the current user. The first match is projected to its id, name, type and required flag, copied
 * into a response DTO and returned with status 200. A miss in every table gives 404, and an
 * exception inside the try block gives 500.
 */
using Azure;
using Azure.Core;
using obnora.Data;
using obnora.DTO.Sales.ConfigDto.SaleCategoryDto;
using obnora.DTO.Sales.ConfigDto.SaleChannelDto;
using obnora.DTO.Sales.ConfigDto.SaleCustomFieldDto;
using obnora.DTO.Sales.ConfigDto.SalePriorityDto;
using obnora.DTO.Sales.ConfigDto.SaleProductGroupDto;
using obnora.DTO.Sales.ConfigDto.SaleSeverityDto;
using obnora.DTO.Sales.ConfigDto.SaleStatusDto;
using obnora.DTO.Sales.ConfigDto.SaleTagDto;
using obnora.Models;
using obnora.Utils.Constants;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using System;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace obnora.Repositories.SalesRepo.ConfigRepo
{
    public partial class SaleCustomFieldRepo : ISaleCustomFieldRepo
    {
        public async Task<DynamicResponseType<GetSaleCustomFieldResponseDto>> GetSaleCustomFieldAsync(Guid customFieldId)
        {
            // The user id and the parent id are resolved before the try block, so an exception
            // thrown by either call propagates to the caller instead of becoming a 500 response.
            var currenUserIdd = _currentUserHelper.ExtractUserId();
            var user = await _context.Users.FindAsync(currenUserIdd);
            ExtractParentId extractParentId = new(_context);
            // Rows are filtered by this parent id, not by the caller's own id, so users who share
            // a parent see the same custom fields.
            var parentId = await extractParentId.GetParentIdAsync(currenUserIdd);
            try
            {
                // The variable is declared dynamic because each table's projection is a different
                // anonymous type, and one variable has to hold whichever of them matches.
                dynamic? customField = null;
                // Each table is queried only when the previous one returned nothing, so a miss
                // costs four separate database round trips. If the same id appeared in two tables,
                // the earlier table in the order wins.
                customField = await _context.CustomFieldTickets.Where(query => query.Id == customFieldId && query.UserId == parentId)
                .Select(customField => new
                {
                    customField.Id,
                    customField.FieldName,
                    customField.FieldType,
                    customField.IsRequired
                })
                .FirstOrDefaultAsync();
                if(customField == null)
                {
                    customField = await _context.CustomFieldProducts.Where(query => query.Id == customFieldId && query.UserId == parentId)
                        .Select(customField => new
                        {
                            customField.Id,
                            customField.FieldName,
                            customField.FieldType,
                            customField.IsRequired
                        })
                        .FirstOrDefaultAsync();
                    if(customField == null)
                    {
                        customField = await _context.CustomFieldOrganizations.Where(query => query.Id == customFieldId && query.UserId == parentId)
                            .Select(customField => new
                            {
                                customField.Id,
                                customField.FieldName,
                                customField.FieldType,
                                customField.IsRequired
                            })
                            .FirstOrDefaultAsync();
                        if(customField == null)
                        {
                            customField = await _context.CustomFieldContacts.Where(query => query.Id == customFieldId && query.UserId == parentId)
                                .Select(customField => new
                                {
                                    customField.Id,
                                    customField.FieldName,
                                    customField.FieldType,
                                    customField.IsRequired
                                })
                                .FirstOrDefaultAsync();
                        }
                    }
                }
                // Null here means no table had a row with this id for this parent. A field that
                // belongs to a different parent also lands here, so it reads as not found.
                if(customField is null)
                {
                    return new DynamicResponseType<GetSaleCustomFieldResponseDto>
                    {
                        StatusCode = 404,
                        Message = "No such custom field found with the provided custom field id!"
                    };
                }

                // The member accesses on the dynamic value are bound at runtime, so a binding
                // failure throws here and is turned into the 500 response below.
                var customfieldfetched = new GetSaleCustomFieldResponseDto
                {
                    Id = customField.Id,
                    FieldName = customField.FieldName,
                    FieldType = customField.FieldType,
                    IsRequired = customField.IsRequired
                };

                return new DynamicResponseType<GetSaleCustomFieldResponseDto>
                {
                    StatusCode = 200,
                    Message = "Custom field fetched successfully!",
                    Data = customfieldfetched
                };
            }
            catch (Exception ex)
            {
                // Any exception raised inside the try block returns status 500, with the
                // exception's own message as the response message and no data.
                return new DynamicResponseType<GetSaleCustomFieldResponseDto>
                {
                    StatusCode = 500,
                    Message = ex.Message
                };
            }
        }
    }
}
