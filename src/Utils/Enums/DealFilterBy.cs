/*
 * Preset deal-list filters, including closing-month and MyDeals variants, exchanged in JSON as
 * member names.
 */
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DealFilterBy
{
    All,
    ClosingNextMonth,
    ClosingThisMonth,
    MyDeals,
    MyDealsClosingNextMonth
}
