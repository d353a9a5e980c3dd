/*
 * Picks the column a contact search matches: survey, pipeline or client name.
 */
namespace obnora.Utils.Enums;

public enum ContactSearchByCol
{
    SurveyName,
    PipelineName,
    ClientName
}
