/*
 * Fixed survey questions valued 1 and 4; zero names no member.
 */
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SurveyStaticQuestionType
{
    Rating = 1,
    FeedBack = 4,
}
