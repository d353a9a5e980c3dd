/*
 * Returns the top-level pipelines the caller may see, each with its boards, its child pipelines
 * and the children's boards, wrapped in a ResponseType. The caller's id comes from the JWT and is
 * used to look up a parent id and a visibility level for "Pipelines". Those two values pick one of
 * two queries: all root pipelines owned by the parent account, or only roots reached through the
 * caller's user or team membership. Both queries produce the same anonymous shape. An empty result
 * gives 404, and any exception gives 500.
 */
using obnora.Models;
using obnora.Utils;
using obnora.Utils.Enums;
using obnora.Utils.ResponseTypes;
using MailKit.Net.Smtp;
using MailKit.Search;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using MimeKit;
using MailKit.Security;
using MailKit;
using MimeKit.Cryptography;
using AutoMapper;
using Hangfire;

namespace obnora.Repositories.Emails
{
	public partial class EmailConfigurationService : IEmailConfigurationService
	{
        /// <summary>
        /// The same response object is filled and returned on every path, so callers always get a
        /// status code and message rather than an exception.
        /// </summary>
        public async Task<ResponseType> GetPipelinesAsync()
        {
            ResponseType response = new ResponseType();
            try
            {
                //userId extraction from jwt token
                var authUserId = this._jwt.ExtractUserId();

                //authUser extraction
                var authUser = await this._context.Users.FindAsync(authUserId);

                //extracting parent id of authUser
                var parentId = await new Utils.Helper.ExtractParentId(this._context).GetParentIdAsync(authUserId);

                //getting the visibilit of authUser against Pipelines
                var visibility = await new Utils.Helper.GetVisibilityLevel(this._context).GetVisibilityAsync
                    (authUserId, "Pipelines");

                //getting all pipelines of the parent if the authUser is the parent or has All Visibility against Pipelines
                if(parentId == authUserId || visibility == RoleEnums.VisibilityLevel.All)
                {
                    // Only roots (ParentId null) owned by the parent account match. Their children
                    // are then pulled in through the Children navigation with no further
                    // filtering. The Select projection decides the returned shape; the nested
                    // ToList calls turn each Boards and Children collection into a list.
                    var pipelines = await this._context.Pipelines.Include(query => query.Boards)
                    .Include(query => query.Children).ThenInclude(query => query.Boards)
                    .Where(query => query.ParentId == null
                    && query.UserId == parentId)
                    .Select(query => new
                    {
                        Id = query.Id,
                        Name = query.Name,
                        ParentId = query.ParentId,
                        Boards = query.Boards.Select(pboard => new
                        {
                            Id = pboard.Id,
                            Name = pboard.Name,
                            PipelineId = pboard.PipelineId,
                        }).ToList(),
                        Children = query.Children.Select(children => new
                        {
                            Id = children.Id,
                            Name=children.Name,
                            ParentId = children.ParentId,
                            Boards = children.Boards.Select(board => new 
                            { 
                                Id = board.Id, 
                                Name = board.Name, 
                                PipelineId = board.PipelineId 
                            }).ToList()
                        }).ToList(),
                    }).ToListAsync();

                    // An owner with no root pipelines gets 404 here, not an empty 200 list.
                    if (pipelines.Count == 0)
                    {
                        response.StatusCode = 404;
                        response.Message = "No such pipelines found against the authenticated user";
                        return response;
                    }
                    response.StatusCode = 200;
                    response.Message = "Pipelines fetched successfully!";
                    response.Data = pipelines;
                    return response;
                }

                // The list stays empty unless visibility is Team. In the query below, the team
                // checks are only reached on the Team branch, so for other levels only direct
                // PipelineUsers membership counts.
                var teamIds = new List<Guid>();

                //getting teamIds where user is present
                if (visibility == RoleEnums.VisibilityLevel.Team)
                {
                    // These are all teams the caller belongs to. A match on any one of them is
                    // enough to see a pipeline linked to that team.
                    teamIds = await this._context.UserTeams.Where(x => x.UserId == authUserId)
                        .Select(x => x.TeamId).ToListAsync();
                }

                //getting the pipelines [AUTH USER FOUND IN PipelineUsers] 
                //[AUTHUSER FOUND IN PIPELINE TEAMS WITH Team VISIBILITY]
                var queryPipelines = this._context.Pipelines.Include(query => query.Boards)
                .Include(query => query.Children).ThenInclude(query => query.Boards)
                .Where(p => p.ParentId == null && ((p.Children.Any() 
                && p.Children.Any(child => visibility == RoleEnums.VisibilityLevel.Team
                    ? child.PipelineTeams.Any(ct => teamIds.Contains(ct.TeamId))
                      || child.PipelineUsers.Any(cu => cu.UserId == authUserId)
                    : child.PipelineUsers.Any(cu => cu.UserId == authUserId)))
                ||
                
                    (!p.Children.Any() 
                    && (visibility == RoleEnums.VisibilityLevel.Team
                    ? p.PipelineTeams.Any(pt => teamIds.Contains(pt.TeamId))
                      || p.PipelineUsers.Any(pu => pu.UserId == authUserId)
                    : p.PipelineUsers.Any(pu => pu.UserId == authUserId)))))
                .Select(query => new
                {
                    Id = query.Id,
                    Name = query.Name,
                    ParentId = query.ParentId,
                    Boards = query.Boards.Select(pboard => new
                    {
                        Id = pboard.Id,
                        Name = pboard.Name,
                        PipelineId = pboard.PipelineId,
                    }).ToList(),
                    Children = query.Children.Select(children => new
                    {
                        Id = children.Id,
                        Name = children.Name,
                        ParentId = children.ParentId,
                        Boards = children.Boards.Select(board => new
                        {
                            Id = board.Id,
                            Name = board.Name,
                            PipelineId = board.PipelineId
                        }).ToList()
                    }).ToList(),
                });

                // A root with children qualifies only through a child: some child must list the
                // caller in PipelineUsers, or, with Team visibility, list one of teamIds in
                // PipelineTeams. A root's own membership is checked only when it has no children.
                // For example, with Team visibility, a caller in team T sees root R if R's child C
                // lists T. R is then returned with all of its children, including those the caller
                // is not linked to.
                var pipelinesList = await queryPipelines.ToListAsync();

                    // The 404 uses the same message as the owner branch, so callers cannot tell
                    // which branch ran from the response alone.
                    if (pipelinesList.Count == 0)
                    {
                        response.StatusCode = 404;
                        response.Message = "No such pipelines found against the authenticated user";
                        return response;
                    }
                    response.StatusCode = 200;
                    response.Message = "Pipelines fetched successfully!";
                    response.Data = pipelinesList;
                    return response;
            }catch(Exception ex)
            {
                // The raw exception message goes back to the caller as the response message, with
                // status 500.
                response.StatusCode = 500;
                response.Message = ex.Message;
                return response;
            }
        }
    }
}
