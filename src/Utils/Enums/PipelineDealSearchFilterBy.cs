/*
 * Field a pipeline deal search matches on. None and NONE are separate members with values 0 and 9,
 * and All is 10.
 */
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PipelineDealSearchFilterBy
{
    None,
    TicketId,
    TicketName,
    Contact,
    Organization,
    Tag,
    AssignTo,
    Type,
    Remark
    , NONE, All // defaults of DealController and DealRepo
}
