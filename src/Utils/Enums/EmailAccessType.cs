/*
 * Email account access kinds; Dedicated equals Personal, so the two compare equal.
 */
namespace obnora.Utils.Enums;

public enum EmailAccessType
{
    Personal,
    Shared,
    Dedicated = Personal
}
