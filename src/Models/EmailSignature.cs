/*
 * A named signature, optionally tied to a mail account and to the user who created it.
 */
namespace obnora.Models;

public class EmailSignature : BaseModel
{
    public Guid? EmailId { get; set; }
    public Email? Email { get; set; }
    public Guid? CreatedById { get; set; }
    public User? CreatedBy { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
}
