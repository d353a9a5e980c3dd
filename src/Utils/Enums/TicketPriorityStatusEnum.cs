/*
 * Ticket priority levels with Display names. High is 1 and Low is 3, so among these a larger
 * number means lower priority. NONE and All follow as 4 and 5.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.Utils.Enums;
    public enum TicketPriorityStatusEnum
    {
        [Display(Name="None")]
        None,

        [Display(Name="High")]
        High,
        
        [Display(Name="Medium")]
        Medium,
        
        [Display(Name="Low")]
        Low
        , NONE, All // defaults of DealController and DealRepo
    }
