namespace obnora.Models;

public class Survey : BaseModel
{
    public Guid PipelineId { get; set; }
    public ICollection<ContactSurvey>? ConatctSurveys { get; set; }
}
