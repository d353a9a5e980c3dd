namespace obnora.Models;

public class UserEmailTemplateSettings : BaseModel
{
    public Guid UserId { get; set; }
    public User? User { get; set; }
    public Guid EmailTemplateId { get; set; }
    // named NoteTemplate by DatabaseContext, but it is the EmailTemplate that EmailTemplateId points at
    public EmailTemplate? NoteTemplate { get; set; }
    public int? Index { get; set; }
}
