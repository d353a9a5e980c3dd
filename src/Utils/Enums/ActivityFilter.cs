/*
 * Date-window choices for filtering activities, from All through Overdue.
 */
namespace obnora.Utils.Enums;

public enum ActivityFilter
{
    All,
    Yesterday,
    Today,
    Tomorrow,
    CurrentWeek,
    Overdue
}
