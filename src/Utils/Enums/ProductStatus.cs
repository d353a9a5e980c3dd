/*
 * Product states; InActive is zero, so an unset status reads as inactive.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.Utils.Enums;
    public enum ProductStatus
    {
        [Display(Name="InActive")]
        InActive,
        [Display(Name="Active")]
        Active
    }
