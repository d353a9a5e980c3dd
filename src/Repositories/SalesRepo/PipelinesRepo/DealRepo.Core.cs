using Microsoft.EntityFrameworkCore.Infrastructure;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using obnora.Configurations;
using obnora.DTO;
using obnora.DTO.Sales.PipelineDto.DealDto.Request;
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.DTO.Pagination;
using obnora.DTO.Sales.PipelineDto;
using obnora.Models;
using obnora.Utils.Enums;
using obnora.Utils.Extensions;
using static obnora.Utils.Enums.Pipelines;
using obnora.Utils.Helper;
using syreren.DTO;
using obnora.Repositories.GlobalModulesRepo;
using obnora.Utils.Helper.TimezoneHelpers;
using obnora.Utils.ResponseTypes;
using obnora.Utils.TokenClaims;

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    // The fields and constructor of DealRepo, and the members that IDealRepo names under other names than the pieces.
    public partial class DealRepo : IDealRepo
    {
        private readonly DatabaseContext _context;
        private readonly IJwtToken _jwt;
        private readonly IDealLogRepo _dealLogRepo;
        private readonly IAuditLogRepo _auditLogRepo;
        private readonly ITimezoneHelper _timezoneHelper;
        private readonly IConfiguration _configuration;
        private readonly ILogger<DealRepo> _logger;
        private readonly IMapper _mapper;
        private readonly IWebHostEnvironment _environment;
        private readonly IServiceScopeFactory _serviceScopeFactory;

        public DealRepo(DatabaseContext context, IJwtToken jwt, IDealLogRepo dealLogRepo, IAuditLogRepo auditLogRepo, ITimezoneHelper timezoneHelper,
            IConfiguration configuration, ILogger<DealRepo> logger, IMapper mapper, IWebHostEnvironment environment, IServiceScopeFactory serviceScopeFactory)
        {
            _context = context; _jwt = jwt; _dealLogRepo = dealLogRepo; _auditLogRepo = auditLogRepo; _timezoneHelper = timezoneHelper;
            _configuration = configuration; _logger = logger; _mapper = mapper; _environment = environment; _serviceScopeFactory = serviceScopeFactory;
        }

        /// <summary>
        /// These forward to the piece methods, some with the arguments reordered (UpdateDeal takes
        /// the dto first).
        /// </summary>
        public async Task<dynamic> CreateDeal(CreateDealRequestDto createDealRequestDto) => await AddDeal(createDealRequestDto);
        public async Task<dynamic> UpdateDeal(Guid dealId, UpdateDealRequestDto updateDealRequest) => await UpdateDeal(updateDealRequest, dealId);
        public async Task<dynamic> KeepInClosedAsync(KeepInClosedRequest request) => await KeepInClosed(request);

        public Task<ResponseType> CloseDealAsync(CloseDealRequestDto dto) => CloseDeal(dto);
        public Task<DynamicResponseType<DeleteDealResponseType>> DeleteDeal(Guid dealId) => DeleteDealAsync(dealId);
        public Task<DynamicResponseType<UpdateDealPositionResponse>> UpdateDealPosition(Guid pipelineId, UpdateDealPositionRequestDto dto) => UpdateDealPositionAsync(pipelineId, dto);

        // The deals of a board, in their order: closed boards show only the open ones unless showAllClosed; the search matches ticket id or name.
        public async Task<DynamicResponseType<PaginatedResult<PipelineBoardDeals>>> GetDealsByBoardId(PaginationFilter filter, Guid boardId, string activityType, DealFilterBy? filterBy,
            string searchQuery, Guid pipelineId, WorkModes workMode, TicketPriorityStatusEnum ticketPriority, PipelineDealFilterBy pipelineDealFilterBy,
            PipelineDealSearchFilterBy pipelineDealSearchFilterBy, bool? showAllClosed)
        {
            try
            {
                var parentId = await ParentIdAsync();
                // The board must belong to a pipeline of the caller's account, so another
                // account's board reads as not found.
                var board = await _context.Boards.Include(b => b.Pipeline).FirstOrDefaultAsync(b => b.Id == boardId && !b.IsDeleted && b.Pipeline!.UserId == parentId);
                if (board == null) return new() { StatusCode = 404, Message = "Board not found." };
                // Soft-deleted deals never show.
                var deals = _context.Deals.Where(d => d.BoardId == boardId && !d.IsDeleted);
                deals = await ApplyDealFilterBy(deals, filterBy, _jwt.ExtractUserId(), parentId);
                // The name is lowercased on both sides; the ticket id is matched as typed.
                if (!string.IsNullOrWhiteSpace(searchQuery))
                    deals = deals.Where(d => d.Name.ToLower().Contains(searchQuery.ToLower()) || (d.TicketId != null && d.TicketId.Contains(searchQuery)));
                var timezone = _jwt.ExtractTimezone();
                // Ordering by Index before paging keeps page boundaries stable between requests.
                var page = await deals.OrderBy(d => d.Index).Select(d => new PipelineBoardDeals
                {
                    Id = d.Id, BoardId = d.BoardId, Index = d.Index, TicketId = d.TicketId, Name = d.Name, Remarks = d.Remarks, Amount = d.Amount.ToString(),
                    Description = d.Description, ClosingDate = d.ClosingDate.ToString(), CreatedAt = d.CreatedAt, UpdatedAt = d.UpdatedAt.ToString(),
                    Priority = d.TicketPriority.ToString(), HasNewMessage = d.HasNewMessage, Organization = d.Organization != null ? d.Organization.Name : null,
                    Tags = string.Join(", ", d.DealTags!.Select(t => t.Tag!.Name)), TeamsList = new(), UsersList = new(), ContactsList = new()
                }).ToPageAsync(filter.PageSize, filter.PageNumber);
                // Time zone conversion runs after the page is loaded, on that page's rows only;
                // "g" is short date plus short time in the current culture.
                foreach (var deal in page.Data) deal.FormattedCreatedAt = _timezoneHelper.ConvertToLocalTime(deal.CreatedAt, timezone).ToString("g");
                return new() { StatusCode = 200, Message = "Deals fetched successfully.", Data = page };
            }
            catch (Exception ex) { return new() { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }

        /// <summary>
        /// Resolved anew on each call; callers that need it twice query it twice.
        /// </summary>
        private async Task<Guid> ParentIdAsync() => await new ExtractParentId(_context).GetParentIdAsync(_jwt.ExtractUserId());
        private async Task<Deal?> TicketAsync(string? ticketId)
        {
            var parentId = await ParentIdAsync();
            // Accepts either the deal's Guid as text or its TicketId, and only within the caller's
            // account.
            return await _context.Deals.FirstOrDefaultAsync(d => (d.Id.ToString() == ticketId || d.TicketId == ticketId) && !d.IsDeleted && d.Board.Pipeline!.UserId == parentId);
        }
        private static ResponseType Fail500(Exception ex) => new() { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message };

        // The account's contacts (of the given organization, when one is named) to pick for a ticket.
        public async Task<ResponseType> GetContactDropdownData(GetContactListDto dto)
        {
            try
            {
                var parentId = await ParentIdAsync();
                // A missing or unparsable OrganizationId drops the organization filter rather than
                // failing.
                var orgId = Guid.TryParse(dto.OrganizationId, out var o) ? o : (Guid?)null;
                var data = await _context.Contacts.Where(c => c.UserId == parentId && !c.IsDeleted && (orgId == null || c.OrganizationId == orgId))
                    .OrderBy(c => c.FirstName).Select(c => new ContactListDropdownResponse
                    { Id = c.Id, Name = (c.FirstName + " " + c.LastName).Trim(), Email = c.Email ?? "", PhoneNumber = c.Phone ?? "", CountryCode = c.CountryCode }).ToListAsync();
                return new ResponseType { StatusCode = 200, Message = "Contacts fetched successfully.", Data = data };
            }
            catch (Exception ex) { return Fail500(ex); }
        }

        public async Task<ResponseType> GetOrganizationDropdownData(GetOrganizationListDto dto)
        {
            try
            {
                var parentId = await ParentIdAsync();
                var data = await _context.Organizations.Where(o => o.UserId == parentId && !o.IsDeleted).OrderBy(o => o.Name)
                    .Select(o => new { id = o.Id, name = o.Name, email = o.Email }).ToListAsync();
                return new ResponseType { StatusCode = 200, Message = "Organizations fetched successfully.", Data = data };
            }
            catch (Exception ex) { return Fail500(ex); }
        }

        // Sets the ticket's contact (and its organization, when given).
        public async Task<ResponseType> AddContactWithDealAsync(ContactSetDto dto)
        {
            try
            {
                var deal = await TicketAsync(dto.TicketId.ToString());
                if (deal == null) return new ResponseType { StatusCode = 404, Message = "Ticket not found." };
                var parentId = await ParentIdAsync();
                // An unparsable id and a contact of another account both give 404, so the reply
                // does not tell them apart.
                if (!Guid.TryParse(dto.ContactId, out var contactId) || !await _context.Contacts.AnyAsync(c => c.Id == contactId && !c.IsDeleted && c.UserId == parentId))
                    return new ResponseType { StatusCode = 404, Message = "Contact not found." };
                deal.ContactId = contactId;
                // The link row is added only once, so repeating the call does not duplicate it.
                if (!await _context.ContactDeals.AnyAsync(cd => cd.DealId == deal.Id && cd.ContactId == contactId))
                    _context.ContactDeals.Add(new ContactDeal { DealId = deal.Id, ContactId = contactId });
                // Without a parsable OrganizationId the ticket keeps its current organization.
                if (Guid.TryParse(dto.OrganizationId, out var orgId)) deal.OrganizationId = orgId;
                // One save writes the contact, the link row and the organization together.
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Contact added to the ticket.", Data = new { deal.Id, deal.ContactId, deal.OrganizationId } };
            }
            catch (Exception ex) { return Fail500(ex); }
        }

        public async Task<ResponseType> AddOrganizationWithDealAsync(OrganizationSetDto dto)
        {
            try
            {
                var deal = await TicketAsync(dto.TicketId.ToString());
                if (deal == null) return new ResponseType { StatusCode = 404, Message = "Ticket not found." };
                var parentId = await ParentIdAsync();
                // The same 404 for an unparsable id and for an organization of another account.
                if (!Guid.TryParse(dto.OrganizationId, out var orgId) || !await _context.Organizations.AnyAsync(o => o.Id == orgId && !o.IsDeleted && o.UserId == parentId))
                    return new ResponseType { StatusCode = 404, Message = "Organization not found." };
                deal.OrganizationId = orgId;
                await _context.SaveChangesAsync();
                return new ResponseType { StatusCode = 200, Message = "Organization added to the ticket.", Data = new { deal.Id, deal.OrganizationId } };
            }
            catch (Exception ex) { return Fail500(ex); }
        }

        // The deals of a pipeline (its boards), in board order.
        public async Task<DynamicResponseType<IEnumerable<GetDealResponseDto>>> GetAll(Guid pipelineId)
        {
            try
            {
                var parentId = await ParentIdAsync();
                // Sorted by board index, then deal index, so the list reads board by board as on
                // the pipeline.
                var deals = await _context.Deals.Include(d => d.Board).ThenInclude(b => b.Pipeline)
                    .Where(d => d.Board.PipelineId == pipelineId && !d.IsDeleted && d.Board.Pipeline!.UserId == parentId).OrderBy(d => d.Board.Index).ThenBy(d => d.Index).ToListAsync();
                // Mapped in memory after ToList; Board and Pipeline were included for this.
                var data = deals.Select(d => new GetDealResponseDto
                {
                    Id = d.Id, TicketId = d.TicketId, Name = d.Name, PipelineName = d.Board.Pipeline?.Name, BoardId = d.BoardId, Status = d.Board.Name,
                    Amount = d.Amount?.ToString(), Description = d.Description, Index = d.Index, CreatedAt = d.CreatedAt, UpdatedAt = d.UpdatedAt,
                    Teams = new(), Users = new(), Contacts = new()
                }).ToList();
                return new() { StatusCode = 200, Message = "Deals fetched successfully.", Data = data };
            }
            catch (Exception ex) { return new() { StatusCode = 500, Message = ex.InnerException?.Message ?? ex.Message }; }
        }
    }
}

namespace obnora.Repositories.SalesRepo.PipelinesRepo
{
    // DealRepo writes a deal's log straight into the DbSet too (context.DealLogs.CreatDealLog(...)), as DealLogRepo does.
    public static class DealLogSetExtensions
    {
        /// <summary>
        /// Saves at once through the DbSet's own context; any other pending changes on that context
        /// are written in the same call.
        /// </summary>
        public static async Task CreatDealLog(this DbSet<obnora.Models.DealLog> logs, Guid authUserId, Guid dealId, string text)
        {
            logs.Add(new obnora.Models.DealLog { UserId = authUserId, DealId = dealId, Text = text });
            await logs.GetService<ICurrentDbContext>().Context.SaveChangesAsync();
        }
    }
}
