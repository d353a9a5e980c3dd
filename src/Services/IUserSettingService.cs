/*
 * Declares a parameterless read of user settings, returning a ResponseType.
 */
using obnora.Utils.ResponseTypes;

namespace obnora.Services
{
    public interface IUserSettingService
    {
        Task<ResponseType> GetUserSettings();
    }
}
