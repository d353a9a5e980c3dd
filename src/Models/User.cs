/*
 * User account: required name and email, contact and job fields, status, an optional parent user,
 * role and settings row, and login state. One block of fields holds pending email and phone codes,
 * another holds two-factor, authenticator and timeout settings, and the collections link the user
 * to teams, licences, roles, pipelines, contacts, logs, deals, templates and the rows this user
 * created.
 */
using System.ComponentModel.DataAnnotations.Schema;
using obnora.Utils.Enums;
using obnora.Utils.Helper.TimezoneHelpers;
using System.ComponentModel.DataAnnotations;

namespace obnora.Models;

public class User : BaseModel, ITimezoneAware
{
    /// <summary>
    /// Required marks Name and Email as mandatory for data-annotation validation.
    /// </summary>
    [Required]
    public string Name { get; set; } = string.Empty;
    [Required]
    public string Email { get; set; } = string.Empty;
    public string? Password { get; set; }
    public string? Phone { get; set; }
    public string? CountryCode { get; set; }
    public string? Designation { get; set; }
    public UserStatus Status { get; set; }
    /// <summary>
    /// ParentId and Parent link this user to another User row; a null ParentId leaves the link
    /// unset.
    /// </summary>
    public Guid? ParentId { get; set; }
    public User? Parent { get; set; }
    public Guid? RoleId { get; set; }
    public Role? Role { get; set; }
    public Guid? SettingId { get; set; }
    /// <summary>
    /// ForeignKey ties the Setting navigation to SettingId here, not to the UserId that UserSetting
    /// itself holds.
    /// </summary>
    [ForeignKey("SettingId")]
    public UserSetting? Setting { get; set; }
    public bool IsFirstLogin { get; set; }
    public DateTime? LastAccessAt { get; set; }

    /// <summary>
    /// Pending codes for email and phone, each paired with its own time field.
    /// </summary>
    public string? Otp { get; set; }
    public string? EmailOtp { get; set; }
    public DateTime? EmailOTPTime { get; set; }
    public string? PhoneOTP { get; set; }
    public DateTime? PhoneOTPTime { get; set; }
    public bool IsEmailEnable { get; set; }
    public bool IsPhoneEnable { get; set; }

    public bool Is2FaEnabled { get; set; }
    public bool IsAdmin2FaConfigured { get; set; }
    public DateTime? LastMfaVerifiedAt { get; set; }
    /// <summary>
    /// Timeout hours and minutes are strings, so callers must parse them before using them as
    /// numbers.
    /// </summary>
    public TimeoutTypeEnum MfaTimeoutType { get; set; }
    public string? MfaTimeoutHour { get; set; }
    public string? MfaTimeoutMinutes { get; set; }
    public LogoutTimeoutTypeEnum LogoutTimeoutType { get; set; }
    public string? LogoutTimeoutHour { get; set; }
    public string? LogoutTimeoutMinute { get; set; }
    public bool IsTwoFactorEnabled { get; set; }
    public string? AuthenticatorKey { get; set; }
    public AuthenticatorTypeEnum AuthenticatorType { get; set; }

    /// <summary>
    /// These collections are nullable and stay null until loaded or assigned.
    /// </summary>
    public ICollection<UserTeam>? UserTeams { get; set; }
    public ICollection<AssignLicense>? AssignLicenses { get; set; }
    public ICollection<Role>? Roles { get; set; }
    public ICollection<Pipeline>? Pipelines { get; set; }
    public ICollection<Contact>? Contacts { get; set; }
    public ICollection<ContactLog>? ContactLogs { get; set; }
    public ICollection<ContactUser>? ContactUsers { get; set; }
    public ICollection<OrganizationLog>? OrganizationLogs { get; set; }
    public ICollection<OrganizationUser>? OrganizationUsers { get; set; }
    public ICollection<DealLog>? DealLogs { get; set; }
    public ICollection<DealUser>? DealUsers { get; set; }
    public ICollection<AuditLog>? AuditLogs { get; set; }
    public ICollection<ReasonRemark>? ReasonRemarks { get; set; }
    public ICollection<NoteTemplate>? NoteTemplates { get; set; }
    public ICollection<UserNoteTemplateSettings>? UserNoteTemplateSettings { get; set; }
    public ICollection<UserEmailTemplateSettings>? UserEmailTemplateSettings { get; set; }
    public ICollection<Tag>? CreatedTags { get; set; }
    public ICollection<Team>? CreatedTeams { get; set; }
    public ICollection<DealType>? CreatedDeals { get; set; }
    public ICollection<Reason>? CreatedReasons { get; set; }
    public ICollection<EmailTemplate>? CreatedEmailTemplates { get; set; }
    public ICollection<NoteTemplate>? CreatedNoteTemplates { get; set; }
    public ICollection<Email>? CreatedEmails { get; set; }
    public ICollection<Activity>? CreatedActivities { get; set; }
    /// <summary>
    /// Defaults to true, so a newly built user counts as available until set otherwise.
    /// </summary>
    public bool IsAvailable { get; set; } = true;
}
