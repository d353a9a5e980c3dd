/*
 * Defines the view models for survey questions and for customer survey submissions. A question
 * carries its type, its answer options and an answers payload as a JSON string. A submission
 * carries a required token and a list of surveys. Each survey separates configurable answers from
 * static ones and is tagged with a SurveyType.
 */
using obnora.Utils.Enums;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Survey
{
    public class SurveyQuestionVM
    {
        public Guid Id { get; set; }
        public SurveyQuestionType QuestionType { get; set; }
        public List<string> AnswerOptions { get; set; } = new List<string>();
        public string Question { get; set; } = string.Empty;
        /// <summary>
        /// Answers are kept as a raw JSON string rather than a typed list, so callers parse it
        /// themselves; it defaults to empty.
        /// </summary>
        public string AnswersJSON { get; set; } = string.Empty;
    }

    public class GroupedSurveyVM
    {
        public string? Title { get; set; }
        public List<SurveyVM>? Surveys { get; set; }
    }

    public class CustomerSurveyTokenVM
    {
        public string? TicketId { get; set; }
        public Guid? UserId { get; set; }
    }

    public class ContactSurveyVM
    {
        /// <summary>
        /// With default settings Required rejects both a missing token and an empty one, so the
        /// empty default fails validation unless a token is sent.
        /// </summary>
        [Required]
        public string Token { get; set; } = string.Empty;
        public List<CustomerSurveysVM> Surveys { get; set; } = new List<CustomerSurveysVM>();

        public string? ClientName { get; set; }
        public string? ClientEmail { get; set; }
    }

    public class CustomerSurveysVM
    {
        public List<CustomerSurveyAnswerVM> QuesAns { get; set; } = new List<CustomerSurveyAnswerVM>();
        public List<CustomerSurveyStaticAnswerVM> StaticQuesAns { get; set; } = new List<CustomerSurveyStaticAnswerVM>();
        public SurveyType SurveyType { get; set; }
    }

    public class CustomerSurveyStaticAnswerVMMain
    {
        /// <summary>
        /// Holds a single static answer; it has no initializer, so it is null unless set.
        /// </summary>
        public CustomerSurveyStaticAnswerVM Questions { get; set; }
    }
}
