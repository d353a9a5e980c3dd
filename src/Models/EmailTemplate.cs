/*
 * A mail template with subject, body, position and access type, placed in one category and owned
 * by a user. It carries team shares and per-user settings.
 */
using obnora.Utils.Enums;
using obnora.Utils.Helper.TimezoneHelpers;
using System.ComponentModel.DataAnnotations.Schema;

namespace obnora.Models;

public class EmailTemplate : BaseModel, ITimezoneAware
{
    public string Name { get; set; } = string.Empty;
    public string? Subject { get; set; }
    public string? Body { get; set; }
    public int Index { get; set; }
    public EmailAccessType AccessType { get; set; }
    public Guid EmailTemplateCategoryId { get; set; }
    public EmailTemplateCategory? EmailTemplateCategory { get; set; }
    public Guid UserId { get; set; }
    /// <summary>
    /// UserId and CreatedById both point at User, so ForeignKey attributes name which column backs
    /// each navigation.
    /// </summary>
    [ForeignKey("UserId")]
    public User? User { get; set; }
    public Guid? CreatedById { get; set; }
    [ForeignKey("CreatedById")]
    public User? CreatedBy { get; set; }
    public ICollection<EmailTemplateTeam>? EmailTemplateTeams { get; set; }
    public ICollection<UserEmailTemplateSettings>? UserEmailTemplateSettings { get; set; }
}
