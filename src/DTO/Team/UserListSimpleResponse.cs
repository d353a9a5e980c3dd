/*
 * Compact user row: id, name, optional designation and whether two-factor sign-in is enabled.
 */
namespace obnora.DTO.TeamDtos
{
    public class UserListSimpleResponse
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string? Designation { get; set; }
        public bool Is2FaEnabled { get; set; }
    }
}
