/*
 * Answer records for contact surveys, in two kinds that differ only in the enum typing the
 * question. Dynamic questions use SurveyQuestionType and static ones SurveyStaticQuestionType. The
 * WithQuesAns subclasses add nothing, and ContactSurveyKPIsDto holds totals, average and
 * per-rating counts.
 */
using obnora.Utils.Enums;

namespace obnora.DTO.Survey
{
    // one answer of a contact survey; stored as JSON in ContactSurveyQuestion.SurveyQuestions
    public class CustomerSurveyAnswerVM
    {
        public Guid QuestionId { get; set; }
        public string Question { get; set; } = string.Empty;
        public SurveyQuestionType QuestionType { get; set; }
        /// <summary>
        /// Stored as text whatever the question type.
        /// </summary>
        public string Answer { get; set; } = string.Empty;
    }

    public class CustomerSurveyStaticAnswerVM
    {
        public Guid QuestionId { get; set; }
        public string Question { get; set; } = string.Empty;
        public SurveyStaticQuestionType QuestionType { get; set; }
        public string Answer { get; set; } = string.Empty;
    }

    public class CustomerSurveyWithQuesAnsDto : CustomerSurveyAnswerVM { }

    public class CustomerSurveyWithStaticQuesAnsDto : CustomerSurveyStaticAnswerVM { }

    public class ContactSurveyKPIsDto
    {
        public int TotalSurveys { get; set; }
        public double AverageRating { get; set; }
        // share (%) of rated surveys with a rating of 4 or 5
        public double SatisfactionRate { get; set; }
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public Dictionary<int, int> RatingCounts { get; set; } = new();
    }
}
