/*
 * Returns the settings record of the user named in the current token. The user and its Setting
 * navigation are loaded in one query, and the outcome is reported as a ResponseType status code
 * and message instead of an exception.
 */
using System;
using System.Linq;
using obnora.Configurations;
using obnora.Utils.TokenClaims;
using obnora.Utils.ResponseTypes;
using System.Threading.Tasks;
using AutoMapper;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using FluentValidation.Results;
using obnora.Models;

namespace obnora.Services
{
    public class UserSettingService : IUserSettingService
    {
        readonly IJwtToken _jwt;
        readonly DatabaseContext _context;

        public UserSettingService(IJwtToken jwt, DatabaseContext context)
        {
            _jwt = jwt;
            _context = context;
        }

        public async Task<ResponseType> GetUserSettings()
        {
            var response = new ResponseType();
            try
            {
                var userId = _jwt.ExtractUserId();
                // Include loads the related settings in the same query, so user.Setting is filled
                // in. It is null when the user has no related settings row.
                var user = await _context.Users.Include(user => user.Setting).Where(user => user.Id == userId).FirstOrDefaultAsync();
                if (user == null)
                {
                    response.StatusCode = 404;
                    response.Message = "No such user found with the user id.";
                    return response;
                }

                response.StatusCode = 200;
                response.Message = "User details fetched successfully.";
                // Only the settings object is returned, not the user entity.
                response.Data = user.Setting;
                return response;
            }
            catch (Exception ex)
            {
                // Any failure in reading the token or querying becomes a 500 carrying the
                // exception's own message.
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }
    }
}
