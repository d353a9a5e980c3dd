/*
 * Partially updates a pipeline's Name, Description and CompletionPercentage from a DTO, where a
 * null field leaves the stored value unchanged. The three fields are snapshotted before and after
 * saving. The snapshots are compared, and the old-value comparison is written to the audit log
 * with the caller's user id. A missing pipeline yields 404, and any exception yields a 500
 * response.
 */
using obnora.DTO.Sales;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;


namespace obnora.Repositories.SalesRepo.PipelinesRepo;

public partial class PipelineRepo : IPipelineRepo
{
    public async Task<ResponseType> PutPipeline(PipelineDto.pinDto pinDto)
    {
        try
        {
            var response = new ResponseType();

            var existingData = await _context.Pipelines.Where(pipeline => pipeline.Id == pinDto.Id).FirstOrDefaultAsync();

            if (existingData == null)
            {
                response = new ResponseType
                {
                    StatusCode = 404,
                    Message = "No such pipeline found!"
                };
                return response;
            }
            // Before applying updates
            var oldValueComparison = new
            {
                Name = existingData.Name,
                Description = existingData.Description,
                CompletionPercentage = existingData.CompletionPercentage
            };

            // Only null keeps the old value, and an empty string still overwrites it. For example,
            // Name null and Description "Q3" keep the name and set the description to "Q3".
            existingData.Name = pinDto.Name ?? existingData.Name;
            existingData.Description = pinDto.Description ?? existingData.Description;
            
            // CompletionPercentage is nullable in the DTO, so a request without it never resets
            // the stored value.
            if (pinDto.CompletionPercentage.HasValue){
                existingData.CompletionPercentage = pinDto.CompletionPercentage.Value;
            }

            // No transaction wraps this method, so the update stays saved even if the audit call
            // below throws and a 500 is returned.
            await _context.SaveChangesAsync();

            // After applying updates
            var newValueComparison = new
            {
                Name = existingData.Name,
                Description = existingData.Description,
                CompletionPercentage = existingData.CompletionPercentage
            };

            var oldValue = CompareObjects(oldValueComparison, newValueComparison, new List<string> { "Id", "IsDeleted" });
            var newValue = CompareObjects(newValueComparison, oldValueComparison, new List<string> { "Id", "IsDeleted" });


            await _auditLogRepo.CreateAuditLog(_jwt.ExtractUserId(), "Update", "Pipeline", "Updated Pipeline: " + existingData.Name, oldValue, "Pipeline", existingData.Id);


            response = new ResponseType
            {
                StatusCode = 200,
                Message = "Pipeline updated successfully!"
            };

            return response;
        }
        catch (Exception ex)
        {
            var addRes = new ResponseType
            {
                StatusCode = 500,
                Message = ex.InnerException?.Message ?? ex.Message
            };
            return addRes;
        }
    }
}
