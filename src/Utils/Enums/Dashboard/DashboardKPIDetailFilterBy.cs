/*
 * Breaks dashboard KPI detail down by team or by user; JSON uses member names.
 */
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums.Dashboard;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DashboardKPIDetailFilterBy
{
    Team,
    User
}
