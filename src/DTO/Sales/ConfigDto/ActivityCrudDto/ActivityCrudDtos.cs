/*
 * Request and view shapes for activity statuses and activity types. The add and update type
 * requests each hold only a name.
 */
using obnora.Utils.Enums;

namespace obnora.DTO.Sales.ConfigDto.ActivityCrudDto;

// Requests of ActivityStatusRepo and ActivityTypeRepo, with the fields that they read.
public class ActivityStastusDto
{
    public string Name { get; set; } = string.Empty;
    public string? Color { get; set; }
    /// <summary>
    /// The same enum is called StatusType on input but Type in ViewActivityStatusDto, so mapping
    /// must set it by name.
    /// </summary>
    public ActivityStatusType StatusType { get; set; }
}

public class ActivityTypeAddDto
{
    public string Name { get; set; } = string.Empty;
}

public class ActivityTypeUpdateDto
{
    public string Name { get; set; } = string.Empty;
}

public class ViewActivityStatusDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Color { get; set; }
    /// <summary>
    /// Date is text while CreatedAt and UpdatedAt are DateTime, so any formatting of Date happens
    /// before it is set.
    /// </summary>
    public string? Date { get; set; }
    public ActivityStatusType Type { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
