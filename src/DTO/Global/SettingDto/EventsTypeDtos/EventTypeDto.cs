/*
 * Defines the inputs for creating and updating an event type; both need a name and a color, and
 * the update form also needs the Id of the type to change.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Global.SettingDto.EventsTypeDtos
{
    public class EventTypeDto
    {
        [Required]
        [DisplayName("event type")]
        public string EventType { get; set; }

        /// <summary>
        /// Required rejects empty strings, but any non-empty text is accepted as a color.
        /// </summary>
        [Required]
        [DisplayName("color")]
        public string Color { get; set; }
    }

    public class UpdateEventTypeDto
    {
        [Required]
        public Guid Id { get; set; }

        [Required]
        [DisplayName("event type")]
        public string EventType { get; set; }

        [Required]
        [DisplayName("color")]
        public string Color { get; set; }
    }
}
