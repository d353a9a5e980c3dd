/*
 * Reads and writes the date format, time format and time zone kept in one UserSettings row per
 * resolved owner id. Both public methods take the user id from the JWT and map it through
 * ExtractParentId.GetParentIdAsync, so the settings row belongs to the resolved id rather than
 * directly to the caller. Update works as an upsert: it creates the row when none exists or edits
 * it in place, with each helper saving at once. It then reloads the caller's user with settings to
 * issue a fresh token. Exceptions from any step come back as a 500 response.
 */
using obnora.Configurations;
using obnora.DTO.Global.SettingDto.General;
using obnora.Models;
using obnora.Utils.TokenClaims;
using obnora.Utils;
using Microsoft.EntityFrameworkCore;
using obnora.Utils.ResponseTypes;
using obnora.Utils.Helper;

namespace obnora.Repositories.GlobalModulesRepo.SettingsRepo
{
    public class GeneralRepo : IGeneralRepo
    {
        #region Fields

        private readonly DatabaseContext _context;
        private readonly IJwtToken _jwt;
        #endregion
        #region Constructor
        public GeneralRepo(DatabaseContext context, IJwtToken jwt)
        {
            _context = context;
            _jwt = jwt;
        }

        #endregion
        #region Get 
        public async Task<ResponseType> Get()
        {
            ResponseType response = new ResponseType();
            try
            {
                // The extracted id is turned into a string and parsed back as a Guid; a value that
                // is not a valid Guid throws FormatException, which the catch returns as a 500.
                var userId = Guid.Parse(_jwt.ExtractUserId().ToString());
                var ParentTask = new ExtractParentId(_context);
                var ParentId = await ParentTask.GetParentIdAsync(userId);

                // Retrieve the general setting for the current user
                var settings = await _context.UserSettings
                    .Where(setting => setting.UserId == ParentId)
                    .FirstOrDefaultAsync();

                // If settings are not found, return a response indicating so
                if (settings == null)
                {
                    // A missing row is reported as 404 rather than filled with defaults; a row
                    // only comes into being through Update.
                    response.StatusCode = 404;
                    response.Message = "settings not found.";
                    return response;
                }

                // Return the settings as the response data
                response.StatusCode = 200;
                response.Message = "settings fetched successfully.";
                // The tracked entity itself is returned as Data.
                response.Data = settings;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        #endregion
        #region Update 
        public async Task<ResponseType> Update(UpdateGeneralSettingsDto dto)
        {
            ResponseType response = new ResponseType();
            try
            {
                var userId = Guid.Parse(_jwt.ExtractUserId().ToString());
                var ParentTask = new ExtractParentId(_context);
                var ParentId = await ParentTask.GetParentIdAsync(userId);

                // Retrieve the general setting for the current user
                var userSetting = await _context.UserSettings
                    .Where(setting => setting.UserId == ParentId)
                    .FirstOrDefaultAsync();

                // Exactly one of the two helpers runs, and each saves its own change before the
                // user is reloaded below.
                if (userSetting == null)
                {
                    // If settings don't exist, create new ones
                    await CreateNewSettings(dto, ParentId);
                }
                else
                {
                    // Update the existing settings
                    await UpdateExistingSettings(dto, userSetting);
                }

                // Retrieve updated user
                var user = await _context.Users
                    .Include(x => x.Setting)
                    .FirstOrDefaultAsync(x => x.Id == userId);

                response.StatusCode = 200;
                response.Message = "settings updated successfully.";
                // The token is built from the user looked up by the caller's own id, not ParentId,
                // with Setting included, after the settings change has already been saved.
                response.Data = _jwt.GenerateToken(user);
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        #endregion
        #region private methods

        // Method to create new settings
        private async Task CreateNewSettings(UpdateGeneralSettingsDto dto, Guid parentId)
        {
            try
            {
                // The new row takes all three values from the dto and is owned by the resolved id
                // that Update passes in.
                var settings = new UserSetting
                {
                    DateFormat = dto.DateFormat,
                    TimeFormat = dto.TimeFormat,
                    TimeZone = dto.TimeZone,
                    UserId = parentId
                };



                _context.UserSettings.Add(settings);
                await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
                // Rethrows without altering the exception, so Update's catch builds the 500
                // response.
                throw;
            }
        }

        // Method to update existing settings
        private async Task UpdateExistingSettings(UpdateGeneralSettingsDto dto, UserSetting settings)
        {
            try
            {
                settings.DateFormat = dto.DateFormat;
                settings.TimeFormat = dto.TimeFormat;
                settings.TimeZone = dto.TimeZone;
                // UpdatedAt is set in UTC only on this edit path; CreateNewSettings does not set
                // it.
                settings.UpdatedAt = DateTime.UtcNow;


                _context.UserSettings.Update(settings);
                // Passing true accepts all tracked changes on success, the same as the
                // parameterless overload.
                await _context.SaveChangesAsync(true);
            }
            catch (Exception)
            {
                throw;
            }
        }



        #endregion

    }
}
