/*
 * Email provider kinds. JSON carries the capitalized member names while the Display names are
 * lowercase, so code that reads one form must not expect the other.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace obnora.Utils.Enums;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EmailProviderType
{
    [Display(Name = "outlook")]
    Outlook,

    [Display(Name = "gmail")]
    Gmail,

    [Display(Name = "yahoo")]
    Yahoo,

    [Display(Name = "icloud")]
    Icloud
}
