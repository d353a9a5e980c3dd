/*
 * Declares reading and updating general settings; Get takes no argument and Update takes
 * UpdateGeneralSettingsDto.
 */
using obnora.DTO.Global.SettingDto.General;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.GlobalModulesRepo.SettingsRepo;

public interface IGeneralRepo
{
    Task<ResponseType> Get();
    Task<ResponseType> Update(UpdateGeneralSettingsDto dto);
}
