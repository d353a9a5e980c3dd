/*
 * Shapes one contact's survey result for display, with ticket, pipeline, customer, creation time
 * and rating all held as text, plus separate answer lists for configurable and static questions.
 * Text fields start empty and lists start as new empty lists, so unset values read as empty rather
 * than null; only DealId and PipelineId may be null.
 */
namespace obnora.DTO.Survey
{
    public class ContactSurveyDto
    {
        public Guid Id { get; set; }
        public Guid? DealId { get; set; }
        public Guid? PipelineId { get; set; }
        public string SurveyName { get; set; } = string.Empty;
        public string TicketId { get; set; } = string.Empty;
        public string PipelineName { get; set; } = string.Empty;
        public string CustomerEmail { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string Created_at { get; set; } = string.Empty;
        public string Ratting { get; set; } = string.Empty;
        public List<CustomerSurveyWithQuesAnsDto> Questions { get; set; } = new List<CustomerSurveyWithQuesAnsDto>();
        public List<CustomerSurveyWithStaticQuesAnsDto> StaticQuestions { get; set; } = new List<CustomerSurveyWithStaticQuesAnsDto>();
    }

    /// <summary>
    /// Wraps one static-question answer under a property named Questions; it has no initializer, so
    /// it stays null until assigned.
    /// </summary>
    public class CustomerSurveyWithStaticQuesAnsDtoMain
    {
        public CustomerSurveyWithStaticQuesAnsDto Questions { get; set; }
    }

    public class CustomerSurveyWithQuesAnsDtoMain
    {
        public CustomerSurveyWithQuesAnsDto Questions { get; set; }
    }
}
