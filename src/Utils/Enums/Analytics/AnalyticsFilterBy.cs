/*
 * Analytics time windows, current and previous periods, exchanged in JSON as member names.
 */
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums.Analytics;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AnalyticsFilterBy
{
    Today,
    Week,
    Month,
    Quarter,
    Yesterday,
    LastWeek,
    LastMonth,
    LastQuarter
}
