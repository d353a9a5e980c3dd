/*
 * Enumerates Organization and Contact, each with a Display name matching its member name.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.Utils.Enums;

public enum ActionTypeEnum
{
    [Display(Name="Organization")]
    Organization,
    
    [Display(Name="Contact")]
    Contact
}
