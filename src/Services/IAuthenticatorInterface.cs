/*
 * Declares fetching an authenticator key, adding an authenticator from a token request, and
 * removing one.
 */
using obnora.DTO;
using obnora.Utils.ResponseTypes;

namespace obnora.Services
{
    public interface IAuthenticatorInterface
    {
        Task<ResponseType> GetAuthenticatorKeyAsync();
        Task<ResponseType> AddAuthenticatorAsync(CreateAuthTokenRequest request);
        Task<ResponseType> RemoveAuthenticatorAsync();
    }
}
