/*
 * Preset contact-list filters by creation and modification recency, serialized to JSON as member
 * names.
 */
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums.ContactEnums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ContactsFilterBy
{
    AllContacts,
    NewLastWeek,
    NewThisWeek,
    RecentlyCreatedContacts,
    RecentlyModifiedContacts
}
