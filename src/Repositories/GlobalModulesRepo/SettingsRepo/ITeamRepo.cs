/*
 * Declares team and membership operations, including dropdowns scoped to a deal, team listings,
 * lookups by team id, and creation, update and removal of teams and user memberships.
 */
using obnora.DTO.Global.SettingDto.TeamDtos;
using obnora.DTO.Pagination;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.GlobalModulesRepo.SettingsRepo;

public interface ITeamRepo
{
    Task<ResponseType> GetTeamUsersForActivityDDL(Guid dealId);
    Task<ResponseType> GetUsersTeamsForActivityDDL(Guid dealId);
    Task<ResponseType> GetTeams();
    /// <summary>
    /// The parameterless GetTeams overload has no paging; this one adds a PaginationFilter, a name
    /// filter and order and sortBy strings.
    /// </summary>
    Task<ResponseType> GetTeams(
        PaginationFilter filter,
        string Name,
        string order,
        string sortBy
    );

    Task<ResponseType> GetGetTeamsDdl();
    Task<ResponseType> GetUsersDdl();
    Task<ResponseType> GetLicensesDdl();
    Task<ResponseType> GetUserTeam();
    Task<ResponseType> GetTeam(Guid id);
    Task<ResponseType> GetTeam_pipelines_products_deals(Guid id);
    Task<ResponseType> DeleteTeam(Guid id, Guid TeamId);
    Task<ResponseType> DeleteUserTeam(Guid id, Guid TeamId);
    Task<ResponseType> CreateTeam(TeamDto teamDto);
    Task<ResponseType> EditUserTeam(Guid id, EditUserTeam dto);
    Task<ResponseType> UpdateTeam(UpdateTeamDto updateTeamDto);
    Task<ResponseType> GetUsersList();
}
