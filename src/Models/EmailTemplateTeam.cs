/*
 * Join row sharing one e-mail template with one team.
 */
namespace obnora.Models;

public class EmailTemplateTeam : BaseModel
{
    public Guid EmailTemplateId { get; set; }
    public Guid TeamId { get; set; }
    public EmailTemplate? EmailTemplate { get; set; }
    public Team? Team { get; set; }
}
