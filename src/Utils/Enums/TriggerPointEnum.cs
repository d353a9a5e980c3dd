/*
 * Moments that set off a trigger: when a ticket is created or moved.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.Utils.Enums;
public enum TriggerPointEnum
{
    [Display(Name="TicketCreation")]
    TicketCreation,
    
    [Display(Name="TicketMoving")]
    TicketMoving
}
