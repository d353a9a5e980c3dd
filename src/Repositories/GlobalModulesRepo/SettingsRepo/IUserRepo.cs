/*
 * Declares user administration: unpaged or paged listing with status, name and sort filters,
 * lookup and edit by id, add, delete, invitation token check and re-invite, image upload, profile
 * fetch and status change.
 */
using obnora.DTO.Global.SettingDto.User;
using obnora.DTO.Pagination;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.GlobalModulesRepo.SettingsRepo;

public interface IUserRepo
{
    Task<ResponseType> GetUsers();
    Task<ResponseType> GetUsers(
        PaginationFilter filter,
        UserStatus status,
        string Name,
        string order,
        string sortBy
    );
    Task<ResponseType> GetUserById(Guid id);
    /// <summary>
    /// Deletion takes a DeleteUserDto alongside the id, so callers must supply more than the id.
    /// </summary>
    Task<ResponseType> DeleteUser(Guid id, DeleteUserDto dto);
    Task<ResponseType> EditUser(Guid id, UserDto dto);
    Task<ResponseType> AddUser(AddUserDto dto);
    Task<ResponseType> GetTeamByUserId(Guid id);

    // API for inviting user
    Task<ResponseType> VerifyUserToken(DTO.VerifyUserDto verifyUserDto);
    Task<ResponseType> UploadImageAsync(DTO.EditorImageUploadRequest dto);
    Task<ResponseType> UserProfile();
    Task<ResponseType> UpdateUserStatus(Guid UserId, UserStatus status);
    Task<ResponseType> ReInviteUser(Guid UserId);
}
