/*
 * Shapes of roles and their per-module permissions. Creating a role sends a name and a list of
 * RolePermissionDto entries, each with an app module id, four flags and an optional
 * VisibilityLevel. Editing sends the role id and per-module entries whose create, update and
 * delete flags and IsCloned are nullable. Viewing returns permissions grouped by category, with
 * the visibility level as a string.
 */
using System.ComponentModel.DataAnnotations;
using obnora.Utils.Enums.RoleEnums;

namespace obnora.DTO.Global.SettingDto.RoleDtos
{
    public class RoleDto
    {
        [Required]
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Appmodulelists defaults to an empty list, so a role sent without entries binds with no
        /// permissions rather than null.
        /// </summary>
        public List<RolePermissionDto> Appmodulelists { get; set; } = new();
    }

    public class RolePermissionDto
    {
        public Guid AppModuleId { get; set; }
        /// <summary>
        /// The four flags are plain bools, so a flag absent from the body binds as false.
        /// </summary>
        public bool ISView { get; set; }
        public bool ISCreate { get; set; }
        public bool ISUpdate { get; set; }
        public bool ISDelete { get; set; }
        public VisibilityLevel? VisibilityLevel { get; set; }
    }

    public class EditRoleDto
    {
        public Guid Id { get; set; }
        [Required]
        public string Name { get; set; } = string.Empty;
        public List<EditRolePermissionDto> Appmodulelists { get; set; } = new();
    }

    // Id is the app module's id (RoleRepo.EditRole matches it with Permission.AppModuleId).
    public class EditRolePermissionDto
    {
        public Guid Id { get; set; }
        public bool ISView { get; set; }
        /// <summary>
        /// Unlike ISView, these flags are nullable, so an edit body can leave them null.
        /// </summary>
        public bool? ISCreate { get; set; }
        public bool? ISUpdate { get; set; }
        public bool? ISDelete { get; set; }
        public bool? IsCloned { get; set; }
        public VisibilityLevel? VisibilityLevel { get; set; }
    }

    public class ViewRoleDTO
    {
        public Guid RoleId { get; set; }
        public string RoleName { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? FormattedCreatedAt { get; set; }
        public string? FormattedUpdatedAt { get; set; }
        public List<ViewPermissionCategoryDTO> PermissionsCategory { get; set; } = new();
    }

    public class ViewPermissionCategoryDTO
    {
        public string CategoryName { get; set; } = string.Empty;
        public List<ViewPermissionDTO> Permissions { get; set; } = new();
    }

    public class ViewPermissionDTO
    {
        public Guid Id { get; set; }
        public Guid AppModuleId { get; set; }
        public string AppModuleName { get; set; } = string.Empty;
        public bool IsView { get; set; }
        public bool? IsCreate { get; set; }
        public bool? IsUpdate { get; set; }
        public bool? IsDelete { get; set; }
        public string? VisibilityLevel { get; set; }
        public bool? IsCloned { get; set; }
    }
}
