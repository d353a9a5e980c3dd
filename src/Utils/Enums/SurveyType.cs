/*
 * Survey kinds; the only member, salesSurvey, is 1, so zero is undefined.
 */
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SurveyType
{
    salesSurvey = 1
}
