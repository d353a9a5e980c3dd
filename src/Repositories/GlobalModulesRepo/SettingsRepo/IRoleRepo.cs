/*
 * Declares role queries and changes: full and dropdown role lists, module type and app module
 * lists, permission lookups by search text or by id, and add, edit and delete of roles.
 */
using obnora.DTO.Global.SettingDto.RoleDtos;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.GlobalModulesRepo.SettingsRepo;

public interface IRoleRepo
{
    Task<ResponseType> GetRoles();
    Task<ResponseType> GetRolesDdl();
    Task<ResponseType> GetRolesModuleType();
    Task<ResponseType> GetAppModule();

    Task<ResponseType> GetRolePermission(String Search);
    Task<ResponseType> GetRolePermissionById(Guid id);
    Task<ResponseType> AddRole(RoleDto roleDto);
    Task<ResponseType> EditRole(EditRoleDto roleDto);
    Task<ResponseType> DeleteRole(Guid id);
}
