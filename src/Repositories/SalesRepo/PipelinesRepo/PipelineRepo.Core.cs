/*
 * Serves the sales pipeline endpoints for the signed-in user's account. It loads a pipeline with
 * its boards and deals, narrows the deals to those the user may see, and handles board edits,
 * board deletion, activity counts, dropdown data and each user's own pipeline order. Most queries
 * are scoped by the account id that ParentIdAsync resolves from the token, matched against
 * Pipeline.UserId or Deal.UserId. The public interface members mostly forward to methods of the
 * other PipelineRepo parts under other names or argument orders. UpdateBoard, DeleteBoard and the
 * count, dropdown and order methods turn any exception into a 500 response carrying the inner
 * exception's message when there is one.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Request;
using obnora.DTO.Sales.PipelineDto.BoardsDto.Response;
using obnora.Models;
using obnora.Repositories.GlobalModulesRepo;
using obnora.Utils.Enums;
using obnora.Utils.Enums.RoleEnums;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.Utils.Helper;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;
using static obnora.Utils.Enums.Pipelines;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    // The fields, constructor and the members that IPipelineRepo and the pieces call but no piece holds.
    public partial class PipelineRepo : IPipelineRepo
    {
        /// <summary>
        /// Shared by every query here; entities read in one call stay tracked in it until saved or
        /// detached.
        /// </summary>
        private readonly DatabaseContext _context;
        /// <summary>
        /// Source of the signed-in user's id and timezone claims.
        /// </summary>
        private readonly IJwtToken _jwt;
        private readonly IAuditLogRepo _auditLogRepo;
        private readonly IMapper _mapper;
        /// <summary>
        /// Converts stored timestamps to the user's timezone for the table view's
        /// FormattedCreatedAt.
        /// </summary>
        private readonly ITimezoneHelper _timezoneHelper;

        public PipelineRepo(DatabaseContext context, IJwtToken jwt, IAuditLogRepo auditLogRepo, IMapper mapper, ITimezoneHelper timezoneHelper)
        {
            _context = context; _jwt = jwt; _auditLogRepo = auditLogRepo; _mapper = mapper; _timezoneHelper = timezoneHelper;
        }

        // IPipelineRepo names the jobs; the pieces hold them under these names.
        public Task<ResponseType> GetPipelines() => GetAllPipelinesAsync();
        /// <summary>
        /// Runs FetchPiplelineById and copies its status, message and data into the typed response;
        /// workMode and the pagination filter sit in different positions in the two signatures.
        /// </summary>
        public async Task<DynamicResponseType<PiplelineDisplayTypeResponse>> GetPipeline(PaginationFilter paginationFilter, Guid Id, WorkModes workMode, string displayType,
            string activityType, DealFilterBy? filter, string searchQuery, PipelineDealSearchFilterBy pipelineDealSearchFilterBy)
        {
            var r = await FetchPiplelineById(Id, paginationFilter, displayType, activityType, filter, workMode, searchQuery, pipelineDealSearchFilterBy);
            return new DynamicResponseType<PiplelineDisplayTypeResponse> { StatusCode = r.StatusCode, Message = r.Message, Data = r.Data };
        }

        // The grid of FetchPiplelineById is GetPipelineDetails (PipelineRepo.GetPipelineDetails.cs) with its arguments in another order.
        private Task<PipelineDetailResponse> GetGridDeals(Guid pipelineId, Guid parentId, string? activityType, DealFilterBy? filter, WorkModes workMode,
            string? searchQuery, PipelineDealSearchFilterBy pipelineDealSearchFilterBy) =>
            GetPipelineDetails(searchQuery, pipelineDealSearchFilterBy, workMode, parentId, pipelineId, activityType, filter);

        // The account's pipeline with its boards and their deals.
        private Task<Pipeline?> GetPipeline(Guid pipelineId, Guid parentId, string? activityType) =>
            _context.Pipelines.Include(p => p.Boards).ThenInclude(b => b.Deals).AsSplitQuery()
                .FirstOrDefaultAsync(p => p.Id == pipelineId && p.UserId == parentId && !p.IsDeleted);

        // The deals of the pipeline that the user may see: all (owner, All), those of the user's teams or the user's own (Team),
        // the user's own (Self); narrowed by the "my deals" and closing-month filters.
        private async Task<List<Guid>> GetDealIds(Pipeline pipeline, Guid authUserId, Guid parentId, VisibilityLevel visibility, DealFilterBy? filter)
        {
            // Board ids come from the already-loaded pipeline, so the deal query reaches only
            // boards that GetPipeline returned.
            var boardIds = pipeline.Boards.Select(b => b.Id).ToList();
            var deals = _context.Deals.Where(d => boardIds.Contains(d.BoardId) && d.UserId == parentId && !d.IsDeleted);
            // Team ids are read on every call but are used only by the Team branch below.
            var teamIds = await _context.UserTeams.Where(ut => ut.UserId == authUserId).Select(ut => ut.TeamId).ToListAsync();
            // The account owner (authUserId equal to parentId) skips both branches and keeps every
            // deal; for anyone else All keeps every deal, Team keeps deals assigned to the user or
            // to one of the user's teams, and any other level keeps only deals assigned to the
            // user.
            if (authUserId != parentId && visibility == VisibilityLevel.Team)
                deals = deals.Where(d => d.DealUsers!.Any(u => u.UserId == authUserId) || d.DealTeams!.Any(t => teamIds.Contains(t.TeamId)));
            else if (authUserId != parentId && visibility != VisibilityLevel.All)
                deals = deals.Where(d => d.DealUsers!.Any(u => u.UserId == authUserId));
            // First day of the current UTC month; the month filters use half-open ranges from it,
            // so ClosingThisMonth takes ClosingDate from the 1st of this month up to but not
            // including the 1st of next month, and the next-month filters shift both ends by one
            // month. A null ClosingDate fails every comparison and drops out under these filters.
            var month = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
            // This filter stacks on the visibility filter above, so MyDeals still narrows the
            // owner's view to deals assigned to the owner; a null or any other value leaves the
            // set as it is.
            deals = filter switch
            {
                DealFilterBy.MyDeals => deals.Where(d => d.DealUsers!.Any(u => u.UserId == authUserId)),
                DealFilterBy.ClosingThisMonth => deals.Where(d => d.ClosingDate >= month && d.ClosingDate < month.AddMonths(1)),
                DealFilterBy.ClosingNextMonth => deals.Where(d => d.ClosingDate >= month.AddMonths(1) && d.ClosingDate < month.AddMonths(2)),
                DealFilterBy.MyDealsClosingNextMonth => deals.Where(d => d.DealUsers!.Any(u => u.UserId == authUserId) && d.ClosingDate >= month.AddMonths(1) && d.ClosingDate < month.AddMonths(2)),
                _ => deals
            };
            // Only ids come back; AttachBoardDataToDeals uses them to trim the deals already
            // loaded with the pipeline.
            return await deals.Select(d => d.Id).ToListAsync();
        }

        // Each board keeps only the deals the user may see, in their order.
        private static List<Board> AttachBoardDataToDeals(List<Guid> dealIds, ICollection<Board> boards, WorkModes workMode)
        {
            // Replaces each board's Deals collection on the loaded entity itself, so the returned
            // list holds the same board objects; a null collection becomes an empty one.
            // dealIds.Contains is a list scan, so cost grows with the number of loaded deals times
            // the number of visible ids.
            foreach (var board in boards) board.Deals = (board.Deals ?? new()).Where(d => dealIds.Contains(d.Id)).OrderBy(d => d.Index).ToList();
            return boards.ToList();
        }

        // The deal search of the board views: by ticket id, name, contact, organization, tag, assignee, type or remark (all of them for None).
        private static IQueryable<Deal> ApplyPipelineSearch(string? searchQuery, PipelineDealSearchFilterBy by, IQueryable<Deal> query)
        {
            // A null, empty or whitespace query returns the input query unchanged.
            if (string.IsNullOrWhiteSpace(searchQuery)) return query;
            // Both sides are lower-cased, so matching ignores case: a query of "Acme" finds a deal
            // name containing "ACME".
            var q = searchQuery.ToLower();
            return by switch
            {
                PipelineDealSearchFilterBy.TicketId => query.Where(d => d.TicketId!.ToLower().Contains(q)),
                PipelineDealSearchFilterBy.TicketName => query.Where(d => d.Name.ToLower().Contains(q)),
                PipelineDealSearchFilterBy.Contact => query.Where(d => d.ContactDeals!.Any(c => (c.Contact!.FirstName + " " + c.Contact.LastName + " " + c.Contact.Email).ToLower().Contains(q))),
                PipelineDealSearchFilterBy.Organization => query.Where(d => d.Organization != null && d.Organization.Name.ToLower().Contains(q)),
                PipelineDealSearchFilterBy.Tag => query.Where(d => d.DealTags!.Any(t => t.Tag!.Name.ToLower().Contains(q))),
                PipelineDealSearchFilterBy.AssignTo => query.Where(d => d.DealUsers!.Any(u => u.User!.Name.ToLower().Contains(q))),
                PipelineDealSearchFilterBy.Type => query.Where(d => d.DealType != null && d.DealType.Name!.ToLower().Contains(q)),
                PipelineDealSearchFilterBy.Remark => query.Where(d => d.Remarks != null && d.Remarks.ToLower().Contains(q)),
                _ => query.Where(d => d.Name.ToLower().Contains(q) || d.TicketId!.ToLower().Contains(q))
            };
        }

        // The table of FetchPiplelineById: a page of the pipeline's deals.
        private async Task<IEnumerable<GetDealTableResponseDto>> GetTableDeals(Guid pipelineId, Guid parentId, string? activityType, PaginationFilter paginationFilter, DealFilterBy? filter)
        {
            // Timezone claim from the token, used only for FormattedCreatedAt; the other
            // timestamps are returned as stored.
            var timezone = _jwt.ExtractTimezone();
            // Deals are ordered by their board's Index and then their own Index, so pages follow
            // the board layout; for PageNumber 3 and PageSize 20 the query skips 40 rows and takes
            // 20. AsSplitQuery loads the includes in separate queries instead of one joined
            // result.
            var deals = await _context.Deals.Include(d => d.Board).Include(d => d.DealType).Include(d => d.DealTags)!.ThenInclude(t => t.Tag).Include(d => d.Organization)
                .Where(d => d.UserId == parentId && d.Board.PipelineId == pipelineId && !d.IsDeleted)
                .OrderBy(d => d.Board.Index).ThenBy(d => d.Index)
                .Skip((paginationFilter.PageNumber - 1) * paginationFilter.PageSize).Take(paginationFilter.PageSize).AsSplitQuery().ToListAsync();
            // Amount and ClosingDate become strings in the current culture's default format,
            // FormattedCreatedAt uses the "g" short date-and-time pattern in the user's timezone,
            // a tag link with a null TagId gets Guid.Empty, and the team, user and contact lists
            // are left empty.
            return deals.Select(d => new GetDealTableResponseDto
            {
                Id = d.Id, Name = d.Name, BoardId = d.BoardId, Amount = d.Amount?.ToString(), Description = d.Description, Index = d.Index,
                ClosingDate = d.ClosingDate?.ToString(), CreatedAt = d.CreatedAt, UpdatedAt = d.UpdatedAt,
                FormattedCreatedAt = _timezoneHelper.ConvertToLocalTime(d.CreatedAt, timezone).ToString("g"), Organization = d.Organization?.Name,
                Board = new BoardDealViewResponseDto { Id = d.Board.Id, Name = d.Board.Name, Color = d.Board.Color },
                DealType = d.DealType == null ? null : new DealTypeViewResponseDto { Id = d.DealType.Id, Name = d.DealType.Name },
                DealTags = d.DealTags!.Select(t => new ViewDealTag { Id = t.TagId ?? Guid.Empty, Name = t.Tag?.Name }).ToList(),
                TeamsList = new(), UsersList = new(), ContactsList = new()
            }).ToList();
        }
        /// <summary>
        /// Forwards to CreateChildPipeline with the same pipeline id.
        /// </summary>
        private Task CreatePipeline(Guid pipelineId) => CreateChildPipeline(pipelineId);
        public Task<ResponseType> EditpinPipeline(pinDto pinDto) => PinPipeline(pinDto);
        public Task<DynamicResponseType<UpdatePipelineBoardPositionResponse>> UpdateBoardPosition(Guid pipelineId, UpdatePipelineBoardPositionRequestDto dto) =>
            UpdatePipelineBoardsPositionAsync(dto, pipelineId);
        public Task<ResponseType> PipeLineTeamsDDL(Guid pipelineId) => GetTeamsByPipeline(pipelineId);
        /// <summary>
        /// Overloads the many-argument GetPipelineDetails that GetGridDeals calls; this one takes
        /// only a pipeline id and returns GetPipelineById's response.
        /// </summary>
        public Task<ResponseType> GetPipelineDetails(Guid pipelineId) => GetPipelineById(pipelineId);
        public Task<ResponseType> CloneBoard(CloneBoardDto dto) => CloneBoardAsync(dto);

        /// <summary>
        /// Resolves, from the signed-in user's id, the account id that pipelines, boards and deals
        /// are stored under; a new ExtractParentId is built on the shared context on each call.
        /// </summary>
        private async Task<Guid> ParentIdAsync() => await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());

        /// <summary>
        /// Counts up from 1 until "name (i)" is unused by any pipeline in the table, across all
        /// accounts and deleted rows alike, with one query per try; if "Sales (1)" and "Sales (2)"
        /// exist it returns "Sales (3)".
        /// </summary>
        private async Task<string> GetPipelineCloneName(string? name)
        {
            var i = 1;
            while (await _context.Pipelines.AnyAsync(p => p.Name == $"{name} ({i})")) i++;
            return $"{name} ({i})";
        }

        /// <summary>
        /// Same numbering as GetPipelineCloneName, but only among boards of the given pipeline,
        /// deleted ones included.
        /// </summary>
        private async Task<string> GetBoardCloneName(string? name, Guid pipelineId)
        {
            var i = 1;
            while (await _context.Boards.AnyAsync(b => b.PipelineId == pipelineId && b.Name == $"{name} ({i})")) i++;
            return $"{name} ({i})";
        }

        // Loaded graphs are copied into new rows: stop tracking them so nothing of the source is changed.
        private void DetachIntities(object? entity, string name)
        {
            // Every tracked entry is detached, so any change made earlier in this context and not
            // yet saved is dropped from the next save; ToList copies the entries first because
            // changing their state while enumerating the tracker would alter the sequence being
            // read.
            foreach (var entry in _context.ChangeTracker.Entries().ToList()) entry.State = EntityState.Detached;
        }

        public async Task<ResponseType> UpdateBoard(UpdateBoardDto dto)
        {
            try
            {
                var parentId = await ParentIdAsync();
                // The board must be undeleted and belong to a pipeline of the caller's account; a
                // board of another account gets the same 404 as a missing one.
                var board = await _context.Boards.FirstOrDefaultAsync(b => b.Id == dto.BoardId && !b.IsDeleted &&
                    _context.Pipelines.Any(p => p.Id == b.PipelineId && p.UserId == parentId));
                if (board == null) return new ResponseType { StatusCode = 404, Message = "board not found." };
                // Name is always overwritten with what the dto sends, while Color changes only
                // when one is given.
                board.Name = dto.Name;
                if (dto.Color != null) board.Color = dto.Color;
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "board updated successfully.", Data = board.Id };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }

        // Deletes a board; its deals go to moveToBoardId (a board of the same pipeline), with the reason given.
        public async Task<ResponseType> DeleteBoard(DeleteBoardDto dto)
        {
            try
            {
                var parentId = await ParentIdAsync();
                // Deals are included so they can be moved before the board is flagged deleted.
                var board = await _context.Boards.Include(b => b.Deals).FirstOrDefaultAsync(b => b.Id == dto.deleteBoardId && !b.IsDeleted &&
                    _context.Pipelines.Any(p => p.Id == b.PipelineId && p.UserId == parentId));
                if (board == null) return new ResponseType { StatusCode = 404, Message = "board not found." };
                // A move target is needed only when the board has a live deal; a board holding
                // only deleted deals, or none, is deleted straight away.
                if (board.Deals!.Any(d => !d.IsDeleted))
                {
                    // moveToBoardId arrives as a string: it must parse as a Guid, differ from the
                    // board being deleted and name an undeleted board of the same pipeline, or the
                    // call returns 400 with nothing changed.
                    if (!Guid.TryParse(dto.moveToBoardId, out var moveTo) || moveTo == board.Id ||
                        !await _context.Boards.AnyAsync(b => b.Id == moveTo && b.PipelineId == board.PipelineId && !b.IsDeleted))
                        return new ResponseType { StatusCode = 400, Message = "choose a board of this pipeline to move the deals to." };
                    // Every loaded deal moves, deleted ones too, and when a ReasonId is given each
                    // deal gets a new DealReason row for it.
                    foreach (var deal in board.Deals!)
                    {
                        deal.BoardId = moveTo;
                        if (dto.ReasonId != null) _context.DealReasons.Add(new DealReason { DealId = deal.Id, ReasonId = dto.ReasonId.Value });
                    }
                    await _context.SaveChangesAsync(); // the moved deals are saved before the re-index loads the target board
                }
                // The board row stays in the table with IsDeleted set.
                board.IsDeleted = true;
                // Boards of the pipeline placed after it move up one place: with indexes 0, 1, 2,
                // 3 and the board at 1 deleted, the others end at 0, 1, 2.
                foreach (var b in _context.Boards.Where(b => b.PipelineId == board.PipelineId && b.Index > board.Index)) b.Index--;
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "board deleted successfully." };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }

        public async Task<ResponseType> GetActivitiesCountAsync(Guid pipelineId, DealFilterBy? filter)
        {
            try
            {
                // Counted activities are the undeleted ones on an undeleted deal whose board is in
                // this pipeline.
                var activities = _context.Activities.Where(a => !a.IsDeleted && a.Deal != null && a.Deal.Board!.PipelineId == pipelineId && !a.Deal.IsDeleted);
                // Today is the UTC date; with one activity dated yesterday, one today and one
                // tomorrow, total is 3, overdue 1 and today 1. Each count is its own database
                // query.
                var today = DateTime.UtcNow.Date;
                var data = new
                {
                    total = await activities.CountAsync(),
                    overdue = await activities.CountAsync(a => a.Date < today),
                    today = await activities.CountAsync(a => a.Date >= today && a.Date < today.AddDays(1))
                };
                return new ResponseType { StatusCode = 200, Message = "activities count.", Data = data };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }

        /// <summary>
        /// Counts through GetActivitiesCountAsync with DealFilterBy.All.
        /// </summary>
        public Task<ResponseType> GetPipelineActivitiesCountAsync(Guid pipelineId, PipelineDealFilterBy? filter, string searchQuery, PipelineDealSearchFilterBy pipelineDealSearchFilterBy) =>
            GetActivitiesCountAsync(pipelineId, DealFilterBy.All);

        // The account's pipelines (with their children) for dropdowns.
        public async Task<ResponseType> PipelineDDL()
        {
            try
            {
                var parentId = await ParentIdAsync();
                // Only undeleted pipelines of the account, in their shared Index order; parentId
                // carries each pipeline's ParentId so children can be placed under their parent.
                var data = await _context.Pipelines.Where(p => p.UserId == parentId && !p.IsDeleted).OrderBy(p => p.Index)
                    .Select(p => new { id = p.Id, name = p.Name, parentId = p.ParentId }).ToListAsync();
                return new ResponseType { StatusCode = 200, Message = "pipelines.", Data = data };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }

        // The signed-in user's own order of pipelines.
        public async Task<ResponseType> UpdatePipelineIndex(List<UpdatePiplelineDto> request)
        {
            try
            {
                // Order is stored per signed-in user in UserPipelineSettings rows, not per
                // account, so one user's reordering leaves the shared Pipeline.Index untouched.
                var userId = _jwt.ExtractUserId();
                foreach (var item in request)
                {
                    // Each item is looked up by user and pipeline; a missing row is added and then
                    // given the index, and all rows are written in the single save below, so an
                    // empty request saves nothing and still returns 200.
                    var setting = await _context.UserPipelineSettings.FirstOrDefaultAsync(s => s.UserId == userId && s.PipelineId == item.pipelineId);
                    if (setting == null) _context.UserPipelineSettings.Add(setting = new UserPipelineSettings { UserId = userId, PipelineId = item.pipelineId });
                    setting.Index = item.index;
                }
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "pipeline order updated." };
            }
            catch (Exception ex) { return new ResponseType { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }
    }
}
