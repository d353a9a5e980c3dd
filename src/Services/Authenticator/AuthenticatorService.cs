/*
 * Manages the signed-in user's two-factor authenticator record: reading it, storing a supplied
 * key, and clearing it. Each public method gets the user id from the JWT service and loads the
 * matching user row from the database context. It returns a ResponseType with a status code and
 * message rather than throwing. A missing user gives 403, and any exception gives 500 carrying the
 * inner exception's message when there is one. The add and remove methods change the tracked user
 * entity and persist it with one SaveChangesAsync call.
 */
using obnora.Configurations;
using obnora.DTO;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.EntityFrameworkCore;

namespace obnora.Services
{
    /// <summary>
    /// Holds no state beyond the two injected services, so each method stands alone and the methods
    /// need no calling order.
    /// </summary>
    public class AuthenticatorService : IAuthenticatorInterface
    {
        private readonly IJwtToken _jwt;
        /// <summary>
        /// The context tracks the user it loads, so SaveChangesAsync persists the property changes
        /// without an explicit Update call.
        /// </summary>
        private readonly DatabaseContext _context;
        public AuthenticatorService(IJwtToken jwt, DatabaseContext context)
        {
            _jwt = jwt;
            _context = context;
        }

        /// <summary>
        /// Get authenticator details for the logged in user.
        /// </summary>
        public async Task<ResponseType> GetAuthenticatorKeyAsync()
        {
            ResponseType response = new ResponseType();
            try
            {
                // A failure here or in the query below is caught and turned into a 500 response
                // instead of propagating.
                Guid userId = _jwt.ExtractUserId();

                var user = await _context.Users.Where(x => x.Id == userId).FirstOrDefaultAsync();

                // A user id that matches no row is treated as having no active session, so the
                // method returns 403 rather than 404.
                if(user == null)
                {
                    response.StatusCode = 403;
                    response.Message = "There is no active user session found. Please log in to continue.";
                    return response;
                }

                // Built before the two-factor check so both success branches return the same
                // shape, with AuthenticatorKey left at its default when it is withheld.
                var authResponse = new AuthenticatorTokenResponse
                {
                    Id = user.Id,
                    IsTwoFactorEnabled = user.IsTwoFactorEnabled,
                };

                // When two-factor is off the call still succeeds with 200 and withholds the key.
                if (!user.IsTwoFactorEnabled)
                {
                    response.StatusCode = 200;
                    response.Message = "No authenticator is currently set up for your account. Please add one to continue.";
                    response.Data = authResponse;
                    return response;
                }


                authResponse.AuthenticatorKey = user.AuthenticatorKey;

                response.StatusCode = 200;
                response.Message = "Authenticator details fetched successfully";
                response.Data = authResponse;
                return response;

            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // Uses only the first-level inner exception's message when one exists, otherwise
                // the exception's own message.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Add Authenticator for the logged in user. It will update user data in the database.
        /// </summary>
        public async Task<ResponseType> AddAuthenticatorAsync(CreateAuthTokenRequest request)
        {
            ResponseType response = new ResponseType();
            try
            {
                Guid userId = _jwt.ExtractUserId();

                var user = await _context.Users.Where(x => x.Id == userId).FirstOrDefaultAsync();

                if(user == null)
                {
                    response.StatusCode = 403;
                    response.Message = "There is no active user session found. Please log in to continue.";
                    return response;
                }

                // request.Token is stored as the key as-is; a null request would throw here and
                // come back as a 500.
                user.AuthenticatorKey = request.Token;
                // The type is always set to Google, whatever the request holds.
                user.AuthenticatorType = AuthenticatorTypeEnum.Google;
                user.IsTwoFactorEnabled = true;

                // All three property changes go out in one SaveChangesAsync, so they are saved
                // together or not at all.
                await _context.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Congrats! You have successfully added the authenticator.";
                return response;

            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        /// <summary>
        /// Remove Authenticator for the logged in user. It will update user data in the database.
        /// </summary>
        public async Task<ResponseType> RemoveAuthenticatorAsync()
        {
            ResponseType response = new ResponseType();
            try
            {
                Guid userId = _jwt.ExtractUserId();

                var user = await _context.Users.Where(x => x.Id == userId).FirstOrDefaultAsync();

                if(user == null)
                {
                    response.StatusCode = 403;
                    response.Message = "There is no active user session found. Please log in to continue.";
                    return response;
                }

                // Nothing is checked first, so removing when no authenticator exists still returns
                // 200; the type is reset to the same Google value the add method sets.
                user.AuthenticatorKey = null;
                user.AuthenticatorType = AuthenticatorTypeEnum.Google;
                user.IsTwoFactorEnabled = false;

                await _context.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Congrats! You have successfully removed the authenticator.";
                return response;

            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }
    }
}
