/*
 * Creates an organization for the caller's parent account and validates and stores its custom
 * field values, team links or user links, and activity log, all inside one database transaction.
 * The organization row is saved first so its generated Id can key the custom field, team and user
 * rows. Each custom field value is checked against its stored definition, and messages are
 * collected per field name. Any collected error rolls the transaction back and returns a 400
 * listing them. Otherwise the dependent rows and the activity log are saved, the transaction is
 * committed, and an audit entry is then written outside it. The private helpers at the end do the
 * format checks for dates, emails, percentages and times.
 */
using System.Text.Json;
using System.Security.Claims;
using System.Net.Mail;
using System.Text.RegularExpressions;
using AutoMapper;
using Twilio;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;

using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using Microsoft.EntityFrameworkCore;

using obnora.Configurations;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.Utils.TokenClaims;
using obnora.Utils.ResponseTypes;
using obnora.Utils.Helper;
using obnora.Utils.Enums.CustomFields;
using obnora.Models;



namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{
    public partial class OrganizationRepo : IOrganizationRepo
    {

        public async Task<object> AddOrganization(OrganizationDto organizationDto)
        {
            // Teams and users are exclusive assignment modes, so the request is refused with 409
            // before any transaction is opened. An empty list counts as not specified, so one
            // empty list plus one filled list is accepted.
            if (organizationDto.teamIds != null && organizationDto.teamIds.Any() &&
                organizationDto.userIds != null && organizationDto.userIds.Any())
            {
                var response = new ResponseType();
                response.StatusCode = 409;
                response.Message = "You cannot specify both users and teams at the same time. Please select either users or teams, but not both.";
                return response;
            }

            // Field errors collect in errorList, keyed by the custom field's FieldName. One field
            // can gather several messages, and two definitions that share a FieldName merge into
            // one entry.
            var errorResponse = new ValidationErrorResponse();
            var errorList = new Dictionary<string, List<string>>();

            // Everything from the organization insert through the dependent rows and the activity
            // log shares this transaction. A validation failure or an exception can therefore undo
            // the already saved organization row.
            var transaction = await _context.Database.BeginTransactionAsync();

            try
            {
                // The user Id claim from the token must be a valid Guid; if not, Guid.Parse throws
                // and the catch block returns it as a 500.
                var authUserId = Guid.Parse(_jwt.ExtractUserId().ToString());
                var authUser = await _context.Users.FindAsync(authUserId);
                var helper = new ExtractParentId(_context);
                // Organizations are owned by the parent account from GetParentIdAsync, not by the
                // caller directly. Every user under the same parent therefore shares one namespace
                // for names and emails.
                var parentId = await helper.GetParentIdAsync(authUserId);

                // Name uniqueness is case-insensitive within the parent's organizations, so "Acme"
                // and "ACME" collide and return 409.
                bool isAlreadyExist = await _context.Organizations.Where(o=> o.UserId == parentId && o.Name.ToLower() == organizationDto.organizationName.ToLower()).AnyAsync();
                if(isAlreadyExist){
                    return new ResponseType{
                        StatusCode = 409,
                        Message = "This Organization name is already registered."
                    };
                }
                // The email duplicate check runs only when an email is given. Several
                // organizations with no email can coexist under one parent.
                if(organizationDto.email != null){
                    bool isEmailAlreadyExist = await _context.Organizations.Where(o=> o.UserId == parentId && o.Email.ToLower() == organizationDto.email.ToLower()).AnyAsync();
                    if(isEmailAlreadyExist){
                        return new ResponseType{
                            StatusCode = 409,
                            Message = "This email is already registered."
                        };
                    }
                }

                var organization = new Organization
                {
                    UserId = parentId,
                    Name = organizationDto.organizationName,
                    Email = organizationDto.email,
                    PhoneNumber = organizationDto.PhoneNumber,
                    CountryCode = organizationDto.CountryCode,
                    Website = organizationDto.website,
                    CreatedAt = DateTime.UtcNow,
                    CreatedById = authUserId,
                    Description = organizationDto.description,
                    Address = organizationDto.address
                };

                // Saving here, before custom fields are validated, makes the database assign
                // organization.Id. The custom field, team and user rows need that Id, and a later
                // rollback removes this row again.
                _context.Organizations.Add(organization);
                await _context.SaveChangesAsync();

                if(organizationDto.CustomFields != null){
                    // All referenced definitions are loaded in one query. Keys that match no
                    // CustomFieldOrganization row get no validation below.
                    var cfIds = organizationDto.CustomFields.Select(x => x.key).ToList();
                    var customFields = await _context.CustomFieldOrganizations.Where(x => cfIds.Contains(x.Id)).ToListAsync(); 

                    foreach (var customFieldDto in organizationDto.CustomFields){
                        var existingField = customFields.FirstOrDefault(cfo => cfo.Id == customFieldDto.key);

                        if(existingField != null){
                            var fieldName = existingField.FieldName;

                            // A required field fails on null or the empty string only; a value of
                            // spaces passes this check. This runs for every type, so later type
                            // checks can add more messages for the same field.
                            if(existingField.IsRequired){
                                if(customFieldDto.value == null || customFieldDto.value == "") {
                                    if (errorList.ContainsKey(fieldName)){
                                        errorList[fieldName].Add($"{existingField.FieldName} field is required!");
                                    }
                                    else
                                    {
                                        errorList[fieldName] = new List<string> { $"{existingField.FieldName} field is required!" };
                                    }
                                }
                            }

                            if(existingField.CustomFieldType != null){
                                // Each case ends with continue, which skips to the next custom
                                // field. The inner switches use break to leave only the subtype
                                // switch and then fall through to that case's continue.
                                switch (existingField.CustomFieldType)
                                {
                                    case CustomFieldType.Checkbox:
                                        // A required checkbox passes only when its value is
                                        // "true", ignoring case. An empty value on a required
                                        // checkbox gets two messages: "field is required" from
                                        // above and "must be checked" here.
                                        if(existingField.IsRequired){
                                            if(customFieldDto.value?.ToLower() == "true"){
                                                continue;
                                            }
                                            else{
                                                if (errorList.ContainsKey(fieldName)){
                                                    errorList[fieldName].Add($"{existingField.FieldName} must be checked!");
                                                }
                                                else
                                                {
                                                    errorList[fieldName] = new List<string> { $"{existingField.FieldName} must be checked!" };
                                                } 
                                            }
                                        }
                                        continue;
                                    case CustomFieldType.Date:
                                        // Empty values skip the format check, so an optional date
                                        // may be left blank. A definition with no SubType accepts
                                        // any text.
                                        if (!string.IsNullOrEmpty(customFieldDto.value)){
                                            if (existingField.SubType != null){
                                                switch(existingField.SubType){
                                                    case SubType.DatePicker:
                                                        if (IsDateOnly(customFieldDto.value, out var date)){ continue; } else {
                                                            if (errorList.ContainsKey(fieldName)){
                                                                errorList[fieldName].Add($"Invalid date provided for {existingField.FieldName}!");
                                                            }
                                                            else
                                                            {
                                                                errorList[fieldName] = new List<string> { $"Invalid date provided for {existingField.FieldName}!" };
                                                            }
                                                        }
                                                        break;
                                                    case SubType.DateAndTime:
                                                        if (IsDateTime(customFieldDto.value, out var dateTime)){ continue; } else {
                                                            if (errorList.ContainsKey(fieldName)){
                                                                errorList[fieldName].Add($"Invalid datetime provided for {existingField.FieldName}!");
                                                            }
                                                            else
                                                            {
                                                                errorList[fieldName] = new List<string> { $"Invalid datetime provided for {existingField.FieldName}!" };
                                                            }
                                                        }
                                                        break;
                                                }
                                            }
                                        }
                                        continue;
                                    // An invalid email still gets encrypted when IsEncrypted is
                                    // set. That value is never stored, because any error leads to
                                    // the rollback branch.
                                    case CustomFieldType.Email:
                                        if (!string.IsNullOrEmpty(customFieldDto.value)){
                                            if (!IsValidEmail(customFieldDto.value)){
                                                if (errorList.ContainsKey(fieldName)){
                                                    errorList[fieldName].Add($"Invalid email provided for {existingField.FieldName}!");
                                                }
                                                else
                                                {
                                                    errorList[fieldName] = new List<string> { $"Invalid email provided for {existingField.FieldName}!" };
                                                }
                                            }
                                            if(existingField.IsEncrypted){
                                                // Encryption replaces the value inside the request
                                                // DTO itself, and the save loop later reads the
                                                // value from there. An encrypted email field is
                                                // therefore stored as ciphertext, while other types
                                                // are stored as sent.
                                                customFieldDto.value = EncryptionHelper.Encrypt(customFieldDto.value);
                                            }
                                        }
                                        continue;
                                    case CustomFieldType.Url:
                                        // Url values are stored without any format check.
                                        continue;
                                    case CustomFieldType.Number:
                                        if (!string.IsNullOrEmpty(customFieldDto.value)){
                                            if (existingField.SubType != null){
                                                switch(existingField.SubType){
                                                    case SubType.Number:
                                                        // Number uses int.TryParse, so "2147483648" fails
                                                        // here but would pass as LongNumber. Decimal uses
                                                        // decimal.TryParse with the current culture, so the
                                                        // accepted decimal separator depends on the server's
                                                        // culture.
                                                        if (int.TryParse(customFieldDto.value, out var intNumber)){ continue; } else {
                                                            if (errorList.ContainsKey(fieldName)){
                                                                errorList[fieldName].Add($"Invalid number provided for {existingField.FieldName}!");
                                                            }
                                                            else
                                                            {
                                                                errorList[fieldName] = new List<string> { $"Invalid number provided for {existingField.FieldName}!" };
                                                            }
                                                        }
                                                        break;
                                                    case SubType.LongNumber:
                                                        if (long.TryParse(customFieldDto.value, out var longNumber)){ continue; } else {
                                                            if (errorList.ContainsKey(fieldName)){
                                                                errorList[fieldName].Add($"Invalid Long Number provided for {existingField.FieldName}!");
                                                            }
                                                            else
                                                            {
                                                                errorList[fieldName] = new List<string> { $"Invalid Long Number provided for {existingField.FieldName}!" };
                                                            }
                                                        }
                                                        break;
                                                    case SubType.Decimal:
                                                        if (decimal.TryParse(customFieldDto.value, out var decimalNumber)){ continue; } else {
                                                            if (errorList.ContainsKey(fieldName)){
                                                                errorList[fieldName].Add($"Invalid Decimal Number provided for {existingField.FieldName}!");
                                                            }
                                                            else
                                                            {
                                                                errorList[fieldName] = new List<string> { $"Invalid Decimal Number provided for {existingField.FieldName}!" };
                                                            }
                                                        }
                                                        break;
                                                    case SubType.Percent:
                                                        if (IsPercentage(customFieldDto.value)){ continue; } else {
                                                            if (errorList.ContainsKey(fieldName)){
                                                                errorList[fieldName].Add($"Invalid Percentage provided for {existingField.FieldName}!");
                                                            }
                                                            else
                                                            {
                                                                errorList[fieldName] = new List<string> { $"Invalid Percentage provided for {existingField.FieldName}!" };
                                                            }
                                                        }
                                                        break;
                                                }
                                            }
                                        }
                                        continue;
                                    case CustomFieldType.Radio:
                                        // The required check at the top has already run for a
                                        // radio field, so an empty required radio gets the same
                                        // "field is required" message twice in its list.
                                        if (existingField.IsRequired && (customFieldDto.value == null || customFieldDto.value == "")){
                                            if (errorList.ContainsKey(fieldName)){
                                                errorList[fieldName].Add($"{existingField.FieldName} field is required!");
                                            }
                                            else
                                            {
                                                errorList[fieldName] = new List<string> { $"{existingField.FieldName} field is required!" };
                                            }
                                        }
                                        continue;
                                    case CustomFieldType.Tel:
                                        if (!string.IsNullOrEmpty(customFieldDto.value)){
                                            // The length check counts the digits of the parsed
                                            // number, not the raw text. For example, "00123"
                                            // parses to 123 and counts as 3, and a value of
                                            // exactly PhoneCharacterLength digits passes because
                                            // only a longer one fails. Text with spaces, dashes or
                                            // other separators fails to parse and gets "must be a
                                            // number".
                                            if (long.TryParse(customFieldDto.value.ToString(), out var result)){
                                                if(result.ToString().Length > existingField.PhoneCharacterLength){
                                                    if (errorList.ContainsKey(fieldName)){
                                                        errorList[fieldName].Add($"Character length must be less than {existingField.PhoneCharacterLength} for {existingField.FieldName}!");
                                                    }
                                                    else
                                                    {
                                                        errorList[fieldName] = new List<string> { $"Character length must be less than {existingField.PhoneCharacterLength} for {existingField.FieldName}!" };
                                                    }
                                                }
                                            }
                                            else{
                                                if (errorList.ContainsKey(fieldName)){
                                                    errorList[fieldName].Add($"The value for {existingField.FieldName} must be a number!");
                                                }
                                                else
                                                {
                                                    errorList[fieldName] = new List<string> { $"The value for {existingField.FieldName} must be a number!" };
                                                }
                                            }
                                        }
                                        continue;
                                    case CustomFieldType.Time:
                                        if (!string.IsNullOrEmpty(customFieldDto.value)){
                                            if (existingField.SubType != null){
                                                switch(existingField.SubType){
                                                    // Hour and HourMinute jump straight to the next
                                                    // field on success. HourMinuteSecond records an
                                                    // error on failure and otherwise reaches break and
                                                    // then continue, so all three behave the same.
                                                    case SubType.Hour:
                                                        if (IsHour(customFieldDto.value)){ continue; } else {
                                                            if (errorList.ContainsKey(fieldName)){
                                                                errorList[fieldName].Add($"Not an valid hour provided for {existingField.FieldName}!");
                                                            }
                                                            else
                                                            {
                                                                errorList[fieldName] = new List<string> { $"Not an valid hour provided for {existingField.FieldName}!" };
                                                            }
                                                        }
                                                        break;
                                                    case SubType.HourMinute:
                                                        if (IsHourMinute(customFieldDto.value)){ continue; } else {
                                                            if (errorList.ContainsKey(fieldName)){
                                                                errorList[fieldName].Add($"Not an valid hour and minutes provided for {existingField.FieldName}!");
                                                            }
                                                            else
                                                            {
                                                                errorList[fieldName] = new List<string> { $"Not an valid hour and minutes provided for {existingField.FieldName}!" };
                                                            }
                                                        }
                                                        break;
                                                    case SubType.HourMinuteSecond:
                                                        if (!IsHourMinuteSecond(customFieldDto.value)){
                                                            if (errorList.ContainsKey(fieldName)){
                                                                errorList[fieldName].Add($"Not an valid hour and minutes and seconds provided for {existingField.FieldName}!");
                                                            }
                                                            else
                                                            {
                                                                errorList[fieldName] = new List<string> { $"Not an valid hour and minutes and seconds provided for {existingField.FieldName}!" };
                                                            }
                                                        }
                                                    break;
                                                }
                                            }
                                        }
                                        continue;
                                } 
                            }
                        }
                    }
                }

                // Rolling back here also discards the organization row saved earlier, so a request
                // that fails validation leaves no organization behind.
                if (errorList.Any())
                {
                    await transaction.RollbackAsync();
                    errorResponse.Status = 400;
                    // customFieldErrors tells the caller that these errors come from custom field
                    // validation; each Errors key is a field name mapped to its messages.
                    errorResponse.customFieldErrors = true;
                    errorResponse.title = "One or more validation errors occurred";
                    errorResponse.Errors = errorList;
                    return errorResponse;
                }
                else{
                    if(organizationDto.CustomFields != null){
                        // Every submitted pair is stored, including keys that matched no
                        // definition during validation. Encrypted email values are stored in their
                        // encrypted form.
                        foreach(var dcf in organizationDto.CustomFields){
                            var dto = new OrganizationCustomField();
                            dto.OrganizationId = organization.Id;
                            dto.CustomFieldOrganizationId = dcf.key;
                            dto.FieldValue = dcf.value;
                            _context.OrganizationCustomFields.Add(dto);
                        }
                    }

                    await _context.SaveChangesAsync();

                    // At most one of the team block and the user block can run, because the
                    // opening check refuses requests that carry both.
                    if (organizationDto.teamIds != null && organizationDto.teamIds.Any())
                    {
                        foreach (var item in organizationDto.teamIds)
                        {
                            var id = new OrganizationTeam
                            {
                                OrganizationId = organization.Id,
                                TeamId = item
                            };
                            _context.OrganizationTeams.Add(id);
                        } 
                        await _context.SaveChangesAsync();
                    }
                    if (organizationDto.userIds != null && organizationDto.userIds.Any())
                    {
                        foreach (var item in organizationDto.userIds)
                        {
                            var id = new OrganizationUser
                            {
                                OrganizationId = organization.Id,
                                UserId = item
                            };
                            _context.OrganizationUsers.Add(id);
                        } 
                        await _context.SaveChangesAsync();
                    }  

                    // Log
                    await CreatOrganizationtLog(
                        authUserId,
                        organization.Id,
                        $"<div><div>Created new organization</div><div style='font-weight: 600;'>{System.Net.WebUtility.HtmlEncode(organization.Name)}</div></div>"
                    ); 

                    // The activity log above is written before the commit, so it is part of the
                    // transaction. The audit entry below is written only after the commit
                    // succeeds.
                    await transaction.CommitAsync();
                    // audit for creating
                    await _auditLogRepo.CreateAuditLog(
                        authUserId,
                        "Create",
                        "Organization",
                        $"Created organization: {organization.Name}",
                        null,
                        "Organization",
                        organization.Id
                    );
                    var response = new ResponseType();
                    {
                        response.StatusCode = 200;
                        response.Message = "Organization created successfully!";
                    }
                    return response;
                }
            }
            catch (Exception ex)
            {
                // The rollback also discards the organization row saved earlier. The response
                // message prefers the inner exception, because Entity Framework wraps database
                // errors such as constraint violations in an outer exception.
                await transaction.RollbackAsync();
                var response = new ResponseType();
                {
                    response.StatusCode = 500;
                    response.Message = ex.InnerException?.Message ?? ex.Message;
                }
                return response;
            }
        }



        //Validation
        private static bool IsDateOnly(string input, out DateTime date) =>
        DateTime.TryParseExact(input, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);

        /// <summary>
        /// Like IsDateOnly, this needs the exact invariant-culture pattern "yyyy-MM-dd HH:mm:ss"
        /// with a 24-hour clock. A value missing its seconds, or using "T" as the separator, fails.
        /// </summary>
        private static bool IsDateTime(string input, out DateTime dateTime) =>
            DateTime.TryParseExact(input, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dateTime);

        /// <summary>
        /// Validity means the MailAddress constructor accepts the string. Only FormatException is
        /// caught, so a null input would throw instead of returning false. The caller passes only
        /// non-empty values.
        /// </summary>
        private bool IsValidEmail(string emailaddress)
        {
            try
            {
                MailAddress m = new(emailaddress);
                
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static bool IsPercentage(string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;

            // Outer whitespace is trimmed first, then trailing percent signs. For example, " 45.5%
            // " becomes "45.5" and passes, while "150%" parses but fails the range check of 0 to
            // 100 inclusive.
            var trimmed = str.Trim().TrimEnd('%');
            return decimal.TryParse(trimmed, out var value) && value >= 0 && value <= 100;
        }
        public static bool IsHour(string timeString)
        {
            // Accepts 0 to 23 with an optional leading zero: "7", "07" and "23" match, "24" and
            // "007" do not. A null timeString makes Regex.IsMatch throw, but the caller checks for
            // empty values first.
            string timePattern = @"^([01]?[0-9]|2[0-3])$";
            return Regex.IsMatch(timeString, timePattern);
        }
        public static bool IsHourMinute(string timeString)
        {
            // The hour part follows IsHour, and the minutes need exactly two digits from 00 to 59.
            // For example, "9:05" matches, while "9:5" and "09:60" do not.
            string timePattern = @"^([01]?[0-9]|2[0-3]):([0-5][0-9])$";
            return Regex.IsMatch(timeString, timePattern);
        }
        public static bool IsHourMinuteSecond(string timeString)
        {
            // This extends IsHourMinute with seconds of exactly two digits from 00 to 59. For
            // example, "23:59:59" matches, while "23:59" and "23:59:60" do not.
            string timePattern = @"^([01]?[0-9]|2[0-3]):([0-5][0-9]):([0-5][0-9])$";
            return Regex.IsMatch(timeString, timePattern);
        }
    }  
}
