/*
 * Holds the date format, time format and time zone to save; each must be non-empty, and no format
 * is checked.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Global.SettingDto.General
{
    public class UpdateGeneralSettingsDto
    {
        [Required]
        public string DateFormat { get; set; }
        [Required]
        public string TimeFormat { get; set; }
        [Required]
        public string TimeZone { get; set; }
    }
}
