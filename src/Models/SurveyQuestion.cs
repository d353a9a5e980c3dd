/*
 * One survey question: its text, a numeric type code, a static flag and answers stored as a JSON
 * string.
 */
namespace obnora.Models;

public class SurveyQuestion : BaseModel
{
    public bool isStatic { get; set; } = false;
    public Guid SurveyId { get; set; }
    public Survey? Survey { get; set; }
    public string Question { get; set; } = string.Empty;
    // SurveyQuestionType, or SurveyStaticQuestionType when isStatic
    public int QuestionType { get; set; }
    public string AnswersJSON { get; set; } = string.Empty;
}
