/*
 * Creates, pages through, updates and deletes event-type records, each a name and a color, for the
 * calling user. Each public method first reads the user id from the JWT through _jwt, then
 * resolves it with ExtractParentId.GetParentIdAsync. That resolved id is stamped as the owner on
 * new rows and used as a filter on every read, update and delete, so users that resolve to the
 * same id see the same records. Failures are caught and returned as a ResponseType with status 500
 * instead of being thrown.
 */
using AutoMapper;
using obnora.Configurations;
using obnora.DTO.Global.SettingDto.EventsTypeDtos;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using System.Net.Mail;
using System.Security.Claims;

namespace obnora.Repositories.GlobalModulesRepo.SettingsRepo
{
    public class EventsTypeRepo : IEventsType
    {
        #region Feilds
        /// <summary>
        /// Shared by all methods and also handed to each new ExtractParentId, so the owner lookup
        /// runs on the same context.
        /// </summary>
        private readonly DatabaseContext _dbContext;
        /// <summary>
        /// Source of the caller's user id; every method calls ExtractUserId on it before touching
        /// the database.
        /// </summary>
        private readonly IJwtToken _jwt;
        #endregion

        #region Constructor
        public EventsTypeRepo(DatabaseContext dbContext,IJwtToken jwt)
        {
            _dbContext = dbContext;
            _jwt = jwt;
        }
        #endregion

        #region AddEventType
        public async Task<ResponseType> AddEventType(EventTypeDto eventDto)
        {
            try
            {
                var userId = _jwt.ExtractUserId();
                var parentTask = new ExtractParentId(_dbContext);
                Guid userIdFromToken;

                // The row is owned by the resolved id, not the raw token id, which is why the
                // read, update and delete queries filter on this same resolved value.
                userIdFromToken = await parentTask.GetParentIdAsync(userId);

                var eventsType = new Models.EventsType
                {
                    EventType = eventDto.EventType,
                    Color = eventDto.Color,
                    UserId = userIdFromToken // Assign the user ID from the token
                };

                // Add the event type to the database
                _dbContext.EventsTypes.Add(eventsType);
                // Nothing is persisted until this call; if it throws, the catch below returns a
                // 500 carrying only the outer exception's message.
                await _dbContext.SaveChangesAsync();

                return new ResponseType
                {
                    StatusCode = 200,
                    Message = "Event type created successfully"
                };
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = $"Error occurred: {ex.Message}"
                };
            }
        }
        #endregion

        #region GetEventType
        public async Task<ResponseType> GetEventType(int page, int pageSize)
        {
            // Declared dynamic so Data can be set to the anonymous paging object built below; its
            // members are bound at runtime.
            dynamic response = new ResponseType();

            try
            {
                var userId = _jwt.ExtractUserId();
                var ParentTask = new ExtractParentId(_dbContext);
                var userid = await ParentTask.GetParentIdAsync(userId);
                // The total is counted in a separate query over the same owner filter, so the
                // paging flags reflect all matching rows, not just this page.
                var totalEventTypesCount = await _dbContext.EventsTypes.Where(o => o.UserId == userid).CountAsync();

                // Pages are 1-based: page 2 with pageSize 10 skips 10 rows and takes up to 10.
                var eventTypes = await _dbContext.EventsTypes
                 .Where(o => o.UserId == userid)
                 .Skip((page - 1) * pageSize)
                 .Take(pageSize)
                 .ToArrayAsync();

                // Dynamically set the Data based on the result of the query
                response.StatusCode = 200;
                response.Message = "Data found.";
                // Worked example: 25 rows, page 2, pageSize 10 gives HasNextPage true (20 < 25),
                // HasPreviousPage true and TotalPages 3 (ceiling of 2.5).
                response.Data = new
                {
                    HasNextPage = page * pageSize < totalEventTypesCount,
                    HasPreviousPage = page > 1,
                    Page = page,
                    TotalCount = totalEventTypesCount,
                    TotalPages = (int)Math.Ceiling((double)totalEventTypesCount / pageSize),
                    Data = eventTypes
                };

                return response;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                // When an inner exception exists, its message is returned instead of the outer
                // one's.
                response.Message = ex.InnerException?.Message ?? ex.Message;

                return response;
            }
        }
        #endregion


        #region UpdateEventType
        public async Task<ResponseType> UpdateEventType(UpdateEventTypeDto eventDto, Guid Id)
        {
            try
            {
                var response = new ResponseType();
                var userId = _jwt.ExtractUserId();
                var parentTask = new ExtractParentId(_dbContext);
                var parentId = await parentTask.GetParentIdAsync(userId);

                // Find the event type by its ID within the user's organisation
                var evntType = await _dbContext.EventsTypes.FirstOrDefaultAsync(e => e.Id == Id && e.UserId == parentId);

                // If the event type is found
                if (evntType != null)
                {
                    // Update the event type properties
                    evntType.EventType = eventDto.EventType;
                    evntType.Color = eventDto.Color;
                    evntType.UpdatedAt = DateTime.UtcNow; // Assuming you want to update the timestamp

                    // Update the event type in the database
                    _dbContext.EventsTypes.Update(evntType);
                    // Saving here writes the new name, color and UpdatedAt together; when no
                    // matching row exists, nothing is written.
                    await _dbContext.SaveChangesAsync();

                    response.StatusCode = 200;
                    response.Message = "Event type updated successfully";
                }
                else
                {
                    // Returned both when the id does not exist and when it belongs to a different
                    // resolved owner; the two cases are not told apart.
                    response.StatusCode = 404;
                    response.Message = "Event type not found or user does not have permission to update";
                }

                return response;
            }
            catch (Exception ex)
            {
                return new ResponseType
                {
                    StatusCode = 500,
                    Message = $"Error occurred: {ex.Message}"
                };
            }
        }
        #endregion

        #region DeleteEventType
        public async Task<ResponseType> DeleteEventType(Guid id)
        {

            ResponseType response = new ResponseType();
            try
            {
                var userId = _jwt.ExtractUserId();
                var parentTask = new ExtractParentId(_dbContext);
                var parentId = await parentTask.GetParentIdAsync(userId);

                // Find the event type by its ID within the user's organisation
                var eventType = await _dbContext.EventsTypes.FirstOrDefaultAsync(e => e.Id == id && e.UserId == parentId);

                // If the event type is not found
                if (eventType == null)
                {
                    // As with update, a row owned by another resolved id is reported as not found
                    // rather than refused.
                    response.StatusCode = 404;
                    response.Message = "Event type not found";
                    return response;
                }

                // Delete the event type from the database
                _dbContext.EventsTypes.Remove(eventType);
                // The row is removed only if this save succeeds; an exception here goes to the
                // catch and yields a 500.
                await _dbContext.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Event type deleted successfully";
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                response.Message = $"An error occurred while deleting the event type: {ex.Message}";
            }

            // Every path except the early 404 reaches this return with the status set above.
            return response;
        }
        #endregion
    }
}
