/*
 * Updates an existing ticket (a Deal row) inside one database transaction and reports the outcome
 * as a status code and message. It first checks the request, then checks that the caller's parent
 * account owns the ticket. It copies the scalar fields, moves the ticket to the end of a new board
 * when the board changed, and checks and stores custom field values. Next it replaces team and
 * user assignments, contacts and tags. When the ticket is linked to a mail message and an active
 * auto-reply template matches the target board, it sends a reply-all through Microsoft Graph
 * before committing. After the commit it writes an HTML activity log and an audit entry.
 */
using ResponseType = obnora.Utils.ResponseTypes.ResponseType;
using obnora.DTO.Global;
using obnora.DTO.Global.ListDto;
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.DTO.Sales;
using obnora.Models;
using obnora.Repositories;
using obnora.Services;
using obnora.Utils.Enums;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using clsBoardNameDto = obnora.Models.Board;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.Utils.Enums.CustomFields;
using Microsoft.Graph.Models;
using Microsoft.Graph;
using Azure.Core;
using Microsoft.Kiota.Abstractions.Authentication;
using obnora.Utils.Config;
using Microsoft.Graph.Me.Messages.Item.CreateReplyAll;
using obnora.DTO.Survey;
using System.Text.Json;
namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class DealRepo : IDealRepo
    {
        /// <summary>
        /// Shorthand for _context. Every query and SaveChangesAsync in this method goes through
        /// this one context, so the transaction begun on it covers them all.
        /// </summary>
        private obnora.Configurations.DatabaseContext dealContext => _context;
        /// <summary>
        /// Shorthand for _auditLogRepo. It is used once, after the commit, to record the update.
        /// </summary>
        private obnora.Repositories.GlobalModulesRepo.IAuditLogRepo AuditLogger => _auditLogRepo;

        /// <summary>
        /// Returns early, before any transaction, with 409 or 400 for conflicting assignees or
        /// missing remarks. Inside the transaction it returns 404, 403, 409 on a concurrency clash,
        /// a 400 ValidationErrorResponse for custom field errors, 500 for any exception, or 200 on
        /// success. Callers must be ready for either result type.
        /// </summary>
        public async Task<object> UpdateDeal( // a ResponseType, or the ValidationErrorResponse of the custom fields
            UpdateDealRequestDto dealDto,
            Guid dealId)
        {
            // One response object is shared by every exit inside the try block; each exit sets
            // StatusCode and Message just before returning it.
            ResponseType responseType = new ResponseType();
            // The request is rejected only when both lists are non-null and non-empty. For
            // example, teamIds = [] with userIds = [u1] passes, and so does teamIds = null with
            // userIds = null.
            if (
            dealDto.teamIds != null && dealDto.teamIds.Any() &&
            dealDto.userIds != null && dealDto.userIds.Any()
            )
            {
                return new ResponseType
                {
                    StatusCode = 409,
                    Message = "You cannot specify both users and teams at the same time. Please select either users or teams, but not both."
                };
            }
            // The caller's timezone from the token converts the incoming closing date to UTC. It
            // also renders the {{created_at}} placeholder in local time.
            var TimeZone = this._jwt.ExtractTimezone();
            // Loads the target board named in the request, not the ticket's current board. The
            // auto-reply template lookup, the placeholders and the post-commit Closed check all
            // read this board. If the id matches no board, the result is null.
            var boardName = await this.dealContext.Boards.FindAsync(dealDto.boardId);
            // True when the target board is one of four names, compared ignoring case; "closed"
            // and "ON HOLD" both match. A true value makes remarks mandatory, stores them on the
            // ticket and appends them to the activity log.
            bool IsEditable =
            boardName != null && (
                boardName.Name.Equals("Closed", StringComparison.OrdinalIgnoreCase) ||
                boardName.Name.Equals("Escalated", StringComparison.OrdinalIgnoreCase) ||
                boardName.Name.Equals("On Hold", StringComparison.OrdinalIgnoreCase) ||
                boardName.Name.Equals("Retrieval", StringComparison.OrdinalIgnoreCase)
            );
            // Remarks that are null, empty or only whitespace count as missing for these boards.
            if (IsEditable &&
            string.IsNullOrWhiteSpace(dealDto.Remarks))
            {
                return new ResponseType()
                {
                    StatusCode = 400,
                    Message = "Please provide remarks for this stage",
                };
            }
            // Filled and returned only when at least one custom field fails validation.
            ValidationErrorResponse validationErrorResponse = new();
            // Maps a custom field's name to all of its error messages. One field can collect
            // several; for example, an empty required checkbox gets both "field is required!" and
            // "must be checked!".
            Dictionary<string, List<string>> kws = new Dictionary<string, List<string>>();

            // The transaction covers the deal update, the custom fields, the assignment changes
            // and the auto-reply lookups. The 404 and 403 returns do not call RollbackAsync;
            // nothing has been written at that point, and await using disposes the uncommitted
            // transaction.
            await using IDbContextTransaction transaction = await this.dealContext.Database.BeginTransactionAsync();
            try
            {
                // The caller's own id comes from the token. It is used for the log author, the
                // activity log and the audit entry.
                Guid userClaimsId = this._jwt.ExtractUserId();
                // Ownership and tags are keyed on the parent account id rather than the caller's
                // id. Any user resolving to the same parent passes the ownership check below.
                Guid parentId = await new ExtractParentId(dealContext).GetParentIdAsync(userClaimsId);
                Guid userId = parentId;
                // The caller's User row supplies the display name for the activity log. The log
                // reads it with ?. because this may be null.
                var userName = await this.dealContext.Users.FindAsync(userClaimsId);

                // Loads the ticket with the navigations later steps need: DealUsers and DealTeams
                // for the removal loops, Board and Pipeline for the old board name and the
                // survey's pipeline, and Organization for the {{organization_name}} placeholder.
                Deal? existingDeal = await this.dealContext.Deals
                .Include(d => d.DealUsers)
                .Include(d => d.DealTeams)
                .Include(query => query.Board).ThenInclude(query => query.Pipeline)
                .Include(query => query.Organization)
                .FirstOrDefaultAsync(deal => deal.Id == dealId);

                // No ticket has this id, so the method returns 404.
                if (existingDeal == null)
                {
                    responseType.StatusCode = 404;
                    responseType.Message = $"Ticket with Id/Slug '{dealId}' not found!";
                    return responseType;

                }
                else if (existingDeal.UserId != userId)
                {
                    responseType.StatusCode = 403;
                    responseType.Message = $"You are not authorized to update this ticket.";
                    return responseType;
                }

                // The old board name is captured before BoardId changes, because the log shows
                // "from" this name "to" the new one. After SaveChangesAsync, EF Core fix-up points
                // existingDeal.Board at the target board already tracked by FindAsync.
                var Oldname = existingDeal.Board.Name;
                // Name, amount, description and deal type are overwritten unconditionally, so a
                // null in the request clears the stored value.
                existingDeal.Name = dealDto.name;
                existingDeal.Amount = dealDto.amount;
                existingDeal.Description = dealDto.description;
                existingDeal.DealTypeId = dealDto.dealTypeId;

                // A missing closing date leaves the stored one unchanged; a given one is converted
                // from the caller's timezone to UTC.
                if (dealDto.closingDate != null)
                {
                    existingDeal.ClosingDate = this._timezoneHelper.ConvertToUtc(dealDto.closingDate.Value, TimeZone);
                }
                // Maps the numeric priority to the enum: 1 gives High, 2 gives Medium, 3 gives
                // Low. Any other value, such as 0 or 4, gives None.
                existingDeal.TicketPriority = dealDto.Priority switch
                {
                    1 => TicketPriorityStatusEnum.High,
                    2 => TicketPriorityStatusEnum.Medium,
                    3 => TicketPriorityStatusEnum.Low,
                    _ => TicketPriorityStatusEnum.None,
                };
                // The product is only replaced when one is given, so this update cannot clear it.
                if (dealDto.productId != null)
                {
                    existingDeal.ProductId = dealDto.productId;
                }
                // A null organization id clears the link. A string that is not a GUID makes
                // Guid.Parse throw, which the outer catch turns into a 500 with rollback.
                existingDeal.OrganizationId = dealDto.organizationId == null ? null : Guid.Parse(dealDto.organizationId);
                existingDeal.UpdatedAt = DateTime.UtcNow;
                // Remarks are stored only for the four boards above; for other boards the
                // previously stored remarks stay.
                if (IsEditable)
                {
                    existingDeal.Remarks = dealDto.Remarks;

                }

                // A board change appends the ticket to the end of the target board's ordering and
                // stamps MovedAt. Staying on the same board keeps Index and MovedAt.
                if (existingDeal.BoardId != dealDto.boardId)
                {
                    // The cast to int? makes MaxAsync return null for a board with no tickets
                    // instead of throwing.
                    var result = await this.dealContext.Deals
                        .Where(deal => deal.BoardId == dealDto.boardId)
                        .MaxAsync(deal => (int?)deal.Index);

                    int dealIndex = result ?? -1; // Default to -1 if no rows exist

                    existingDeal.MovedAt = DateTime.UtcNow; // only update this in case of move

                    existingDeal.BoardId = dealDto.boardId;
                    // Worked example: if the target board holds indices 0 to 4, the max is 4 and
                    // the ticket gets 5. An empty board gives -1, so the ticket gets 0.
                    existingDeal.Index = dealIndex < 0 ? 0 : dealIndex + 1;
                }

                // The deal's own changes are saved here, before custom fields are checked. A later
                // validation failure still undoes them through the transaction rollback.
                try
                {
                    // Update marks the ticket and its reachable tracked graph as modified, so
                    // SaveChangesAsync writes every assigned field.
                    dealContext.Deals.Update(existingDeal);
                    await dealContext.SaveChangesAsync();
                }
                catch (DbUpdateConcurrencyException)
                {
                    // EF Core raises DbUpdateConcurrencyException when the update affects fewer
                    // rows than expected, for instance after a concurrency token changed. The
                    // transaction is rolled back explicitly and 409 is returned.
                    await transaction.RollbackAsync();
                    responseType.StatusCode = 409;
                    responseType.Message = "The ticket was modified by someone else. Please reload and try again.";
                    return responseType;
                }

                // custom field dto saving 
                if (dealDto.customFields != null)
                {
                    // Collects the definition ids of all submitted custom fields so their
                    // definitions load in a single query.
                    List<Guid?> cfIds = dealDto.customFields.Select(x => x.key).ToList();

                    // Submitted keys with no matching definition are absent from this list and
                    // skipped silently in both loops below.
                    List<CustomFieldTicket> CustomFieldOrganizations = await this.dealContext.CustomFieldTickets.Where(x => cfIds.Contains(x.Id)).ToListAsync();

                    foreach (var customFieldDto in dealDto.customFields)
                    {
                        // Each submitted entry is matched to its definition, which decides its
                        // required flag, type, subtype and encryption.
                        var ele = CustomFieldOrganizations.FirstOrDefault(cfo => cfo.Id == customFieldDto.key);

                        if (ele != null)
                        {
                            var fieldName = ele.FieldName;
                            // This general check adds "field is required!" for any required field
                            // whose value is null or empty, whatever its type.
                            if (ele.IsRequired)
                            {
                                if (customFieldDto.value == null || customFieldDto.value == "")
                                {
                                    if (kws.ContainsKey(fieldName))
                                    {
                                        kws[fieldName].Add(ele.FieldName + " field is required!");
                                    }
                                    else
                                    {
                                        kws[fieldName] = new() { ele.FieldName + " field is required!" };
                                    }
                                }
                            }
                            // Type-specific checks follow. URL values are accepted as given, and
                            // empty values skip most format checks.
                            switch (ele.CustomFieldType)
                            {
                                case CustomFieldType.Url:
                                    break;

                                case CustomFieldType.Checkbox:
                                    // A required checkbox passes only when its value is "true" in
                                    // any casing. "True" passes; "1", "yes" and null fail.
                                    if (ele.IsRequired && customFieldDto.value?.ToLower() != "true")
                                    {
                                        if (kws.ContainsKey(fieldName))
                                        {
                                            kws[fieldName].Add(ele.FieldName + " must be checked!");
                                        }
                                        else
                                        {
                                            kws[fieldName] = new() { ele.FieldName + " must be checked!" };
                                        }
                                    }

                                    break;
                                // Empty dates skip the format check. DatePicker values go through
                                // IsDateOnly and DateAndTime values through IsDateTime; any other
                                // subtype is not checked.
                                case CustomFieldType.Date:
                                    if (customFieldDto.value != null && customFieldDto.value != "")
                                    {
                                        switch (ele.SubType)
                                        {
                                            case SubType.DatePicker:
                                                if (!IsDateOnly(customFieldDto.value, out _))
                                                {
                                                    if (kws.ContainsKey(fieldName))
                                                    {
                                                        kws[fieldName].Add("Invalid date provided for " + ele.FieldName + "!");
                                                    }
                                                    else
                                                    {
                                                        kws[fieldName] = new() { "Invalid date provided for " + ele.FieldName + "!" };
                                                    }
                                                }
                                                break;

                                            case SubType.DateAndTime:
                                                if (!IsDateTime(customFieldDto.value, out _))
                                                {
                                                    if (kws.ContainsKey(fieldName))
                                                    {
                                                        kws[fieldName].Add("Invalid datetime provided for " + ele.FieldName + "!");
                                                    }
                                                    else
                                                    {
                                                        kws[fieldName] = new() { "Invalid datetime provided for " + ele.FieldName + "!" };
                                                    }

                                                    break;
                                                }
                                                break;
                                        }
                                    }
                                    break;
                                // An email is checked for format first. When the definition is
                                // encrypted, the request's value is replaced with its ciphertext,
                                // and the storing loop below saves that ciphertext.
                                case CustomFieldType.Email:
                                    if (customFieldDto.value != null && customFieldDto.value != "")
                                    {
                                        if (!IsValidEmail(customFieldDto.value))
                                        {
                                            if (kws.ContainsKey(fieldName))
                                            {
                                                kws[fieldName].Add("Invalid email provided for " + ele.FieldName + "!");
                                            }
                                            else
                                            {
                                                kws[fieldName] = new() { "Invalid email provided for " + ele.FieldName + "!" };
                                            }
                                        }

                                        if (ele.IsEncrypted == true)
                                        {
                                            customFieldDto.value = EncryptionHelper.Encrypt(customFieldDto.value);
                                        }
                                    }
                                    break;
                                // The subtype picks the parser. "3000000000" fails Number, because
                                // it is outside the int range, but passes LongNumber. The decimal
                                // and percent checks accept what decimal.TryParse and IsPercentage
                                // accept.
                                case CustomFieldType.Number:
                                    if (customFieldDto.value != null && customFieldDto.value != "")
                                    {
                                        switch (ele.SubType)
                                        {
                                            case SubType.Number:
                                                if (!int.TryParse(customFieldDto.value, out _))
                                                {
                                                    if (kws.ContainsKey(fieldName))
                                                    {
                                                        kws[fieldName].Add("Invalid number provided for " + ele.FieldName + "!");
                                                    }
                                                    else
                                                    {
                                                        kws[fieldName] = new() { "Invalid number provided for " + ele.FieldName + "!" };
                                                    }
                                                }
                                                break;
                                            case SubType.LongNumber:
                                                var isLong = long.TryParse(customFieldDto.value, out _);
                                                if (!isLong)
                                                {
                                                    if (kws.ContainsKey(fieldName))
                                                    {
                                                        kws[fieldName].Add("Invalid Long Number provided for " + ele.FieldName + "!");
                                                    }
                                                    else
                                                    {
                                                        kws[fieldName] = new() { "Invalid Long Number provided for " + ele.FieldName + "!" };
                                                    }
                                                }
                                                break;

                                            case SubType.Decimal:
                                                var isDecimal = decimal.TryParse(customFieldDto.value, out _);
                                                if (!isDecimal)
                                                {
                                                    if (kws.ContainsKey(fieldName))
                                                    {
                                                        kws[fieldName].Add("Invalid Decimal Number provided for " + ele.FieldName + "!");
                                                    }
                                                    else
                                                    {
                                                        kws[fieldName] = new() { "Invalid Decimal Number provided for " + ele.FieldName + "!" };
                                                    }
                                                }
                                                break;
                                            case SubType.Percent:
                                                if (!IsPercentage(customFieldDto.value))
                                                {
                                                    if (kws.ContainsKey(fieldName))
                                                    {
                                                        kws[fieldName].Add("Invalid Percentage provided for " + ele.FieldName + "!");
                                                    }
                                                    else
                                                    {
                                                        kws[fieldName] = new() { "Invalid Percentage provided for " + ele.FieldName + "!" };
                                                    }
                                                }
                                                break;
                                        }
                                    }
                                    break;

                                // A radio or dropdown counts as empty when its value is null or
                                // "". A required one then gets a "field is required!" message
                                // appended to its list.
                                case CustomFieldType.Radio:
                                    if (ele.IsRequired == true && (customFieldDto.value == null || customFieldDto.value == ""))
                                    {
                                        if (kws.ContainsKey(fieldName))
                                        {
                                            kws[fieldName].Add(ele.FieldName + " field is required!");
                                        }
                                        else
                                        {
                                            kws[fieldName] = new() { ele.FieldName + " field is required!" };
                                        }
                                    }
                                    break;
                                // A phone value must parse as a long. Leading zeros are dropped
                                // before its digits are counted: "0012345" parses to 12345, five
                                // characters. With PhoneCharacterLength 10, an eleven-digit value
                                // fails, and "555-1234" fails as not a number.
                                case CustomFieldType.Tel:
                                    if (customFieldDto.value != null && customFieldDto.value != "")
                                    {
                                        if (long.TryParse(customFieldDto.value.ToString(), out long parsedValue))
                                        {
                                            if (parsedValue.ToString().Length > ele.PhoneCharacterLength)
                                            {
                                                if (kws.ContainsKey(fieldName))
                                                {
                                                    kws[fieldName].Add(
                                                        $"Character length must be less than {ele.PhoneCharacterLength} for {ele.FieldName}!"
                                                    );
                                                }
                                                else
                                                {
                                                    kws[fieldName] = new()
                                                {
                                                    $"Character length must be less than {ele.PhoneCharacterLength} for {ele.FieldName}!"
                                                }
                                                    ;

                                                }
                                            }

                                        }
                                        else
                                        {
                                            if (kws.ContainsKey(fieldName))
                                            {
                                                kws[fieldName].Add("The value for " + ele.FieldName + " must be a number!");
                                            }
                                            else
                                            {
                                                kws[fieldName] = new() { "The value for " + ele.FieldName + " must be a number!" };
                                            }
                                        }
                                    }

                                    break;
                                case CustomFieldType.Dropdown:
                                    if (ele.IsRequired == true && (customFieldDto.value == null || customFieldDto.value == ""))
                                    {
                                        if (kws.ContainsKey(fieldName))
                                        {
                                            kws[fieldName].Add(ele.FieldName + " field is required!");
                                        }
                                        else
                                        {
                                            kws[fieldName] = new() { ele.FieldName + " field is required!" };
                                        }
                                    }
                                    break;
                                // Only a null time is skipped here; an empty string still reaches
                                // the subtype check. The Hour, HourMinute and HourMinuteSecond
                                // subtypes use IsHour, IsHourMinute and IsHourMinuteSecond.
                                case CustomFieldType.Time:
                                    if (customFieldDto.value != null)
                                    {
                                        switch (ele.SubType)
                                        {
                                            case SubType.Hour:
                                                if (!IsHour(customFieldDto.value))
                                                {
                                                    if (kws.ContainsKey(fieldName))
                                                    {
                                                        kws[fieldName].Add("Not an valid hour provided for " + ele.FieldName + "!");
                                                    }
                                                    else
                                                    {
                                                        kws[fieldName] = new() { "Not an valid hour provided for " + ele.FieldName + "!" };
                                                    }
                                                }
                                                break;
                                            case SubType.HourMinute:
                                                if (!IsHourMinute(customFieldDto.value))
                                                {
                                                    if (kws.ContainsKey(fieldName))
                                                    {
                                                        kws[fieldName].Add("Not an valid hour and minutes provided for " + ele.FieldName + "!");
                                                    }
                                                    else
                                                    {
                                                        kws[fieldName] = new() { "Not an valid hour and minutes provided for " + ele.FieldName + "!" };
                                                    }
                                                }
                                                break;
                                            case SubType.HourMinuteSecond:
                                                if (!IsHourMinuteSecond(customFieldDto.value))
                                                {
                                                    if (kws.ContainsKey(fieldName))
                                                    {
                                                        kws[fieldName].Add("Not an valid hour and minutes and seconds provided for " + ele.FieldName + "!");
                                                    }
                                                    else
                                                    {
                                                        kws[fieldName] = new() { "Not an valid hour and minutes and seconds provided for " + ele.FieldName + "!" };
                                                    }
                                                }
                                                break;
                                        }
                                    }
                                    break;
                            }
                        }
                    }

                    // Any collected error rolls back the whole transaction, including the deal
                    // fields saved earlier. The method then returns a 400 ValidationErrorResponse
                    // whose Errors map holds every message, keyed by field name.
                    if (kws.Any())
                    {
                        await transaction.RollbackAsync();
                        validationErrorResponse.Status = 400;
                        validationErrorResponse.customFieldErrors = true;
                        validationErrorResponse.title = "One or more validation errors occurred";
                        validationErrorResponse.Errors = kws;

                        return validationErrorResponse;
                        return responseType;
                    }

                    // The second pass runs only when validation found no errors. For each known
                    // definition it updates the ticket's existing value row, or adds a new one
                    // when the ticket has none for that field.
                    foreach (var customFieldDto in dealDto.customFields)
                    {
                        var existingDealCustomField = await this.dealContext.CustomFieldTickets
                            .FirstOrDefaultAsync(cfo => cfo.Id == customFieldDto.key);

                        if (existingDealCustomField != null)
                        {
                            // A stored value is identified by the pair of definition id and ticket
                            // id. Submitting the same key twice in one request updates the same
                            // row, and the last value wins.
                            var existingCustomFieldValue = await this.dealContext.DealCustomFields
                                .FirstOrDefaultAsync(x => x.CustomFieldDealId == customFieldDto.key
                                    && x.DealId == existingDeal.Id
                                );

                            if (existingCustomFieldValue != null)
                            {
                                existingCustomFieldValue.FieldValue = customFieldDto.value;
                                this.dealContext.DealCustomFields.Update(existingCustomFieldValue);
                            }
                            else
                            {
                                DealCustomField dealCustomField = new DealCustomField()
                                {
                                    CustomFieldDealId = existingDealCustomField.Id,
                                    DealId = existingDeal.Id,
                                    FieldValue = customFieldDto.value
                                };

                                this.dealContext.DealCustomFields.Add(dealCustomField);
                            }
                        }
                    }

                    // Writes all custom field updates and inserts together, still inside the
                    // transaction.
                    await this.dealContext.SaveChangesAsync();
                }

                // The ticket is marked modified and saved again after the custom fields.
                this.dealContext.Deals.Update(existingDeal);
                await this.dealContext.SaveChangesAsync();

                // Remove all owners and collaborators 

                foreach (var team in existingDeal.DealTeams.ToList())
                {
                    // Iterating over a ToList snapshot lets entries be removed from the tracked
                    // collection without changing the collection being enumerated.
                    existingDeal.DealTeams.Remove(team);
                }
                foreach (var user in existingDeal.DealUsers.ToList())
                {
                    existingDeal.DealUsers.Remove(user);
                }
                // Removals of the old teams and users are saved before the call below adds
                // assignments from the request. The reassignment starts from an empty set, and the
                // request's check rejects having both teams and users.
                await this.dealContext.SaveChangesAsync();
                // Add Owner and Collaborators 

                await UpdateDealTeamsAndUsers(dealId, dealDto.teamIds, dealDto.userIds);
                // Contacts and tags are updated next. Tags are attributed to the parent account id
                // rather than the caller's own id.
                await UpdateDealContacts(dealId, dealDto.contactIds);
                await UpdateTagsToDeal(dealDto.tags, dealId, userId);

                // Deal Log 

                string log = string.Empty;
                // Set only by the Escalated, On Hold and Closed branches. It is read only when the
                // target board is Closed, to note in the log whether the reply went out.
                bool IsAutoReplySent = false;
                // The activity entry is HTML showing the caller's name and the move from the old
                // board name to the current one. When the board did not change, both names are the
                // same.
                log = $"<div style='font-family: Arial; font-size: 14px;'>\r\n" +
                       $"                                        <div style='font-weight: 500; font-size: 16px;'>{userName?.Name} updated the ticket</div>\r\n" +
                       $"                                        <div>\r\n" +
                       $"                                            <span style='color:#666;'>Status changed from</span> \r\n" +
                       $"                                            <span style='font-weight:500;'> {Oldname} </span> \r\n" +
                       $"                                            <span style='color:#666;'>to</span> \r\n" +
                       $"                                            <span style='font-weight:500;'> {existingDeal.Board.Name}</span>\r\n" +
                       $"                                        </div>\r\n" +
                       $"                                    </div>";
                // Remarks are user-entered text, so they are HTML-encoded before being placed into
                // the log markup.
                if (IsEditable) log += $"<div><b>Remarks:</b> {System.Net.WebUtility.HtmlEncode(dealDto.Remarks)}</div>";

                // ----------Registered Codes for ARTemplate Formation---------

                if (!string.IsNullOrWhiteSpace(existingDeal.LinkedMessageId) && (existingDeal.Board.Name != "Closed" || dealDto.SendAutoReply))
                {
                    // An auto-reply needs a linked mail message. When the ticket's current board
                    // is Closed, the request's SendAutoReply flag must also be set. The first
                    // template found must belong to the target board's pipeline, fire on
                    // TicketMoving, and have a condition naming this board.
                    var args = await this.dealContext.ArTemplates.Include(query => query.ArTemplateConditions)
                        .Where(query => query.PipelineId == boardName.PipelineId && query.TriggerPoint == TriggerPointEnum.TicketMoving && query.ArTemplateConditions.Any(query => query.StatusValue == boardName.Id))
                        .FirstOrDefaultAsync();
                    // A missing or inactive template means no mail is sent. The log and commit
                    // still follow.
                    if (args != null && args.IsActive)
                    {
                        var mailContent = "";
                        // TimeSpan.Parse reads ActionDelay as a time span; "00:05:00" gives 300000
                        // ms. A malformed value throws, which leads to the outer catch, a rollback
                        // and a 500.
                        TimeSpan timeSpan = TimeSpan.Parse(args.ActionDelay);
                        int delayTime = (int)timeSpan.TotalMilliseconds;
                        string currentDealId = existingDeal.Id.ToString();
                        string? pipelineId = boardName?.PipelineId.ToString();

                        // Branches are chosen by exact, case-sensitive board names, unlike the
                        // case-insensitive check near the top. Each branch fills the same
                        // placeholders from args.Body; a board name not listed sends nothing.
                        if (existingDeal.Board.Name == "In Progress")
                        {
                            mailContent = args.Body;
                            mailContent = mailContent.Replace("{{ticket_id}}", existingDeal.TicketId);
                            mailContent = mailContent.Replace("{{ticket_name}}", existingDeal.Name);
                            mailContent = mailContent.Replace("{{ticket_status}}", boardName.Name);
                            // {{created_at}} is filled with the current time converted to the
                            // caller's timezone.
                            mailContent = mailContent.Replace("{{created_at}}", this._timezoneHelper.ConvertToLocalTime(DateTime.UtcNow, TimeZone).ToString());
                            mailContent = mailContent.Replace("{{organization_name}}", existingDeal?.Organization?.Name ?? "");
                            // The mail account configured for the target pipeline supplies the
                            // access token used to call Graph on its behalf.
                            var email = await this.dealContext.Emails.FirstOrDefaultAsync(qurey => qurey.PipelineId == Guid.Parse(pipelineId));

                            string[] userScopes = { "Mail.Read" };
                            var credential = new SimpleTokenCredential(email.AccessToken);
                            // A Graph client is built from that token and the configured
                            // authentication provider and base URL. Each branch builds its own
                            // client for a single reply.
                            var graphClient = new GraphServiceClient(obnora.Utils.Config.Settings.GraphAuthentication(credential, userScopes), obnora.Utils.Config.Settings.GraphBaseUrl);

                            // The ticket is read again by id to take the id of the linked message
                            // being replied to.
                            var deal = await this.dealContext.Deals.FirstOrDefaultAsync(query => query.Id == Guid.Parse(currentDealId));
                            var messageBodyConetent = new Message
                            {
                                Body = new ItemBody
                                {
                                    ContentType = BodyType.Html,
                                    Content = mailContent
                                }
                            };
                            var requestBody = new CreateReplyAllPostRequestBody
                            {
                                Message = messageBodyConetent
                            };

                            // Replying takes two Graph calls. CreateReplyAll first creates a draft
                            // reply-all to the linked message carrying the filled HTML body. Send
                            // then sends that draft by the id returned here.
                            var result = await graphClient.Me.Messages[deal.LinkedMessageId].CreateReplyAll.PostAsync(requestBody);
                            var ReplayAll = result;

                            await graphClient.Me.Messages[ReplayAll?.Id].Send.PostAsync();
                        }
                        else if (existingDeal.Board.Name == "Open")
                        {
                            // Same reply flow for the Open board. This branch does not set
                            // IsAutoReplySent.
                            mailContent = args.Body;
                            mailContent = mailContent.Replace("{{ticket_id}}", existingDeal.TicketId);
                            mailContent = mailContent.Replace("{{ticket_name}}", existingDeal.Name);
                            mailContent = mailContent.Replace("{{ticket_status}}", boardName.Name);
                            mailContent = mailContent.Replace("{{created_at}}", this._timezoneHelper.ConvertToLocalTime(DateTime.UtcNow, TimeZone).ToString());
                            mailContent = mailContent.Replace("{{organization_name}}", existingDeal?.Organization?.Name ?? "");
                            var email = await this.dealContext.Emails.FirstOrDefaultAsync(qurey => qurey.PipelineId == Guid.Parse(pipelineId));
                            string[] userScopes = { "Mail.Read" };
                            var credential = new SimpleTokenCredential(email.AccessToken);
                            var graphClient = new GraphServiceClient(obnora.Utils.Config.Settings.GraphAuthentication(credential, userScopes), obnora.Utils.Config.Settings.GraphBaseUrl);

                            var deal = await this.dealContext.Deals.FirstOrDefaultAsync(query => query.Id == Guid.Parse(currentDealId));
                            var messageBodyConetent = new Message
                            {
                                Body = new ItemBody
                                {
                                    ContentType = BodyType.Html,
                                    Content = mailContent
                                }
                            };
                            var requestBody = new CreateReplyAllPostRequestBody
                            {
                                Message = messageBodyConetent
                            };

                            var result = await graphClient.Me.Messages[deal.LinkedMessageId].CreateReplyAll.PostAsync(requestBody);
                            var ReplayAll = result;

                            await graphClient.Me.Messages[ReplayAll?.Id].Send.PostAsync();
                        }
                        else if (existingDeal.Board.Name == "Escalated")
                        {
                            // Same reply flow for the Escalated board, which records that the
                            // reply was sent.
                            mailContent = args.Body;
                            mailContent = mailContent.Replace("{{ticket_id}}", existingDeal.TicketId);
                            mailContent = mailContent.Replace("{{ticket_name}}", existingDeal.Name);
                            mailContent = mailContent.Replace("{{ticket_status}}", boardName.Name);
                            mailContent = mailContent.Replace("{{created_at}}", this._timezoneHelper.ConvertToLocalTime(DateTime.UtcNow, TimeZone).ToString());
                            mailContent = mailContent.Replace("{{organization_name}}", existingDeal?.Organization?.Name ?? "");
                            var email = await this.dealContext.Emails.FirstOrDefaultAsync(qurey => qurey.PipelineId == Guid.Parse(pipelineId));
                            string[] userScopes = { "Mail.Read" };
                            var credential = new SimpleTokenCredential(email.AccessToken);
                            var graphClient = new GraphServiceClient(obnora.Utils.Config.Settings.GraphAuthentication(credential, userScopes), obnora.Utils.Config.Settings.GraphBaseUrl);

                            var deal = await this.dealContext.Deals.FirstOrDefaultAsync(query => query.Id == Guid.Parse(currentDealId));
                            var messageBodyConetent = new Message
                            {
                                Body = new ItemBody
                                {
                                    ContentType = BodyType.Html,
                                    Content = mailContent
                                }
                            };
                            var requestBody = new CreateReplyAllPostRequestBody
                            {
                                Message = messageBodyConetent
                            };

                            var result = await graphClient.Me.Messages[deal.LinkedMessageId].CreateReplyAll.PostAsync(requestBody);
                            var ReplayAll = result;


                            await graphClient.Me.Messages[ReplayAll?.Id].Send.PostAsync();
                            // Marks the auto-reply as sent once Send returns without an exception.
                            IsAutoReplySent = true;
                        }
                        else if (existingDeal.Board.Name == "On Hold")
                        {
                            // Same reply flow for the On Hold board, which also records that the
                            // reply was sent.
                            mailContent = args.Body;
                            mailContent = mailContent.Replace("{{ticket_id}}", existingDeal.TicketId);
                            mailContent = mailContent.Replace("{{ticket_name}}", existingDeal.Name);
                            mailContent = mailContent.Replace("{{ticket_status}}", boardName.Name);
                            mailContent = mailContent.Replace("{{created_at}}", this._timezoneHelper.ConvertToLocalTime(DateTime.UtcNow, TimeZone).ToString());
                            mailContent = mailContent.Replace("{{organization_name}}", existingDeal?.Organization?.Name ?? "");
                            var email = await this.dealContext.Emails.FirstOrDefaultAsync(qurey => qurey.PipelineId == Guid.Parse(pipelineId));
                            string[] userScopes = { "Mail.Read" };
                            var credential = new SimpleTokenCredential(email.AccessToken);
                            var graphClient = new GraphServiceClient(obnora.Utils.Config.Settings.GraphAuthentication(credential, userScopes), obnora.Utils.Config.Settings.GraphBaseUrl);

                            var deal = await this.dealContext.Deals.FirstOrDefaultAsync(query => query.Id == Guid.Parse(currentDealId));
                            var messageBodyConetent = new Message
                            {
                                Body = new ItemBody
                                {
                                    ContentType = BodyType.Html,
                                    Content = mailContent
                                }
                            };
                            var requestBody = new CreateReplyAllPostRequestBody
                            {
                                Message = messageBodyConetent
                            };

                            var result = await graphClient.Me.Messages[deal.LinkedMessageId].CreateReplyAll.PostAsync(requestBody);
                            var ReplayAll = result;

                            await graphClient.Me.Messages[ReplayAll?.Id].Send.PostAsync();
                            IsAutoReplySent = true;
                        }
                        else if (existingDeal.Board.Name == "Closed")
                        {
                            {
                                // Closed tickets also get a survey link, built from the configured
                                // frontend base URL.
                                var baseUrl = this._configuration["Frontend:URL"];
                                // The survey is chosen by the ticket's current pipeline. When the
                                // pipeline or survey is missing, Guid.Empty stands in for its id.
                                Guid pipelineIdGuid = existingDeal?.Board?.Pipeline?.Id ?? Guid.Empty;
                                Survey survey = this.dealContext.Surveys.Where(x => x.PipelineId == pipelineIdGuid).FirstOrDefault();
                                Guid surveyId = survey?.Id ?? Guid.Empty;

                                string encodedSurveyId = Uri.EscapeDataString(surveyId.ToString());

                                var tokenPayload = new CustomerSurveyTokenVM
                                {
                                    TicketId = existingDeal?.Id.ToString() ?? "",
                                };

                                // The token carries the ticket id as JSON. It is encrypted, then
                                // URL-escaped so characters in the ciphertext that are special in
                                // a query string survive in the link.
                                string json = System.Text.Json.JsonSerializer.Serialize(tokenPayload);
                                string encryptedJson = EncryptionHelper.Encrypt(json);

                                string encodedToken = Uri.EscapeDataString(encryptedJson);

                                string surveyLink = $"{baseUrl}/sales/surveys/user-survey?surveyId={encodedSurveyId}&token={encodedToken}";

                                mailContent = args.Body;
                                mailContent = mailContent.Replace("{{ticket_id}}", existingDeal.TicketId);
                                mailContent = mailContent.Replace("{{ticket_name}}", existingDeal.Name);
                                mailContent = mailContent.Replace("{{ticket_status}}", boardName.Name);
                                mailContent = mailContent.Replace("{{created_at}}", this._timezoneHelper.ConvertToLocalTime(DateTime.UtcNow, TimeZone).ToString());
                                mailContent = mailContent.Replace("{{organization_name}}", existingDeal?.Organization?.Name ?? "");
                                // Only the Closed branch fills {{survey_link}}. Templates for
                                // other boards keep any such placeholder as literal text.
                                mailContent = mailContent.Replace("{{survey_link}}", surveyLink);
                            }
                            // From here the Closed branch sends its reply the same way as the
                            // other boards, with the survey-filled body.
                            var email = await this.dealContext.Emails.FirstOrDefaultAsync(qurey => qurey.PipelineId == Guid.Parse(pipelineId));
                            string[] userScopes = { "Mail.Read" };

                            var credential = new SimpleTokenCredential(email.AccessToken);
                            var graphClient = new GraphServiceClient(obnora.Utils.Config.Settings.GraphAuthentication(credential, userScopes), obnora.Utils.Config.Settings.GraphBaseUrl);

                            var deal = await this.dealContext.Deals.FirstOrDefaultAsync(query => query.Id == Guid.Parse(currentDealId));
                            var messageBodyConetent = new Message
                            {
                                Body = new ItemBody
                                {
                                    ContentType = BodyType.Html,
                                    Content = mailContent
                                }
                            };
                            var requestBody = new CreateReplyAllPostRequestBody
                            {
                                Message = messageBodyConetent
                            };

                            var result = await graphClient.Me.Messages[deal.LinkedMessageId].CreateReplyAll.PostAsync(requestBody);
                            var ReplayAll = result;

                            await graphClient.Me.Messages[ReplayAll?.Id].Send.PostAsync();
                            IsAutoReplySent = true;
                        }
                    }
                }
                // ---------end of ARTemplate Formation------------


                await transaction.CommitAsync();
                // The commit happens only after any mail is sent. A failing Graph call therefore
                // rolls back every database change through the outer catch. The log then gets a
                // line saying whether the Closed auto-reply was sent.
                if (boardName.Name == "Closed")
                {
                    log += $"<div> " +
                       $"{(IsAutoReplySent ? "<b>Closed Auto Reply Sent</b>" : "<b>Closed Auto Reply not Sent</b>")}" +
                       $"</div>";
                }
                // The activity log is written after the commit, attributed to the caller's own id
                // rather than the parent account.
                await this._dealLogRepo.CreatDealLog(userClaimsId, dealId, log);

                // Records an "Update" audit entry for the ticket, naming the ticket in its
                // description.
                await AuditLogger.CreateAuditLog(
                    userClaimsId,
                    "Update",
                    $"Ticket",
                    $"Updated ticket: {existingDeal.Name}",
                    entityType: "Deal",
                    entityId: dealId
                );
                // Success is reported only after the commit and both logs have completed.
                responseType.StatusCode = 200;
                responseType.Message = "Ticket updated successfully!";

                return responseType;
            }
            catch (Exception ex)
            {

                // Any exception in the try block rolls back the transaction. The response carries
                // the inner exception's message when there is one, otherwise the exception's own
                // message, with status 500.
                await transaction.RollbackAsync();
                responseType.StatusCode = 500;
                responseType.Message = ex.InnerException?.Message ?? ex.Message;
                return responseType;
            }
        }
    }
}
