/*
 * Preset organization-list filters, in the same order and with the same values as
 * ContactsFilterBy, serialized as member names.
 */
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums.OrganizationEnums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OrganizationFilterBy
{
    AllOrganizations,
    NewLastWeek,
    NewThisWeek,
    RecentlyCreatedOrganizations,
    RecentlyModifiedOrganizations
}
