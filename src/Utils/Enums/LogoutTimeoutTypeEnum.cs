/*
 * Logout timeout modes, default, custom or never, each with a matching Display name.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.Utils.Enums;
public enum LogoutTimeoutTypeEnum
{
    [Display(Name="Default")]
    Default,
    
    [Display(Name="Custom")]
    Custom,

    [Display(Name="Never")]
    Never
}
