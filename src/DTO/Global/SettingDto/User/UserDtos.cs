/*
 * User management shapes: the user listing with role, teams and status, the invitation and update
 * requests, and the delete request. AddUserDto and UserDto share the name, designation, phone,
 * role and team fields. Only the invitation also takes the e-mail, which is checked for format.
 */
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Global.SettingDto.User
{
    // Users of the account as UserRepo.GetUsers lists them.
    public class ViewUserDTO
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string UserEmail { get; set; } = string.Empty;
        public string? Designation { get; set; }
        public string? Role { get; set; }
        public Guid? RoleId { get; set; }
        public List<ViewUserTeamDTO>? Teams { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? FormattedCreatedAt { get; set; }
        public string? FormattedUpdatedAt { get; set; }
        public string? Phone { get; set; }
        public string? CountryCode { get; set; }
        public string Status { get; set; } = string.Empty;
    }

    /// <summary>
    /// This ViewUserTeamDTO holds a team id and name, while the same-named type in the TeamDtos
    /// namespace holds a user id and name; a using directive decides which one a file gets.
    /// </summary>
    public class ViewUserTeamDTO
    {
        public Guid TeamId { get; set; }
        public string TeamName { get; set; } = string.Empty;
    }

    // Invite a user into the account: the sub-user gets the role and the teams.
    public class AddUserDto
    {
        [Required]
        public string Name { get; set; } = string.Empty;
        [Required, EmailAddress]
        public string Email { get; set; } = string.Empty;
        public string? Designation { get; set; }
        public string? Phone { get; set; }
        public string? CountryCode { get; set; }
        [Required]
        public Guid RoleId { get; set; }
        /// <summary>
        /// TeamIds defaults to empty, so a user may be added to no team.
        /// </summary>
        public List<Guid> TeamIds { get; set; } = new();
    }

    public class UserDto
    {
        [Required]
        public string Name { get; set; } = string.Empty;
        public string? Designation { get; set; }
        public string? Phone { get; set; }
        public string? CountryCode { get; set; }
        [Required]
        public Guid RoleId { get; set; }
        public List<Guid> TeamIds { get; set; } = new();
    }

    // The user who takes over what the deleted user owned.
    public class DeleteUserDto
    {
        public Guid ReassignedId { get; set; }
        /// <summary>
        /// StorageReassignedId is a nullable int, unlike the Guid ReassignedId.
        /// </summary>
        public int? StorageReassignedId { get; set; }
    }
}
