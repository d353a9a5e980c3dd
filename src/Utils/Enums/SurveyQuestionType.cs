/*
 * Survey question types with explicit values 2, 3 and 4, serialized by name.
 */
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SurveyQuestionType
{
    Dropdown = 2,
    Radio,
    Textarea,
}
