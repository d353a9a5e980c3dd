/*
 * Clones one pipeline belonging to the caller's parent account inside a single database
 * transaction. The caller's user id from the JWT is resolved to a parent id. The pipeline is then
 * loaded with its children and handed to one of three clone helpers, chosen by whether it is a
 * child, a standalone pipeline or a parent with children. Changes are then saved and committed;
 * any exception rolls everything back and returns 500.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Security.Claims;
using System.Threading.Tasks;
using obnora.DTO;
using obnora.DTO.Sales.PipelineDto;
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Helper;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class PipelineRepo : IPipelineRepo
    {
        public async Task<ResponseType> ClonePipeline(Guid pipelineId)
        {
            var response = new ResponseType();
            // The transaction spans the helper calls and the final save, so a failure inside any
            // helper undoes all cloned rows.
            await using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Get ParentId
                var userId = _jwt.ExtractUserId();
                // Throws if the extracted id is not in GUID form; the catch turns that into a 500.
                var id = Guid.Parse(userId.ToString());
                var extractParentIdh = new ExtractParentId(_context);
                var parentId = await extractParentIdh.GetParentIdAsync(id);

                // Children are loaded so the branch checks below can test Children.Any().
                var originalPipeline = await _context.Pipelines.Include(query => query.Children)
                    .FirstOrDefaultAsync(p => p.Id == pipelineId && p.UserId == parentId);

                if (originalPipeline == null)
                {
                    response.StatusCode = 404;
                    response.Message = "Pipeline not found.";
                    return response;
                }

                // Check if the pipeline is a child
                if (originalPipeline.ParentId != null)
                {
                    // A child pipeline takes this path whether or not it has children of its own.
                    await CreateChildPipeline(originalPipeline.Id);
                }
            
                // Check if originalPipeline has no children and parentId is null
                if (originalPipeline.ParentId is null && !originalPipeline.Children.Any())
                {
                    await CreatePipeline(originalPipeline.Id);
                }
            
                // Check if originalPipeline has children
                if (originalPipeline.ParentId is null && originalPipeline.Children.Any())
                {
                    await CreatePipelineWithChildren(originalPipeline.Id);
                }

                await _context.SaveChangesAsync();
                response.StatusCode = 200;
                await transaction.CommitAsync();
                response.Message = "Pipeline cloned successfully!";
                return response;
            }
            catch (Exception e)
            {
                await transaction.RollbackAsync();
                response.StatusCode = 500;
                // Prefers the inner exception's message, which carries the database error when EF
                // Core wraps one.
                response.Message = e.InnerException?.Message ?? e.Message;

                return response;
            }
        }
    }
}
