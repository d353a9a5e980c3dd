using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using AutoMapper;
using obnora.Configurations;
using obnora.DTO.Global.ListDto.ContactDtos;
using obnora.DTO.Global.ListDto.OrganizationDtos;
using obnora.DTO.Global.ListDto.TeamDtos;
using obnora.DTO.Global.ModuleTableFieldsDto;
using obnora.DTO.Global.UserDtos;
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

        private readonly DatabaseContext _context;
        private readonly ILogger<AuthRepo> _logger;
        private readonly IJwtToken _jwt;
        private readonly IMailSender _mail;
        private readonly IGoogleCloudStorageService _storageService;
        private readonly IConfiguration _configuration;
        private readonly EmailService _emailService;
        private readonly ITimezoneHelper _timezoneHelper;
        private readonly IAuditLogRepo _auditLogRepo;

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

        public async Task<Object> AddContact(AddContactDto contactDto)
        {
            Guid parentId;
            ResponseType response = new ResponseType();

            // Check if both users and teams are specified
            if (contactDto.teamIds != null && contactDto.teamIds.Any() && contactDto.userIds != null && contactDto.userIds.Any())
            {
                response.StatusCode = 409;
                response.Message = "You cannot specify both users and teams at the same time. Please select either users or teams, but not both.";
                return response;
            }

            ValidationErrorResponse errorResponse = new ValidationErrorResponse();
            Dictionary<string, List<string>> errorList = new Dictionary<string, List<string>>();
            var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                Guid authUserId = _jwt.ExtractUserId();
                var authUser = await _context.Users.FindAsync(authUserId);
                var extractParentId = new ExtractParentId(_context);
                parentId = await extractParentId.GetParentIdAsync(authUserId);

                if (!string.IsNullOrEmpty(contactDto.email))
                {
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

                _context.Contacts.Add(newContact);

                if (contactDto.CustomFields.Count > 0 && contactDto.CustomFields != null)
                {
                    var cfIds = contactDto.CustomFields.Select(x => x.key).ToList();
                    var customFieldTickets = await _context.CustomFieldContacts
                                        .Where(x => cfIds.Contains(x.Id))
                                        .ToListAsync();

                    foreach (var customFieldDto in contactDto.CustomFields)
                    {
                        var customFieldContact = customFieldTickets.FirstOrDefault(cfo => cfo.Id == customFieldDto.key);

                        if (customFieldContact != null)
                        {
                            string label = customFieldContact.FieldName;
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
                                CustomFieldType customFieldType = (CustomFieldType)customFieldContact.CustomFieldType;
                                switch (customFieldType)
                                {
                                    case CustomFieldType.Url:
                                        break;
                                    case CustomFieldType.Checkbox:
                                        if (customFieldContact.IsRequired)
                                        {
                                            if (customFieldDto.value.ToLower() == "true")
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
                                        if (customFieldDto.value == null || customFieldDto.value == "")
                                        {
                                            break;
                                        }
                                        else if (customFieldContact.SubType != null)
                                        {
                                            switch (customFieldContact.SubType)
                                            {
                                                case SubType.DatePicker:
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
                                        if (customFieldDto.value != null)
                                        {
                                            if (customFieldContact.SubType != null)
                                            {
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
                    await transaction.RollbackAsync();
                    errorResponse.Status = 400;
                    errorResponse.customFieldErrors = true;
                    errorResponse.title = "One or more validation errors occurred";
                    errorResponse.Errors = errorList;
                    return errorResponse;
                }


                foreach (var customField in contactDto.CustomFields)
                {
                    ContactCustomField addContactCustomField = new ContactCustomField();
                    addContactCustomField.ContactId = newContact.Id;
                    addContactCustomField.CustomFieldContactId = customField.key;
                    addContactCustomField.FieldValue = customField.value;
                    _context.ContactCustomFields.Add(addContactCustomField);
                }


                await _context.SaveChangesAsync();

                // Handle user and team assignments
                if (authUserId != parentId && (contactDto.teamIds == null || !contactDto.teamIds.Any()))
                {
                    // If the user is not the parent and no teams are specified, assign the contact to the user
                    contactDto.userIds.Add(authUserId);
                }

                // Handle team assignments
                if (contactDto.teamIds != null)
                {
                    foreach (var teamId in contactDto.teamIds)
                    {
                        var contactTeam = new ContactTeam
                        {
                            ContactId = newContact.Id,
                            TeamId = teamId
                        };
                        _context.ContactTeams.Add(contactTeam);
                    }
                    await _context.SaveChangesAsync();
                }

                // Handle user assignments
                if (contactDto.userIds != null)
                {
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

                await CreatContactLog(authUserId, newContact.Id, $"<div><div>Created new contact</div><div style='font-weight: 600;'>{newContact.FirstName} {newContact.LastName}</div></div>");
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

                response.StatusCode = 200;
                response.Message = "Contact created successfully";
                return response;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        private static bool IsDateOnly(string input, out DateTime date)
        {
            return DateTime.TryParseExact(input, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date);
        }

        private static bool IsDateTime(string input, out DateTime dateTime)
        {
            return DateTime.TryParseExact(input, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dateTime);
        }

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

        public static bool IsHour(string timeString)
        {
            string pattern = @"^([01]?[0-9]|2[0-3])$";
            return Regex.IsMatch(timeString, pattern);
        }

        public static bool IsHourMinute(string timeString)
        {
            string pattern = @"^([01]?[0-9]|2[0-3]):([0-5][0-9])$";
            return Regex.IsMatch(timeString, pattern);
        }

        public static bool IsHourMinuteSecond(string timeString)
        {
            string pattern = @"^([01]?[0-9]|2[0-3]):([0-5][0-9]):([0-5][0-9])$";
            return Regex.IsMatch(timeString, pattern);
        }

        public async Task<ResponseType> GetContacts(PaginationFilter paginationFilter, string? Name, string? order, string? sortBy, ContactsFilterBy? filterBy)
        {
            var response = new ResponseType();
            try
            {
                var authUserId = _jwt.ExtractUserId();
                var extractParentId = new ExtractParentId(_context);
                var parentId = await extractParentId.GetParentIdAsync(authUserId);
                var allowedOrganizationForTheUser = new List<Guid>();
                var teamIdsForAuthuser = new List<Guid>();
                var allowedContactIds = new List<Guid?>();
                var customFields = await _context.CustomFieldContacts.Where(x => x.UserId == parentId).ToListAsync();
                var formId = await _context.Forms.Where(x => x.FormName == "Contacts" && x.UserId == parentId).FirstOrDefaultAsync();

                //get team id for auth user
                var teamUsers = await _context.UserTeams.Where(x => x.UserId == authUserId).ToListAsync();

                foreach (var teamUser in teamUsers)
                {
                    teamIdsForAuthuser.Add(teamUser.TeamId);
                }

                //get allowed contact Ids for the auth user
                var contactTeams = await _context.ContactTeams.Where(x => teamIdsForAuthuser.Contains(x.TeamId)).ToListAsync();
                var parentContactTeams = await _context.ContactTeams.Where(x => x.Team.UserId == parentId).ToListAsync();
                var contactUsers = await _context.ContactUsers.Where(x => x.UserId == authUserId || x.User.UserId == parentId).ToListAsync();

                foreach (var contactTeam in contactTeams)
                {
                    allowedContactIds.Add(contactTeam.ContactId);
                }
                foreach (var parentContactTeam in parentContactTeams)
                {
                    allowedContactIds.Add(parentContactTeam.ContactId);
                }
                foreach (var contactUser in contactUsers)
                {
                    allowedContactIds.Add(contactUser.ContactId);
                }
                if (authUserId == parentId)
                {
                    var allContacts = await _context.Contacts.Where(x => x.UserId == authUserId).ToListAsync();
                    foreach (var allContact in allContacts)
                    {
                        allowedContactIds.Add(allContact.Id);
                    }
                }

                var Contacts = await _context.Contacts
                .Include(x => x.Organization)
                    .ThenInclude(x => x.ContactOrganizations)
                        .ThenInclude(x => x.Contact)
                .Include(x => x.Organization)
                    .ThenInclude(x => x.ContactOrganizations)
                        .ThenInclude(x => x.Organization)
                .Include(x => x.CreatedBy)
                .Include(x => x.ContactTeams)
                    .ThenInclude(x => x.Team)
                        .ThenInclude(x => x.User)
                .Include(x => x.ContactUsers)
                    .ThenInclude(x => x.User)
                .Include(x => x.CustomFieldContacts)
                    .ThenInclude(x => x.CustomFieldContact)
                .Where(x => x.UserId == parentId)
                    .Where(x => Name != null && Name != null && Name != "" && Name != "null" ? (x.FirstName.ToLower() + " " + x.LastName.ToLower()).Contains(Name.ToLower()) : true)
                    .Where(x => (Name != null && Name != "" && Name != "string" && Name != "null") && allowedContactIds.Contains(x.Id))
                        .Select(x => new ContactDetailsDto
                        {
                            ContactId = x.Id,
                            organizationId = x.OrganizationId,
                            organizationName = x.Organization != null ? x.Organization.Name : null,
                            firstName = x.FirstName,
                            lastName = x.LastName,

                            title = x.Title,
                            email = x.Email,
                            phone = x.Phone,
                            countryCode = x.CountryCode,
                            imageUrl = x.ImageUrl != null ? x.ImageUrl : null,
                            customFields = x.CustomFieldContacts.Select(cf => new CustomFieldDetails
                            {
                                customFieldId = cf.CustomFieldContactId,
                                customFieldName = cf.CustomFieldContact != null ? cf.CustomFieldContact.FieldName : null,
                                customFieldValue = cf.FieldValue
                            }).ToList(),
                            team = x.ContactTeams.Select(team => new TeamName
                            {
                                teamId = team.TeamId,
                                teamName = team.Team.TeamName
                            }).ToList(),
                            users = x.ContactUsers.Select(user => new UserName
                            {
                                userId = user.UserId,
                                userName = user.User.FirstName + " " + user.User.LastName,
                                userImageUrl = user.User.ImageUrl != null ? user.User.ImageUrl : null,
                                userRole = user.User.UserType
                            }).ToList(),
                            createdOn = x.CreatedOn,
                        })
                        .Where(x => (filterBy.HasValue && filterBy == ContactsFilterBy.NoCompany) ? x.organizationName == null : true)
                        .Where(x => (filterBy.HasValue && filterBy == ContactsFilterBy.HaveCompany) ? x.organizationName != null : true)
                        .Where(x => (filterBy.HasValue && filterBy == ContactsFilterBy.NoEmails) ? (x.email == null || x.email == string.Empty) : true)
                        .Where(x => (filterBy.HasValue && filterBy == ContactsFilterBy.HaveEmails) ? (x.email != null && x.email != string.Empty) : true)
                        .Where(x => Name != null && Name != "" && Name != "null" ?
                            x.firstName != null && x.firstName.ToLower().Contains(Name.ToLower())
                         || x.lastName != null && x.lastName.ToLower().Contains(Name.ToLower())
                         || x.email != null && x.email.ToLower().Contains(Name.ToLower())
                         || x.phone != null && x.phone.ToLower().Contains(Name.ToLower())
                         || x.title != null && x.title.ToLower().Contains(Name.ToLower())
                         || x.organizationName != null && x.organizationName.ToLower().Contains(Name.ToLower())
                         || (x.firstName + " " + x.lastName).ToLower().Contains(Name.ToLower())
                        : true)
                        .ApplySortingOrdering(order, sortBy);

                var count = Contacts.Count();

                var pagedData = await Contacts
                                                .Skip((paginationFilter.pageNumber - 1) * paginationFilter.pageSize)
                                                .Take(paginationFilter.pageSize)
                                                .ToListAsync();

                foreach (var ContactDetails in pagedData)
                {
                    double hours = 0;
                    DateTime lastVisitDateTime = await _context.GuestTokens
                        .Where(x => x.PhoneOrEmail.ToLower() == ContactDetails.email.ToLower() || x.PhoneOrEmail == ContactDetails.phone)
                        .OrderByDescending(x => x.CreatedOn)
                        .Select(x => x.CreatedOn)
                        .LastOrDefaultAsync();
                    string lastVisit = lastVisitDateTime != DateTime.MinValue
                        ? (((hours = (DateTime.UtcNow - lastVisitDateTime).TotalHours) >= 24) && hours < 168 ? $"{(int)(hours / 24)} days ago" :
                            (hours >= 168 && hours < 730) ? ((int)(hours / 168) >= 2 ? $"{(int)(hours / 168)} weeks ago" : $"{(int)(hours / 168)} week ago") :
                            (hours >= 730 && hours < 8760) ? ((int)(hours / 730) >= 2 ? $"{(int)(hours / 730)} months ago" : $"{(int)(hours / 730)} month ago") :
                            hours >= 8760 ? ((int)(hours / 8760) >= 2 ? $"{(int)(hours / 8760)} years ago" : $"{(int)(hours / 8760)} year ago") :
                            (int)hours >= 2 ? $"{(int)hours} hrs ago" : (int)(hours * 60) >= 2 ? $"{(int)(hours * 60)} mins ago" : $"{(int)(hours * 3600)} secs ago")
                        : null;

                    ContactDetails.lastVisit = lastVisit;
                    if (formId != null)
                    {
                        var sections = await _context.Sections
                            .Where(x => x.FormId == formId.Id && x.Status == Status.Active)
                            .ToListAsync();
                        foreach (var section in sections)
                        {
                            var fields = await _context.Fields
                                .Where(x => x.SectionId == section.Id && (x.Type != FieldTypes.Divider && x.Type != FieldTypes.Description) && x.Level == 2 && x.Status == Status.Active)
                                .ToListAsync();
                            foreach (var field in fields)
                            {
                                var values = await _context.FieldsValues
                                    .Where(x => x.FieldId == field.Id && x.ModuleItemId == ContactDetails.ContactId)
                                    .FirstOrDefaultAsync();
                                if (field.Status != Status.InActive)
                                {
                                    var namesString = values != null ? await GetFieldValues(field, values.FieldValue) : "";
                                    ReturnFieldsDto returnFieldDto = new ReturnFieldsDto
                                    {
                                        FieldName = field.Name,
                                        FieldValue = {
                                            OptionValue = namesString,
                                            OptionId = values != null ? values.FieldValue : ""
                                        }
                                    };
                                    ContactDetails.DefaultFields.Add(returnFieldDto);

                                }
                            }
                        }
                    }


                    foreach (var customField in ContactDetails.customFields)
                    {
                        var customFieldValues = await _context.FieldsValues.Where(x => x.ModuleItemId == ContactDetails.ContactId && x.FieldId == customField.customFieldId).FirstOrDefaultAsync();
                        if (customFieldValues != null)
                        {
                            customField.customFieldValue = customFieldValues.FieldValue;
                        }
                        var customFieldContact = await _context.CustomFieldContacts.Where(x => x.Id == customField.customFieldId).FirstOrDefaultAsync();
                        if (customFieldContact != null && customFieldContact.IsPhonePrimary == true && (ContactDetails.phone == null || ContactDetails.phone == ""))
                        {
                            ContactDetails.phone = customField.customFieldValue;
                        }
                    }
                }
                var meta = new
                {
                    pageNumber = paginationFilter.pageNumber,
                    pageSize = paginationFilter.pageSize,
                    totalFilterCount = count,
                    totalCount = Contacts.Count()
                };

                response.Data = pagedData;
                response.MetaData = meta;
                response.StatusCode = 200;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
                return response;
            }
        }
    }
}
