/*
 * Reads and updates ticket notification settings, using TicketNotificationDto from the general
 * settings DTO namespace.
 */
using obnora.DTO.Global.SettingDto.General;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.GlobalModulesRepo.SettingsRepo;

public interface ITicketNotificationRepo
{
    Task<ResponseType> Get();
    Task<ResponseType> Update(TicketNotificationDto dto);
}
