/*
 * Serves pipeline data for a sales UI: a tree of pipelines visible to the caller, per-board deal
 * counts for one pipeline, and creation of new pipelines. The tree and board reads load rows with
 * Entity Framework and then filter, search and project them in memory. Visibility comes from
 * pipeline user and team membership, and per-user settings supply pin state and ordering. The
 * board query reuses ApplyPipelineSearch twice: once on the database query and once on each
 * board's loaded deals.
 */
using obnora.DTO.Sales.PipelineDto.BoardsDto.Request;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Response;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using obnora.DTO.Sales.PipelineDto;
using obnora.Models;
using obnora.Utils.Enums;
using static obnora.Utils.Enums.Pipelines;
using obnora.Utils.ResponseTypes;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace obnora.Repositories.SalesRepo.PipelinesRepo;

public partial class PipelineRepo : IPipelineRepo
{
    public async Task<ResponseType> GetAllPipelinForTreeView(
        RoleEnums.VisibilityLevel visibility,
        Guid authUserId,
        Guid? parentId,
        string searchQuery
    )
    {
        // Loads the pipelines under parentId plus every default pipeline, with their teams, users,
        // settings and children, so the filtering and projection below need no further queries.
        var data = await _context.Pipelines
            .Where(p => p.ParentId == parentId || p.IsDefault)
            .Include(p => p.PipelineTeams!)
            .ThenInclude(pt => pt.Team)
            .Include(p => p.PipelineUsers!)
            .ThenInclude(pu => pu.User)
            .Include(p => p.UserPipelineSettings!)
            .Include(p => p.Children!)
            .ThenInclude(c => c.PipelineTeams!)
            .Include(p => p.Children!)
            .ThenInclude(c => c.PipelineUsers!)
            .Include(p => p.Children!)
            .ThenInclude(c => c.UserPipelineSettings!)
            .ToListAsync();

        // Collects the ids of every team the caller belongs to, for the Team visibility rule.
        var TeamIds = await _context.UsersTeams
            .Where(ut => ut.UserId == authUserId)
            .Select(ut => ut.TeamId)
            .ToListAsync();

        // With Team visibility, a pipeline is kept if it is shared with any of the caller's teams
        // or with the caller directly. With any other level, only direct user membership counts.
        data = data.Where(child =>
            visibility != RoleEnums.VisibilityLevel.Team
                ? child.PipelineUsers.Any(cu => cu.UserId == authUserId)
                : child.PipelineTeams.Any(ct => TeamIds.Contains(ct.TeamId)) ||
                  child.PipelineUsers.Any(cu => cu.UserId == authUserId)
        ).ToList();

        // The search lowercases both sides, so it matches case-insensitively. It checks top-level
        // pipeline names only, and children are never filtered by it.
        if (!string.IsNullOrEmpty(searchQuery))
        {
            searchQuery = searchQuery.ToLower();
            data = data.Where(child => child.Name.ToLower().Contains(searchQuery)).ToList();
        }

        // Children pass the same visibility rule as their parents. IsPin is false when the caller
        // has no setting row. Index prefers the caller's own setting, so a setting Index of 3
        // overrides a pipeline Index of 7; with no setting, 7 is used.
        var localData = data.Select(pipeline => new ViewPipelineDto
        {
            Id = pipeline.Id,
            Name = pipeline.Name,
            IsPin = pipeline.UserPipelineSettings
                .Where(p => p.UserId == authUserId && p.PipelineId == pipeline.Id)
                .Select(p => p.IsPin)
                .FirstOrDefault(),

            Teams = pipeline.PipelineTeams?.Select(ct => new PipelineTeamDto
            {
                PipelineTeamId = ct.TeamId,
                PipelineTeamName = ct.Team.Name
            }).ToList(),

            Users = pipeline.PipelineUsers?.Select(cu => new PipelineUserDto
            {
                PipelineUserId = cu.UserId,
                PipelineUserName = cu.User.FirstName + " " + cu.User.LastName
            }).ToList(),

            Children = pipeline.Children?
                .Where(child =>
                    visibility != RoleEnums.VisibilityLevel.Team
                        ? child.PipelineUsers.Any(cu => cu.UserId == authUserId)
                        : child.PipelineTeams.Any(ct => TeamIds.Contains(ct.TeamId)) ||
                          child.PipelineUsers.Any(cu => cu.UserId == authUserId)
                )
                .Select(child => new PipelineChildrens
                {
                    Id = child.Id,
                    Name = child.Name,
                    IsPin = child.UserPipelineSettings
                        .Where(p => p.UserId == authUserId && p.PipelineId == child.Id)
                        .Select(p => p.IsPin)
                        .FirstOrDefault(),
                    ParentId = child.ParentId,
                })
                .ToList(),
            Index = pipeline.UserPipelineSettings.FirstOrDefault(ups => ups.UserId == authUserId && ups.PipelineId == pipeline.Id)?.Index ?? pipeline.Index,

        }).ToList();

        // An empty list still returns Success true.
        return new ResponseType { Success = true, Data = localData };
    }

    public async Task<ResponseType> GetFilteredBoardByPipelineId(
        string? searchQuery,
        PipelineDealSearchFilterBy pipelineDealSearchFilterBy,
        WorkModes workMode,
        Guid authUserId,
        Guid parentId,
        Guid pipelineId
    )
    {
        // Starts from the pipeline's non-deleted deals, read without change tracking.
        IQueryable<Deal> query = _context.Deals.AsNoTracking();

        query = query.Where(d => d.PipelineId == pipelineId && d.IsDeleted == false);

        // The returned query is narrowed further by the work mode below.
        var filteredDeals = ApplyPipelineSearch(searchQuery, pipelineDealSearchFilterBy, query);


        // Me mode keeps only the deals where the caller is one of the deal users.
        if (workMode == WorkModes.MeMode)
            filteredDeals = filteredDeals
            .Where(d => d.DealUsers.Any(du => du.UserId == authUserId));

        // Loads every board of the pipeline with its deals and their tags, teams and users. These
        // deals are not yet search-filtered.
        var boardsRaw = await _context.Boards
            .AsNoTracking()
            .Where(b => b.PipelineId == pipelineId)
            .Include(b => b.Deals)
                .ThenInclude(d => d.Pipeline)
            .Include(b => b.Deals)
                .ThenInclude(d => d.DealTags)
            .Include(b => b.Deals)
                .ThenInclude(d => d.DealTeams).ThenInclude(d => d.Team)
            .Include(b => b.Deals)
                .ThenInclude(d => d.DealUsers)
            .ToListAsync();

        // The activity dates of the filtered deals are shifted to the timezone read from the
        // token, and only when the token carries one.
        if (_jwt.ExtractTimezone() != null)
        {
            var filteredActivities = boardsRaw
                .SelectMany(b => filteredDeals
                    .Where(d => b.Deals.Contains(d))
                    .SelectMany(d => d.Activities))
                .ToList();

            filteredActivities.ForEach(x => x.Date = _timezoneHelper.ConvertToLocalTime(x.Date, _jwt.ExtractTimezone()));
        }

        // Reapplies the search to each board's loaded deals in memory, so the counts reflect only
        // matching deals. DealCount then depends on the mode. In StatusTimeout, a deal counts when
        // the time since MovedAt exceeds ExpectedTime in hours; with ExpectedTime 24, a deal moved
        // 30 hours ago counts. In Me mode, only the caller's deals count. Otherwise, every
        // remaining deal counts.
        var boardsFiltered = boardsRaw.Select(board =>
        {
            // Any null entry maps to null in the list.
            if (board == null) return null;

            if (board.Deals != null)
                board.Deals = ApplyPipelineSearch(searchQuery, pipelineDealSearchFilterBy, board.Deals.AsQueryable()).ToList();

            return board;
        }).ToList();

        // Projecting to DTO
        var boardsDto = boardsFiltered.Select(board => new PipelineBoardResponseDto
        {
            Id = board.Id,
            Name = board.Name,
            Color = board.Color,
            Index = board.Index,
            ExpectedTime = board.ExpectedTime.ToString(),
            PipelineId = board.PipelineId,
            DealCount = workMode == WorkModes.StatusTimeout
                ? board?.Deals?
                    .Where(query => DateTime.UtcNow - query.MovedAt > new TimeSpan(board.ExpectedTime, 0, 0))
                    .ToList()
                    .Count
                : workMode == WorkModes.MeMode
                 ? (board?.Deals?
                    .Where(d => d.DealUsers.Any(du => du.UserId == authUserId) && d.BoardId == board.Id).Count())
                : board?.Deals?.Count
        }).ToList();

        return new ResponseType()
        {
            Data = boardsDto,
            Success = true
        };
    }

    /// <summary>
    /// Creates a non-default pipeline under parentId, owned by userId.
    /// </summary>
    public async Task<ResponseType> CreatePipeline(PipelineCreateDto pipelineDto, Guid userId, Guid parentId)
    {
        // A name must be unique among the pipelines that share the same parent. The match is
        // exact, so names differing only in case are allowed.
        var existingPipeline = await _context.Pipelines
            .FirstOrDefaultAsync(p => p.Name == pipelineDto.Name && p.ParentId == parentId);

        if (existingPipeline != null)
        {
            return new ResponseType
            {
                Success = false,
                Message = "Another pipeline with the same name already exists."
            };
        }

        // The new index is one past the highest non-default pipeline index across all parents, not
        // just siblings. For example, if the highest is 4, the new index is 5. With no non-default
        // pipelines, it is 0.
        var maxIndexPipeline = await _context.Pipelines
            .Where(p => !p.IsDefault)
            .OrderByDescending(p => p.Index)
            .FirstOrDefaultAsync();

        int newIndex = maxIndexPipeline is not null ? maxIndexPipeline.Index + 1 : 0;

        var newPipeline = new Pipeline
        {
            Id = Guid.NewGuid(),
            Name = pipelineDto.Name,
            IsDefault = false,
            UserId = userId,
            ParentId = parentId,
            Index = newIndex
        };

        await _context.Pipelines.AddAsync(newPipeline);
        // SaveChangesAsync returns the number of rows written, so less than 1 means nothing was
        // stored.
        var result = await _context.SaveChangesAsync();

        if (result < 1)
        {
            return new ResponseType
            {
                Success = false,
                Message = "Failed to save pipeline board. Please try again."
            };
        }

        // Returns the saved entity itself rather than a DTO.
        return new ResponseType
        {
            Success = true,
            Data = newPipeline
        };
    }

}
