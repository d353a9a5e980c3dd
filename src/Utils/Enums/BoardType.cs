/*
 * Board kinds: on hold, escalated, closed and OtherType, with OnHold as the zero default.
 */
namespace obnora.Utils.Enums;
public enum BoardType
{
    OnHold,
    Escalated,
    Closed,
    OtherType
}
