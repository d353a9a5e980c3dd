/*
 * Dashboard time windows; matches AnalyticsFilterBy member for member, so shared members share
 * values, and adds Last72Hours last.
 */
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums.Dashboard;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DashboardFilterBy
{
    Today,
    Week,
    Month,
    Quarter,
    Yesterday,
    LastWeek,
    LastMonth,
    LastQuarter,
    Last72Hours
}
