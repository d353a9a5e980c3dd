/*
 * Supported authenticator apps, each with a Display name equal to its member name.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.Utils.Enums;

public enum AuthenticatorTypeEnum
{
    [Display(Name="Google")]
    Google,
    
    [Display(Name="Microsoft")]
    Microsoft,
    
    [Display(Name="Authy")]
    Authy
}
