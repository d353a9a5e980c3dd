/*
 * Timeout modes, default, custom or fix, with matching Display names.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.Utils.Enums;
public enum TimeoutTypeEnum
{
    [Display(Name="Default")]
    Default,
    
    [Display(Name="Custom")]
    Custom,

    [Display(Name="Fix")]
    Fix
}
