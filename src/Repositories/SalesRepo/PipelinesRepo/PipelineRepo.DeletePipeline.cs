/*
 * Soft-deletes a pipeline and cascades the flag to its boards, their deals and the deals'
 * activities, then does the same for each direct child pipeline, all inside one database
 * transaction. The first email whose PipelineId matches is removed from the table rather than
 * flagged. Changes are saved and committed before an audit entry is written. A missing pipeline
 * returns 404, and any exception is turned into a 500 response.
 */
using obnora.DTO.Sales;
using obnora.Models;
using obnora.Utils.ResponseTypes;
using Microsoft.EntityFrameworkCore;


namespace obnora.Repositories.SalesRepo.PipelinesRepo;

public partial class PipelineRepo : IPipelineRepo
{
    public async Task<ResponseType> DeletePipeline(Guid Id)
    {
        // The transaction is disposed when the method exits; on the 404 path nothing is saved or
        // committed, so disposal leaves the database unchanged.
        await using var transaction = await _context.Database.BeginTransactionAsync();
        try
        {
            var deleteRes = new ResponseType();

            // The eager loads reach only one level of Children, so grandchild pipelines are
            // neither loaded nor flagged here. The flag loops below walk exactly these included
            // collections, so without the includes only the pipeline row itself would be marked.
            var pipeline = await _context.Pipelines
                .Include(x => x.Boards)
                .ThenInclude(x => x.Deals)
                .ThenInclude(x => x.Activities)
                .Include(x => x.Children)
                .ThenInclude(x => x.Boards)
                .ThenInclude(x => x.Deals)
                .ThenInclude(x => x.Activities)
                .FirstOrDefaultAsync(x => x.Id == Id);
            if (pipeline == null)
            {
                deleteRes = new ResponseType
                {
                    StatusCode = 404,
                    Message = "No such pipeline found!"
                };
            }
            else
            {
                // Delete email assigned to this pipeline
                pipeline.IsDeleted = true;
                foreach( var board in pipeline.Boards)
                {
                    board.IsDeleted = true;
                    foreach(var deal in board.Deals)
                    {
                        deal.IsDeleted = true;
                        foreach(var agenda in deal.Activities)
                        {
                            agenda.IsDeleted = true;
                        }
                    }
                }

                // Children get the same cascade as the parent, so a deleted parent leaves no live
                // boards, deals or activities under its direct children.
                foreach( var childPipeline in pipeline.Children )
                {
                    childPipeline.IsDeleted = true;
                    foreach( var board in childPipeline.Boards)
                    {
                        board.IsDeleted = true;
                        foreach( var deal in board.Deals)
                        {
                            deal.IsDeleted = true;
                            foreach( var agenda in deal.Activities)
                            {
                                agenda.IsDeleted = true;
                            }
                        }
                    }
                }
                // FirstOrDefaultAsync picks at most one email, so only one row is removed per call
                // even if several share this PipelineId.
                var email = await _context.Emails.Where(query => query.PipelineId == pipeline.Id).FirstOrDefaultAsync();
                if(email != null)
                {
                    _context.Emails.Remove(email);
                }

                await _context.SaveChangesAsync();

                // Commit both pipeline and email deletions
                await transaction.CommitAsync();

                // The audit entry is written after the commit, outside the transaction that holds
                // the deletions.
                await _auditLogRepo.CreateAuditLog(_jwt.ExtractUserId(), "Delete", "Pipeline", "Deleted pipeline: " + pipeline.Name, null, "Pipeline", Id);

                deleteRes = new ResponseType
                {
                    StatusCode = 200,
                    Message = "Pipeline deleted successfully!"
                };
            }

            return deleteRes;
        
        }
        catch (Exception ex)
        {
            await transaction.RollbackAsync();
            var addRes = new ResponseType
            {
                StatusCode = 500,
                Message = ex.InnerException?.Message ?? ex.Message
            };
            return addRes;
        }
    }


}
