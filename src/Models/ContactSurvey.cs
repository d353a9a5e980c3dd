/*
 * Records one survey for a client name and email, tied to a Survey, a pipeline and a user. It
 * holds an optional ticket id and its question rows.
 */
namespace obnora.Models
{
    public class ContactSurvey : BaseModel
    {
        public Guid SurveyId { get; set; }
        public Survey Survey { get; set; } = null!;
        public string ClientName { get; set; } = string.Empty;
        public string ClientEmail { get; set; } = string.Empty;
        public string? TicketId { get; set; }  
        public Guid PipelineId { get; set; }
        public Pipeline Pipeline { get; set; } = null!;
        /// <summary>
        /// This collection starts as an empty list, so a new instance has no null collection here.
        /// </summary>
        public ICollection<ContactSurveyQuestion> ContactSurveyQuestions { get; set; } = new List<ContactSurveyQuestion>();
        public Guid UserId { get; set; }
        public User User { get; set; } = null!;
    }
}
