/*
 * Activity states; Closed is zero, so an unset value reads as Closed.
 */
namespace obnora.Utils.Enums;

public enum ActivityStatusType
{
    Closed,
    Active,
    Queued
}
