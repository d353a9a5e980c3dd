/*
 * A user's date, time, time zone and currency preferences.
 */
namespace obnora.Models;

public class UserSetting : BaseModel
{
    public Guid UserId { get; set; }
    public string? DateFormat { get; set; }
    public string? TimeFormat { get; set; }
    public string? TimeZone { get; set; }
    public string? Currency { get; set; }
    /// <summary>
    /// Defaults to 72 hours for a new settings row.
    /// </summary>
    public int NotRespondedHours { get; set; } = 72;
}
