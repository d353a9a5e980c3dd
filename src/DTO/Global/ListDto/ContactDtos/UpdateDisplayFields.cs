/*
 * Sets whether one field is shown and at which index position.
 */
namespace obnora.DTO.Global.ListDto.ContactDtos
{
    public class UpdateDisplayFields

    {
        public Guid FieldId { get; set; }

        public bool IsDisplayed { get; set; }

        public int Index { get; set; }
    }
}
