/*
 * Splits activities into overdue, not overdue or all, valued 0 to 2.
 */
namespace obnora.Utils.Enums;

public enum ActivityFilterNew
{
    OverDueActivities,
    NotOverDueActivities,
    AllActivities,
}
