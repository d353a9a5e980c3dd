/*
 * Activity priority levels, read from and written to JSON by name.
 */
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ActivityPriority
{
    None,
    Low,
    Medium,
    High,
    Critical,
}
