/*
 * Sort keys for email lists: date, sender, size, importance or subject. JSON carries the member
 * names, which match their Display names.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums.Emails;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EmailSortByEnum
{
    [Display(Name = "Date")]
    Date,

    [Display(Name = "From")]
    From,

    [Display(Name = "Size")]
    Size,

    [Display(Name = "Importance")]
    Importance,

    [Display(Name = "Subject")]
    Subject
}
