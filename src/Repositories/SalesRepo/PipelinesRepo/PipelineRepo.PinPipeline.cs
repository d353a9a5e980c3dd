/*
 * Sets or clears the signed-in user's pin flag on one pipeline by upserting that user's settings
 * row. It reads the user id from the JWT and loads the pipeline with only that user's settings. It
 * then updates the matching row or adds a new one, saves, and reports the outcome as a status code
 * and message.
 */
using obnora.DTO.Sales.PipelineDto;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;
using VisibilityLevel = obnora.Utils.Enums.RoleEnums.VisibilityLevel;

namespace obnora.Repositories.SalesRepo.PipelinesRepo;

public partial class PipelineRepo : IPipelineRepo
{
    public async Task<ResponseType> PinPipeline(pinDto pinDto)
    {
        // This parse runs outside the try, so an id that is not a valid GUID throws to the caller
        // instead of becoming a 500 response.
        var authUserId = Guid.Parse(_jwt.ExtractUserId().ToString()!);
        var response = new ResponseType();

        try
        {
            // The filtered Include loads only the caller's settings for this pipeline, so the
            // check below inspects at most those rows.
            var pipeline = await _context.Pipelines
                        .Include(p => p.UserPipelineSettings.Where(ups => ups.UserId == authUserId && ups.PipelineId == pinDto.PipelineId)) // Eagerly load related UserPipelineSettings
                        .Where(p => p.Id == pinDto.PipelineId)
                        .FirstOrDefaultAsync();

            if (pipeline == null)
            {
                response.StatusCode = 404;
                response.Message = "No such pipeline found!";

            }
            else
            {
                if (pipeline.UserPipelineSettings != null && pipeline.UserPipelineSettings.Any(ups => ups.UserId == authUserId && ups.PipelineId == pinDto.PipelineId))
                {
                    var obj = pipeline.UserPipelineSettings.Where(ups => ups.UserId == authUserId && ups.PipelineId == pinDto.PipelineId).FirstOrDefault();

                    // The null-forgiving operator holds because the Any check above confirmed a
                    // matching row exists.
                    obj!.IsPin = pinDto.IsPin;
                    _context.UserPipelineSettings.Update(obj);
                }
                else
                {
                    var userPipelineSetting = new UserPipelineSettings
                    {
                        UserId = authUserId,
                        PipelineId = pinDto.PipelineId,
                        IsPin = pinDto.IsPin
                    };

                    _context.UserPipelineSettings.Add(userPipelineSetting);
                }

                // One save commits either the update or the insert; database errors raised here
                // fall into the catch below.
                await _context.SaveChangesAsync();

                response.StatusCode = 200;
                response.Message = "Pipeline pin Update successfully!";
            }

        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            // The inner exception's message is preferred because EF save failures usually carry
            // the database's own error there.
            response.Message = ex.InnerException?.Message ?? ex.Message;
        }

        return response;
    }

}
