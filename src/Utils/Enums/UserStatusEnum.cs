/*
 * User account states, declared as UserStatus; Active is zero, so an unset value reads as Active.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.Utils.Enums;

public enum UserStatus
{
    [Display(Name="Active")]
    Active,
    
    [Display(Name="InActive")]
    InActive,
    
    [Display(Name="Pending")]
    Pending,
    
    [Display(Name="Invited")]
    Invited,

    [Display(Name="Deleted")]
    Deleted
}
