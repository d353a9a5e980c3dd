/*
 * Copies an existing pipeline into a new one. It loads the source with its teams, users and
 * boards, then reloads its boards with their deals and deal child collections and passes the
 * result to DetachIntities. The new pipeline gets a generated name, the next free Index, and
 * copies of the source's board settings, team links and user links. Nothing is saved here; the new
 * pipeline and its rows stay pending in _context.
 */
using obnora.Configurations;

using obnora.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class PipelineRepo : IPipelineRepo
    {
        /// <summary>
        /// Does nothing further when no pipeline has the given id.
        /// </summary>
        private async Task CreateChildPipeline(Guid pipelineId)
        {
            try
            {
                

                Pipeline childPipeline = await _context.Pipelines
                    .Where(x => x.Id == pipelineId)
                    .Include(pipe => pipe.PipelineTeams)
                    .Include(pipe => pipe.PipelineUsers)
                    .Include(pipe => pipe.Boards)
                    .FirstOrDefaultAsync();

                if (childPipeline != null)
                {
                    // Split query runs each included deal collection as its own SQL query rather
                    // than one wide join.
                    var boards = await _context.Boards.AsSplitQuery().Where(b => b.PipelineId == pipelineId)
                        .Include(board => board.Deals).ThenInclude(deal => deal.Notes)
                        .Include(board => board.Deals).ThenInclude(deal => deal.Attachments)
                        .Include(board => board.Deals).ThenInclude(deal => deal.DealTeams)
                        .Include(board => board.Deals).ThenInclude(deal => deal.DealUsers)
                        .Include(board => board.Deals).ThenInclude(deal => deal.ContactDeals)
                        .Include(board => board.Deals).ThenInclude(deal => deal.Activities)
                        .Include(board => board.Deals).ThenInclude(deal => deal.DealTags)
                        .Include(board => board.Deals).ThenInclude(deal => deal.DealLogs)
                        .ToListAsync();
                    childPipeline.Boards = boards;
                }

                    // Runs even when childPipeline is null.
                    DetachIntities(childPipeline, "singlePipeline");

                if (childPipeline != null)
                {
                    string clonedPipelineName = await GetPipelineCloneName(childPipeline.Name);
                    // Highest Index across all pipelines, or 0 when the table is empty; a highest
                    // of 7 gives the clone 8.
                    int max = await _context.Pipelines
                   .OrderByDescending(x => x.Index)
                   .Select(x => x.Index)
                   .FirstOrDefaultAsync();
                    // Only these five board fields are copied into new boards; deals and their
                    // children are not.
                    Pipeline clonedPipeline = new Pipeline
                    {
                        UserId = childPipeline.UserId,
                        Name = clonedPipelineName,
                        ParentId = childPipeline.ParentId,
                        Boards = childPipeline.Boards.Select(b => new Board
                        {
                            Index = b.Index,
                            Name = b.Name,
                            Color = b.Color,
                            BoardType = b.BoardType,
                            ExpectedTime = b.ExpectedTime,

                        }).ToList(),
                        Index = ++max,
                    };

                    _context.Pipelines.Add(clonedPipeline);
                    // Each link copies the source TeamId or UserId and takes clonedPipeline.Id as
                    // it stands after Add.
                    clonedPipeline.PipelineTeams = childPipeline.PipelineTeams.Select(pt => new PipelineTeam
                    {
                        TeamId = pt.TeamId,
                        PipelineId = clonedPipeline.Id
                    }).ToList();

                    clonedPipeline.PipelineUsers = childPipeline.PipelineUsers.Select(pt => new PipelineUser
                    {
                        UserId = pt.UserId,
                        PipelineId = clonedPipeline.Id
                    }).ToList();


                }

            }
            catch (Exception)
            {
                // Rethrows the same exception with its stack trace intact.
                throw;
            }


        }


    }
}
