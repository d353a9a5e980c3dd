/*
 * A list of ids, kept as strings rather than Guids.
 */
namespace obnora.DTO
{
    public class ToggleCategoryRequest
    {
        public List<String> Ids { get; set; }
    }
}
