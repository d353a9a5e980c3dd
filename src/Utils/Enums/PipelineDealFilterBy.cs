/*
 * Deal filters for pipeline views by overdue state and activities, serialized by name; BOARD comes
 * last with value 7.
 */
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PipelineDealFilterBy
{
    All,
    Overdue,
    NotOverdue,
    ActivitiesDueToday,
    WithoutActivities,
    OverdueActivities,
    AfterClosureReply
    , BOARD // DealController's default
}
