/*
 * Data-annotation attributes that check single request fields, mostly by looking up ids in the
 * database. Each database check resolves DatabaseContext from the ValidationContext's service
 * provider, so validation must run with a provider that can supply it. Most attributes treat null
 * as valid and leave requiredness to other attributes. The exceptions are ValidGuid,
 * ConditionalTimeValidation when its flag is true, and TeamIdsRequiredIfShared when access is
 * Shared. Those last two read a sibling property of the validated object by reflection to decide
 * whether the value matters.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using obnora.Configurations;
using obnora.Models;
using Microsoft.EntityFrameworkCore;
using obnora.Utils.Enums;

namespace obnora.Filters;
public class UserExistsAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value == null)
        {
            return ValidationResult.Success;
        }

        // The value must be an IReadOnlyList<Guid>, such as a List<Guid> or an array; any other
        // type makes this cast throw InvalidCastException instead of returning a validation error.
        var userIds = (IReadOnlyList<Guid>)value;
        var dbContext = (DatabaseContext?)validationContext.GetService(typeof(DatabaseContext));
         
        // Runs one Any query per id and stops at the first id that is missing. An empty list runs
        // no query and passes. For ids [a, b] where only a exists, the second query returns false
        // and the whole list fails.
        bool anyNotExistingUserId = userIds.Select(userId => dbContext!.Users.Any(t => t.Id == userId)).Any(userExists => !userExists);
        if (!anyNotExistingUserId)
        { 
            return ValidationResult.Success;
        }
          var errorMessage = "One of the provided user id doesn't exist in the database.";
        return new ValidationResult(errorMessage);
    }
}

public class TeamIdsExistsAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value == null)
        {
            return ValidationResult.Success;
        }

        var teamIds = (IReadOnlyList<Guid>)value;
        var dbContext = (DatabaseContext?)validationContext.GetService(typeof(DatabaseContext));

        // This is the same per-id lookup as UserExists, run against Teams, so an empty list
        // passes.
        bool anyNotExistingTeamId = teamIds.Select(teamId => dbContext!.Teams.Any(t => t.Id == teamId)).Any(teamExists => !teamExists);

        if (!anyNotExistingTeamId)
        {
            return ValidationResult.Success;
        }

        var errorMessage = "One of the provided team id doesn't exist in the database.";
        return new ValidationResult(errorMessage);
    }
}

public class TeamExistsAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value == null)
        {
            return ValidationResult.Success;
        }

        // Takes a single boxed Guid rather than a list. Guid.Empty is still looked up, so it fails
        // unless a row has that id.
        var teamId = (Guid)value;
        var dbContext = (DatabaseContext?)validationContext.GetService(typeof(DatabaseContext));
        bool teamExists = dbContext!.Teams.Any(b => b.Id == teamId);

        if (teamExists)
        {
            return ValidationResult.Success;
        }
        return new ValidationResult("The specified team id does not exist in the database.");
    }
}


public class ContactExistsAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value == null)
        {
            return ValidationResult.Success;
        }


        var contactIds = (IReadOnlyList<Guid>)value;
        var dbContext = (DatabaseContext?)validationContext.GetService(typeof(DatabaseContext));

        // This is the same per-id lookup as UserExists, run against Contacts.
        bool anynotExistingContactId = contactIds.Select(contactId => dbContext!.Contacts.Any(t => t.Id == contactId)).Any(contactExists => !contactExists);

        if (!anynotExistingContactId)
        {
            return ValidationResult.Success;
        }

        var errorMessage = "One of the provided contact id doesn't exist in the database.";
        return new ValidationResult(errorMessage);
    }
}
public class OrganizationExistsAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value == null)
        {
            return ValidationResult.Success;
        }

        // Here the id arrives as a string, and the cast throws if a Guid is passed instead. Text
        // such as "abc" fails the format check before any query runs.
        bool isGuid = Guid.TryParse((string?)value, out Guid organizationId);

        if (!isGuid)
            return new ValidationResult("The specified organization id is an invalid Guid format. Please provide a valid Guid!");

        var dbContext = (DatabaseContext?)validationContext.GetService(typeof(DatabaseContext));

        bool organizationExists = dbContext!.Organizations.Any(b => b.Id == organizationId);

        if (organizationExists)
        {
            return ValidationResult.Success;
        }
        return new ValidationResult("The specified organization id does not exist in the database.");
    }
}

public class BoardExistsAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value == null)
        {
            return ValidationResult.Success;
        }

        // An unset Guid counts as no stage chosen and is rejected before any query runs, with a
        // message worded for the user.
        if ((Guid)value == Guid.Empty)
        {
            return new ValidationResult("Please select any stage to proceed.");

        }

        var boardId = (Guid)value;
        var dbContext = (DatabaseContext)validationContext.GetService(typeof(DatabaseContext));
        bool boardExists = dbContext.Boards.Any(b => b.Id == boardId);

        if (boardExists)
        {
            return ValidationResult.Success;
        }
        return new ValidationResult("The specified stage does not exist in the database.");
    }
}

public class PipelineExistsAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value == null)
        {
            return ValidationResult.Success;
        }

        // The value must be a boxed Guid; a string id makes this cast throw.
        var pipelineId = (Guid)value;
        var dbContext = (DatabaseContext?)validationContext.GetService(typeof(DatabaseContext));
        bool pipelineExists = dbContext!.Pipelines.Any(b => b.Id == pipelineId);

        if (pipelineExists)
        {
            return ValidationResult.Success;
        }
        return new ValidationResult("The specified pipelineId does not exist in the database.");
    }
}

public class DealExistsAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value == null || value == "")
        {
            return ValidationResult.Success;
        }

        // Text that is not a Guid also passes, by falling through to the final return. Only a
        // well-formed Guid is looked up in Deals.
        bool isGuid = Guid.TryParse(value.ToString(), out Guid dealId);

        if (isGuid)
        {
            var dbContext = (DatabaseContext?)validationContext.GetService(typeof(DatabaseContext));

            // A missing context is a setup error, so it throws rather than reporting a validation
            // failure.
            if (dbContext is null)
            {
                throw new InvalidOperationException("DatabaseContext could not be retrieved from ValidationContext.");
            }

            bool DealExists = dbContext.Deals.Any(b => b.Id == dealId);

            if (DealExists == false)
            {
                return new ValidationResult("The specified DealId does not exist in the database.");
            }

            return ValidationResult.Success;
        }
        return ValidationResult.Success;
    }
}

public class ValidGuidAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object value, ValidationContext validationContext)
    {
        // Null, any non-string value, unparsable text and the all-zero Guid all fail. A property
        // typed as Guid therefore always fails here, because its boxed value is not a string.
        if (value is not string guidString || !Guid.TryParse(guidString, out Guid guid) || guid == Guid.Empty)
        {
            return new ValidationResult($"The field {validationContext.DisplayName} must be a valid non-empty GUID.");
        }

        return ValidationResult.Success;
    }
}


public class PriceGreaterThanZeroAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        // Only decimal values are checked, so null, int or double values pass unchecked. For
        // example, 0m and -1.5m fail while 0.01m passes.
        if (value is decimal price)
        {
            if (price <= 0)
            {
                return new ValidationResult("price must be greater than 0.");
            }
        }

        return ValidationResult.Success;
    }
}

public class DealTypeExistsAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value == null)
        {
            return ValidationResult.Success;
        }

        // The value must be a boxed Guid, as in PipelineExists.
        var dealTypeId = (Guid)value;
        var dbContext = (DatabaseContext?)validationContext.GetService(typeof(DatabaseContext));
        bool dealTypeExists = dbContext!.DealTypes.Any(b => b.Id == dealTypeId);

        if (dealTypeExists)
        {
            return ValidationResult.Success;
        }
        return new ValidationResult("The specified dealTypeId does not exist in the database.");
    }
}


public class EmailExistsAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value == null)
        {
            return ValidationResult.Success;
        }

        var userEmail = (string)value;
        var dbContext = (DatabaseContext?)validationContext.GetService(typeof(DatabaseContext));
        // This check is the reverse of the others: it succeeds only when no user already has this
        // exact email.
        bool emailExist = dbContext!.Users.Any(b => b.Email == userEmail);

        if (!emailExist)
        {
            return ValidationResult.Success;
        }
        return new ValidationResult("The email has already been taken.");
    }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
public class ValidDateFormatAttribute : ValidationAttribute
{
    /// <summary>
    /// Holds the exact-format pattern given where the attribute is applied, such as "yyyy-MM-dd".
    /// </summary>
    private readonly string _dateFormat;

    public ValidDateFormatAttribute(string dateFormat)
    {
        _dateFormat = dateFormat;
    }

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value == null || string.IsNullOrEmpty(value.ToString()))
        {
            return ValidationResult.Success;
        }

        // A null provider means the current culture is used. The whole text must match the format,
        // so with "yyyy-MM-dd" a value that carries a trailing time part fails.
        if (!DateTime.TryParseExact(value.ToString(), _dateFormat, null, System.Globalization.DateTimeStyles.None, out _))
        {
            return new ValidationResult($"The field {validationContext.DisplayName} is not in a valid date format ({_dateFormat}).");
        }

        return ValidationResult.Success;
    }
}


public class ConditionalTimeValidationAttribute : ValidationAttribute
{
    private readonly string _booleanPropertyName;

    public ConditionalTimeValidationAttribute(string booleanPropertyName)
    {
        _booleanPropertyName = booleanPropertyName;
    }

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        // Finds the controlling property by name on the validated object's type. A wrong name
        // becomes a validation error rather than an exception.
        var booleanProperty = validationContext.ObjectType.GetProperty(_booleanPropertyName);

        if (booleanProperty == null)
        {
            return new ValidationResult($"Unknown property: {_booleanPropertyName}");
        }

        // The sibling property must hold a bool; a null or non-bool value makes this cast throw.
        var booleanValue = (bool)booleanProperty.GetValue(validationContext.ObjectInstance)!;

        // If SetTimeAndDuration is false, skip validation
        if (!booleanValue)
        {
            return ValidationResult.Success;
        }

        // Ensure Time is provided when SetTimeAndDuration is true
        if (value == null)
        {
            return new ValidationResult("Time is required when SetTimeAndDuration is true.");
        }

        // Validate Time format (HH:mm)
        if (value is TimeOnly || TimeOnly.TryParse(value.ToString(), out _))
        {
            // Passes a TimeOnly value or any text that TimeOnly.TryParse accepts under the current
            // culture, so text with seconds, like "10:30:15", also passes despite the HH:mm
            // message.
            return ValidationResult.Success;
        }

        return new ValidationResult($"Invalid time format. Please use HH:mm format.");
    }

}

public class ActivityStatusExistAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        // A boxed Guid.Empty, or its string form, counts as not set and passes along with null and
        // empty text.
        if (value == null || value == "" || value.ToString() == Guid.Empty.ToString())
        {
            return ValidationResult.Success;
        }

        // Text that is not a Guid passes by falling through to the final return; only a parsed
        // Guid reaches the lookup.
        bool isGuid = Guid.TryParse(value.ToString(), out Guid activityStatusId);

        if (isGuid)
        {
            var dbContext = (DatabaseContext?)validationContext.GetService(typeof(DatabaseContext));

            if (dbContext is null)
            {
                throw new InvalidOperationException("DatabaseContext could not be retrieved from ValidationContext.");
            }

            bool ActivityStatusIdExists = dbContext.ActivityStatuses.Any(b => b.Id == activityStatusId);

            if (ActivityStatusIdExists == false)
            {
                return new ValidationResult("The specified ActivityStatus id does not exist in the database.");
            }

            return ValidationResult.Success;
        }
        return ValidationResult.Success;
    }
}

public class ActivityTypeExistAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value == null || value == "")
        {
            return ValidationResult.Success;
        }

        // Same flow as ActivityStatusExist, except that an all-zero Guid is not skipped and is
        // looked up.
        bool isGuid = Guid.TryParse(value.ToString(), out Guid activityType);

        if (isGuid)
        {
            var dbContext = (DatabaseContext?)validationContext.GetService(typeof(DatabaseContext));

            if (dbContext is null)
            {
                throw new InvalidOperationException("DatabaseContext could not be retrieved from ValidationContext.");
            }

            bool ActivityTypeExists = dbContext.ActivityTypes.Any(b => b.Id == activityType);

            if (ActivityTypeExists == false)
            {
                return new ValidationResult("The specified ActivityType id does not exist in the database.");
            }

            return ValidationResult.Success;
        }
        return ValidationResult.Success;
    }
}

public class TeamIdsRequiredIfSharedAttribute : ValidationAttribute
{
    private readonly string _accessTypePropertyName;

    public TeamIdsRequiredIfSharedAttribute(string accessTypePropertyName)
    {
        _accessTypePropertyName = accessTypePropertyName;
    }

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        // Reads the access-type property named at the attribute site; an unknown name becomes a
        // validation error.
        var accessTypeProperty = validationContext.ObjectType.GetProperty(_accessTypePropertyName);

        if (accessTypeProperty == null)
        {
            return new ValidationResult($"Unknown access type: {_accessTypePropertyName}");
        }

        // The property must hold an EmailAccessType; the cast throws on null or on any other type.
        var accessType = (EmailAccessType)accessTypeProperty.GetValue(validationContext.ObjectInstance)!;

        if (accessType == EmailAccessType.Shared)
        {
            // When access is Shared, the value must be a List<Guid> with at least one id, so null
            // or an array fails. For other access types, any value passes, including null.
            if (value is not List<Guid> teamIds || teamIds.Count == 0)
            {
                return new ValidationResult("Team Ids are required when Access Type is Shared.");
            }
        }

        return ValidationResult.Success;
    }
}
