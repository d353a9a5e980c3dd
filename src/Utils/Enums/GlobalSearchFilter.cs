/*
 * Scopes a global search to all records, deals, organizations or contacts.
 */
namespace obnora.Utils.Enums;

public enum GlobalSearchFilter
{
    All,
    Deals,
    Organization,
    Contact,
}
