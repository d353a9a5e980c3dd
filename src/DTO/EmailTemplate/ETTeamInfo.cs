/*
 * Holds a team's Guid identifier together with its name.
 */
namespace obnora.DTO.EmailTemplate
{
    public class ETTeamInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
