/*
 * Repeat intervals for activities, exchanged in JSON as member names.
 */
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ActivityRepeat
{
    Everyday,
    EveryWeek,
    EveryMonth,
    EveryYear,
    Custom,
}
