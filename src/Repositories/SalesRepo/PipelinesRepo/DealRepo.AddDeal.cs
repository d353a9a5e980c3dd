/*
 * Creates a ticket (a Deal row) owned by the caller's account owner. It then validates the
 * ticket's custom-field values and attaches teams or users, contacts, tags, an optional reason
 * remark and a log entry, all inside one database transaction. The deal is saved first so that its
 * Id can serve as the foreign key for every child row. A custom-field validation failure or any
 * exception rolls the transaction back, so nothing persists. Custom-field errors collect into a
 * dictionary keyed by field name and come back as a 400 ValidationErrorResponse. The audit log is
 * written only after commit.
 */
using obnora.Models;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.Utils;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using System.Net;
using obnora.Utils.Enums;
using obnora.Utils.Enums.CustomFields;


namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class DealRepo : IDealRepo
    {

        public async Task<object> AddDeal(CreateDealRequestDto dealDto) // a ResponseType, or the ValidationErrorResponse of the custom fields
        {
              // Teams and users are mutually exclusive assignees, and this check runs before any
              // database work. If either list is null or empty the request goes through: teamIds
              // [t1] with userIds [] passes, while [t1] with [u1] returns 409.
              if (dealDto.teamIds != null && dealDto.teamIds.Any() && dealDto.userIds != null && dealDto.userIds.Any())
                {
                // Return error response if both conditions are true
                return new ResponseType()
                {
                    StatusCode = (int)HttpStatusCode.Conflict, // 409 HTTP status code
                    Message = "You cannot specify both users and teams in this request. Please choose either users or teams, but not both"
                };
            };


            // The board is looked up outside the transaction and may be null. A missing board is
            // not rejected; its name is only used further down to decide whether a reason remark
            // is stored.
            Board? board = await this._context.Boards.FindAsync(dealDto.boardId);
           

            // Keys in errors are custom field names, and each key holds every message raised for
            // that field, so two fields sharing a FieldName share one list.
            ValidationErrorResponse validationError = new ValidationErrorResponse();
            Dictionary<string, List<string>> errors = new Dictionary<string, List<string>>();

            // Disposing an EF Core transaction that was never committed rolls it back, so a return
            // without CommitAsync leaves no rows behind even though SaveChangesAsync has already
            // run.
            await using var transaction = await this._context.Database.BeginTransactionAsync();

            try
            {
                var userId = this._jwt.ExtractUserId();
                // The user row is read only for its name in the deal log; if no row matches, user
                // is null and the log shows an empty name.
                var user = await this._context.Users.FirstOrDefaultAsync(u => u.Id == userId);

                // Get the parent user ID if the current user is a sub-user
                ExtractParentId extractParentId = new ExtractParentId(this._context);
                var parentId = await extractParentId.GetParentIdAsync(userId);

                // Get the timezone of the authenticated user
                var timezone = this._jwt.ExtractTimezone();

                // Index places the new deal at the end of the board, counted per owner and board.
                // Casting to int? makes MaxAsync yield null on no rows instead of throwing, and ??
                // turns that into -1. Existing indexes 0, 1 and 4 give a max of 4 and a new Index
                // of 5; an empty board gives -1 and Index 0.
                var maxIndex = await this._context.Deals
       .Where(deal => deal.UserId == parentId && deal.BoardId == dealDto.boardId)
       .MaxAsync(deal => (int?)deal.Index) ?? -1;

                // The latest ticket is taken across all deals, not just this owner's, and its
                // TicketId is the seed passed to TicketIdCreator. With no deals at all, query is
                // null and the creator receives null.
                var query = await this._context.Deals.OrderByDescending(query => query.TicketId).FirstOrDefaultAsync();

                // UserId is the parent id, so a sub-user's deal is owned by their account owner.
                // Guid.Parse throws a FormatException on a malformed organizationId, and the catch
                // below turns that into a 500 response.
                var newDeal = new Deal()
                {
                    Name = dealDto.name,
                    Index = maxIndex < 0 ? 0 : maxIndex + 1,
                    Amount = dealDto.amount,
                    Recipient = dealDto.Recipient,
                    Description = dealDto.description,
                    BoardId = dealDto.boardId,
                    OrganizationId = dealDto.organizationId == null ? null : Guid.Parse(dealDto.organizationId),
                    UserId = parentId,
                    DealTypeId = dealDto.dealTypeId,
                    TicketId = TicketIdCreator.GenerateTicketId(query?.TicketId),
                    TicketCreatedAt = DateTime.UtcNow,
                    MovedAt = DateTime.UtcNow
                   
                };

                // Handle closing date with timezone conversion
                if (dealDto.closingDate.HasValue)
                {
                    // closingDate is read as local time in the caller's JWT timezone and stored
                    // converted to UTC. Without a value, ClosingDate keeps the entity default.
                    newDeal.ClosingDate = this._timezoneHelper.ConvertToUtc(dealDto.closingDate.Value, timezone);
                }

                if (dealDto.productId is not null)
                {
                    newDeal.ProductId = dealDto.productId;
                }

                // Priority arrives as a number and is matched against the int values of
                // TicketPriorityEnum. Null, or any number other than High, Medium and Low, falls
                // to None rather than failing.
                newDeal.TicketPriority = dealDto.Priority switch
                {
                    (int)TicketPriorityEnum.High => TicketPriorityStatusEnum.High,
                    (int)TicketPriorityEnum.Medium => TicketPriorityStatusEnum.Medium,
                    (int)TicketPriorityEnum.Low => TicketPriorityStatusEnum.Low,
                    _ => TicketPriorityStatusEnum.None // Handle null or unexpected values
                };

               

                this._context.Deals.Add(newDeal);
                // This first save writes the deal so that newDeal.Id is set before child rows
                // reference it. Custom-field validation runs afterwards, so a rejected request
                // depends on the rollback to remove this row.
                await this._context.SaveChangesAsync();

                if (dealDto.customFields != null)
                {

                // All definitions for the submitted keys are loaded in one query and matched in
                // memory below, avoiding one lookup per field.
                var cfIds = dealDto.customFields.Select(x => x.key).ToList(); 
                var customFields = await this._context.CustomFieldTickets
                    .Where(x => cfIds.Contains(x.Id))
                    .ToListAsync();
                   
                    foreach (var customFieldDto in dealDto.customFields)
                    {
                        // Matching is by definition id, so a key repeated in the request is
                        // validated once per occurrence against the same definition.
                        var existingCustomFields = customFields
                            .FirstOrDefault(cfo => cfo.Id == customFieldDto.key);
                        
                        // A key with no matching CustomFieldTickets row gets no checks here, yet
                        // the insert loop further down still writes a row for it.
                        if (existingCustomFields != null)
                        {
                            // The field name, not the field id, is what keys the error dictionary.
                            var key = existingCustomFields.FieldName;

                            // This generic required check runs for every type before the
                            // type-specific switch, so messages can stack. For example, a required
                            // Checkbox sent as "" first gets "field is required!" and then "must
                            // be checked!" under the same key.
                            if (existingCustomFields.IsRequired && (customFieldDto.value == null || customFieldDto.value == ""))
                            {
                                if (errors.ContainsKey(key))
                                {
                                    errors[key].Add($"{existingCustomFields.FieldName} field is required!");
                                }
                                else
                                {
                                    errors[key] = new List<string> { $"{existingCustomFields.FieldName} field is required!" };
                                }
                            }

                            switch (existingCustomFields.CustomFieldType)
                            {
                                case CustomFieldType.Url:
                                    break;
                                case CustomFieldType.Checkbox:
                                    // For a required checkbox only the text "true", in any letter
                                    // case, counts as checked; "false", "1" or null each add an
                                    // error.
                                    if (existingCustomFields.IsRequired && customFieldDto.value?.ToLower() != "true")
                                    {
                                        if (errors.ContainsKey(key))
                                        {
                                            errors[key].Add($"{existingCustomFields.FieldName} must be checked!");
                                            // Nothing follows the switch inside the loop body, so
                                            // continue here and in the branches below ends this
                                            // field's checks just as break would, with its message
                                            // already recorded.
                                            continue;
                                        }
                                        errors[key] = new List<string> { $"{existingCustomFields.FieldName} must be checked!" };
                                    }
                                    break;
                                case CustomFieldType.Date:
                                    // An empty date is accepted here; whether the field may be
                                    // empty is decided only by the required check above.
                                    if (customFieldDto.value == null || customFieldDto.value == "")
                                        break;
                                    DateTime parsedDate;
                                    DateTime parsedDateTime;
                                    // Subtype
                                    switch (existingCustomFields.SubType)
                                    {
                                        case SubType.DatePicker:
                                            if (!IsDateOnly(customFieldDto.value, out parsedDate))
                                            {
                                                if (errors.ContainsKey(key))
                                                {
                                                    errors[key].Add($"Invalid date provided for {existingCustomFields.FieldName}!");
                                                    continue;
                                                }
                                                errors[key] = new List<string> { $"Invalid date provided for {existingCustomFields.FieldName}!" };
                                            }
                                            break;
                                        case SubType.DateAndTime:
                                            if (!IsDateTime(customFieldDto.value, out parsedDateTime))
                                            {
                                                if (errors.ContainsKey(key))
                                                {
                                                    errors[key].Add($"Invalid datetime provided for {existingCustomFields.FieldName}!");
                                                    continue;
                                                }
                                                errors[key] = new List<string> { $"Invalid datetime provided for {existingCustomFields.FieldName}!" };
                                            }
                                            break;
                                    }
                                    break;
                                case CustomFieldType.Email:
                                    if (customFieldDto.value == null || customFieldDto.value == "")
                                        break;
                                    if (!IsValidEmail(customFieldDto.value))
                                    {
                                        if (errors.ContainsKey(key))
                                        {
                                            errors[key].Add($"Invalid email provided for {existingCustomFields.FieldName}!");
                                        }
                                        else
                                        {
                                            errors[key] = new List<string> { $"Invalid email provided for {existingCustomFields.FieldName}!" };
                                        }
                                    }
                                    // Encryption overwrites the value on the request DTO itself,
                                    // which is what the insert loop reads, so the encrypted text
                                    // is what gets stored. If any error was collected, the method
                                    // returns before anything is stored.
                                    if (existingCustomFields.IsEncrypted)
                                    {
                                        customFieldDto.value = EncryptionHelper.Encrypt(customFieldDto.value);
                                    }
                                    break;
                                case CustomFieldType.Number:
                                    if (customFieldDto.value == null || customFieldDto.value == "")
                                        break;
                                    switch (existingCustomFields.SubType)
                                    {
                                        case SubType.Number:
                                            // int.TryParse rejects fractions and out-of-range
                                            // values: "12.5" and "3000000000" both fail here,
                                            // while "3000000000" passes the LongNumber subtype.
                                            bool isInt = int.TryParse(customFieldDto.value, out int num);
                                            if (!isInt)
                                            {
                                                if (errors.ContainsKey(key))
                                                {
                                                    errors[key].Add($"Invalid number provided for {existingCustomFields.FieldName}!");
                                                    continue;
                                                }
                                                errors[key] = new List<string> { $"Invalid number provided for {existingCustomFields.FieldName}!" };
                                            }
                                            break;
                                        case SubType.LongNumber:
                                            bool isLong = long.TryParse(customFieldDto.value, out long longNum);
                                            if (!isLong)
                                            {
                                                if (errors.ContainsKey(key))
                                                {
                                                    errors[key].Add($"Invalid Long Number provided for {existingCustomFields.FieldName}!");
                                                    continue;
                                                }
                                                errors[key] = new List<string> { $"Invalid Long Number provided for {existingCustomFields.FieldName}!" };
                                            }
                                            break;
                                        case SubType.Decimal:
                                            // decimal.TryParse follows the current culture, so
                                            // which decimal separator is accepted depends on the
                                            // server's culture settings.
                                            bool isDecimal = decimal.TryParse(customFieldDto.value, out decimal decimalNum);
                                            if (!isDecimal)
                                            {
                                                if (errors.ContainsKey(key))
                                                {
                                                    errors[key].Add($"Invalid Decimal Number provided for {existingCustomFields.FieldName}!");
                                                    continue;
                                                }
                                                errors[key] = new List<string> { $"Invalid Decimal Number provided for {existingCustomFields.FieldName}!" };
                                            }
                                            break;
                                        case SubType.Percent:
                                            // Whether a value counts as a percentage is decided by
                                            // IsPercentage alone, and its result is not stored.
                                            if (!IsPercentage(customFieldDto.value))
                                            {
                                                if (errors.ContainsKey(key))
                                                {
                                                    errors[key].Add($"Invalid Percentage provided for {existingCustomFields.FieldName}!");
                                                    continue;
                                                }
                                                errors[key] = new List<string> { $"Invalid Percentage provided for {existingCustomFields.FieldName}!" };
                                            }
                                            break;
                                    }
                                    break;
                                // Radio and Dropdown only check that a required value is present;
                                // the chosen option is not compared with any list of allowed
                                // values.
                                case CustomFieldType.Radio:
                                    if (existingCustomFields.IsRequired && (customFieldDto.value == null || customFieldDto.value == ""))
                                    {
                                        if (errors.ContainsKey(key))
                                        {
                                            errors[key].Add($"{existingCustomFields.FieldName} field is required!");
                                            continue;
                                        }
                                        errors[key] = new List<string> { $"{existingCustomFields.FieldName} field is required!" };
                                    }
                                    break;
                                case CustomFieldType.Tel:
                                    if (customFieldDto.value == null || customFieldDto.value == "")
                                        break;
                                    // The value must parse as a long, and the digit count of the
                                    // parsed number is compared with PhoneCharacterLength. Parsing
                                    // drops a leading plus sign and leading zeros, so "+0049123"
                                    // becomes 49123, five digits. A length equal to
                                    // PhoneCharacterLength passes and only longer ones are
                                    // flagged. Text with spaces or dashes fails parsing and gets
                                    // the "must be a number" message.
                                    if (long.TryParse(customFieldDto.value.ToString(), out long phoneNumber))
                                    {
                                        if (phoneNumber.ToString().Length > existingCustomFields.PhoneCharacterLength)
                                        {
                                            if (errors.ContainsKey(key))
                                            {
                                                errors[key].Add($"Character length must be less than {existingCustomFields.PhoneCharacterLength} for {existingCustomFields.FieldName}!");
                                                continue;
                                            }
                                            errors[key] = new List<string> { $"Character length must be less than {existingCustomFields.PhoneCharacterLength} for {existingCustomFields.FieldName}!" };
                                        }
                                    }
                                    else
                                    {
                                        if (errors.ContainsKey(key))
                                        {
                                            errors[key].Add($"The value for {existingCustomFields.FieldName} must be a number!");
                                            continue;
                                        }
                                        errors[key] = new List<string> { $"The value for {existingCustomFields.FieldName} must be a number!" };
                                    }
                                    break;
                                case CustomFieldType.Dropdown:
                                    if (existingCustomFields.IsRequired && (customFieldDto.value == null || customFieldDto.value == ""))
                                    {
                                        if (errors.ContainsKey(key))
                                        {
                                            errors[key].Add($"{existingCustomFields.FieldName} field is required!");
                                            continue;
                                        }
                                        errors[key] = new List<string> { $"{existingCustomFields.FieldName} field is required!" };
                                    }
                                    break;
                                case CustomFieldType.Time:
                                    // Only a null value skips the time checks; an empty string
                                    // goes on to the subtype check below.
                                    if (customFieldDto.value == null)
                                        break;

                                    switch (existingCustomFields.SubType)
                                    {
                                        case SubType.Hour:
                                            if (!IsHour(customFieldDto.value))
                                            {
                                                if (errors.ContainsKey(key))
                                                {
                                                    errors[key].Add($"Not an valid hour provided for {existingCustomFields.FieldName}!");
                                                    continue;
                                                }
                                                errors[key] = new List<string> { $"Not an valid hour provided for {existingCustomFields.FieldName}!" };
                                            }
                                            break;
                                        case SubType.HourMinute:
                                            if (!IsHourMinute(customFieldDto.value))
                                            {
                                                if (errors.ContainsKey(key))
                                                {
                                                    errors[key].Add($"Not an valid hour and minutes provided for {existingCustomFields.FieldName}!");
                                                    continue;
                                                }
                                                errors[key] = new List<string> { $"Not an valid hour and minutes provided for {existingCustomFields.FieldName}!" };
                                            }
                                            break;
                                        case SubType.HourMinuteSecond:
                                            if (!IsHourMinuteSecond(customFieldDto.value))
                                            {
                                                if (errors.ContainsKey(key))
                                                {
                                                    errors[key].Add($"Not an valid hour and minutes and seconds provided for {existingCustomFields.FieldName}!");
                                                    continue;
                                                }
                                                errors[key] = new List<string> { $"Not an valid hour and minutes and seconds provided for {existingCustomFields.FieldName}!" };
                                            }
                                            break;
                                    };
                                    break;
                            }
                        }
                    }
                    // Errors are reported only after every field has been checked, so the response
                    // carries all messages at once. The rollback removes the deal saved above.
                    if (errors.Any())
                    {
                        await transaction.RollbackAsync();
                        validationError.Status = (int)HttpStatusCode.BadRequest;
                        validationError.customFieldErrors = true;
                        validationError.title = "One or more validation errors occurred";
                        validationError.Errors = errors;
                        return validationError;
                    }

                    // Rows are only queued here and are written by the save further down, together
                    // with the remark and contact links.
                    foreach (var customFieldDto in dealDto.customFields)
                    {
                        var customField = new DealCustomField();
                        customField.DealId = newDeal.Id;
                        customField.CustomFieldDealId = customFieldDto.key;
                        customField.FieldValue = customFieldDto.value;
                        _context.DealCustomFields.Add(customField);
                    }
                }


                    // A reason remark is stored only when remarks are given and the board's name
                    // contains "Closed", "On Hold" or "Escalated", matched case-sensitively. The
                    // remark records the creating user and the text.
                    if(dealDto.Remarks != null && board != null)
                {
                    if(board.Name.Contains("Closed") || board.Name.Contains("On Hold") || board.Name.Contains("Escalated"))
                    {
                        ReasonRemark deleteRemark = new ReasonRemark
                        {
                            Remarks = dealDto.Remarks,
                            UserId = userId
                        };
                        _context.ReasonRemarks.Add(deleteRemark);
                    }
                }
                // A sub-user who creates a deal without teams is added to the user list, so they
                // stay assigned to a deal owned by their parent.
                if (userId != parentId)
                {
                    if(!dealDto.teamIds.Any())
                    dealDto.userIds.Add(userId);
                }

                // Because of the 409 check and the step above, at most one of the team and user
                // branches below adds rows.
                if(dealDto.teamIds.Any())
                {
                    foreach (var teamId in dealDto.teamIds)
                    {
                        var dealTeam = new DealTeam
                        {
                            DealId = newDeal.Id,
                            TeamId = teamId
                        };

                        this._context.DealTeams.Add(dealTeam);
                                   
                    };
                    
                    await this._context.SaveChangesAsync();
                }

                if(dealDto.userIds.Any())
                {
                    foreach (var user_id in dealDto.userIds)
                    {
                        var dealUser = new DealUser
                        {
                            DealId = newDeal.Id,
                            UserId = user_id
                        };

                        this._context.DealUsers.Add(dealUser);
                    }
                    
                    await this._context.SaveChangesAsync();
                }



                // Contacts may accompany either kind of assignee; their rows wait for the save
                // below.
                if (dealDto.contactIds != null && dealDto.contactIds.Any())
                {
                    foreach (var contactId in dealDto.contactIds)
                    {
                        var contactDeal = new ContactDeal
                        {
                            DealId = newDeal.Id,
                            ContactId = contactId
                        };

                        this._context.ContactDeals.Add(contactDeal);
                    }
                }

                // This save flushes the custom-field values, the remark and the contact links
                // queued above.
                await this._context.SaveChangesAsync();



                // Tags are attached by AddTagsToDeal, which is given the owner id rather than the
                // caller's id.
                await this.AddTagsToDeal(dealDto.tags, newDeal.Id, parentId);

                IDealLogRepo dealLogRepo = this._dealLogRepo;
                // The log entry is HTML; the user name and deal name are HTML-encoded so any
                // markup in them shows as plain text.
                await dealLogRepo.CreatDealLog(
               userId,
               newDeal.Id,
               $"<div style='font-family: Arial, sans-serif;font-size: 14px;'>" +
               $"  <div><span style='font-weight: 500;font-size: 16px;'>{WebUtility.HtmlEncode(user?.Name ?? "")} created new ticket</span></div>" +
               $"  <div><span style='color: #666;'>Ticket name</span> &nbsp;<span style='font-weight: 500;'>{WebUtility.HtmlEncode(newDeal.Name)}</span></div>" +
               $"</div>"
           );

                // Commit follows the log entry so that the deal, its links and its log become
                // visible together.
                await transaction.CommitAsync();

                // The audit log is written after commit, so it is not part of the transaction.
                await this._auditLogRepo.CreateAuditLog(
         new Guid?(userId), "Create", "Ticket",
         $"Created ticket: {newDeal.Name}",
         null, "Deal", new Guid?(newDeal.Id)
     );

                // Data holds the Deal entity itself, including the Index, TicketId and UTC dates
                // set above.
                return new ResponseType()
                {
                    StatusCode = (int)System.Net.HttpStatusCode.OK,
                    Message = "Ticket created successfully!",
                    Data = newDeal
                };

            }
            catch (Exception ex)
            {
                // Any exception, including a malformed organizationId, rolls back and becomes a
                // 500 response. Its message is the inner exception's message when there is one,
                // otherwise the exception's own.
                await transaction.RollbackAsync();
                return new ResponseType()
                {
                    StatusCode = 500,
                    Message = ex.InnerException?.Message ?? ex.Message
                };

            }

        }
    }
}
