/*
 * Dashboard ticket counters, serialized by name: four status totals first, then overdue,
 * not-overdue and closed groups, each a total followed by high, medium and low priority counts.
 */
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums.Dashboard;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DashboardKPI
{
    TotalTickets,
    OpenTickets,
    OnHoldTickets,
    EscalatedTickets,
    TotalOverdueTickets,
    HighPriorityOverdueTickets,
    MediumPriorityOverdueTickets,
    LowPriorityOverdueTickets,
    TotalNotOverdueTickets,
    HighPriorityNotOverdueTickets,
    MediumPriorityNotOverdueTickets,
    LowPriorityNotOverdueTickets,
    TotalClosedTickets,
    HighPriorityClosedTickets,
    MediumPriorityClosedTickets,
    LowPriorityClosedTickets,
}
