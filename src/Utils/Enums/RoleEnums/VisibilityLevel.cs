/*
 * Role visibility scope, self, team or all, serialized to JSON by name.
 */
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums.RoleEnums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VisibilityLevel
{
    Self,
    Team,
    All
}
