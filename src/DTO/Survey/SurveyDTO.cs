/*
 * Defines the survey data shapes: input models with a title, survey type, pipeline id and two
 * question lists, checked by data annotation attributes, and view models that add ids, author,
 * timestamps and pipeline details. Question ids are optional on input but required on the view
 * models.
 */
using obnora.Utils.Enums;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Survey
{
    public class SurveyDto
    {
        [Required]
        public string Title { get; set; } = string.Empty;
        [Required]
        public SurveyType SurveyType { get; set; }
        public Guid PipelineId { get; set; }
        /// <summary>
        /// Both question lists start empty, so a survey sent without them has no questions instead
        /// of null lists.
        /// </summary>
        public List<SurveyStaticQuestionDto> StaticQuestions { get; set; } = new List<SurveyStaticQuestionDto>();
        public List<SurveyQuestionDto> Questions { get; set; } = new List<SurveyQuestionDto>();
    }

    public class SurveyStaticQuestionDto
    {
        /// <summary>
        /// Nullable, so a question can be sent without an id.
        /// </summary>
        public Guid? Id { get; set; }
        [Required]
        public SurveyStaticQuestionType QuestionType { get; set; }
        [Required]
        public string Question { get; set; } = string.Empty;
        public List<string> AnswerOptions { get; set; } = new List<string>();
    }

    public class SurveyQuestionDto
    {
        public Guid? Id { get; set; }
        [Required]
        public SurveyQuestionType QuestionType { get; set; }
        [Required]
        public string Question { get; set; } = string.Empty;
        public List<string> AnswerOptions { get; set; } = new List<string>();
    }

    public class SurveyVM
    {
        public Guid Id { get; set; }
        public string Title { get; set; } = string.Empty;
        public SurveyType SurveyType { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
        public DateTime Created_at { get; set; }
        public DateTime? Updated_at { get; set; }
        /// <summary>
        /// Day comes first, then the month, the four-digit year and 24-hour time; "/" and ":" take
        /// the current culture's separators.
        /// </summary>
        public string FormattedCreatedAt => Created_at.ToString("dd/MM/yyyy HH:mm:ss");
        /// <summary>
        /// The null-conditional returns null while Updated_at is unset.
        /// </summary>
        public string? FormattedUpdatedAt => Updated_at?.ToString("dd/MM/yyyy HH:mm:ss");
        public PipelineInfo Pipeline { get; set; } = new PipelineInfo();
        public List<SurveyStaticQuestionVM> StaticQuestions { get; set; } = new List<SurveyStaticQuestionVM>();
        public List<SurveyQuestionVM> Questions { get; set; } = new List<SurveyQuestionVM>();
    }


    public class PipelineInfo
    {
        public Guid Id { get; set; }
        /// <summary>
        /// No initializer, so Name stays null until it is assigned.
        /// </summary>
        public string Name { get; set; }
    }

    public class SurveyStaticQuestionVM
    {
        public Guid Id { get; set; }
        public SurveyStaticQuestionType QuestionType { get; set; }
        public string Question { get; set; } = string.Empty;
        public string AnswersJSON { get; set; } = string.Empty;
        public List<string> AnswerOptions { get; set; } = new List<string>();
    }
}
