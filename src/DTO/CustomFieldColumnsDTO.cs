/*
 * One column, given by an optional id and key, with isCustom starting as false.
 */
namespace obnora.DTO
{
    public class CustomFieldColumnsDto
    {
        public Guid? id { get; set; }
        public string? key { get; set; }
        public bool? isCustom { get; set; } = false;
    }
}
