/*
 * Fetches a single activity for the caller's account and returns it in a ResponseType envelope.
 * The caller's user id from the JWT is resolved to a parent id, and the query matches both that
 * owner and the requested activity id. Any exception becomes a 500 status with an error message.
 */
using obnora.Configurations;
using obnora.DTO;
using obnora.DTO.Sales.PipelineDto.ActivityDto;
using obnora.Utils.TokenClaims;
using obnora.Models;
using obnora.Utils.Extensions;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Hangfire;
using Microsoft.EntityFrameworkCore;


namespace obnora.Repositories.SalesRepo.ActivitiesRepo
{
    public partial class ActivityRepo : IActivitiesRepo
    {
        private DatabaseContext context => _dbContext;

        public async Task<ResponseType> GetActivityDetails(Guid activityId)
        {
            var responseType = new ResponseType();
            try
            {
                // Activities belong to the parent id, not the signed-in user, so users under the
                // same parent see the same records.
                var parentId = await new ExtractParentId(context).GetParentIdAsync(_jwt.ExtractUserId());

                // When nothing matches, FirstOrDefault yields null and the method still reports
                // 200 with null Data. A null DealId becomes Guid.Empty, and a missing user name
                // becomes an empty string.
                var activity = context.Activities
                    .AsNoTracking(). Where(a => a.UserId == parentId && a.Id == activityId)
                    .Select(a => new GetActivityDto
                    {
                        Id = a.Id,
                        DealId = a.DealId ?? Guid.Empty,
                        UserName = a.User != null ? a.User.Name : "",
                        Name = a.Name,
                        AssignedTo = a.ActivityUsers.Where(au => au.User != null).Select( au => new {id=au.UserId,name = au.User.Name}).ToList(),
                        ActivityStatus = a.ActivityStatus != null ? new { id = a.ActivityStatus.Id , name = a.ActivityStatus.Name} : null,
                        Date = a.Date,
                        DueTime = a.DueTime,
                        Description = a.Description
                    })
                    .FirstOrDefault();

                responseType.Data = activity;
                responseType.StatusCode = 200;
                responseType.Message = "Activity details retrieved successfully!";
            }
            catch (Exception? ex)
            {
                responseType.StatusCode = 500;
                // The inner exception's message is used when one exists.
                responseType.Message = ex.InnerException?.Message ?? ex.Message;
            }
            return responseType;
        }

    }
}
