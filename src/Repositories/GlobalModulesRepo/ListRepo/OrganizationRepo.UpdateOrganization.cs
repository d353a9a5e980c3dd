/*
 * Updates one existing organization in place. The request is rejected if it names both teams and
 * users, or if the new name or email matches, ignoring case, another organization owned by the
 * caller's parent user. Otherwise every scalar field is copied from the DTO, a new logo is
 * optionally uploaded, custom field values are validated and then inserted or updated, and all
 * team and user links are replaced with the ones in the request. Database work runs inside one
 * transaction on _context, with several SaveChangesAsync calls before the commit. Rejections
 * return a ResponseType or a ValidationErrorResponse with a status code, and any exception rolls
 * the transaction back and returns 500.
 */
using System.Dynamic;
using System.Net.Mail;
using obnora.Configurations;
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.Models;
using obnora.Services;
using obnora.Services.Global;
using obnora.Utils.Enums.CustomFields;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Google.Api.Gax;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{
    public partial class OrganizationRepo : IOrganizationRepo
    {
        /// <summary>
        /// Returns object because the result is either a ResponseType (200, 404, 409 or 500) or a
        /// ValidationErrorResponse (400 with per-field errors), so callers must not assume one
        /// type. Id selects the organization to change, and the DTO supplies the full new state,
        /// including which teams or users it is linked to afterwards.
        /// </summary>
        public async Task<object> UpdateOrganization(UpdateOrganizationDto organizationDto, Guid Id)
        {
            var response = new ResponseType();

            // This runs before any database work or transaction. An empty list counts as not
            // specified, so teamIds = [] with userIds = [u1] passes. Only a request where both
            // lists have at least one entry gets the 409.
            if (organizationDto.teamIds != null && organizationDto.teamIds.Any() && organizationDto.userIds != null && organizationDto.userIds.Any())
            {
                response.StatusCode = 409;
                response.Message = "You cannot specify both users and teams at the same time. Please select either users or teams, but not both.";
                return response;
            }

            // errorList is keyed by each custom field's FieldName, and each key collects every
            // message for that field. It is filled only while custom fields are validated, and it
            // is the only thing that can produce the 400 response.
            var errorResponse = new ValidationErrorResponse();
            var errorList = new Dictionary<string, List<string>>();

            // The transaction is declared with using, so early returns such as the 404 and 409
            // below leave without a commit. Disposing an uncommitted EF Core transaction rolls it
            // back, so nothing written in this method persists on those paths.
            using var transaction = await _context.Database.BeginTransactionAsync();

            try
            {
                // getParent id 
                var authUserId = _jwt.ExtractUserId();
                var authUser = await _context.Users.FindAsync(authUserId);
                var authEmployee = authUser;
                var _extractEmployeeId = new ExtractParentId(_context);
                // parentId is the owner scope for the duplicate checks below: only organizations
                // whose UserId equals it are compared against the new name and email.
                var parentId = await _extractEmployeeId.GetParentIdAsync(authUserId);

                // The two Include calls load the current team and user links so the removal loops
                // further down can see and remove them. Without them, those collections would not
                // be populated from the database and the old links would stay alongside the new
                // ones.
                var organization = await _context.Organizations
                 .Include(o => o.OrganizationTeams)  // Load OrganizationTeams
                 .Include(o => o.OrganizationUsers)  // Load OrganizationUsers
                 .FirstOrDefaultAsync(o => o.Id == Id);

                if (organization == null)
                {
                    response.StatusCode = StatusCodes.Status404NotFound;
                    response.Message = "Organization not found";
                    return response;
                }

                // The name check ignores case and excludes this organization through o.Id != Id.
                // For example, another organization "Acme" under the same parent blocks a rename
                // to "ACME" with 409, while renaming this organization from "Acme" to "ACME"
                // passes because its own row is skipped.
                var organizationExists = await _context.Organizations.Where(o => o.UserId == parentId && o.Id != Id && o.Name.ToLower() == organizationDto.organizationName.ToLower()).AnyAsync();

                if (organizationExists)
                {
                    return new ResponseType()
                    {
                        StatusCode = 409,
                        Message = "This Organization name is already registered."
                    };
                }

                // A null email skips the duplicate check. The assignment below then stores null,
                // clearing any email the organization had.
                if (organizationDto.email != null)
                {
                    var organizaEmailExist = await _context.Organizations.Where(o => o.UserId == parentId && o.Id != Id && o.Email.ToLower() == organizationDto.email.ToLower()).AnyAsync();

                    if (organizaEmailExist)
                    {
                        return new ResponseType()
                        {
                            StatusCode = 409,
                            Message = "This email is already registered."
                        };
                    }
                }

                // Every property is overwritten from the DTO without null checks, so a field left
                // out of the request is cleared rather than kept. UpdatedAt is stamped in UTC.
                // Nothing here is persisted until the first SaveChangesAsync.
                organization.Name = organizationDto.organizationName;
                organization.Email = organizationDto.email;
                organization.PhoneNumber = organizationDto.phoneNumber;
                organization.CountryCode = organizationDto.CountryCode;
                organization.Website = organizationDto.website;
                organization.Description = organizationDto.description;
                organization.Industry = organizationDto.industry;
                organization.NumberOfEmployees = organizationDto.numberOfEmployees;
                organization.Address = organizationDto.address;
                organization.City = organizationDto.city;
                organization.State = organizationDto.state;
                organization.Country = organizationDto.country;
                organization.ZipCode = organizationDto.zipCode;
                organization.ExpectedUsers = organizationDto.expectedUsers;
                organization.UpdatedAt = DateTime.UtcNow;

                if (organizationDto.logo != null)
                {
                    // The path is a fixed folder plus the local clock's tick count plus the
                    // uploaded file name. For example, ticks 638400000000000000 and "logo.png"
                    // give "/organizationLogo/638400000000000000logo.png", so repeated uploads of
                    // the same file name get distinct paths.
                    var logoPath = "/organizationLogo/" + DateTime.Now.Ticks.ToString() + organizationDto.logo.FileName;

                    // The upload result is dynamic, so StatusCode is resolved at runtime. For any
                    // status other than 200, Logo keeps its previous value and the update
                    // continues without reporting the failed upload to the caller.
                    dynamic response1 = await _storageService.UploadAsync(organizationDto.logo, logoPath);

                    if (response1.StatusCode == 200)
                    {
                        organization.Logo = logoPath;
                    }
                }

                // Update marks the tracked organization and all of its properties as modified. The
                // changes are written by the SaveChangesAsync inside the custom-field block, or by
                // the one after the link removal when no custom fields are sent.
                _context.Organizations.Update(organization);

                // Handle Custom Fields
                if (organizationDto.customFields != null)
                {
                    // All custom field definitions referenced by the request are loaded in one
                    // query. A key with no matching definition is skipped without error, both here
                    // and in the save loop below, so unknown keys are neither validated nor
                    // stored.
                    var cfIds = organizationDto.customFields.Select(x => x.key).ToList();

                    var customFields = await _context.CustomFieldOrganizations.Where(x => cfIds.Contains(x.Id)).ToListAsync();

                    foreach (var customFieldDto in organizationDto.customFields)
                    {
                        var customField = customFields.FirstOrDefault(cfo => cfo.Id == customFieldDto.key);
                        if (customField != null)
                        {

                            OrganizationCustomField organizationCustomField = new OrganizationCustomField();
                            // Errors are grouped by FieldName rather than by definition Id, so two
                            // definitions with the same name share one error list in the response.
                            var key = customField.FieldName;


                            #region ***************Custom-Fields-validation*************************

                            #region ***************Required*************************

                            // The required check applies to every field type. Because the Radio
                            // and Dropdown branches repeat it, a required empty radio or dropdown
                            // gets "field is required!" twice under its key. A required checkbox
                            // with an empty value gets both the required and the must-be-checked
                            // messages.
                            if (customField.IsRequired)
                            {
                                if (customFieldDto.value == null || customFieldDto.value == "")
                                {
                                    if (errorList.ContainsKey(key))
                                    {
                                        errorList[key].Add($"{customField.FieldName} field is required!");
                                    }
                                    else
                                    {
                                        errorList[key] = new List<string> { $"{customField.FieldName} field is required!" };
                                    }
                                }
                            }

                            #endregion ***************Required*************************

                            #region ***************Url*************************

                            if (customField.CustomFieldType == CustomFieldType.Url)
                            {

                            }

                            #endregion ***************Url****************************** 

                            #region ***************Checkbox*************************

                            // A required checkbox passes only when the value equals "true"
                            // ignoring case, so "True" passes while "yes", "1" or null fail. A
                            // checkbox that is not required is not checked at all.
                            if (customField.CustomFieldType == CustomFieldType.Checkbox)
                            {
                                if (customField.IsRequired && customFieldDto.value?.ToLower() != "true")
                                {
                                    if (errorList.ContainsKey(key))
                                    {
                                        errorList[key].Add($"{customField.FieldName} must be checked!");
                                    }
                                    else
                                    {
                                        errorList[key] = new List<string> { $"{customField.FieldName} must be checked!" };
                                    }
                                }
                            }

                            #endregion ***************Checkbox*************************

                            #region ***************Date*************************

                            // Dates are checked only when a value is present and SubType is set.
                            // Any SubType other than DatePicker or DateAndTime, or a null SubType,
                            // lets the value through unchecked.
                            if (customField.CustomFieldType == CustomFieldType.Date)
                            {
                                if (customFieldDto.value != null && customFieldDto.value != "")
                                {
                                    if (customField.SubType != null)
                                    {
                                        switch (customField.SubType)
                                        {
                                            case SubType.DatePicker:
                                                if (!IsDateOnly(customFieldDto.value, out _))
                                                {
                                                    if (errorList.ContainsKey(key))
                                                    {
                                                        errorList[key].Add($"Invalid date provided for {customField.FieldName}!");
                                                    }
                                                    else
                                                    {
                                                        errorList[key] = new List<string> { $"Invalid date provided for {customField.FieldName}!" };
                                                    }
                                                }

                                                break;

                                            case SubType.DateAndTime:
                                                if (!IsDateTime(customFieldDto.value, out _))
                                                {
                                                    if (errorList.ContainsKey(key))
                                                    {
                                                        errorList[key].Add($"Invalid datetime provided for {customField.FieldName}!");
                                                    }
                                                    else
                                                    {
                                                        errorList[key] = new List<string> { $"Invalid datetime provided for {customField.FieldName}!" };
                                                    }
                                                }
                                                break;
                                            default:
                                                break;
                                        }
                                    }

                                }
                            }

                            #endregion ***************Date*************************

                            #region ***************Email*************************

                            // Email format is checked only for non-empty values, so an empty
                            // optional email passes. A required one is already caught by the
                            // required check above.
                            if (customField.CustomFieldType == CustomFieldType.Email)
                            {
                                if (customFieldDto.value != null && customFieldDto.value != "")
                                {
                                    if (!IsValidEmail(customFieldDto.value))
                                    {
                                        if (errorList.ContainsKey(key))
                                        {
                                            errorList[key].Add($"Invalid email provided for {customField.FieldName}!");
                                        }
                                        else
                                        {
                                            errorList[key] = new List<string> { $"Invalid email provided for {customField.FieldName}!" };
                                        }
                                    }
                                    // Encryption overwrites customFieldDto.value in place, so the
                                    // save loop below stores the encrypted text instead of the
                                    // plain address. Only the Email branch calls Encrypt in this
                                    // method; IsEncrypted has no effect on any other field type
                                    // here.
                                    if (customField.IsEncrypted)
                                    {
                                        customFieldDto.value = EncryptionHelper.Encrypt(customFieldDto.value);
                                    }
                                }

                            }

                            #endregion *****************Email************************

                            #region ***************Number*************************

                            // Number values are checked only when present and when SubType is set.
                            // The parse checks use .NET TryParse with its default styles and the
                            // current culture, and the parsed result is discarded because only
                            // validity matters.
                            if (customField.CustomFieldType == CustomFieldType.Number)
                            {
                                if (customFieldDto.value != null && customFieldDto.value != "")
                                {
                                    if (customField.SubType != null)
                                    {
                                        switch (customField.SubType)
                                        {
                                            case SubType.Number:
                                                // Values are limited to the int range here. For
                                                // example, "2147483648" fails for SubType.Number but
                                                // would pass as LongNumber.
                                                if (!int.TryParse(customFieldDto.value, out _))
                                                {
                                                    if (errorList.ContainsKey(key))
                                                    {
                                                        errorList[key].Add($"Invalid number provided for {customField.FieldName}!");
                                                    }
                                                    else
                                                    {
                                                        errorList[key] = new List<string> { $"Invalid number provided for {customField.FieldName}!" };
                                                    }
                                                }

                                                break;
                                            case SubType.LongNumber:
                                                if (!long.TryParse(customFieldDto.value, out _))
                                                {
                                                    if (errorList.ContainsKey(key))
                                                    {
                                                        errorList[key].Add($"Invalid Long Number provided for {customField.FieldName}!");
                                                    }
                                                    else
                                                    {
                                                        errorList[key] = new List<string> { $"Invalid Long Number provided for {customField.FieldName}!" };
                                                    }
                                                }

                                                break;
                                            case SubType.Decimal:
                                                // decimal.TryParse accepts fractional input such as
                                                // "12.5" or "-0.75", which the Number and LongNumber
                                                // subtypes would reject.
                                                if (!decimal.TryParse(customFieldDto.value, out _))
                                                {
                                                    if (errorList.ContainsKey(key))
                                                    {
                                                        errorList[key].Add($"Invalid Decimal Number provided for {customField.FieldName}!");
                                                    }
                                                    else
                                                    {
                                                        errorList[key] = new List<string> { $"Invalid Decimal Number provided for {customField.FieldName}!" };
                                                    }
                                                }

                                                break;
                                            case SubType.Percent:
                                                if (!IsPercentage(customFieldDto.value))
                                                {
                                                    if (errorList.ContainsKey(key))
                                                    {
                                                        errorList[key].Add($"Invalid Percentage provided for {customField.FieldName}!");
                                                    }
                                                    else
                                                    {
                                                        errorList[key] = new List<string> { $"Invalid Percentage provided for {customField.FieldName}!" };
                                                    }
                                                }

                                                break;
                                            default:
                                                break;
                                        }
                                    }

                                }
                            }

                            #endregion ***************Number*************************

                            #region ***************Radio*************************

                            // A radio value that is present is not compared against any list of
                            // options here. Only an empty value on a required field is reported.
                            if (customField.CustomFieldType == CustomFieldType.Radio)
                            {
                                if (customField.IsRequired && (customFieldDto.value == null || customFieldDto.value == ""))
                                {
                                    if (errorList.ContainsKey(key))
                                    {
                                        errorList[key].Add($"{customField.FieldName} field is required!");
                                    }
                                    else
                                    {
                                        errorList[key] = new List<string> { $"{customField.FieldName} field is required!" };
                                    }
                                }
                            }

                            #endregion *************Radio*************************       

                            #region ***************Telephone*************************

                            if (customField.CustomFieldType == CustomFieldType.Tel)
                            {
                                // The phone value must parse as a long using the default integer
                                // style, which allows surrounding whitespace and a leading sign.
                                // "+15551234" parses to 15551234, with a length of 8. "0012345"
                                // parses to 12345, with a length of 5, so leading zeros do not
                                // count toward the length limit.
                                if (customFieldDto.value != null && customFieldDto.value != "")
                                {
                                    // Check if the value is a number
                                    if (long.TryParse(customFieldDto.value.ToString(), out long numberValue))
                                    {
                                        // Now, check the value's character length
                                        if (numberValue.ToString().Length > customField.PhoneCharacterLength)
                                        {
                                            // The limit is inclusive. With PhoneCharacterLength
                                            // 10, a ten-digit number such as 5551234567 passes and
                                            // an eleven-digit number fails.
                                            if (errorList.ContainsKey(key))
                                            {
                                                errorList[key].Add($"Character length must be less than {customField.PhoneCharacterLength} for {customField.FieldName}!");
                                            }
                                            else
                                            {
                                                errorList[key] = new List<string> { $"Character length must be less than {customField.PhoneCharacterLength} for {customField.FieldName}!" };
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Any value with separators or letters, such as "555-1234"
                                        // or "(555)1234", fails to parse and lands here instead of
                                        // the length check.
                                        if (errorList.ContainsKey(key))
                                        {
                                            errorList[key].Add($"The value for {customField.FieldName} must be a number!");
                                        }
                                        else
                                        {
                                            errorList[key] = new List<string> { $"The value for {customField.FieldName} must be a number!" };
                                        }
                                    }
                                }
                            }

                            #endregion ***************Telephone*************************   

                            #region ***************Dropdown*************************

                            // As with Radio, a dropdown value that is present is not checked
                            // against its options. Only emptiness on a required field is reported.
                            if (customField.CustomFieldType == CustomFieldType.Dropdown)
                            {
                                if (customField.IsRequired && (customFieldDto.value == null || customFieldDto.value == ""))
                                {
                                    if (errorList.ContainsKey(key))
                                    {
                                        errorList[key].Add($"{customField.FieldName} field is required!");
                                    }
                                    else
                                    {
                                        errorList[key] = new List<string> { $"{customField.FieldName} field is required!" };
                                    }
                                }
                            }

                            #endregion *************Dropdown*************************

                            #region ***************Time*************************

                            // Time values are checked only when present and SubType is set.
                            // Subtypes other than Hour, HourMinute and HourMinuteSecond pass
                            // unchecked.
                            if (customField.CustomFieldType == CustomFieldType.Time)
                            {
                                if (customFieldDto.value != null && customFieldDto.value != "")
                                {
                                    if (customField.SubType != null)
                                    {
                                        switch (customField.SubType)
                                        {
                                            case SubType.Hour:
                                                if (!IsHour(customFieldDto.value))
                                                {
                                                    if (errorList.ContainsKey(key))
                                                    {
                                                        errorList[key].Add($"Not an valid hour provided for {customField.FieldName}!");
                                                    }
                                                    else
                                                    {
                                                        errorList[key] = new List<string> { $"Not an valid hour provided for {customField.FieldName}!" };
                                                    }
                                                }

                                                break;

                                            case SubType.HourMinute:
                                                if (!IsHourMinute(customFieldDto.value))
                                                {
                                                    if (errorList.ContainsKey(key))
                                                    {
                                                        errorList[key].Add($"Not an valid hour and minutes provided for {customField.FieldName}!");
                                                    }
                                                    else
                                                    {
                                                        errorList[key] = new List<string> { $"Not an valid hour and minutes provided for {customField.FieldName}!" };
                                                    }
                                                }

                                                break;

                                            case SubType.HourMinuteSecond:
                                                if (!IsHourMinuteSecond(customFieldDto.value))
                                                {
                                                    if (errorList.ContainsKey(key))
                                                    {
                                                        errorList[key].Add($"Not an valid hour and minutes and seconds provided for {customField.FieldName}!");
                                                    }
                                                    else
                                                    {
                                                        errorList[key] = new List<string> { $"Not an valid hour and minutes and seconds provided for {customField.FieldName}!" };
                                                    }
                                                }

                                                break;
                                            default:
                                                break;
                                        }
                                    }

                                }
                            }

                            #endregion ***************Time***************************    

                            #endregion ***************Custom-Fields-validation*************************
                        }
                    }

                    // The check runs only after every field has been validated, so the caller
                    // receives all errors in one response. No SaveChangesAsync has run yet, so the
                    // rollback discards nothing written. The scalar edits and any encrypted values
                    // exist only in memory and are thrown away with the request.
                    if(errorList.Any())
                    {
                        await transaction.RollbackAsync();

                        errorResponse.Status = StatusCodes.Status400BadRequest;
                        errorResponse.customFieldErrors = true;
                        errorResponse.title = "One or more validation errors occurred";
                        errorResponse.Errors = errorList;
                        return errorResponse;
                    }


                    // The second loop runs only when validation passed. For each field it queries
                    // the definition again and then the existing value row, so it makes two
                    // queries per field. It updates the row matching this organization and
                    // definition if there is one, and otherwise inserts a new row.
                    foreach (var customFieldDto in organizationDto.customFields)
                    {
                        var customFieldExists = await _context.CustomFieldOrganizations
                           .FirstOrDefaultAsync(cfo => cfo.Id == customFieldDto.key);
                        if (customFieldExists != null)
                        {
                            var newOrganizationCustomField = await _context.OrganizationCustomFields.FirstOrDefaultAsync(x => x.CustomFieldOrganizationId == customFieldDto.key && x.OrganizationId == organization.Id);
                            if (newOrganizationCustomField != null)
                            {
                                // The value is stored exactly as sent, after any encryption above.
                                // An empty or null value on an optional field therefore overwrites
                                // a previously saved value.
                                newOrganizationCustomField.FieldValue = customFieldDto.value;
                                _context.OrganizationCustomFields.Update(newOrganizationCustomField);
                            }
                            else
                            {

                                OrganizationCustomField newCustomField = new OrganizationCustomField()
                                {
                                    CustomFieldOrganizationId = customFieldExists.Id,
                                    OrganizationId = organization.Id,
                                    FieldValue = customFieldDto.value
                                };
                                _context.OrganizationCustomFields.Add(newCustomField);
                            }
                        }
                    }

                    // This call writes the organization's scalar changes together with the custom
                    // field rows, all still inside the open transaction.
                    await _context.SaveChangesAsync();
                }


                // Remove existing team and user associations
            if (organization.OrganizationTeams != null)
            {
                // ToList copies the links first because removing items from a collection while
                // enumerating it throws InvalidOperationException.
                foreach (var ot in organization.OrganizationTeams.ToList())
                {
                    organization.OrganizationTeams.Remove(ot);
                }
            }

            if (organization.OrganizationUsers != null)
            {
                foreach (var ou in organization.OrganizationUsers.ToList())
                {
                    organization.OrganizationUsers.Remove(ou);
                }
            }

            // This saves the link removals, and also the scalar changes when the request had no
            // custom fields. A request that sends neither teamIds nor userIds leaves the
            // organization with no links at all.
            await _context.SaveChangesAsync(); // Save the changes in the database


                // Add new team associations
                if (organizationDto.teamIds != null && organizationDto.teamIds.Any())
                {
                    // One OrganizationTeam row is added per requested id, and all are inserted in
                    // a single SaveChangesAsync. The check at the top ensures this branch and the
                    // user branch never both run.
                    foreach (var teamId in organizationDto.teamIds)
                    {
                        var organizationTeam = new OrganizationTeam()
                        {
                            OrganizationId = organization.Id,
                            TeamId = teamId
                        };
                        _context.OrganizationTeams.Add(organizationTeam);
                    }
                    await _context.SaveChangesAsync();
                }

                // Add new user associations
                if (organizationDto.userIds != null && organizationDto.userIds.Any())
                {
                    // This mirrors the team branch with one OrganizationUser row per requested
                    // user id.
                    foreach (var userId in organizationDto.userIds)
                    {
                        var organizationUser = new OrganizationUser()
                        {
                            OrganizationId = organization.Id,
                            UserId = userId
                        };
                        _context.OrganizationUsers.Add(organizationUser);
                    }
                    await _context.SaveChangesAsync();
                }

                // The log entry is written before the commit. The organization name is
                // HTML-encoded before it is placed in the markup, so a name like "A & B" is stored
                // as "A &amp; B" and cannot inject tags.
                await CreatOrganizationtLog(authUserId, organization.Id, $"<div><div>Organization updated</div><div style='font-weight: 600;'>{System.Net.WebUtility.HtmlEncode(organization.Name)}</div></div>");
                // The commit makes all the earlier SaveChangesAsync writes permanent together.
                // Before this point, any exception undoes them through the rollback in the catch
                // block.
                await transaction.CommitAsync();

               // The audit entry is created after the commit, so it is not part of the
               // transaction's work. The success response is returned only after it completes.
               await _auditLogRepo.CreateAuditLog(
                  userId: authUserId,
                  actionType: "Update",
                  category: "Organization",
                  description: $"Updated organization: {organization.Name}",
                  ipAddress: null,
                  entityType: "Organization",
                  entityId: organization.Id
              );


                response.StatusCode = 200;
                response.Message = "Organization updated successfully.";
                return response;
            }
            catch (Exception ex)
            {
                // Any exception from the database, the upload or the logging rolls back
                // uncommitted work and becomes a 500 response instead of being rethrown.
                await transaction.RollbackAsync();

                response.StatusCode = 500;
                // The inner exception's message is preferred when there is one. For example, for
                // an EF Core DbUpdateException it is usually the database's own error text rather
                // than the generic wrapper message.
                response.Message = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
                return response;
            }
        }
    }
}
