/*
 * Team requests and listings. Create and edit both take a required name and member user ids, and
 * rename takes the team id. The list row carries the team, its creator and its members as user
 * id-name pairs.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Global.SettingDto.TeamDtos
{
    public class TeamDto
    {
        [Required]
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// UserIds defaults to empty, so a team can be sent with no members.
        /// </summary>
        public List<Guid> UserIds { get; set; } = new();
    }

    public class EditUserTeam
    {
        [Required]
        public string Name { get; set; } = string.Empty;
        public List<Guid> UserIds { get; set; } = new();
    }

    public class UpdateTeamDto
    {
        public Guid Id { get; set; }
        [Required]
        public string Name { get; set; } = string.Empty;
    }

    public class ViewTeamListDto
    {
        public Guid Id { get; set; }
        public Guid TeamId { get; set; }
        public string TeamName { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? FormattedCreatedAt { get; set; }
        public string? FormattedUpdatedAt { get; set; }
        /// <summary>
        /// Teams lists user id-name pairs using this namespace's ViewUserTeamDTO, which differs
        /// from the team-shaped type of the same name in the User settings namespace.
        /// </summary>
        public List<ViewUserTeamDTO>? Teams { get; set; }
        public string? CreatedBy { get; set; }
    }

    public class ViewUserTeamDTO
    {
        public Guid UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
    }
}
