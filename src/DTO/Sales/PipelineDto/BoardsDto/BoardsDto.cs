// Board request/response DTOs that PipelineController, IPipelineRepo and PipelineRepo name; written from their callers.
namespace obnora.DTO.Sales.PipelineDto.BoardsDto.Request
{
    /// <summary>
    /// Pairs one board with its new BoardIndex; the request lists every moved board this way.
    /// </summary>
    public class BoardPosition
    {
        public Guid BoardId { get; set; }
        public int BoardIndex { get; set; }
    }

    public class UpdatePipelineBoardPositionRequestDto
    {
        public List<BoardPosition> Boards { get; set; } = new();
    }

    public class CloneBoardDto
    {
        public Guid boardId { get; set; }
        /// <summary>
        /// Optional; null leaves the deal selection unstated.
        /// </summary>
        public List<Guid>? dealIds { get; set; }
    }

    public class DeleteBoardDto
    {
        public Guid deleteBoardId { get; set; }
        /// <summary>
        /// The board to delete is a Guid but the target is a string defaulting to empty, so the
        /// target must be parsed first.
        /// </summary>
        public string moveToBoardId { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so a reason may be left out.
        /// </summary>
        public Guid? ReasonId { get; set; }
    }

    public class UpdateBoardDto
    {
        public Guid BoardId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Color { get; set; }
    }
}

namespace obnora.DTO.Sales.PipelineDto.BoardsDto.Response
{
    /// <summary>
    /// Has no members, so the reply carries no data.
    /// </summary>
    public class UpdatePipelineBoardPositionResponse
    {
    }
}

namespace obnora.DTO.Sales.PipelineDto.BoardsDto.Request
{
    // A deal moved to another board (DealController move-to-board, DealRepo.MoveToBoard).
    public class MoveToBoardDto
    {
        public Guid DealId { get; set; }
        public Guid BoardId { get; set; }
        public Guid PipelineId { get; set; }
        public string? Remarks { get; set; }
        /// <summary>
        /// AutoReply and AutoReplyTemplate are separate flags that both default to false.
        /// </summary>
        public bool AutoReply { get; set; }
        public bool AutoReplyTemplate { get; set; }
        /// <summary>
        /// Optional text for the reply.
        /// </summary>
        public string? TemplateBody { get; set; }
        /// <summary>
        /// A plain int, 0 when omitted.
        /// </summary>
        public int Delay { get; set; }
    }
}
