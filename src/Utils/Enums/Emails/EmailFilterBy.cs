/*
 * Quick filters for email lists, such as unread, important, addressed to me or with attachments.
 * JSON and Display names both use the exact member names.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums.Emails;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EmailFilterByEnum
{
    [Display(Name = "All")]
    All,

    [Display(Name = "Unread")]
    Unread,

    [Display(Name = "Important")]
    Important,

    [Display(Name = "ToMe")]
    ToMe,

    [Display(Name = "HasAttachments")]
    HasAttachments,

    [Display(Name = "InvitesMe")]
    InvitesMe
}
