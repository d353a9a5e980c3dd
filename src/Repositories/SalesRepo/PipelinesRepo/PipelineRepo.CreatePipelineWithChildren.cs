/*
 * Makes a copy of a parent pipeline and its child pipelines. It first loads the source pipeline
 * and, for each child, its teams, users and boards with their deals and deal collections, then
 * passes the loaded graph to DetachIntities. Afterwards it adds a new parent with a clone name and
 * the next free Index, plus one new child per source child that copies boards, teams and users.
 * The new rows are only tracked by the context here; storing them relies on a save made after this
 * method returns.
 */
using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.Models;
using Newtonsoft.Json.Linq;
using Microsoft.Graph;
using Microsoft.Extensions.Hosting;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    public partial class PipelineRepo : IPipelineRepo
    {
        // Creating a Pipeline and its children
        private async Task CreatePipelineWithChildren(Guid pipelineId)
        {
            // Any exception from the queries or from GetPipelineCloneName is rethrown to the
            // caller below.
            try
            {
                // Eagerly loading Children
                var PipelineWithChilds = await _context.Pipelines
                    .Where(x => x.Id == pipelineId)
                    .Include(x => x.Children)
                    .FirstOrDefaultAsync();

                // A missing pipelineId leaves PipelineWithChilds null, so no child data is loaded
                // and no clone is built.
                if (PipelineWithChilds != null)
                {
                    // Related data is fetched child by child, so a pipeline with three children
                    // issues three rounds of queries.
                    foreach (var child in PipelineWithChilds.Children)
                    {
                        // Eagerly load related data for the child pipeline
                        child.PipelineTeams = await _context.PipelineTeams
                            .Where(pt => pt.PipelineId == child.Id)
                            .ToListAsync();

                        // Teams and users are loaded because the clone below copies each TeamId
                        // and UserId into new link rows.
                        child.PipelineUsers = await _context.PipelineUsers
                            .Where(pu => pu.PipelineId == child.Id)
                            .ToListAsync();

                        // AsSplitQuery makes EF Core send separate SQL queries for the included
                        // collections instead of one joined query. The clone below copies only
                        // five board fields, so deals and their collections are not copied.
                        child.Boards = await _context.Boards.AsSplitQuery()
                            .Where(b => b.PipelineId == child.Id)
                            .Include(board => board.Deals)
                                .ThenInclude(deal => deal.Notes)
                            .Include(board => board.Deals)
                                .ThenInclude(deal => deal.Attachments)
                            .Include(board => board.Deals)
                                .ThenInclude(deal => deal.DealTeams)
                            .Include(board => board.Deals)
                                .ThenInclude(deal => deal.DealUsers)
                            .Include(board => board.Deals)
                                .ThenInclude(deal => deal.ContactDeals)
                            .Include(board => board.Deals)
                                .ThenInclude(deal => deal.Activities)
                            .Include(board => board.Deals)
                                .ThenInclude(deal => deal.DealTags)
                            .Include(board => board.Deals)
                                .ThenInclude(deal => deal.DealLogs)
                            .ToListAsync();
                    }
                }

                // Detach the entire hierarchy from the context
                DetachIntities(PipelineWithChilds, "PipelineWithChilds");

                // The clone is built only when the source pipeline was found; otherwise the method
                // ends without adding anything.
                if (PipelineWithChilds != null)
                {
                    // Get the cloned Parent pipeline name
                    var clonedParentPipelineName = await this.GetPipelineCloneName(PipelineWithChilds.Name);

                    // The source pipeline exists, so this query always finds a row. If the highest
                    // Index is 7, the cloned parent gets 8 through the pre-increment.
                    var maxIndex = await _context.Pipelines.OrderByDescending(x => x.Index).Select(x => x.Index).FirstOrDefaultAsync();

                    // Create a new Pipeline with Parent and associate it with the Pipeline
                    var clonedParentPipeline = new Pipeline
                    {
                        UserId = PipelineWithChilds.UserId,
                        Name = clonedParentPipelineName,
                        ParentId = null!,
                        Index = ++maxIndex
                    };

                    // Each child takes ParentId from clonedParentPipeline.Id as it stands after
                    // this Add. The parent's own Children collection is not filled.
                    _context.Pipelines.Add(clonedParentPipeline);

                    // Create new child pipelines and associate them with the Pipeline
                    foreach (var singlePipeline in PipelineWithChilds.Children)
                    {
                        // Get the cloned child pipeline name
                        string env = await GetPipelineCloneName(singlePipeline.Name);

                        // Each child's name goes through GetPipelineCloneName on its own, the same
                        // way as the parent's name.
                        string clonedChildPipelineName = env;

                        // Clone Child Pipelines with necessary properties
                        var clonedChildPipeline = new Pipeline
                        {
                            UserId = singlePipeline.UserId,
                            Name = clonedChildPipelineName,
                            ParentId = clonedParentPipeline.Id,

                            Boards = singlePipeline.Boards.Select(b => new Board()
                            {
                                Index = b.Index,
                                Name = b.Name,
                                Color = b.Color,
                                BoardType = b.BoardType,
                                ExpectedTime = b.ExpectedTime

                            }).ToList(),
                        };

                        // Add it to the database
                        _context.Pipelines.Add(clonedChildPipeline);

                        // Clone related pipeline teams
                        clonedChildPipeline.PipelineTeams = singlePipeline.PipelineTeams.Select(pt => new PipelineTeam
                        {
                            TeamId = pt.TeamId,
                            PipelineId = clonedChildPipeline.Id
                        }).ToList();

                        // Clone related pipeline users
                        clonedChildPipeline.PipelineUsers = singlePipeline.PipelineUsers.Select(pu => new PipelineUser
                        {
                            UserId = pu.UserId,
                            PipelineId = clonedChildPipeline.Id
                        }).ToList();
                    }
                }
            }
            catch (Exception)
            {
                // A bare throw rethrows the original exception with its stack trace kept.
                throw;
            }
        }
    }
}
