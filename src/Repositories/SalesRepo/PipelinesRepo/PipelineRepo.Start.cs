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
        private readonly DatabaseContext _context;
        private readonly IJwtToken _jwt;
        private readonly IAuditLogRepo _auditLogRepo;
        private readonly IMapper _mapper;
        private readonly ITimezoneHelper _timezoneHelper;

        public PipelineRepo(DatabaseContext context, IJwtToken jwt, IAuditLogRepo auditLogRepo, IMapper mapper, ITimezoneHelper timezoneHelper)
        {
            _context = context; _jwt = jwt; _auditLogRepo = auditLogRepo; _mapper = mapper; _timezoneHelper = timezoneHelper;
        }

        // IPipelineRepo names the jobs; the pieces hold them under these names.
        public Task<ResponseType> GetPipelines() => GetAllPipelinesAsync();
        // The pieces that list a pipeline's deals by display type (grid/table) are not in the build yet: this answers the pipeline itself.
        public async Task<DynamicResponseType<PiplelineDisplayTypeResponse>> GetPipeline(PaginationFilter paginationFilter, Guid Id, WorkModes workMode, string displayType,
            string activityType, DealFilterBy? filter, string searchQuery, PipelineDealSearchFilterBy pipelineDealSearchFilterBy)
        {
            try
            {
                var parentId = await ParentIdAsync();
                var p = await _context.Pipelines.Include(x => x.Children).FirstOrDefaultAsync(x => x.Id == Id && x.UserId == parentId && !x.IsDeleted);
                if (p == null) return new() { StatusCode = 404, Message = "Pipeline not found." };
                return new() { StatusCode = 200, Message = "pipeline.", Data = new PiplelineDisplayTypeResponse { Id = p.Id, Name = p.Name, HasChildren = p.Children.Any() } };
            }
            catch (Exception ex) { return new() { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }
        private Task CreatePipeline(Guid pipelineId) => CreateChildPipeline(pipelineId);
        public Task<ResponseType> EditpinPipeline(pinDto pinDto) => PinPipeline(pinDto);
        public Task<DynamicResponseType<UpdatePipelineBoardPositionResponse>> UpdateBoardPosition(Guid pipelineId, UpdatePipelineBoardPositionRequestDto dto) =>
            UpdatePipelineBoardsPositionAsync(dto, pipelineId);
        public Task<ResponseType> PipeLineTeamsDDL(Guid pipelineId) => GetTeamsByPipeline(pipelineId);
        public Task<ResponseType> GetPipelineDetails(Guid pipelineId) => GetPipelineById(pipelineId);
        public Task<ResponseType> CloneBoard(CloneBoardDto dto) => CloneBoardAsync(dto);

        private async Task<Guid> ParentIdAsync() => await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());

        private async Task<string> GetPipelineCloneName(string? name)
        {
            var i = 1;
            while (await _context.Pipelines.AnyAsync(p => p.Name == $"{name} ({i})")) i++;
            return $"{name} ({i})";
        }

        private async Task<string> GetBoardCloneName(string? name, Guid pipelineId)
        {
            var i = 1;
            while (await _context.Boards.AnyAsync(b => b.PipelineId == pipelineId && b.Name == $"{name} ({i})")) i++;
            return $"{name} ({i})";
        }

        // Loaded graphs are copied into new rows: stop tracking them so nothing of the source is changed.
        private void DetachIntities(object? entity, string name)
        {
            foreach (var entry in _context.ChangeTracker.Entries().ToList()) entry.State = EntityState.Detached;
        }

        public async Task<ResponseType> UpdateBoard(UpdateBoardDto dto)
        {
            try
            {
                var board = await _context.Boards.FirstOrDefaultAsync(b => b.Id == dto.BoardId && !b.IsDeleted);
                if (board == null) return new ResponseType { StatusCode = 404, Message = "board not found." };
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
                var board = await _context.Boards.Include(b => b.Deals).FirstOrDefaultAsync(b => b.Id == dto.deleteBoardId && !b.IsDeleted);
                if (board == null) return new ResponseType { StatusCode = 404, Message = "board not found." };
                if (board.Deals!.Any(d => !d.IsDeleted))
                {
                    if (!Guid.TryParse(dto.moveToBoardId, out var moveTo) || moveTo == board.Id ||
                        !await _context.Boards.AnyAsync(b => b.Id == moveTo && b.PipelineId == board.PipelineId && !b.IsDeleted))
                        return new ResponseType { StatusCode = 400, Message = "choose a board of this pipeline to move the deals to." };
                    foreach (var deal in board.Deals!)
                    {
                        deal.BoardId = moveTo;
                        if (dto.ReasonId != null) _context.DealReasons.Add(new DealReason { DealId = deal.Id, ReasonId = dto.ReasonId.Value });
                    }
                }
                board.IsDeleted = true;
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
                var activities = _context.Activities.Where(a => !a.IsDeleted && a.Deal != null && a.Deal.Board!.PipelineId == pipelineId && !a.Deal.IsDeleted);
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

        public Task<ResponseType> GetPipelineActivitiesCountAsync(Guid pipelineId, PipelineDealFilterBy? filter, string searchQuery, PipelineDealSearchFilterBy pipelineDealSearchFilterBy) =>
            GetActivitiesCountAsync(pipelineId, DealFilterBy.All);

        // The account's pipelines (with their children) for dropdowns.
        public async Task<ResponseType> PipelineDDL()
        {
            try
            {
                var parentId = await ParentIdAsync();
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
                var userId = _jwt.ExtractUserId();
                foreach (var item in request)
                {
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
