/*
 * Shapes for showing pipelines. A display response holds a board grid or a deal table, with
 * activity counts and paging. Board and deal-card models fill the grid. Tree views give a pipeline
 * with its child pipelines, boards, teams and users for listing and import choices. Every tree
 * type here is one level deep: child types hold boards or deals but no children.
 */
using obnora.DTO.Sales.PipelineDto.DealDto.Response;
using obnora.DTO.Sales.PipelineDto.DealDto;
using obnora.DTO.Pagination;
using System.ComponentModel.DataAnnotations;

namespace obnora.DTO.Sales.PipelineDto
{
    /// <summary>
    /// Pipeline with its own deals and one level of child pipelines, each with a label; these lists
    /// have no initialisers, so they stay null until filled.
    /// </summary>
    public class PipelineDealsDto
    {
        public Guid Id { get; set; }
        public string Label { get; set; }
        public List<DealInPipelineDto> Deals { get; set; }
        public List<ChildPipelineDto> ChildPipelines { get; set; }
    }

    public class DealInPipelineDto
    {
        public Guid Id { get; set; }
        public string Label { get; set; }
    }

    public class ChildPipelineDto
    {
        public Guid Id { get; set; }
        public string Label { get; set; }
        public List<DealInPipelineDto> Deals { get; set; }
    }

    /// <summary>
    /// ResponseGrid and ResponseTable are both nullable, so one response can carry either view and
    /// leave the other null. Columns is a list of object, so its entries follow no fixed shape.
    /// </summary>
    public class PiplelineDisplayTypeResponse
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public bool HasChildren { get; set; }
        public List<Object>? Columns { get; set; }
        public IList<PipelineList>? Children { get; set; }
        public PipelineDetailResponse? ResponseGrid { get; set; }
        public IEnumerable<GetDealTableResponseDto>? ResponseTable { get; set; }
        public ActivitiesCountsDto? ActivitiesCounts { get; set; }
        public PaginationData? PaginationData { get; set; }
    }


    /// <summary>
    /// Three counters that default to 0; PiplelineDisplayTypeResponse carries this type, not the
    /// wider PipelineActivitiesCountsDto below.
    /// </summary>
    public class ActivitiesCountsDto
    {
        public int Todays { get; set; }
        public int Without { get; set; }
        public int OverDue { get; set; }
    }

    public class PipelineActivitiesCountsDto
    {
        public int AllTickets { get; set; }
        public int OverdueTickets { get; set; }
        public int NotOverdueTickets { get; set; }
        public int ActivitiesDueToday { get; set; }
        public int WithoutActivities { get; set; }
        public int OverdueActivities { get; set; }
        public int AfterClosureTickets { get; set; }
    }
    public class PipelineList
    {
        public Guid Id { get; set; }

        public string Title { get; set; }
    }
    public class PipelineDetailResponse
    {
        public List<PipelineBoardResponseDto>? Boards { get; set; }
    }
    /// <summary>
    /// DealCount is nullable but starts at 0, so it is null only if something assigns null. Index
    /// and ExpectedTime mirror the board fields of BoradList.
    /// </summary>
    public class PipelineBoardResponseDto
    {
        public Guid Id { get; set; }
        public string? Color { get; set; }
        public int Index { get; set; }
        public string? ExpectedTime { get; set; }
        public string? Name { get; set; }
        public Guid PipelineId { get; set; }
        public int? DealCount { get; set; } = 0;
    }
    /// <summary>
    /// A deal card inside a board. Amount, ClosingDate and UpdatedAt are strings ready for display,
    /// while CreatedAt stays a DateTime beside its FormattedCreatedAt text. Teams, Users and
    /// Contacts appear twice, once as text and once as TeamsList, UsersList and ContactsList. Those
    /// lists have no initialisers and are null until set.
    /// </summary>
    public class PipelineBoardDeals
    {
        public Guid Id { get; set; }
        public Guid BoardId { get; set; }
        public bool HasNewMessage { get; set; }
        public bool HideShowAll { get; set; }
        public int Index { get; set; }

        public string? Recipeint { get; set; }
        public string? TicketId { get; set; }
        public bool IsExceeded { get; set; }
        public string? Name { get; set; }
        public string? Remarks { get; set; }
        public string? Amount { get; set; }
        public string? Description { get; set; }
        public string? Tags { get; set; }
        public string? Contacts { get; set; }
        public string? Teams { get; set; }
        public string? Users { get; set; }
        public string? ClosingDate { get; set; }
        public DateTime CreatedAt { get; set; }
        public string? UpdatedAt { get; set; }
        public string? FormattedCreatedAt { get; set; }
        public string? FormattedUpdatedAt { get; set; }
        public string? Priority { get; set; }
        public DateTime? lastActivityTime { get; set; }
        public string? lastActivityText { get; set; }
        /// <summary>
        /// A non-nullable int, so it reads 0 when never set, while the time and text beside it can
        /// be null.
        /// </summary>
        public int lastActivityTextKey { get; set; }
        public string? Organization { get; set; }
        public GetDealReasonDto? DealReason { get; set; }
        public List<GetDealTeamResponseDto> TeamsList { get; set; }
        public List<GetDealUserResponseDto> UsersList { get; set; }
        public List<DealContactResponseDto> ContactsList { get; set; }
    }
    public class GetDealReasonDto
    {
        public Guid Id { get; set; }
        public string? Title { get; set; }
        public Guid? RemarkId { get; set; }
        public string? Remark { get; set; }
        public DateTime? CreatedAt { get; set; }
    }

    /// <summary>
    /// [Required] on a string rejects null, empty and whitespace-only names by default.
    /// </summary>
    public class PipelineUpdateDto
    {
        [Required]
        public string? Name { get; set; }
    }
    /// <summary>
    /// Carries no validation attributes, so a default Guid.Empty id or an index of 0 passes model
    /// validation.
    /// </summary>
    public class UpdatePiplelineDto
    {
        public Guid pipelineId { get; set; }
        public int index { get; set; }
    }

    /// <summary>
    /// Teams, Users and Children start as empty lists, so they serialise as [] when nothing is
    /// added; Boards has no initialiser and stays null until set.
    /// </summary>
    public class ViewPipelineDto
    {
        public Guid Id { get; set; }
        public int Index { get; set; }
        public string? Name { get; set; }
        public bool IsPin { get; set; }
        public List<PipelineTeamDto> Teams { get; set; } = new List<PipelineTeamDto>();
        public List<PipelineUserDto> Users { get; set; } = new List<PipelineUserDto>();
        public List<ViewImportBoardDto>? Boards { get; set; }
        public List<PipelineChildrens> Children { get; set; } = new List<PipelineChildrens>();
    }

    public class ViewImportBoardDto
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
    }

    public class PipelineTeamDto
    {
        public Guid TeamId { get; set; }
        public string? Name { get; set; }
    }

    public class PipelineUserDto
    {
        public Guid UserId { get; set; }
        public string? Name { get; set; }
    }

    /// <summary>
    /// Child entry of ViewPipelineDto with the same list defaults plus ParentId; it has no Children
    /// of its own, which keeps the tree to one level.
    /// </summary>
    public class PipelineChildrens
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public bool IsPin { get; set; }
        public Guid? ParentId { get; set; }
        public List<PipelineTeamDto> Teams { get; set; } = new List<PipelineTeamDto>();
        public List<PipelineUserDto> Users { get; set; } = new List<PipelineUserDto>();
        public List<ViewImportBoardDto>? Boards { get; set; }
    }

    /// <summary>
    /// Import pipeline tree whose Children has no initialiser and is null until set, unlike in
    /// ViewPipelineForImportResponse below.
    /// </summary>
    public class ImportViewDealPipelineResponse
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public List<ImportViewBoardResponse>? Boards { get; set; }
        public List<ImportViewDealChildrenPipelineResponse>? Children { get; set; }
    }
    public class ImportViewDealChildrenPipelineResponse
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public List<ImportViewBoardResponse>? Boards { get; set; }
    }
    /// <summary>
    /// Same two fields as ViewImportBoardDto.
    /// </summary>
    public class ImportViewBoardResponse
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
    }

    public class ViewPipelineForImportResponse
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public List<ImportParentChildResponse>? Children { get; set; } = new List<ImportParentChildResponse>();
        public List<ViewImportBoardDto>? Boards { get; set; }
    }

    public class ImportParentChildResponse
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public List<ViewImportBoardDto>? Boards { get; set; }
    }
}
