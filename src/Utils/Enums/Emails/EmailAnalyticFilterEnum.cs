/*
 * Chooses whether email analytics cover all items or only selected ones.
 */
namespace obnora.Utils.Enums.Emails;

public enum EmailAnalyticFilterEnum
{
    All,
    Selected
}
