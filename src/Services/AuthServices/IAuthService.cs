/*
 * Declares user registration from a RegisterDto, returning a ResponseType asynchronously.
 */
using obnora.DTO.Auth;
using obnora.Utils.ResponseTypes;

namespace obnora.Services.AuthServices
{
    public interface IAuthService
    {
        Task<ResponseType> Register(RegisterDto dto);
    }
}
