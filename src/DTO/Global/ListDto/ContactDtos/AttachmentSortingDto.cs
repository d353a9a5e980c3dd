/*
 * Defines two attachment sort choices; Display labels Min as ascending and Max as descending.
 */
using obnora.Models;
using System.ComponentModel.DataAnnotations;
using static System.Net.Mime.MediaTypeNames;

namespace obnora.DTO.Global.ListDto.ContactDtos
{

    public enum AttachmentSortBy
    {
        [Display(Name = "Order Ascending")]
        Min,

        [Display(Name = "Order Descending")]
        Max
    }
}
