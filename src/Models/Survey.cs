/*
 * Survey of a given type and title on a pipeline, owned by a user with an optional creator,
 * holding its questions and contact survey links.
 */
using System.ComponentModel.DataAnnotations.Schema;
using obnora.Utils.Enums;

namespace obnora.Models;

public class Survey : BaseModel
{
    public Guid PipelineId { get; set; }
    public ICollection<ContactSurvey>? ConatctSurveys { get; set; }
    public string Title { get; set; } = string.Empty;
    public SurveyType SurveyType { get; set; }
    public Pipeline? Pipeline { get; set; }
    public Guid UserId { get; set; }
    [ForeignKey("UserId")]
    public User? User { get; set; }
    public Guid? CreatedById { get; set; }
    [ForeignKey("CreatedById")]
    public User? CreatedBy { get; set; }
    /// <summary>
    /// Starts as an empty list, so code can add questions without a null check.
    /// </summary>
    public ICollection<SurveyQuestion> SurveyQuestions { get; set; } = new List<SurveyQuestion>();
}
