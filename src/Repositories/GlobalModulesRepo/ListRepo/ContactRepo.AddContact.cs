/*
 * Creates a contact for the caller's account inside one database transaction. It rejects a request
 * that names both teams and users, rejects a duplicate email or phone under the owning parent id,
 * and checks each submitted custom field against its stored definition. Then it saves the contact,
 * its custom-field values and its team or user links. Custom-field errors are gathered per field
 * name and returned together as a 400 after rollback, conflicts return 409, and any exception
 * rolls back and returns 500. The helpers at the end parse the date, time, percent and email
 * formats that the validation switch needs.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using AutoMapper;
using obnora.Configurations;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.DTO.Pagination;
using obnora.Migrations;
using obnora.Models;
using obnora.Services.Global;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.Enums.ContactEnums;
using obnora.Utils.Enums.CustomFields;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.Mails;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using FluentValidation.Validators;
using Google.Apis.Auth;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;

namespace obnora.Repositories.GlobalModulesRepo.ListRepo
{
    public partial class ContactRepo : IContactRepo
    {

        /// <summary>
        /// Database context used for every query and write in AddContact; its Database facade also
        /// opens the transaction that wraps the whole creation.
        /// </summary>
        private readonly DatabaseContext _context;
        private readonly ILogger<AuthRepo> _logger;
        /// <summary>
        /// Gives the caller's id from the current token; AddContact uses it as the creator and as
        /// the input for finding the owning parent id.
        /// </summary>
        private readonly IJwtToken _jwt;
        private readonly IMailSender _mail;
        private readonly IGoogleCloudStorageService _storageService;
        private readonly IConfiguration _configuration;
        private readonly EmailService _emailService;
        private readonly ITimezoneHelper _timezoneHelper;
        /// <summary>
        /// Receives one audit entry per created contact, written after the transaction commits.
        /// </summary>
        private readonly IAuditLogRepo _auditLogRepo;

        /// <summary>
        /// Dependencies arrive through constructor injection and are stored as given in readonly
        /// fields.
        /// </summary>
        public ContactRepo(
            DatabaseContext dbContext,
            IJwtToken jwt,
            ILogger<AuthRepo> logger,
            IMailSender mail,
            IGoogleCloudStorageService storageService,
            IConfiguration configuration,
            EmailService emailService,
            ITimezoneHelper timezoneHelper,
            IAuditLogRepo auditLogRepo
        )
        {
            _context = dbContext;
            _jwt = jwt;
            _logger = logger;
            _mail = mail;
            _storageService = storageService;
            _configuration = configuration;
            _emailService = emailService;
            _timezoneHelper = timezoneHelper;
            _auditLogRepo = auditLogRepo;
        }

        /// <summary>
        /// Returns either a ResponseType with a status code and message, or a
        /// ValidationErrorResponse for custom-field errors, so the declared type is Object and
        /// callers must check the runtime type.
        /// </summary>
        public async Task<Object> AddContact(AddContactDto contactDto)
        {
            // Owning account id: contacts are stored under it rather than under the caller, so the
            // duplicate checks and the contact's UserId both use this value.
            Guid parentId;
            // One ResponseType instance carries the conflict, success and failure results.
            ResponseType response = new ResponseType();

            // Check if both users and teams are specified
            if (contactDto.teamIds != null && contactDto.teamIds.Any() && contactDto.userIds != null && contactDto.userIds.Any())
            {
                // This conflict check runs before any transaction is opened, so nothing needs
                // rolling back here.
                response.StatusCode = 409;
                response.Message = "You cannot specify both users and teams at the same time. Please select either users or teams, but not both.";
                return response;
            }

            // Used only for custom-field failures; every other outcome goes through response.
            ValidationErrorResponse errorResponse = new ValidationErrorResponse();
            // Keyed by the custom field's FieldName; each key gathers every message for that
            // field, so one field can report several problems.
            Dictionary<string, List<string>> errorList = new Dictionary<string, List<string>>();
            // The contact insert, custom values, team and user links and the contact log all
            // happen inside this transaction, so a failed validation or an exception leaves none
            // of them behind.
            var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // The caller id comes from the token, not from the DTO.
                Guid authUserId = _jwt.ExtractUserId();
                var authUser = await _context.Users.FindAsync(authUserId);
                var extractParentId = new ExtractParentId(_context);
                // When the caller's id equals this parent id, the assignment step below adds no
                // extra user link for the caller.
                parentId = await extractParentId.GetParentIdAsync(authUserId);

                // A null or empty email skips the check, so contacts without email never collide
                // on email.
                if (!string.IsNullOrEmpty(contactDto.email))
                {
                    // Email duplicates are matched case-insensitively by lowering both sides, and
                    // only among contacts of the same parent id; mixed-case and lower-case forms
                    // of one address collide within an account but not across accounts.
                    bool doesEmailExists = _context.Contacts.Where(x =>
                                                x.Email.ToLower() == contactDto.email.ToLower() &&
                                                x.UserId == parentId
                    ).Any();

                    if (doesEmailExists)
                    {
                        response.StatusCode = 409;
                        response.Message = "Contact already exist with the same email.";
                        return response;
                    }
                }

                if (!string.IsNullOrEmpty(contactDto.phone))
                {
                    // Phone duplicates need an exact string match within the same parent id; the
                    // same number written with other spacing or formatting does not match, and the
                    // country code is not compared.
                    bool doesPhoneNumberExists = _context.Contacts.Where(x =>
                                                x.Phone == contactDto.phone &&
                                                x.UserId == parentId
                    ).Any();

                    if (doesPhoneNumberExists)
                    {
                        response.StatusCode = 409;
                        response.Message = "Contact already exist with the same phone number.";
                        return response;
                    }
                }

                // Email is stored lower-cased to match the lowered comparison above; IsActive
                // starts true, UserId is the owning parent and CreatedById records the caller.
                Models.Contact newContact = new Models.Contact
                {
                    OrganizationId = contactDto.organizationId,
                    FirstName = contactDto.firstName,
                    LastName = contactDto.lastName,
                    Email = contactDto.email != null ? contactDto.email.ToLower() : null,
                    Phone = contactDto.phone,
                    CountryCode = contactDto.countryCode,
                    Title = contactDto.title,
                    IsActive = true,
                    UserId = parentId,
                    CreatedById = authUserId
                };

                // Add only stages the insert; nothing reaches the database until SaveChangesAsync
                // further down, after validation has passed.
                _context.Contacts.Add(newContact);

                // Errors are collected rather than returned early, so the response lists every
                // failing field at once.
                if (contactDto.CustomFields.Count > 0 && contactDto.CustomFields != null)
                {
                    // All referenced definitions are loaded in one query by the keys the client
                    // sent, then matched in memory per submitted field.
                    var cfIds = contactDto.CustomFields.Select(x => x.key).ToList();
                    var customFieldTickets = await _context.CustomFieldContacts
                                        .Where(x => cfIds.Contains(x.Id))
                                        .ToListAsync();

                    foreach (var customFieldDto in contactDto.CustomFields)
                    {
                        // A key sent more than once is validated once per occurrence.
                        var customFieldContact = customFieldTickets.FirstOrDefault(cfo => cfo.Id == customFieldDto.key);

                        // A key that matches no loaded definition gets no validation and adds no
                        // error.
                        if (customFieldContact != null)
                        {
                            string label = customFieldContact.FieldName;
                            // The generic required rule treats null and the empty string as
                            // missing; whitespace counts as a value.
                            if (customFieldContact.IsRequired)
                            {
                                if (customFieldDto.value == null || customFieldDto.value == "")
                                {
                                    if (errorList.ContainsKey(label))
                                    {
                                        errorList[label].Add($"{customFieldContact.FieldName} field is required!");
                                    }
                                    else
                                    {
                                        errorList[label] = new List<string> { $"{customFieldContact.FieldName} field is required!" };
                                    }
                                }
                            }

                            if (customFieldContact.CustomFieldType != null)
                            {
                                // The stored type is nullable and cast to the enum; Url and any
                                // type not listed in the switch get no format check.
                                CustomFieldType customFieldType = (CustomFieldType)customFieldContact.CustomFieldType;
                                switch (customFieldType)
                                {
                                    case CustomFieldType.Url:
                                        break;
                                    case CustomFieldType.Checkbox:
                                        // A required checkbox must hold the text true in any
                                        // casing; with an empty value it collects two messages
                                        // under one label, "field is required" from above and
                                        // "must be checked" here.
                                        if (customFieldContact.IsRequired)
                                        {
                                            if (customFieldDto.value != null && customFieldDto.value.ToLower() == "true")
                                                break;

                                            if (errorList.ContainsKey(label))
                                            {
                                                errorList[label].Add($"{customFieldContact.FieldName} must be checked!");
                                            }
                                            else
                                            {
                                                errorList[label] = new List<string> { $"{customFieldContact.FieldName} must be checked!" };
                                            }
                                        }
                                        break;
                                    case CustomFieldType.Date:
                                        // Empty dates pass here; whether one is required is
                                        // decided only by the generic check above.
                                        if (customFieldDto.value == null || customFieldDto.value == "")
                                        {
                                            break;
                                        }
                                        else if (customFieldContact.SubType != null)
                                        {
                                            // A Date field with no SubType accepts any non-empty
                                            // value.
                                            switch (customFieldContact.SubType)
                                            {
                                                case SubType.DatePicker:
                                                    // DatePicker values must match yyyy-MM-dd exactly,
                                                    // so a value with a time part or a single-digit
                                                    // month fails.
                                                    if (IsDateOnly(customFieldDto.value, out DateTime dateOnlyValue))
                                                        break;
                                                    if (errorList.ContainsKey(label))
                                                    {
                                                        errorList[label].Add($"Invalid date provided for {customFieldContact.FieldName}!");
                                                    }
                                                    else
                                                    {
                                                        errorList[label] = new List<string> { $"Invalid date provided for {customFieldContact.FieldName}!" };
                                                    }
                                                    break;

                                                case SubType.DateAndTime:
                                                    // DateAndTime needs yyyy-MM-dd HH:mm:ss with one
                                                    // space and a 24-hour clock; a value without seconds
                                                    // fails.
                                                    if (IsDateTime(customFieldDto.value, out DateTime dateTimeValue))
                                                        break;
                                                    if (errorList.ContainsKey(label))
                                                    {
                                                        errorList[label].Add($"Invalid datetime provided for {customFieldContact.FieldName}!");
                                                    }
                                                    else
                                                    {
                                                        errorList[label] = new List<string> { $"Invalid datetime provided for {customFieldContact.FieldName}!" };
                                                    }
                                                    break;
                                            }
                                        }
                                        break;

                                    case CustomFieldType.Email:
                                        // A null value skips both the format check and encryption.
                                        if (customFieldDto.value == null)
                                        {
                                            break;
                                        }
                                        else if (!IsValidEmail(customFieldDto.value))
                                        {
                                            if (errorList.ContainsKey(label))
                                            {
                                                errorList[label].Add($"Invalid email provided for {customFieldContact.FieldName}!");
                                            }
                                            else
                                            {
                                                errorList[label] = new List<string> { $"Invalid email provided for {customFieldContact.FieldName}!" };
                                            }
                                        }
                                        // Encryption overwrites the value on the DTO itself, so
                                        // the loop that writes ContactCustomField rows stores the
                                        // encrypted text; it runs after the format check, so
                                        // validation sees the plain address.
                                        if (customFieldContact.IsEncrypted)
                                        {
                                            customFieldDto.value = EncryptionHelper.Encrypt(customFieldDto.value);
                                        }
                                        break;

                                    case CustomFieldType.Number:
                                        if (customFieldDto.value == null)
                                        {
                                            break;
                                        }
                                        else if (customFieldContact.SubType != null && customFieldDto.value != "")
                                        {
                                            switch (customFieldContact.SubType)
                                            {
                                                case SubType.Number:
                                                    // Number is checked as a 32-bit int, so a value
                                                    // above 2147483647 fails here but would pass as
                                                    // LongNumber.
                                                    if (int.TryParse(customFieldDto.value, out int number))
                                                        break;
                                                    if (errorList.ContainsKey(label))
                                                    {
                                                        errorList[label].Add($"Invalid number provided for {customFieldContact.FieldName}!");
                                                    }
                                                    else
                                                    {
                                                        errorList[label] = new List<string> { $"Invalid number provided for {customFieldContact.FieldName}!" };
                                                    }
                                                    break;

                                                case SubType.LongNumber:
                                                    // LongNumber accepts the full 64-bit signed range.
                                                    if (long.TryParse(customFieldDto.value, out long longNumber))
                                                        break;
                                                    if (errorList.ContainsKey(label))
                                                    {
                                                        errorList[label].Add($"Invalid Long Number provided for {customFieldContact.FieldName}!");
                                                    }
                                                    else
                                                    {
                                                        errorList[label] = new List<string> { $"Invalid Long Number provided for {customFieldContact.FieldName}!" };
                                                    }
                                                    break;

                                                case SubType.Decimal:
                                                    // decimal.TryParse without a culture argument
                                                    // follows the current culture's separators.
                                                    if (decimal.TryParse(customFieldDto.value, out decimal decimalValue))
                                                        break;
                                                    if (errorList.ContainsKey(label))
                                                    {
                                                        errorList[label].Add($"Invalid Decimal Number provided for {customFieldContact.FieldName}!");
                                                    }
                                                    else
                                                    {
                                                        errorList[label] = new List<string> { $"Invalid Decimal Number provided for {customFieldContact.FieldName}!" };
                                                    }
                                                    break;

                                                case SubType.Percent:
                                                    // Percent accepts 0 to 100 inclusive with an
                                                    // optional trailing percent sign: "45.5%" passes,
                                                    // "120" and "-1" fail.
                                                    if (IsPercentage(customFieldDto.value))
                                                        break;
                                                    if (errorList.ContainsKey(label))
                                                    {
                                                        errorList[label].Add($"Invalid Percentage provided for {customFieldContact.FieldName}!");
                                                    }
                                                    else
                                                    {
                                                        errorList[label] = new List<string> { $"Invalid Percentage provided for {customFieldContact.FieldName}!" };
                                                    }
                                                    break;
                                            }
                                        }
                                        break;

                                    case CustomFieldType.Radio:
                                        // Radio only checks that a value is present when the field
                                        // is required; the chosen option is not compared against
                                        // any list of allowed values.
                                        if (customFieldContact.IsRequired && (customFieldDto.value == null || customFieldDto.value == ""))
                                        {
                                            if (errorList.ContainsKey(label))
                                            {
                                                errorList[label].Add($"{customFieldContact.FieldName} field is required!");
                                            }
                                            else
                                            {
                                                errorList[label] = new List<string> { $"{customFieldContact.FieldName} field is required!" };
                                            }
                                        }
                                        break;

                                    case CustomFieldType.Tel:
                                        if (customFieldDto.value == null || customFieldDto.value == "")
                                        {
                                            break;
                                        }
                                        else if (long.TryParse(customFieldDto.value.ToString(), out long longValue))
                                        {
                                            // Only a longer string is rejected: with
                                            // PhoneCharacterLength 10, an 11-digit value fails and
                                            // exactly 10 digits pass.
                                            if (longValue.ToString().Length > customFieldContact.PhoneCharacterLength)
                                            {
                                                if (errorList.ContainsKey(label))
                                                {
                                                    errorList[label].Add($"Character length must be less than {customFieldContact.PhoneCharacterLength} for {customFieldContact.FieldName}!"); ;
                                                }
                                                else
                                                {
                                                    errorList[label] = new List<string> { $"Character length must be less than {customFieldContact.PhoneCharacterLength} for {customFieldContact.FieldName}!" };
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (errorList.ContainsKey(label))
                                            {
                                                errorList[label].Add($"The value for {customFieldContact.FieldName} must be a number!");
                                            }
                                            else
                                            {
                                                errorList[label] = new List<string> { $"The value for {customFieldContact.FieldName} must be a number!" };
                                            }
                                        }
                                        break;

                                    case CustomFieldType.Time:
                                        // Null skips the time checks, but an empty string is still
                                        // matched against the pattern and fails; a Time field with
                                        // no SubType accepts any value.
                                        if (customFieldDto.value != null)
                                        {
                                            if (customFieldContact.SubType != null)
                                            {
                                                // Each subtype uses its own anchored pattern from
                                                // the helpers below; a value that does not match
                                                // adds one message under the label.
                                                switch (customFieldContact.SubType)
                                                {
                                                    case SubType.Hour:
                                                        if (IsHour(customFieldDto.value))
                                                            break;
                                                        if (errorList.ContainsKey(label))
                                                        {
                                                            errorList[label].Add($"Not an valid hour provided for {customFieldContact.FieldName}!");
                                                        }
                                                        else
                                                        {
                                                            errorList[label] = new List<string> { $"Not an valid hour provided for {customFieldContact.FieldName}!" };
                                                        }
                                                        break;

                                                    case SubType.HourMinute:
                                                        if (IsHourMinute(customFieldDto.value))
                                                            break;
                                                        if (errorList.ContainsKey(label))
                                                        {
                                                            errorList[label].Add($"Not an valid hour and minutes provided for {customFieldContact.FieldName}!");
                                                        }
                                                        else
                                                        {
                                                            errorList[label] = new List<string> { $"Not an valid hour and minutes provided for {customFieldContact.FieldName}!" };
                                                        }
                                                        break;

                                                    case SubType.HourMinuteSecond:
                                                        if (IsHourMinuteSecond(customFieldDto.value))
                                                            break;
                                                        if (errorList.ContainsKey(label))
                                                        {
                                                            errorList[label].Add($"Not an valid hour and minutes and seconds provided for {customFieldContact.FieldName}!");
                                                        }
                                                        else
                                                        {
                                                            errorList[label] = new List<string> { $"Not an valid hour and minutes and seconds provided for {customFieldContact.FieldName}!" };
                                                        }
                                                        break;
                                                }
                                            }
                                        }
                                        break;
                                }


                            }
                        }
                    }

                }
                //if custom field error is there then print error message
                if (errorList.Any())
                {
                    // Rolling back here ends the transaction before returning, so the staged but
                    // unsaved contact is never written.
                    await transaction.RollbackAsync();
                    errorResponse.Status = 400;
                    // Marks that the errors come from custom-field validation; Errors carries the
                    // per-label dictionary built above.
                    errorResponse.customFieldErrors = true;
                    errorResponse.title = "One or more validation errors occurred";
                    errorResponse.Errors = errorList;
                    return errorResponse;
                }


                // Each submitted pair becomes one ContactCustomField row tied to the new contact's
                // Id, holding the value as it stands after validation, including any encryption.
                foreach (var customField in contactDto.CustomFields)
                {
                    ContactCustomField addContactCustomField = new ContactCustomField();
                    addContactCustomField.ContactId = newContact.Id;
                    addContactCustomField.CustomFieldContactId = customField.key;
                    addContactCustomField.FieldValue = customField.value;
                    _context.ContactCustomFields.Add(addContactCustomField);
                }


                // This first save writes the contact and its custom values together; link rows are
                // added and saved in later steps of the same transaction.
                await _context.SaveChangesAsync();

                // Handle user and team assignments
                if (authUserId != parentId && (contactDto.teamIds == null || !contactDto.teamIds.Any()))
                {
                    // If the user is not the parent and no teams are specified, assign the contact to the user
                    (contactDto.userIds ??= new List<Guid>()).Add(authUserId);
                }

                // Handle team assignments
                if (contactDto.teamIds != null)
                {
                    // Each team id becomes a ContactTeam row; because teams and users together
                    // were rejected at the start, at most one of the two link loops adds any rows.
                    foreach (var teamId in contactDto.teamIds)
                    {
                        var contactTeam = new ContactTeam
                        {
                            ContactId = newContact.Id,
                            TeamId = teamId
                        };
                        _context.ContactTeams.Add(contactTeam);
                    }
                    // Team links are saved before user links, still inside the open transaction.
                    await _context.SaveChangesAsync();
                }

                // Handle user assignments
                if (contactDto.userIds != null)
                {
                    // When the caller is not the parent and no teams were given, this list
                    // includes the caller, so the creator gets a ContactUser link in that case.
                    foreach (var userId in contactDto.userIds)
                    {
                        var contactUser = new ContactUser
                        {
                            ContactId = newContact.Id,
                            UserId = userId
                        };
                        _context.ContactUsers.Add(contactUser);
                    }
                    await _context.SaveChangesAsync();
                }

                // First and last names are HTML-encoded because they are embedded in an HTML
                // snippet; the log is awaited before commit.
                await CreatContactLog(authUserId, newContact.Id, $"<div><div>Created new contact</div><div style='font-weight: 600;'>{System.Net.WebUtility.HtmlEncode(newContact.FirstName)} {System.Net.WebUtility.HtmlEncode(newContact.LastName)}</div></div>");
                // Commit makes the contact, its values, links and log durable together; the audit
                // entry that follows is written after commit, outside this transaction.
                await transaction.CommitAsync();

                // Log contact creation
                await _auditLogRepo.CreateAuditLog(
                    authUserId,
                    "Create",
                    "Contact",
                    $"Created contact: {newContact.FirstName} {newContact.LastName}",
                    entityType: "Contact",
                    entityId: newContact.Id
                );

                // Success is reported only after the commit and the audit call both finish.
                response.StatusCode = 200;
                response.Message = "Contact created successfully";
                return response;
            }
            catch (Exception ex)
            {
                // Any exception from queries, saves, encryption or logging rolls back and returns
                // 500, with the inner exception's message when there is one, else the exception's
                // own.
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Exact parse with invariant culture and no styles, so surrounding whitespace is rejected
        /// and only a four-digit year with two-digit month and day passes.
        /// </summary>
        private static bool IsDateOnly(string input, out DateTime date)
        {
            return DateTime.TryParseExact(input, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);
        }

        /// <summary>
        /// The same exact rule with a 24-hour time part; HH needs two digits, so a single-digit
        /// hour fails.
        /// </summary>
        private static bool IsDateTime(string input, out DateTime dateTime)
        {
            return DateTime.TryParseExact(input, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dateTime);
        }

        /// <summary>
        /// Validity is whatever System.Net.Mail.MailAddress accepts; only FormatException maps to
        /// false, and other exceptions propagate to the caller.
        /// </summary>
        private bool IsValidEmail(string emailaddress)
        {
            try
            {
                var _ = new System.Net.Mail.MailAddress(emailaddress);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// TrimEnd removes every trailing percent sign, so "50%%" is read as 50; the parse uses the
        /// current culture.
        /// </summary>
        private static bool IsPercentage(string str)
        {
            // Check if string is null or empty
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }

            // Trim whitespace and remove the percentage symbol if present
            var trimmedStr = str.Trim().TrimEnd('%');

            // Try parsing the string as a decimal
            var isDecimalParsed = decimal.TryParse(trimmedStr, out decimal result);

            // Check if the parsing was successful and the value is between 0 and 100
            return isDecimalParsed && result >= 0 && result <= 100;
        }

        /// <summary>
        /// One or two digits from 0 to 23: "7", "07" and "23" match, "24" and "007" do not; callers
        /// pass only non-null values, because Regex.IsMatch rejects null.
        /// </summary>
        public static bool IsHour(string timeString)
        {
            string pattern = @"^([01]?[0-9]|2[0-3])$";
            return Regex.IsMatch(timeString, pattern);
        }

        /// <summary>
        /// Hour as above plus a colon and exactly two minute digits from 00 to 59, so "9:05"
        /// matches and "9:5" or "9:60" do not.
        /// </summary>
        public static bool IsHourMinute(string timeString)
        {
            string pattern = @"^([01]?[0-9]|2[0-3]):([0-5][0-9])$";
            return Regex.IsMatch(timeString, pattern);
        }

        /// <summary>
        /// Adds a third two-digit field for seconds from 00 to 59: "23:59:59" matches and "23:59"
        /// does not.
        /// </summary>
        public static bool IsHourMinuteSecond(string timeString)
        {
            string pattern = @"^([01]?[0-9]|2[0-3]):([0-5][0-9]):([0-5][0-9])$";
            return Regex.IsMatch(timeString, pattern);
        }
    }
}
