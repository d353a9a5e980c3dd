/*
 * Input kinds a custom field can take, serialized to JSON as member names.
 */
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums.CustomFields;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CustomFieldType
{
    Checkbox,
    Date,
    Email,
    Number,
    Radio,
    Tel,
    Text,
    Dropdown,
    Time,
    Url
}
