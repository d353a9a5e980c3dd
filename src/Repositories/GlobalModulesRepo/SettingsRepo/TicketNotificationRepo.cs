/*
 * Reads and saves the TicketNotification row for the signed-in user's account. Both methods turn
 * the JWT user into the id that GetParentIdAsync returns and key the row by that id, so every user
 * who resolves to the same id shares one row. Get answers 404 when the row is absent, while Update
 * creates it in that case. Exceptions are caught and answered as 500 with the inner exception's
 * message when there is one.
 */
using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.DTO.Global.SettingDto.General;
using obnora.Models;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;

namespace obnora.Repositories.GlobalModulesRepo.SettingsRepo
{
    // The account's ticket notification settings: one TicketNotification row per account owner
    // (sign-up makes it; Update makes it when missing).
    public class TicketNotificationRepo : ITicketNotificationRepo
    {
        private readonly DatabaseContext _context;
        private readonly IJwtToken _jwt;

        public TicketNotificationRepo(DatabaseContext context, IJwtToken jwt)
        {
            _context = context;
            _jwt = jwt;
        }

        public async Task<ResponseType> Get()
        {
            ResponseType response = new ResponseType();
            try
            {
                // The lookup key is the id GetParentIdAsync gives for the token's user, not the
                // token user's own id.
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());
                // AsNoTracking because the row is only read and handed back, so the context does
                // not need to track it.
                var settings = await _context.TicketNotifications.AsNoTracking().FirstOrDefaultAsync(t => t.UserId == parentId);
                if (settings == null)
                {
                    response.StatusCode = 404;
                    response.Message = "Ticket notification settings not found.";
                    return response;
                }
                response.StatusCode = 200;
                response.Message = "Ticket notification settings fetched successfully.";
                response.Data = settings;
                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // The inner message is preferred because EF Core wraps database errors in an outer
                // exception whose own message is general.
                response.Message = ex.InnerException?.Message ?? ex.Message;
                return response;
            }
        }

        public async Task<ResponseType> Update(TicketNotificationDto dto)
        {
            ResponseType response = new ResponseType();
            try
            {
                var parentId = await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());
                // This query is tracked, with no AsNoTracking, so edits to settings are written by
                // the SaveChangesAsync below.
                var settings = await _context.TicketNotifications.FirstOrDefaultAsync(t => t.UserId == parentId);
                if (settings == null)
                {
                    // A missing row is created here under parentId and is inserted by the same
                    // SaveChangesAsync that stamps UpdatedAt.
                    settings = new TicketNotification { UserId = parentId };
                    _context.TicketNotifications.Add(settings);
                }
                // Stamped in UTC on every call, for new and existing rows alike.
                settings.UpdatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Ticket notification settings updated successfully.";
                // Data is the saved entity, including any values the database generated during
                // SaveChangesAsync.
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
    }
}
