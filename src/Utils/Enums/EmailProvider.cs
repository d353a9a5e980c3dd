/*
 * Two email providers, Gmail and Outlook, each with a matching Display name.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.Utils.Enums;

public enum EmailProvider
{
    [Display(Name="Gmail")]
    Gmail,
    
    [Display(Name="Outlook")]
    Outlook
}
