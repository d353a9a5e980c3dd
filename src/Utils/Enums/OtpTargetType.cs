/*
 * Target of a one-time code, email or phone number, with matching Display names.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.Utils.Enums;
public enum OtpTargetType
{
    [Display(Name="Email")]
    Email,
    
    [Display(Name="PhoneNumber")]
    PhoneNumber
}
