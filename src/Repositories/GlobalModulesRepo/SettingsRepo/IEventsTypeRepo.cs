/*
 * Declares event type CRUD; listing takes plain page and pageSize integers, and update uses its
 * own DTO type with the id passed separately.
 */
using obnora.DTO.Global.SettingDto.EventsTypeDtos;
using obnora.Utils.ResponseTypes;

namespace obnora.Repositories.GlobalModulesRepo.SettingsRepo
{
    public interface IEventsType
    {
        Task<ResponseType> AddEventType(EventTypeDto eventDto);
        Task<ResponseType> GetEventType(int page, int pageSize);
        Task<ResponseType> UpdateEventType(UpdateEventTypeDto eventDto, Guid Id);
        Task<ResponseType> DeleteEventType(Guid id);
    }
}
